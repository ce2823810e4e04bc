/*
 * Runs as a hosted background job that, every three minutes, removes downloaded models from disk
 * once the user no longer has them saved. StartAsync wires a repeating timer to
 * CleanUpDownloadedModels. Each pass needs a logged-in user with a downloads directory. It reads
 * the local download records marked for deletion and asks the saved-models client for the ids
 * still saved. It then deletes the file or directory of each record whose model is gone, and
 * stamps and writes the record back through the download requests repository. The
 * _cleanUpInProgress flag makes overlapping ticks return at once, and each pass that runs ends by
 * disabling the timer through StopAsync.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using System.Timers;
using Common.Configuration;
using TortaRia.SavedModels;
using RenviRen.Wrappers;
using EvvoVex.Repositories;

namespace RenviRen.Services
{
    public class SavedModelsDownloadCleanUpService : IHostedService, IDisposable
    {
        private readonly ILogger<SavedModelsDownloadService> _logger;
        private readonly IUserRepository _userRepository;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly ISavedModelsClient _savedModelsClient;
        private readonly ITimerWrapper _timer;
        private readonly IFileSystem _fileSystem;
        private readonly IDownloadModelRequestsRepository _downloadModelRequestsRepository;
        private readonly IZipFileWrapper _zipFileWrapper;
        private readonly DownloadSavedModelsConfigurationModel _configurationModel;
        private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
        /// <summary>
        /// True from the start of a pass until its finally block; a tick that finds it set returns
        /// without touching the disk or any record.
        /// </summary>
        private bool _cleanUpInProgress;

        public SavedModelsDownloadCleanUpService(
            ILogger<SavedModelsDownloadService> logger,
            IUserRepository userRepository,
            ITimerWrapper timer,
            IFileSystem fileSystem,
            IUserSettingsRepository userSettingsRepository,
            ISavedModelsClient savedModelsClient,
            IDownloadModelRequestsRepository downloadModelRequestsRepository,
            IZipFileWrapper zipFileWrapper,
            DownloadSavedModelsConfigurationModel configurationModel,
            IFileSyncAnalyticsService fileSyncAnalyticsService)
        {
            _logger = logger;
            _userRepository = userRepository;
            _timer = timer;
            _fileSystem = fileSystem;
            _userSettingsRepository = userSettingsRepository;
            _savedModelsClient = savedModelsClient;
            _downloadModelRequestsRepository = downloadModelRequestsRepository;
            _zipFileWrapper = zipFileWrapper;
            _configurationModel = configurationModel;
            _fileSyncAnalyticsService = fileSyncAnalyticsService;
        }

        public Task StartAsync(CancellationToken stoppingToken) {
            try
            {
                _logger.LogTrace("Starting Saved Models Download Clean Up Loop");
                // Three minutes gives an interval of 180000 ms; with AutoReset the Elapsed event
                // keeps repeating at that spacing until Enabled is cleared.
                _timer.Interval = TimeSpan.FromMinutes(3).TotalMilliseconds;
                _timer.AutoReset = true;
                // Elapsed handlers are async void, so any exception that escapes
                // CleanUpDownloadedModels is not observed by the host; the method catches
                // everything itself.
                _timer.Elapsed += async (_, _) => await CleanUpDownloadedModels();
                _timer.Enabled = true;
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Error starting the saved models download clean up service");
                throw;
            }
        }

        public Task StopAsync(CancellationToken stoppingToken) {
            try
            {
                _logger.LogTrace("Stopping Saved Models Download clean up Loop");
                // A null check keeps StopAsync usable from the finally block of
                // CleanUpDownloadedModels as well as from the host.
                if (_timer != null)
                {
                    _timer.Enabled = false;
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Error stopping the saved models download clean up service");
                throw;
            }
        }

        public void Dispose() {
            _logger.LogTrace("Disposing of {service}", nameof(SavedModelsDownloadService));
            _timer?.Dispose();
        }

        private async Task CleanUpDownloadedModels() {
            // This early return sits outside the try, so it does not reach the finally block that
            // clears the flag and disables the timer.
            if (_cleanUpInProgress)
            {
                _logger.LogDebug("Previous delete loop in progress, skipping");
                return;
            }

            try
            {
                _cleanUpInProgress = true;
                _logger.LogTrace("Processing user saved models to clean up");
                // With no current user or no downloads directory the pass ends early, but it still
                // goes through the finally block below.
                var user = _userRepository.GetCurrentUser();
                if (user == null)
                {
                    _logger.LogTrace("No user is logged in to clean up models for, skipping");
                    return;
                }

                var userSettings = _userSettingsRepository.GetUserSettings(user);
                // The ?. means a null settings object is handled the same way as an empty
                // DownloadsDirectory.
                if (string.IsNullOrEmpty(userSettings?.DownloadsDirectory))
                {
                    _logger.LogTrace("User does not have a downloads directory configured, skipping");
                    return;
                }
                else
                {
                    // The service is only queried for the saved IDs when there are local records
                    // to act on.
                    var downloadRequestResults = _downloadModelRequestsRepository.GetModelsToDelete();

                    if (downloadRequestResults.Any())
                    {
                        // If this call throws, the outer catch logs it and no record is touched in
                        // this pass.
                        var savedModelIds = await _savedModelsClient.GetSavedModelIdsAsync(user.ApiToken);
                        // A HashSet makes each Contains check below a constant-time lookup instead
                        // of a scan of the whole list for every record.
                        var savedModelIdSet = savedModelIds.ToHashSet();

                        foreach(var model in downloadRequestResults)
                        {
                            // The list holds the ids the user still has saved (saved-models/ids),
                            // so files are removed only for records whose ModelId is absent from
                            // it; records of models still saved are left unprocessed.
                            if (!savedModelIdSet.Contains(model.ModelId))
                            {
                                try
                                {
                                    var modelPath = model.DownloadPath;

                                    // DownloadPath may name a directory, as for an extracted zip,
                                    // or a single file. A path that is neither is left alone, and
                                    // the record is still stamped below.
                                    if (_fileSystem.Directory.Exists(modelPath)) {
                                        var contents = _fileSystem.Directory.GetFiles(modelPath);

                                        // More than 100 top-level files makes the pass report the
                                        // model to analytics and leave the directory as it is; 100
                                        // or fewer are deleted one by one.
                                        if (contents.Length > 100) {
                                            _fileSyncAnalyticsService.RecordWouldNotDeleteModel(model.ModelId);
                                        } else  {
                                            foreach (var file in contents)
                                            {
                                                _fileSystem.File.Delete(file);
                                            }
                                        
                                            // GetFiles lists only top-level files, so
                                            // subdirectories survive the loop above. The directory
                                            // itself is removed only once it holds neither files
                                            // nor subdirectories. For example, a folder with three
                                            // files and one subfolder loses the three files but
                                            // keeps the folder.
                                            if (_fileSystem.Directory.GetFiles(modelPath).Length == 0
                                                && _fileSystem.Directory.GetDirectories(modelPath).Length == 0) 
                                            {
                                                _fileSystem.Directory.Delete(modelPath);
                                            }
                                        }
                                    }
                                    else if (_fileSystem.File.Exists(modelPath))
                                    {
                                        _fileSystem.File.Delete(modelPath);
                                    }

                                    // Reached only if nothing above threw for this record.
                                    model.Deleted = DateTime.Now;
                                }
                                finally
                                {
                                    // The record is stamped and saved even when a deletion threw.
                                    // That exception then leaves the foreach for the outer catch,
                                    // so later records wait for a later pass.
                                    model.Processed = DateTime.Now;
                                    _downloadModelRequestsRepository.UpdateRequestResult(model);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unexpected error cleaning up downloaded model");
            }
            finally
            {
                _cleanUpInProgress = false;
                // The token is created already cancelled. StopAsync does not read it and only sets
                // Enabled to false, so no further ticks fire unless the timer is enabled again.
                await StopAsync(new CancellationToken(true));
            }
        }
    }
}
