/*
 * Builds the sync status shown in the Electron window, pushes it over IPC, and answers the
 * window's status, pause and unpause messages. SendSyncFileStatusUpdate is the common exit: the
 * constructor hooks it to synced-file and sync-directory change events, and CreateHandlers wires
 * it to IPC messages. It calls GetSyncStatusAndModelCounts, which walks the private and public
 * sync directories through GetSyncFolderStatus, turns each directory or supported file into a
 * SyncedModelStatus from repository rows, and then counts the entries. CheckIfModelsDeleted and
 * ReuploadModel reuse the same data to mark stored rows Deleted or Queued. A lock-guarded pair of
 * flags lets only one send run at a time and repeats it once if requests came in meanwhile.
 */
using CsvHelper.Configuration;
using CsvHelper;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Common.EventChannels;
using Common.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CsvHelper.Expressions;
using TortaRia.FileUpload;
using RenviRen.Helpers;
using RenviRen.Models;
using RenviRen.Services;
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;
using File = System.IO.File;

namespace RenviRen.ClientEventHandlers
{
    public class SyncStatusEventHandlers
    {

        private readonly ILogger<SyncStatusEventHandlers> _logger;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly IUserRepository _userRepository;
        private readonly ISyncedFilesRepository _syncedFilesRepository;
        private readonly ISyncedModelsRepository _syncedModelsRepository;
        private readonly ISyncedModelCollectionsRepository _syncedModelCollectionsRepository;
        private readonly ISyncSummaryRepository _syncSummaryRepository;
        private readonly ISyncedFileDirectoryEventChannel _syncedFileDirectoryEventChannel;
        private readonly IUserSettingsEventChannel _userSettingsEventChannel;
        private readonly CollectionsHelpers _collectionsHelpers;
        private readonly IFileUploadClient _fileUploadClient;
        private readonly IFileChangeDetectionService _fileChangeDetectionService;
        private readonly IChangedFilesRepository _changedFilesRepository;
        private readonly IgnoredFiles _ignoredFiles;
        private readonly IFileSyncService _fileSyncService;
        private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
        private readonly IFileSystem _fileSystem;
        private readonly FileHelpers _fileHelpers;

        /// <summary>
        /// _sending is true while a send is running, and _skipped records that at least one request
        /// arrived during that send; both are read and written only under _sendingLock.
        /// </summary>
        private bool _sending = false;
        private bool _skipped = false;
        private readonly object _sendingLock = new object();



        public SyncStatusEventHandlers(
            ILogger<SyncStatusEventHandlers> logger,
            IUserSettingsRepository userSettingsRepository,
            IUserRepository userRepository,
            ISyncedFilesRepository syncedFilesRepository,
            ISyncedFileDirectoryEventChannel syncedFileDirectoryEventChannel,
            IUserSettingsEventChannel userSettingsEventChannel,
            ISyncSummaryRepository syncSummaryRepository,
            ISyncedModelsRepository syncedModelsRepository,
            ISyncedModelCollectionsRepository syncedModelCollectionsRepository,
            IgnoredFiles ignoredFiles,
            IFileUploadClient fileUploadClient,
            IFileChangeDetectionService fileChangeDetectionService,
            IChangedFilesRepository changedFilesRepository,
            CollectionsHelpers collectionsHelpers,
            IFileSyncService fileSyncService,
            SupportedFileTypeHelpers supportedFileTypeHelpers,
            IFileSystem fileSystem,
            FileHelpers fileHelpers)
        {
            _logger = logger;
            _userSettingsRepository = userSettingsRepository;
            _userRepository = userRepository;
            _syncedFilesRepository = syncedFilesRepository;
            _syncedModelsRepository = syncedModelsRepository;
            _syncedModelCollectionsRepository = syncedModelCollectionsRepository;
            _collectionsHelpers = collectionsHelpers;
            _syncedFileDirectoryEventChannel = syncedFileDirectoryEventChannel;
            _userSettingsEventChannel = userSettingsEventChannel;
            _syncSummaryRepository = syncSummaryRepository;
            _ignoredFiles = ignoredFiles;

            // The event arguments (path and skipFileCleanup) are ignored because every update
            // rebuilds the whole status from disk and the repositories.
            _syncedFileDirectoryEventChannel.SyncedFilesUpdated += async () => await SendSyncFileStatusUpdate();
            _userSettingsEventChannel.PrivateSyncDirectoryChanged += async (path, skipFileCleanup) =>
                await SendSyncFileStatusUpdate();
            _userSettingsEventChannel.PublicSyncDirectoryChanged += async (path, skipFileCleanup) =>
                await SendSyncFileStatusUpdate();
            _fileUploadClient = fileUploadClient;
            _fileChangeDetectionService = fileChangeDetectionService;
            _changedFilesRepository = changedFilesRepository;
            _fileSyncService = fileSyncService;
            _supportedFileTypeHelpers = supportedFileTypeHelpers;
            _fileSystem = fileSystem;
            _fileHelpers = fileHelpers;
        }

        public void CreateHandlers()
        {
            // Handlers are registered only inside Electron; outside it this method does nothing.
            if (HybridSupport.IsElectronActive)
            {
                // The payload of this request is not read; it only triggers a full status send.
                Electron.IpcMain.On("sync-status-retrieve-status", async _ =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning sync-status-retrieve-status handler");
                        await SendSyncFileStatusUpdate();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling sync-status-retrieve-status event");
                    }
                });
                Electron.IpcMain.On("pause-button-pressed", async _ =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning pause-button-pressed");
                        // pause-successful goes to the first browser window only when
                        // PauseButtonPressed returns true; a fresh status is sent in either case,
                        // so entries not yet Uploaded show as Paused.
                        if (_fileSyncService.PauseButtonPressed())
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "pause-successful");
                        }
                        else
                        {
                            _logger.LogError("Error handling unpause-button-pressed event");
                        }
                        await SendSyncFileStatusUpdate();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling pause-button-pressed event");
                    }
                });
                Electron.IpcMain.On("unpause-button-pressed", async _ =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning unpause-button-pressed");
                        // unpause-successful is sent when UnpauseButtonPressed returns false; a
                        // status update follows either way.
                        if (!_fileSyncService.UnpauseButtonPressed())
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "unpause-successful");
                        }
                        else
                        {
                            _logger.LogError("Error handling unpause-button-pressed event");
                        }
                        await SendSyncFileStatusUpdate();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling unpause-button-pressed event");
                    }
                });
            }
        }


        /// <summary>
        /// Asks the upload service which locally Uploaded models no longer exist and marks their
        /// stored records Deleted. Without a signed-in user it returns at once. The service is
        /// called only when at least one Uploaded entry has an id, and a null or empty answer
        /// changes nothing. Any exception inside the try is logged, not rethrown.
        /// </summary>
        public async Task CheckIfModelsDeleted()
        {
            _logger.LogInformation("Starting CheckIfModelDeleted");
            try
            {
                var user = _userRepository.GetCurrentUser();

                if (user == null)
                    return;

                // deep=true also reads the last sync summary, which is discarded here; only the
                // model list and its paths are used.
                var (status, _) = await GetSyncStatusAndModelCounts(true);
                var modelIds = new List<long?>();
                // The stored model paths are lowercased, so the paths on disk are kept from here.
                var modelPaths = new Dictionary<long, string>();
                foreach (var syncFolderStatus in status.SyncStatuses)
                {
                    // Only entries with Status "Uploaded" and a ModelId are sent for checking. If
                    // two entries share an id, the dictionary keeps the path of the later one.
                    foreach (var syncedModelStatus in syncFolderStatus.Models)
                        if (syncedModelStatus.Status == "Uploaded")
                            if(syncedModelStatus.ModelId != null) 
                            {
                                modelIds.Add(syncedModelStatus.ModelId);
                                modelPaths[syncedModelStatus.ModelId.Value] = syncedModelStatus.Path;
                            }
                }

                List<long>? deletedModels = null;
                if(modelIds.Any()) { 
                    deletedModels = await _fileUploadClient.CheckIfModelsAreDeleted(user.ApiToken, modelIds);
                }
             
                if (deletedModels != null && deletedModels.Any())
                {
                    foreach (var deletedModel in deletedModels)
                    {
                        // Collections are checked first because a deleted id may belong to a
                        // collection rather than to a single model record. An id with no local
                        // record or sync row is skipped. Errors from the loop are caught below and
                        // end the whole pass.
                        var collection = _syncedModelCollectionsRepository.LookupCollectionByModelId(deletedModel);
                        if (collection == null)
                        {
                            var model = _syncedModelsRepository.LookupModelByModelId(deletedModel);
                            if (model == null) continue;
                            // The path from this pass is preferred over the stored model.Path. For
                            // a folder model, GetModelFilePath then picks a Geo file inside it,
                            // because sync rows are keyed by the model file: id 12 with disk path
                            // C:\Sync\Chair, a folder, resolves to the first Geo file found under
                            // it.
                            var lastSync = await _syncedFilesRepository.GetLastSyncStatus(GetModelFilePath(modelPaths.GetValueOrDefault(deletedModel, model.Path)));
                            if (lastSync == null) continue;
                            lastSync.SyncStatus = FileSyncStatus.Deleted;
                            await _syncedFilesRepository.Upsert(lastSync);
                        }
                        else
                        {
                            collection.Status = FileSyncStatus.Deleted;
                            _syncedModelCollectionsRepository.Upsert(collection);
                        }
                    }
                }
                _logger.LogInformation("Ending CheckIfModelDeleted");
            }
            catch( Exception e ) {
                _logger.LogError(e, "Error in CheckIfModelDeleted");
            }
        }

        /// <summary>
        /// Queues a model for upload again by resetting its stored sync state, reports its path to
        /// change detection, and pushes a fresh status. The model counts as public when its path
        /// does not contain the private sync directory: with a private directory of
        /// C:\Sync\Private, the path C:\Sync\Public\Chair gives isPublic true.
        /// </summary>
        public async Task ReuploadModel(long modelId, string name, string path, string folder)
        {
            var user = _userRepository.GetCurrentUser();
            var userSettings = _userSettingsRepository.GetUserSettings(user);
            var isPublic = !path.Contains(userSettings.PrivateSyncDirectory);
            var isCollectionModel =
                _collectionsHelpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(path).IsCollectionModel;
            if (isCollectionModel)
            {
                // Every file under the collection, at any depth, is written to the changed-files
                // store with a null Md5Hash. The collection row is then set to Queued; a missing
                // row is skipped without error.
                var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories);
                foreach (var filepath in files)
                {
                    await _changedFilesRepository.Upsert(new ChangedFile(){Path = filepath, Md5Hash = null});
                }
                var collection = _syncedModelCollectionsRepository.LookupCollectionByModelId(modelId);
                if(collection != null) {
                    collection.Status = FileSyncStatus.Queued;
                    _syncedModelCollectionsRepository.Upsert(collection);
                }
            }
            else
            {
                // A single model changes only when both its model record and a sync row for its
                // model file exist; otherwise only the change notice and status send below happen.
                var model = _syncedModelsRepository.LookupModelByModelId(modelId);
                if (model != null)
                {
                    var lastSync = await _syncedFilesRepository.GetLastSyncStatus(GetModelFilePath(path));
                    if (lastSync != null)
                    {
                        lastSync.SyncStatus = FileSyncStatus.Queued;
                        await _syncedFilesRepository.Upsert(lastSync);
                    }
                }
            }
            
            // Runs in both branches after the rows are set to Queued, so the status sent next
            // already shows Queued.
            _fileChangeDetectionService.AddFileSystemEntityToRecentlyChangedCollection(path,  isPublic);
            // Trigger a frontend send update
            await SendSyncFileStatusUpdate();
        }

        // Returns a new SyncFolderStatus object for a single sync folder.
        // It does not trigger any updates and only returns a new object
        private async Task<SyncFolderStatus> GetSyncFolderStatus(string fullPath, string name, bool isPublic)
        {
            // The collections folder, if one exists here, is removed from the directory list so
            // that its children are reported once, through GetCollections below, and not again as
            // a single-part model.
            var myCollectionsLocation = _collectionsHelpers.CheckIfValidCollectionExistsReturnPath(fullPath);
            var directories = Directory.GetDirectories(fullPath)
                .Where(d => d != myCollectionsLocation)
                .ToList();
            // Only top-level files are read here, and unsupported or ignored ones are dropped;
            // subdirectories are judged as models by the loop below.
            var files = Directory.GetFiles(fullPath)
                .Where(_supportedFileTypeHelpers.IsFileTypeSupported)
                .Where(p=> !_ignoredFiles.IsIgnoredFile(p));
            List<SyncedModelStatus> models = new List<SyncedModelStatus>();
            // Each entry is handled in its own try, so an entry that throws is logged and left out
            // while the rest are still reported.
            foreach (var directory in directories)
            {
                try
                {
                    var isCollectionModel =
                        _collectionsHelpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(directory).IsCollectionModel;
                    if (isCollectionModel)
                    {
                        var collectionModels = GetCollectionModels(directory, isPublic);
                        models.AddRange(collectionModels);

                        continue;
                    }

                    // Any other directory is treated as a single-part model. If it holds more than
                    // one Geo file, SingleOrDefault in GetStatusForSinglePartModel throws, and the
                    // directory is logged and left out.
                    var model = await GetStatusForSinglePartModel(directory);
                    models.Add(model);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error in GetSyncFolderStatus for a directory: {directory}", directory);
                }
            }

            foreach (var file in files)
            {
                try
                {

                    var model = await GetStatusForSinglePartModel(file);
                    models.Add(model);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error in GetSyncFolderStatus for a file: {file}", file);
                }
            }


            if (!string.IsNullOrEmpty(myCollectionsLocation))
                models.AddRange(GetCollections(myCollectionsLocation, isPublic));
            // IsBulkString is set from the display name, not the path: entries get "true" only
            // when name is "Bulk Files". GetSyncStatusAndModelCounts splits its counts on this
            // string.
            models.ForEach(m => m.IsBulkString = name == "Bulk Files" ? "true" : "false");
            return new SyncFolderStatus
            {
                Name = name,
                Path = fullPath,
                Models = models.OrderByDescending(m => m.LastSyncTime).ToList()
            };
        }

        /// <summary>
        /// A single-part model kept in a folder has its sync rows under the model file in it.
        /// </summary>
        private string GetModelFilePath(string path)
        {
            // FirstOrDefault takes the first Geo file when several exist. A folder with no Geo
            // file, or a path that is not a directory, returns the input path unchanged.
            return _fileSystem.Directory.Exists(path)
                ? _fileSystem.Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).FirstOrDefault(f => _supportedFileTypeHelpers.GetFileType(f) == FileType.Geo) ?? path
                : path;
        }

        /// <summary>
        /// Builds one status entry for a loose file or a single-part model folder. A folder is
        /// resolved to its single Geo file at any depth. No Geo file gives a null path and
        /// NotSupported, and more than one makes SingleOrDefault throw. A loose file is used as it
        /// is, so a supported but non-Geo file also reports NotSupported.
        /// </summary>
        private async Task<SyncedModelStatus> GetStatusForSinglePartModel(string fullPath)
        {
            var modelFullPath = _fileSystem.Directory.Exists(fullPath) ? _fileSystem.Directory.GetFiles(fullPath, "*.*", SearchOption.AllDirectories).SingleOrDefault(f => _supportedFileTypeHelpers.GetFileType(f) == FileType.Geo) : fullPath;

            FileType fileType;
            if (modelFullPath != null)
                fileType = _supportedFileTypeHelpers.GetFileType(modelFullPath);
            else
                fileType = FileType.Unsupported;

            var name = _fileHelpers.GetModelNameFromFileSystemEntity(fullPath);
            string status;
            DateTime? lastSyncTime = null;
            long? modelId = null;
            if (fileType == FileType.Geo)
            {
                // Look up in the local database (Hash or Path)
                var lastSync = await _syncedFilesRepository.GetLastSyncStatus(modelFullPath);

                // The model record is matched by the entry path, which is the folder for folder
                // models, while the sync row above is looked up by the Geo file path.
                var modelInDb = _syncedModelsRepository.FindByLocalFile(fullPath);
                // While sync is paused, anything not yet Uploaded shows Paused; otherwise the
                // stored status is used, or Pending when no row exists. For example, paused with a
                // Queued row gives "Paused", paused with an Uploaded row gives "Uploaded", and
                // unpaused with no row gives "Pending".
                status =  (_fileSyncService.Paused && (lastSync == null || lastSync.SyncStatus != FileSyncStatus.Uploaded)? FileSyncStatus.Paused : lastSync?.SyncStatus ?? FileSyncStatus.Pending).ToString();
                // Only an Uploaded row yields a time; a row with any other status shows none, even
                // if it holds a SyncTime.
                lastSyncTime = lastSync?.SyncStatus == FileSyncStatus.Uploaded ? lastSync?.SyncTime : null; 
                modelId = modelInDb?.ModelId;
            }
            else
            {
                status = "NotSupported";
            }

            return new SyncedModelStatus
            {
                Name = name,
                Path = fullPath,
                Folder = Path.GetDirectoryName(fullPath),
                Status = status,
                LastSyncTime = lastSyncTime,
                ModelId = modelId
            };
        }

        /// <summary>
        /// Each direct child of the collections folder is one collection. Deeper folders are not
        /// listed on their own, because GetCollectionModels scans a collection recursively as a
        /// whole.
        /// </summary>
        private IEnumerable<SyncedModelStatus> GetCollections(string folderPath, bool isPublic)
        {
            List<SyncedModelStatus> models = new List<SyncedModelStatus>();
            var childDirectories = Directory.GetDirectories(folderPath);
            foreach (var directory in childDirectories)
            {
                models.AddRange(GetCollectionModels(directory, isPublic));
            }

            return models;
        }

        /// <summary>
        /// Returns at most one entry. There is none when the folder holds no supported file at any
        /// depth, and NotSupported when supported files exist but none is Geo. Otherwise the
        /// entry's status comes from the collection row matched by directory and privacy. Unlike
        /// single models, LastSyncTime is taken from that row whatever its status.
        /// </summary>
        private IEnumerable<SyncedModelStatus> GetCollectionModels(string folderPath, bool isPublic)
        {
            List<SyncedModelStatus> models = new List<SyncedModelStatus>();
            var supportedFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(_supportedFileTypeHelpers.IsFileTypeSupported).ToList();
            if (supportedFiles.Any())
            {
                var directoryInfo = new DirectoryInfo(folderPath);
                var hasGeometryFile = supportedFiles.Any(f => _supportedFileTypeHelpers.GetFileType(f) == FileType.Geo);

                // Look up in the local database (Hash or Path)
                if (hasGeometryFile)
                {
                    var collectionInDb = _syncedModelCollectionsRepository.FindByLocalDirectoryAndPrivacy(folderPath, isPublic);
                    // Same paused-first rule as for single models: Paused unless the row is
                    // Uploaded, otherwise the row's status, or Pending when no row exists.
                    var status = _fileSyncService.Paused && (collectionInDb == null || collectionInDb.Status != FileSyncStatus.Uploaded) ? FileSyncStatus.Paused : collectionInDb?.Status ?? FileSyncStatus.Pending;
                    models.Add(new SyncedModelStatus
                    {
                        Name = directoryInfo.Name,
                        Path = folderPath,
                        Folder = folderPath,
                        Status = status.ToString(),
                        LastSyncTime = collectionInDb?.LastSyncTime,
                        ModelId = collectionInDb?.ModelId
                    });
                }
                else
                {
                    models.Add(new SyncedModelStatus
                    {
                        Name = directoryInfo.Name,
                        Path = folderPath,
                        Folder = folderPath,
                        Status = "NotSupported",
                        LastSyncTime = null,
                        ModelId = null
                    });
                }
            }

            return models;
        }

        /// <summary>
        /// Returns an empty SyncStatuses list, not null, when there is no user or no settings, so
        /// callers can enumerate it without a null check. Otherwise both folders are always
        /// represented, an unset one by a placeholder holding only a Name. The two are then merged
        /// into a single "Sync files" folder whose Path is taken from the private entry.
        /// </summary>
        private async Task<SyncClientStatus> GetSyncStatusUpdate(bool deep)
        {
            var user = _userRepository.GetCurrentUser();
            if (user == null)
            {
                return new SyncClientStatus { SyncStatuses = new List<SyncFolderStatus>(), LastSyncTime = null };
            }

            var settings = _userSettingsRepository.GetUserSettings(user);
            if (settings == null)
            {
                return new SyncClientStatus { SyncStatuses = new List<SyncFolderStatus>(), LastSyncTime = null };
            }

            List<SyncFolderStatus> syncStatuses = new List<SyncFolderStatus>();
            if (!string.IsNullOrWhiteSpace(settings.PrivateSyncDirectory))
                syncStatuses.Add(await GetSyncFolderStatus(settings.PrivateSyncDirectory, "Private Files", false));
            else
                syncStatuses.Add(new SyncFolderStatus { Name = "Private Files" });

            if (!string.IsNullOrWhiteSpace(settings.PublicSyncDirectory))
                syncStatuses.Add(await GetSyncFolderStatus(settings.PublicSyncDirectory, "Public Files", true));
            else
                syncStatuses.Add(new SyncFolderStatus { Name = "Public Files" });
            // The summary repository is read only for deep requests; with deep=false, LastSyncTime
            // stays null.
            var lastSyncUpdate = deep ? _syncSummaryRepository.LastStatus() : null;
            var allSyncStatus = new SyncFolderStatus
            {
                Name = "Sync files",
                Path = syncStatuses.First().Path,
                Models = syncStatuses.SelectMany(s => s.Models).ToList(),
            };
            return new SyncClientStatus()
            {
                SyncStatuses = new List<SyncFolderStatus>() { allSyncStatus },
                LastSyncTime = lastSyncUpdate?.Timestamp
            };
        }

        private async Task<(SyncClientStatus, SyncedModelCounts)> GetSyncStatusAndModelCounts(bool deep)
        {
            var syncStatus = await GetSyncStatusUpdate(deep);
            // Placeholder folders for unset directories keep the empty Models list they start
            // with, so they count as empty here.
            var models = syncStatus.SyncStatuses.SelectMany(s => s.Models ?? Enumerable.Empty<SyncedModelStatus>()).ToList();
            // ModelsSynced counts every supported non-bulk entry whatever its status, and
            // FilesSyncing counts those of them not yet Uploaded. For example, non-bulk statuses
            // Uploaded, Pending, Paused and NotSupported give ModelsSynced 3 and FilesSyncing 2.
            // The bulk counts apply the same tests to entries whose IsBulkString is "true".
            var counts = new SyncedModelCounts
            {
                ModelsSynced = models.Where(s => s.Status != "NotSupported" && s.IsBulkString == "false").Count(),
                FilesSyncing = models.Where(s => s.Status != "Uploaded" && s.Status != "NotSupported" && s.IsBulkString == "false").Count(),
                BulkModelsSynced = models.Where(s => s.Status != "NotSupported" && s.IsBulkString == "true").Count(),
                BulkFilesSyncing = models.Where(s => s.Status != "Uploaded" && s.Status != "NotSupported" && s.IsBulkString == "true").Count()
            };
            return (syncStatus, counts);
        }

        /// <summary>
        /// Coalesces overlapping requests. If a send is running, the caller only sets _skipped and
        /// returns. When the running send ends, it clears the flags under the lock and sends once
        /// more if anything was skipped. Several skipped requests therefore collapse into one extra
        /// send that reads the current state: overlapping requests A, B and C produce two sends, A
        /// and then one repeat for B and C.
        /// </summary>
        private async Task SendSyncFileStatusUpdate()
        {
            var resend = false;
            _logger.LogInformation("Starting send sync file status update");
            lock (_sendingLock)
            {
                if (_sending)
                {
                    _logger.LogInformation("Skipping send sync file status update");
                    _skipped = true;
                    return;
                }
                _sending = true;
            }
            try
            {
                // First() throws when no window exists; the exception is logged below, and finally
                // still resets the flags.
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
          
                var (syncStatus, modelCounts) = await GetSyncStatusAndModelCounts(true);
                // The status and the counts come from the same pass, so the two messages agree
                // with each other.
                Electron.IpcMain.Send(mainWindow, "sync-status-update", JsonConvert.SerializeObject(syncStatus));
                Electron.IpcMain.Send(mainWindow, "synced-model-count", JsonConvert.SerializeObject(modelCounts));
                _logger.LogInformation("Ending send sync file status update");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending sync file status update");
            }
            finally
            {
                lock (_sendingLock)
                {
                    _sending = false;
                    resend = _skipped;
                    _skipped = false;
                }
            }
            // The repeat starts after _sending has been cleared, so it takes the normal path; a
            // request arriving during the repeat sets _skipped again and causes one more repeat.
            if (resend)
            {
                await SendSyncFileStatusUpdate();
            }
        }

    }
}
