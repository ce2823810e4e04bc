/*
 * Finds models that have changed in the private and public sync folders and queues each one for
 * sync only once its files have stopped changing. Paths enter _recentlyChanged from file watcher
 * events and from a full hashed scan run at start and on each folder change. A first timer turns
 * those paths into model paths, drops models that have no geometric file, and records a
 * size-and-time snapshot in _waitingForReady. A second timer takes a fresh snapshot and hands the
 * model to IFileSyncService when it matches the stored one. Both maps are concurrent because
 * watcher events, timer callbacks and the scan all write to them.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;
using Common.Config;
using Common.Configuration;
using Common.EventChannels;
using EvvoVex.Repositories;
using RenviRen.Helpers;
using RenviRen.Wrappers;

namespace RenviRen.Services;

/// <summary>
/// Watches the private and public sync folders and hands each changed model to the file sync
/// queue once its files have stopped changing. At start and whenever a sync folder is changed, the
/// folder is read whole, so changes made while the program was closed are found too.
/// </summary>
public class FileChangeDetectionService : IHostedService, IFileChangeDetectionService, IDisposable
{
    private readonly ILogger<FileChangeDetectionService> _logger;
    private readonly FileChangeDetectionConfigurationModel _configuration;
    private readonly IUserRepository _userRepository;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly IUserSettingsEventChannel _userSettingsEventChannel;
    private readonly IChangedFilesRepository _changedFilesRepository;
    private readonly IFileSyncService _fileSyncService;
    private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
    private readonly CollectionsHelpers _collectionsHelpers;
    private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
    private readonly FileHelpers _fileHelpers;
    private readonly IgnoredFiles _ignoredFiles;
    private readonly IFileSystem _fileSystem;
    private readonly ITimerWrapper _processRecentlyChangedTimer;
    private readonly ITimerWrapper _checkFilesReadyTimer;
    /// <summary>
    /// Maps a pending path to whether it is in the public folder. A path changed several times is
    /// held as one entry, and the last event's flag wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _recentlyChanged = new();
    // Model paths waiting to be ready, with the size and last write time seen at the last check.
    private readonly ConcurrentDictionary<string, (bool IsPublic, string Snapshot)> _waitingForReady = new();
    /// <summary>
    /// Keyed by the public flag, so there is at most one watcher per folder kind. It is replaced
    /// whenever that folder setting changes.
    /// </summary>
    private readonly ConcurrentDictionary<bool, IFileSystemWatcher> _watchers = new();

    public FileChangeDetectionService(ILogger<FileChangeDetectionService> logger,
        FileChangeDetectionConfigurationModel configuration,
        IUserRepository userRepository,
        IUserSettingsRepository userSettingsRepository,
        IUserSettingsEventChannel userSettingsEventChannel,
        IChangedFilesRepository changedFilesRepository,
        IFileSyncService fileSyncService,
        IFileSyncAnalyticsService fileSyncAnalyticsService,
        CollectionsHelpers collectionsHelpers,
        SupportedFileTypeHelpers supportedFileTypeHelpers,
        FileHelpers fileHelpers,
        IgnoredFiles ignoredFiles,
        IFileSystem fileSystem,
        ITimerWrapper processRecentlyChangedTimer,
        ITimerWrapper checkFilesReadyTimer)
    {
        _logger = logger;
        _configuration = configuration;
        _userRepository = userRepository;
        _userSettingsRepository = userSettingsRepository;
        _userSettingsEventChannel = userSettingsEventChannel;
        _changedFilesRepository = changedFilesRepository;
        _fileSyncService = fileSyncService;
        _fileSyncAnalyticsService = fileSyncAnalyticsService;
        _collectionsHelpers = collectionsHelpers;
        _supportedFileTypeHelpers = supportedFileTypeHelpers;
        _fileHelpers = fileHelpers;
        _ignoredFiles = ignoredFiles;
        _fileSystem = fileSystem;
        _processRecentlyChangedTimer = processRecentlyChangedTimer;
        _checkFilesReadyTimer = checkFilesReadyTimer;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handler receives the new folder; the event's second argument is not used.
        _userSettingsEventChannel.PrivateSyncDirectoryChanged += (directory, _) => SyncDirectoryChanged(directory, false);
        _userSettingsEventChannel.PublicSyncDirectoryChanged += (directory, _) => SyncDirectoryChanged(directory, true);

        // Both timers repeat at intervals taken from configuration in milliseconds. For example,
        // 1000 processes changed paths once a second.
        _processRecentlyChangedTimer.Interval = _configuration.ProcessRecentlyChangedFilesFrequencyInMilliseconds;
        _processRecentlyChangedTimer.AutoReset = true;
        _processRecentlyChangedTimer.Elapsed += (_, _) => ProcessRecentlyChangedFiles();
        _processRecentlyChangedTimer.Enabled = true;

        _checkFilesReadyTimer.Interval = _configuration.CheckFilesReadyForProcessingFrequencyInMilliseconds;
        _checkFilesReadyTimer.AutoReset = true;
        _checkFilesReadyTimer.Elapsed += (_, _) => CheckFilesReadyForProcessing();
        _checkFilesReadyTimer.Enabled = true;

        // With no current user the settings are null, so both scans receive null and only remove
        // any existing watcher.
        var user = _userRepository.GetCurrentUser();
        var userSettings = user == null ? null : _userSettingsRepository.GetUserSettings(user);
        // The scans run in the background so that start is not delayed, private folder first.
        // Failures are caught inside SyncDirectoryChanged, so the discarded task does not fault.
        _ = Task.Run(async () =>
        {
            await SyncDirectoryChanged(userSettings?.PrivateSyncDirectory, false);
            await SyncDirectoryChanged(userSettings?.PublicSyncDirectory, true);
        }, cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the timers stop. Watchers keep adding to _recentlyChanged until Dispose, but nothing
    /// processes those paths any more.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _processRecentlyChangedTimer.Enabled = false;
        _checkFilesReadyTimer.Enabled = false;
        return Task.CompletedTask;
    }

    public void AddFileSystemEntityToRecentlyChangedCollection(string path, bool isPublic)
    {
        _logger.LogTrace("Recently changed: {path}", path);
        // The indexer overwrites a path that is already pending rather than adding a second entry.
        _recentlyChanged[path] = isPublic;
    }

    /// <summary>
    /// Watches the new folder in place of the old one, then queues every file in it whose contents
    /// differ from what was last synced.
    /// </summary>
    private async Task SyncDirectoryChanged(string? directory, bool isPublic)
    {
        try
        {
            // The old watcher is disposed even when the new folder is empty or missing, so
            // clearing the setting stops watching that kind.
            if (_watchers.TryRemove(isPublic, out var oldWatcher)) oldWatcher.Dispose();
            if (string.IsNullOrEmpty(directory) || !_fileSystem.Directory.Exists(directory)) return;

            // The watcher is enabled before the scan so that changes made during the scan are also
            // caught. A file reported by both the watcher and the scan collapses into one entry.
            var watcher = _fileSystem.FileSystemWatcher.New(directory);
            watcher.IncludeSubdirectories = true;
            // LastWrite and Size make writes to existing files raise Changed. Deleted is not
            // subscribed, so deletions are not reported here.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
            // Created events go through AddCreatedFileSystemEntity so that a new folder expands
            // into its files.
            watcher.Created += (_, e) => AddCreatedFileSystemEntity(e.FullPath, isPublic);
            watcher.Changed += (_, e) => AddFileSystemEntityToRecentlyChangedCollection(e.FullPath, isPublic);
            watcher.Renamed += (_, e) => AddFileSystemEntityToRecentlyChangedCollection(e.FullPath, isPublic);
            watcher.EnableRaisingEvents = true;
            _watchers[isPublic] = watcher;

            // Hashes every file in the tree and asks the repository whether the hash differs from
            // the one recorded, so the scan's cost grows with the folder's total size. An
            // exception on one file ends the scan there, while the watcher set up above stays
            // active.
            foreach (var file in _fileSystem.Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (!_ignoredFiles.IsIgnoredFile(file) && await _changedFilesRepository.GetFileChanged(file, _fileHelpers.GetFileHash(file)))
                {
                    AddFileSystemEntityToRecentlyChangedCollection(file, isPublic);
                }
            }
        }
        catch (Exception e)
        {
            // The error is logged and recorded rather than rethrown, because this runs from a
            // background task or an event handler.
            _logger.LogError(e, "Error processing sync directory {directory}", directory);
            _fileSyncAnalyticsService.RecordFileDetectionProcessDirectoryFailedEvent(e);
        }
    }

    /// <summary>
    /// A folder's watch starts only when the folder is created, so files put into it before that
    /// raise no event of their own: a created folder stands for the files in it.
    /// </summary>
    private void AddCreatedFileSystemEntity(string path, bool isPublic)
    {
        try
        {
            // A created path that is not a folder, whether a file or something already gone, is
            // added as it is. ProcessRecentlyChangedFiles later drops paths that no longer exist.
            if (!_fileSystem.Directory.Exists(path))
            {
                AddFileSystemEntityToRecentlyChangedCollection(path, isPublic);
                return;
            }
            // Each file in the new folder's tree is added on its own; files of the same model
            // later map to one model path.
            foreach (var file in _fileSystem.Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                AddFileSystemEntityToRecentlyChangedCollection(file, isPublic);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error reading created folder {path}", path);
        }
    }

    /// <summary>
    /// Turns each changed path into the model it belongs to; the model then waits until its files
    /// stop changing.
    /// </summary>
    private void ProcessRecentlyChangedFiles()
    {
        // Enumerating a ConcurrentDictionary while other threads write to it is allowed. A path
        // added during the pass is picked up in this pass or the next one.
        foreach (var path in _recentlyChanged.Keys)
        {
            // TryRemove claims the entry, so each pending path is handled by only one pass.
            if (!_recentlyChanged.TryRemove(path, out var isPublic)) continue;
            try
            {
                // Ignored names and paths that have disappeared are dropped without a log entry.
                if (_ignoredFiles.IsIgnoredFile(path) || !_fileSystem.Path.Exists(path)) continue;

                // Every file of a folder model resolves to the same model path, so they all share
                // one _waitingForReady entry.
                var modelPath = _collectionsHelpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(path).ModelFileSystemEntityPath;
                var modelFiles = GetModelFiles(modelPath);
                // A model with no geometric file is only recorded as not supported and is never
                // queued.
                if (!modelFiles.Any(_supportedFileTypeHelpers.IsFileTypeGeometric))
                {
                    _fileSyncAnalyticsService.RecordFileNotSupported(_fileSystem.Path.GetFileName(modelPath), nameof(FileChangeDetectionService));
                    continue;
                }

                // Overwriting the entry resets the wait, so a model must go one full check
                // interval without changing before it is queued.
                _waitingForReady[modelPath] = (isPublic, GetSnapshot(modelFiles));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing recently changed path {path}", path);
                _fileSyncAnalyticsService.RecordFileDetectionProcessDirectoryFailedEvent(e);
            }
        }
    }

    /// <summary>
    /// A model is ready when its size and last write time are the same as at the last check.
    /// </summary>
    private void CheckFilesReadyForProcessing()
    {
        // Example: the stored snapshot has "a.stl:100:T1". If the file grows to 200 bytes, the
        // next tick sees a different string, stores it and waits. If the following tick still sees
        // "a.stl:200:T2", the model is queued. A model is therefore queued only after at least one
        // whole tick with no change.
        foreach (var (modelPath, waiting) in _waitingForReady)
        {
            try
            {
                var snapshot = GetSnapshot(GetModelFiles(modelPath));
                // Comparing the joined strings also catches files being added or removed, because
                // the list itself changes.
                if (snapshot != waiting.Snapshot)
                {
                    _waitingForReady[modelPath] = (waiting.IsPublic, snapshot);
                    continue;
                }

                // The entry is removed before handing over, so each stable state is queued once. A
                // later change comes back in through _recentlyChanged.
                _waitingForReady.TryRemove(modelPath, out _);
                _logger.LogInformation("Queueing {modelPath} for sync", modelPath);
                _fileSyncService.AddModelToBeSynced(modelPath, waiting.IsPublic);
            }
            catch (Exception e)
            {
                // For example, a deleted single-file model makes FileInfo.Length throw
                // FileNotFoundException. Removing the entry stops it from failing again on every
                // tick.
                _waitingForReady.TryRemove(modelPath, out _);
                _logger.LogError(e, "Error checking whether {modelPath} is ready", modelPath);
                _fileSyncAnalyticsService.RecordFileDetectionProcessDirectoryFailedEvent(e);
            }
        }
    }

    /// <summary>
    /// A model folder stands for every file in it; a single-file model for itself.
    /// </summary>
    private List<string> GetModelFiles(string modelPath) =>
        _fileSystem.Directory.Exists(modelPath)
            ? _fileSystem.Directory.EnumerateFiles(modelPath, "*", SearchOption.AllDirectories).ToList()
            : new List<string> { modelPath };

    /// <summary>
    /// Each file gives "fullName:length:ticks", and the parts are joined with "|", for example
    /// "m\a.stl:1024:5|m\b.png:300:7". Files are listed in enumeration order, and an unchanged
    /// model compares equal only if that order is the same on each call.
    /// </summary>
    private string GetSnapshot(List<string> files)
    {
        return string.Join("|", files.Select(f => _fileSystem.FileInfo.New(f)).Select(f => $"{f.FullName}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"));
    }

    /// <summary>
    /// Disposes the watchers and timers; the handlers attached to the settings channel are not
    /// removed.
    /// </summary>
    public void Dispose()
    {
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _processRecentlyChangedTimer.Dispose();
        _checkFilesReadyTimer.Dispose();
    }
}
