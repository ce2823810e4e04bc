/*
 * Drains a queue of changed model file and folder paths on a repeating timer, uploads each one and
 * records its sync state in local repositories. Other code adds paths through AddModelToBeSynced,
 * and StartAsync wires the timer so every tick calls ProcessFileChangedQueue, which takes a
 * snapshot of the queued keys and handles each path in turn. For each path it collects the files,
 * writes InProgress file records, reconciles the existing model or collection record, calls
 * SyncModelAsync, then writes Uploaded or Error records and finally one sync summary.
 * _syncInProgress, _lastSyncStarted and Paused are shared between ticks and the pause and
 * upload-button methods, and they decide whether a tick runs, waits or stops early.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO.Abstractions;
using TortaRia.Attachments;
using TortaRia.FileUpload;
using TortaRia.FileUpload.Exceptions;
using TortaRia.FileUpload.ResponseModels;
using TortaRia.ModelQuery;
using TortaRia.System;
using RenviRen.Helpers;
using RenviRen.Models;
using RenviRen.Wrappers;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.Services
{
    public partial class FileSyncService : IHostedService, IFileSyncService, IDisposable
    {
        private readonly ILogger<FileSyncService> _logger;
        private readonly IFileUploadClient _fileUploadClient;
        private readonly IUserRepository _userRepository;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly Common.Configuration.FileSyncConfigurationModel _fileSyncConfiguration;
        private readonly Common.Configuration.FeatureFlagConfigurationModel _featureFlagConfiguration;
        private readonly ISyncSummaryRepository _syncSummaryRepository;
        private readonly ISyncedModelsRepository _syncedModelsRepository;
        private readonly ISyncedModelCollectionsRepository _syncedModelCollectionsRepository;
        private readonly ISyncedFilesRepository _syncedFilesRepository;
        private readonly IChangedFilesRepository _changedFilesRepository;
        private readonly IEventsClient _eventsClient;
        private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
        private readonly IAttachmentsClient _attachmentsClient;
        private readonly IModelQueryClient _garrinexClient;
        /// <summary>
        /// Pending work keyed by model file or folder path, with the value holding the isPublic
        /// flag. Because the keys are unique, queuing the same path twice before a pass leaves one
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<string,bool> _modelFileSystemPathsToSync = new ();
        private readonly ITimerWrapper _timer;
        private readonly IFileSystem _fileSystem;
        private readonly FileHelpers _fileHelpers;
        private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
        private readonly CollectionsHelpers _collectionsHelpers;
        private readonly IBulkUploadResumeRepository _bulkUploadResumeRepository;
        /// <summary>
        /// Set for the length of one pass over the queue. Ticks that arrive meanwhile see it and
        /// return without touching the queue, and EnableUploadButton refuses to enable while it is
        /// true.
        /// </summary>
        private bool _syncInProgress;
        /// <summary>
        /// Start time of the last pass that actually had paths to sync. Passes that find the queue
        /// empty leave it unchanged, so only real syncs start the quiet period.
        /// </summary>
        private DateTime? _lastSyncStarted;
        private DateTime? _lastHeartbeat;
        /// <summary>
        /// Catalogue rows set through SetCurrentCsv. They are read only to find the model name for
        /// the bulk progress message.
        /// </summary>
        private List<BulkUploadCatalogueCsv> _currentCsv = new List<BulkUploadCatalogueCsv>();
        /// <summary>
        /// Shown as the model count in the bulk progress message. Only SetBulkUploadModelCount
        /// changes it, so it is not counted down as models finish.
        /// </summary>
        private int _bulkUploadModelCount = 0;
        /// <summary>
        /// Checked before each queued path and in EnableUploadButton. While true, a pass stops
        /// before the next path and the upload button is not re-enabled.
        /// </summary>
        public bool Paused { get; set; } = false;

        /// <summary>
        /// Only stores the injected dependencies. Nothing runs until StartAsync attaches the timer
        /// handler.
        /// </summary>
        public FileSyncService(
            ILogger<FileSyncService> logger,
            IFileUploadClient fileUploadClient,
            IUserRepository userRepository,
            ISyncSummaryRepository syncSummaryRepository,
            ISyncedModelsRepository syncedModelsRepository,
            ISyncedModelCollectionsRepository syncedModelCollectionsRepository,
            Common.Configuration.FileSyncConfigurationModel fileSyncConfiguration,
            Common.Configuration.FeatureFlagConfigurationModel featureFlagConfiguration,
            ISyncedFilesRepository syncedFilesRepository,
            IChangedFilesRepository changedFilesRepository,
            IEventsClient eventsClient,
            IFileSyncAnalyticsService fileSyncAnalyticsService,
            IAttachmentsClient attachmentsClient,
            ITimerWrapper timer,
            IFileSystem fileSystem,
            FileHelpers fileHelpers,
            IUserSettingsRepository userSettingsRepository,
            SupportedFileTypeHelpers supportedFileTypeHelpers,
            CollectionsHelpers collectionsHelpers,
            IBulkUploadResumeRepository bulkUploadResumeRepository,
            IModelQueryClient garrinexClient
        )
        {
            _logger = logger;
            _fileUploadClient = fileUploadClient;
            _userRepository = userRepository;
            _userSettingsRepository = userSettingsRepository;
            _fileSyncConfiguration = fileSyncConfiguration;
            _featureFlagConfiguration = featureFlagConfiguration;
            _syncSummaryRepository = syncSummaryRepository;
            _syncedModelsRepository = syncedModelsRepository;
            _syncedModelCollectionsRepository = syncedModelCollectionsRepository;
            _syncedFilesRepository = syncedFilesRepository;
            _changedFilesRepository = changedFilesRepository;
            _eventsClient = eventsClient;
            _fileSyncAnalyticsService = fileSyncAnalyticsService;
            _attachmentsClient = attachmentsClient;
            _timer = timer;
            _fileSystem = fileSystem;
            _fileHelpers = fileHelpers;
            _supportedFileTypeHelpers = supportedFileTypeHelpers;
            _collectionsHelpers = collectionsHelpers;
            _bulkUploadResumeRepository = bulkUploadResumeRepository;
            _garrinexClient = garrinexClient;
        }
        public Task StartAsync(CancellationToken stoppingToken)
        {
            try
            {
                _logger.LogTrace("Starting File Sync Loop");

                // The timer repeats with an interval of 5000. Each Elapsed event runs an async
                // lambda that returns to the timer at its first await, so a new tick can start
                // while an earlier pass is still running. _syncInProgress guards against this.
                _timer.Interval = 5000;
                _timer.AutoReset = true;
                _timer.Elapsed += async (_, _) => await ProcessFileChangedQueue();
                _timer.Enabled = true;

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error starting the file sync service");
                throw;
            }
        }

        /// <summary>
        /// Only disables the timer. A pass that is already running carries on to its end, and
        /// queued paths stay in the dictionary.
        /// </summary>
        public Task StopAsync(CancellationToken stoppingToken)
        {
            try
            {
                _logger.LogTrace("Stopping File Sync Loop");
                if (_timer != null)
                    _timer.Enabled = false;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error stopping the file sync service");
                throw;
            }
        }

        /// <summary>
        /// TryAdd ignores a path that is already queued, so the first isPublic value wins. For
        /// example, adding "C:/m/a.stl" as public and then as private before a pass leaves it
        /// public.
        /// </summary>
        public void AddModelToBeSynced( string fileSystemEntityPath, bool isPublicFile)
        {
            _modelFileSystemPathsToSync.TryAdd(fileSystemEntityPath,isPublicFile);
        }


        public void Dispose()
        {
            // Disposing the timer also stops further ticks. Calling StopAsync first is not
            // required.
            _logger.LogTrace("Disposing of {service}", nameof(FileSyncService));
            _timer?.Dispose();
        }

        /// <summary>
        /// Flattens a model description tree in pre-order: the node first, then each sub-tree in
        /// order. Subs must not be null on any node, because the foreach would throw.
        /// </summary>
        private static void CrawlSubs(List<ModelDescriptionEntry> flatList, ModelDescriptionEntry modelDescription)
        {
            flatList.Add(modelDescription);
            foreach (var subItem in modelDescription.Subs)
            {
                CrawlSubs(flatList, subItem);
            }
        }
        /// <summary>
        /// Flattens nested parts depth-first, adding each part before its children. Unlike
        /// CrawlSubs it skips a null Parts list, so leaf parts may leave it unset.
        /// </summary>
        private static void GetChildparts(List<GetModelParts> flatPartsList, List<GetModelParts> modelParts)
        {
            foreach (var part in modelParts)
            {
                flatPartsList.Add(part);
                if (part.Parts != null) { GetChildparts(flatPartsList, part.Parts); }
            }
        }

        /// <summary>
        /// Builds a JSON object of the form {"event_name": ..., "properties": {"hasclient": true,
        /// "bulkclient": syncing}}. Anonymous-type member names become the JSON keys unchanged.
        /// </summary>
        private static JObject CreateTetherEvent(bool syncing)
        {
            return JObject.FromObject(new
            {
                event_name = "Page Loaded - MyGarrinex",
                properties = new { hasclient = true, bulkclient = syncing }
            });
        }

        /// <summary>
        /// Same shape as the tether event, but without hasclient. bulkclient carries the syncing
        /// flag.
        /// </summary>
        private static JObject CreateHeartbeatEvent(bool syncing)
        {
            return JObject.FromObject(new
            {
                event_name = "renviren - heartbeat",
                properties = new { bulkclient = syncing }
            });
        }

        /// <summary>
        /// Disables the button at once, but a running pass only sees Paused before its next path,
        /// so the path being uploaded still finishes.
        /// </summary>
        public bool PauseButtonPressed()
        {
            _logger.LogDebug("Paused uploading due to pause button being pressed.");
            DisableUploadButton();
            Paused = true;
            return Paused;
        }

        /// <summary>
        /// Does not re-enable the upload button itself. That happens in the finally block of the
        /// next pass that gets past the early checks, through EnableUploadButton, once the queue is
        /// empty.
        /// </summary>
        public bool UnpauseButtonPressed()
        {
            _logger.LogDebug("Unpaused uploading due to unpause button being pressed");
            Paused = false;
            return Paused;
        }

        /// <summary>
        /// Removes the prefix from a string if the string starts with the prefix
        /// </summary>
        /// <param name="stringWithPrefix"> string containing prefix and the rest of the string </param>
        /// <param name="prefix"> the prefix to slice off </param>
        /// <returns> string without prefix </returns>
        private static string RemovePrefixFromString(string stringWithPrefix, string prefix)
        {
            // IndexOf finds the first occurrence anywhere in the string, not only at the start,
            // and that occurrence is removed. For example, "root/a/root" with prefix "/a" gives
            // "root/root". An empty prefix is found at index 0, and Remove(0, 0) returns the input
            // unchanged.
            var idx = stringWithPrefix.IndexOf(prefix);
            return idx < 0
                ? stringWithPrefix
                : stringWithPrefix.Remove(idx, prefix.Length);
        }

        private async Task ProcessFileChangedQueue()
        {
            // The flush task is discarded, not awaited, so the pass does not wait for analytics to
            // be sent. Any failure of the flush is not observed here.
            _ = _fileSyncAnalyticsService.FlushAsync();
            // These early returns come before the try block, so the finally block does not run.
            // The flag and the upload button are left as the running pass set them.
            if (_syncInProgress)
            {
                _logger.LogDebug("Previous Sync in progress, skipping");
                CheckInWithGarrinex(true);
                return;
            }
            // Quiet-period check against the last real pass start. For example, with
            // QuietPeriodInSeconds at 30 and the last start 12 seconds ago, the tick returns. A
            // tick 31 seconds after the start goes on.
            if (_lastSyncStarted != null)
            {
                var durationSinceLastSync = DateTime.Now - _lastSyncStarted.Value;
                if (durationSinceLastSync.TotalSeconds < _fileSyncConfiguration.QuietPeriodInSeconds)
                {
                    _logger.LogTrace("Last sync was {duration} seconds ago, waiting until {quiet} seconds have passed",
                        durationSinceLastSync.TotalSeconds,
                        _fileSyncConfiguration.QuietPeriodInSeconds
                    );
                    return;
                }
            }

            try
            {
                _syncInProgress = true;
                CheckInWithGarrinex(false);
                _logger.LogTrace("Processing file change queue");
                // Keys returns a snapshot of the current keys. Paths queued after this point wait
                // for a later pass, even if they are queued while this pass is running.
                var filePathsToSync = _modelFileSystemPathsToSync.Keys;
                var filePathsToSyncList = new List<string>(filePathsToSync.Count);
                filePathsToSyncList.AddRange(filePathsToSync);

                // The return still runs the finally block, so an empty queue clears
                // _syncInProgress and may re-enable the upload button.
                if (filePathsToSyncList.Count == 0)
                {
                    _logger.LogDebug("No files changed, skipping");
                    return;
                }

                DisableUploadButton();
                // Set only once there is work, so the quiet period counts from the start of the
                // last pass that synced something.
                _lastSyncStarted = DateTime.Now;
                _logger.LogDebug("Syncing {fileCount} files changed since last sync", filePathsToSyncList.Count);
                var lastSync = _syncSummaryRepository.LastStatus();
                if (lastSync != null)
                    _logger.LogDebug("Last status at {lastSyncTimestamp}: {lastSyncStatus}", lastSync.Timestamp, lastSync.Status);
                // Only the most recent exception is kept. If several paths fail, the summary
                // records only the last one.
                Exception? lastError = null;
                var currentUser = _userRepository.GetCurrentUser();
                // The settings may be null. Every use below goes through ?. so that a missing
                // settings record counts as having no bulk upload directory.
                var userSettings = _userSettingsRepository.GetUserSettings(currentUser); 

                foreach (var filePath in filePathsToSyncList)
                {
                    // A pause returns out of the whole pass. Paths not yet reached stay queued for
                    // a later pass, and no sync summary is written for this one.
                    if (Paused)
                    {
                        _logger.LogDebug("Syncing paused, skipping");
                        return;
                    }

                    // The path leaves the queue before it is processed. A path that then fails is
                    // not queued again and comes back only if something adds it anew.
                    _modelFileSystemPathsToSync.TryRemove(filePath, out var isPublic);
                    var fileData = new FilePathAndIsCollection
                    {
                        OriginalPathKey = filePath,
                        ModelAndPathData = _collectionsHelpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(filePath),
                    };

                    var isBulk = false;
                    if (string.IsNullOrEmpty(userSettings?.BulkUploadDirectory))
                    {
                        _logger.LogTrace("User does not have a bulk upload directory configured");
                    }
                    // A path counts as bulk only when a bulk upload directory is set and the model
                    // path lies under it. The message shows the model name of the first CSV
                    // entry whose FilePath matches the path exactly, and it is empty when nothing
                    // matches.
                    if (!string.IsNullOrEmpty(userSettings?.BulkUploadDirectory) && fileData.ModelAndPathData.ModelFileSystemEntityPath.IsSubPathOf(userSettings.BulkUploadDirectory))
                    {
                        isBulk = true;
                        var bulkUploadMessage = $"Uploading {_bulkUploadModelCount} models: {_currentCsv.Where(entry => entry.FilePath == fileData.ModelAndPathData.ModelFileSystemEntityPath).Select(entry => entry.ModelName).FirstOrDefault()}...";
                        ShowBulkUploadLogMessage(bulkUploadMessage);
                    }
                    else
                    {
                        ShowBulkUploadLogMessage(string.Empty);
                    }

                    var filesToSync = new List<FileToSync>();
                    try
                    {
                        // Get all the files within the directory or the single file
                        if (fileData.ModelAndPathData.IsModelPathADirectory)
                        {
                            // Every file in the folder tree is read, except files whose path
                            // contains the sync metadata marker.
                            filesToSync = _fileSystem.Directory.EnumerateFiles(fileData.ModelAndPathData.ModelFileSystemEntityPath, "*.*", SearchOption.AllDirectories)
                                .Where(path => !path.Contains(FileSystemItemPropertyConstants.GarrinexSyncMetadataFileInDirectoryEndsWith))
                                .Select(CreateFileToSync)
                                .ToList();
                        }
                        // If the model path is a file, then load the file
                        else
                        {
                            // The bytes are hashed twice: once for the stored Hash and once to
                            // give the raw hash bytes that are Base64-encoded for Base64FileHash.
                            var fileBytes = _fileHelpers.ReadAllBytesNoLock(fileData.ModelAndPathData.ModelFileSystemEntityPath);
                            // An empty single file is skipped, and the pass goes on with the
                            // next path.
                            if (fileBytes.Length == 0) continue;
                            filesToSync = [
                                new FileToSync
                                {
                                    FilePath = fileData.ModelAndPathData.ModelFileSystemEntityPath,
                                    Contents = fileBytes,
                                    Hash = FileHelpers.ComputeFileHash(fileBytes),
                                    Base64FileHash = Convert.ToBase64String(FileHelpers.ComputeFileHashBytes(fileBytes)),
                                    FileType = _supportedFileTypeHelpers.GetFileType(fileData.ModelAndPathData.ModelFileSystemEntityPath),
                                },
                            ];
                        }

                        try
                        {

                            // The prune call removes this path's earlier records that were not
                            // uploads, then an Uploading record is written for every file before
                            // the upload starts.
                            foreach (var fileToSync in filesToSync)
                            {
                                // Each file is pruned and then given a new record, one file at a
                                // time, so a path ends with a single InProgress entry before the
                                // upload starts.
                                await _syncedFilesRepository.PruneNonUploadedSyncs(fileToSync.FilePath);
                                await _syncedFilesRepository.Add(new SyncedFile
                                {
                                    Path = fileToSync.FilePath,
                                    SyncStatus = FileSyncStatus.InProgress,
                                    SyncTime = DateTime.UtcNow,
                                    Filetype = fileToSync.FileType,
                                });
                            }

                            // Handles a path whose detected kind differs from its stored record,
                            // such as a folder now seen as a collection whose earlier record was a
                            // single model. The record of the old kind is deleted. ExistingModelId
                            // is assumed to be set whenever IsExistingModelACollection is set.
                            if (fileData.ModelAndPathData.IsExistingModelACollection != null
                                && ((fileData.ModelAndPathData.IsCollectionModel && fileData.ModelAndPathData.IsExistingModelACollection.Value is false)
                                || (fileData.ModelAndPathData.IsCollectionModel is false && fileData.ModelAndPathData.IsExistingModelACollection.Value)))
                            {
                                if (fileData.ModelAndPathData.IsCollectionModel && fileData.ModelAndPathData.IsExistingModelACollection.Value is false)
                                {
                                    _syncedModelsRepository.DeleteById(fileData.ModelAndPathData.ExistingModelId!.Value);
                                }
                                else if (fileData.ModelAndPathData.IsCollectionModel is false && fileData.ModelAndPathData.IsExistingModelACollection.Value)
                                {
                                    _syncedModelCollectionsRepository.DeleteById(fileData.ModelAndPathData.ExistingModelId!.Value);
                                }
                            }

                            // If the file has been deleted, just treat it as a file upload because Garrinex will disallow a delete
                            GetModelResponseModel? garrinexModel = null;
                            // If the server no longer has the model, the local record is dropped
                            // and garrinexModel stays null, so SyncModelAsync creates a new model.
                            // Any other exception from this call goes to the catch blocks below.
                            if (fileData.ModelAndPathData.ExistingModelId != null)
                            {
                                try
                                {
                                    // The model is fetched only when a local record holds an id.
                                    // Otherwise garrinexModel stays null, and SyncModelAsync
                                    // receives null for a path with no known model.
                                    garrinexModel = await _fileUploadClient.GetGarrinexModelAsync(currentUser.ApiToken, fileData.ModelAndPathData.ExistingModelId.Value);
                                }
                                catch (ModelNotFoundException)
                                {
                                    _logger.LogInformation("Model {modelId} used to exist but has been deleted on Garrinex, recreating as a new model", fileData.ModelAndPathData.ExistingModelId.Value);
                                    // Both record kinds are deleted for the id, because the kind
                                    // the stale id belonged to is not checked here.
                                    _syncedModelsRepository.DeleteById(fileData.ModelAndPathData.ExistingModelId.Value);
                                    _syncedModelCollectionsRepository.DeleteById(fileData.ModelAndPathData.ExistingModelId.Value);
                                }
                            }

                            //For Folders which are detected as collections, let's create a collection model, then update it after
                            if (garrinexModel != null && fileData.ModelAndPathData.IsCollectionModel)
                            {
                                var syncedFolder = new SyncedModelCollection
                                {
                                    ModelId = garrinexModel.Id,
                                    Path = fileData.ModelAndPathData.ModelFileSystemEntityPath,
                                    IsPublic = isPublic,
                                    LastSyncTime = DateTime.UtcNow,
                                    Status = FileSyncStatus.InProgress
                                };
                                _syncedModelCollectionsRepository.Upsert(syncedFolder);
                            }

                            // A null result ends the whole pass early. The files keep their
                            // Uploading status and no summary is written.
                            var syncModelResult = await SyncModelAsync(fileData.ModelAndPathData, filesToSync, isPublic, garrinexModel);
                            if (syncModelResult == null) return;

                            //Then We save the model AFTER the upload has been called.
                            if (fileData.ModelAndPathData.IsCollectionModel)
                            {
                                // Files are split by FileType into geo, image and reference lists.
                                // Any file of another type is left out of the stored collection
                                // record.
                                var geoFiles = filesToSync.Where(x => x.FileType == FileType.Geo).Select(x => new SyncedGeoFile()
                                {
                                    Path = x.FilePath,
                                    Md5Hash = x.Hash,
                                    Base64Md5Hash = x.Base64FileHash
                                }).ToList();

                                var attachmentFiles = filesToSync.Where(x => x.FileType == FileType.Image).Select(x => new SyncedAttachmentFile()
                                {
                                    Md5Hash = x.Hash,
                                    Path = x.FilePath
                                }).ToList();

                                var referenceFiles = filesToSync.Where(x => x.FileType == FileType.Reference).Select(x => new SyncedAttachmentFile()
                                {
                                    Md5Hash = x.Hash,
                                    Path = x.FilePath
                                }).ToList();

                                var syncedModelCollection = new SyncedModelCollection
                                {
                                    ModelId = syncModelResult.ModelId,
                                    Path = fileData.ModelAndPathData.ModelFileSystemEntityPath,
                                    IsPublic = isPublic,
                                    GeoFiles = geoFiles,
                                    ReferenceFiles = referenceFiles,
                                    AttachmentFiles = attachmentFiles,
                                    LastSyncTime = syncModelResult.LastSyncTime,
                                    Status = FileSyncStatus.Uploaded
                                };
                                
                                _syncedModelCollectionsRepository.Upsert(syncedModelCollection);
                            }
                            else
                            {
                                // Single throws unless there is exactly one Geo file. That
                                // exception reaches the inner catch, so every file of the path is
                                // marked Error.
                                var syncedModel = new SyncedModel
                                {
                                    ModelId = syncModelResult.ModelId,
                                    Hash = filesToSync.Single(x => x.FileType == FileType.Geo).Hash,
                                    Path = fileData.ModelAndPathData.ModelFileSystemEntityPath
                                };

                                _syncedModelsRepository.Upsert(syncedModel);
                            }

                            // Record Successful Sync
                            foreach (var fileToSync in filesToSync)
                            {
                                // The record is added after the InProgress record, so both stay.
                                // ChangedFile keeps the uploaded hash for each path, which other
                                // code can compare with later contents.
                                await _syncedFilesRepository.Add(new SyncedFile
                                {
                                    Path = fileToSync.FilePath,
                                    SyncStatus = FileSyncStatus.Uploaded,
                                    SyncTime = DateTime.UtcNow,
                                    Filetype = fileToSync.FileType
                                });

                                await _changedFilesRepository.Upsert(new ChangedFile
                                {
                                    Path = fileToSync.FilePath,
                                    Md5Hash = fileToSync.Hash
                                });
                            }

                            // The bulk resume entry for this model path is deleted on success here
                            // and also on failure in the catch block. Only a path that never
                            // reaches either block keeps its entry.
                            if (isBulk)
                            {
                                await _bulkUploadResumeRepository.Delete(new BulkUploadResume
                                {
                                    UserId = currentUser.Id,
                                    FilePath = fileData.ModelAndPathData.ModelFileSystemEntityPath
                                });
                            }
                            _logger.LogInformation("Saved model with model id {modelId} at path {modelPath}", syncModelResult.ModelId, fileData.ModelAndPathData.ModelFileSystemEntityPath);
                        }
                        catch (Exception)
                        {
                            // Error records are written for the files collected before the
                            // failure. If the failure was in reading the files, the list may be
                            // empty and no file records are written.
                            foreach (var fileToSync in filesToSync)
                            {
                                await _syncedFilesRepository.Add(new SyncedFile
                                {
                                    Path = fileToSync.FilePath,
                                    SyncStatus = FileSyncStatus.Error,
                                    SyncTime = DateTime.UtcNow,
                                    Filetype = fileToSync.FileType
                                });
                            }
                            if (isBulk)
                            {
                                await _bulkUploadResumeRepository.Delete(new BulkUploadResume
                                {
                                    UserId = currentUser.Id,
                                    FilePath = fileData.ModelAndPathData.ModelFileSystemEntityPath
                                });
                            }
                            throw; // rethow to send to outter catch
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are contained per path. The loop goes on with the next path,
                        // and the analytics record takes its file names and total byte size from
                        // whatever files were collected.
                        _logger.LogWarning(ex, "Error syncing {modelPath}", fileData.ModelAndPathData.ModelFileSystemEntityPath);
                        lastError = ex;

                        _fileSyncAnalyticsService.RecordFileUploadError(new FileUploadErrorContainer
                        {
                            EventType = "Sync Client - Sync Error",
                            Source = ex.StackTrace,
                            ExceptionString = ex.ToString(),
                            FileExtension = _fileSystem.Path.GetExtension(fileData.ModelAndPathData.ModelFileSystemEntityPath),
                            FileNames = filesToSync.Select(f => f.FilePath).ToList(),
                            FileSize = filesToSync.Sum(f => f.Contents.LongLength),
                            IsPublic = isPublic,
                            IsCollection = fileData.ModelAndPathData.IsCollectionModel
                        });
                    }
                }

                // Writes exactly one summary per finished pass: Failure with the last error if any
                // path failed, otherwise Success unless a pause was requested after the last path
                // check.
                if (lastError != null)
                {
                    _syncSummaryRepository.Add(SyncSummary.Failure(lastError));
                }
                else
                {
                    if (!Paused)
                    {
                        _syncSummaryRepository.Add(SyncSummary.Success());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error syncing");
            }
            finally
            {
                // Runs on every exit from the try block, including the pause and null-result
                // returns, so the next tick can start a pass. EnableUploadButton then applies its
                // own conditions.
                _syncInProgress = false;
                EnableUploadButton();
            }
        }

        public List<BulkUploadCatalogueCsv> GetCurrentCsv()
        {
            // Returns the stored list itself, not a copy, so changes a caller makes to it show up
            // in later progress messages.
            return this._currentCsv;
        }

        public void SetCurrentCsv(List<BulkUploadCatalogueCsv> currentCsv)
        {
            this._currentCsv = currentCsv;
        }

        public void SetBulkUploadModelCount(int value)
        {
            this._bulkUploadModelCount = value;
        }

        public void EnableUploadButton()
        {
            try
            {
                // The button is enabled only when nothing is queued, no pass is running and the
                // sync is not paused. Otherwise the call does nothing, and the button stays
                // disabled until a later call finds all three conditions true.
                if (this._modelFileSystemPathsToSync.IsEmpty && !this._syncInProgress && !this.Paused)
                {
                    // First throws when no browser window exists. The catch below logs this, so
                    // the call fails quietly and the sync is not affected.
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "bulk-upload-send-enable-upload-button");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling bulk-upload-send-enable-upload-button event");
            }
        }
        public void DisableUploadButton()
        {
            try
            {
                // Unlike EnableUploadButton, this has no conditions. It is sent at the start of
                // every pass that has work and on every pause.
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                Electron.IpcMain.Send(mainWindow, "bulk-upload-send-disable-upload-button");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling bulk-upload-send-disable-upload-button event");
            }
        }

        public bool GetSyncInProgress()
        {
            // Reads the same flag that ticks check, so it is true from the start of a pass until
            // its finally block runs.
            return this._syncInProgress;
        }
    }
}
