/*
 * Runs as a hosted background job that, every two minutes, downloads the current user's saved
 * models into their downloads directory. StartAsync wires a repeating timer to
 * ProcessDownloadQueue. That method fetches saved-model requests from the client and downloads
 * each one with up to three attempts. It either extracts a zip into a new directory or writes the
 * file directly. Each outcome is recorded through the download requests repository; success is
 * also reported to the saved-models client, and start, success and failure go to analytics.
 * CombineWithinDirectory keeps extracted directories inside the downloads directory,
 * CalculateFilePathIfDuplicatesExist picks a numbered name when the target exists, and the
 * _downloadsInProgress flag stops ticks from overlapping.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using System.Timers;
using Common.Configuration;
using TortaRia.SavedModels;
using RenviRen.Helpers;
using RenviRen.Wrappers;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.Services
{
    public class SavedModelsDownloadService : IHostedService, IDisposable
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
        /// Set for the length of a pass; a tick that finds it true returns before doing any work.
        /// </summary>
        private bool _downloadsInProgress;

        public SavedModelsDownloadService(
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
                _logger.LogTrace("Starting Saved Models Download Loop");
                // Two minutes is 120000 ms; the timer keeps firing at that spacing until StopAsync
                // or Dispose stops it.
                _timer.Interval = TimeSpan.FromMinutes(2).TotalMilliseconds;
                _timer.AutoReset = true;
                _timer.Elapsed += async (_, _) => await ProcessDownloadQueue();
                _timer.Enabled = true;
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Error starting the saved models download service");
                throw;
            }
        }

        public Task StopAsync(CancellationToken stoppingToken) {
            try
            {
                _logger.LogTrace("Stopping Saved Models Download Loop");
                if(_timer != null)
                {
                    _timer.Enabled = false;
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Error stopping the saved models download service");
                throw;
            }

        }

        public void Dispose() {
            _logger.LogTrace("Disposing of {service}", nameof(SavedModelsDownloadService));
            _timer?.Dispose();
        }

        private async Task ProcessDownloadQueue() {
            // This return sits outside the try, so it leaves the flag set by the pass that is
            // still running untouched.
            if(_downloadsInProgress) {
                _logger.LogDebug("Previous download loop in progress, skipping");
                return;
            }

            try
            {
                _downloadsInProgress = true;
                _logger.LogTrace("Processing user saved models to download");
                var user = _userRepository.GetCurrentUser();
                if (user == null)
                {
                    _logger.LogTrace("No user is logged in to download models for, skipping");
                    return;
                }

                var userSettings = _userSettingsRepository.GetUserSettings(user);
                // The ?. means a null settings object is skipped the same way as an empty
                // DownloadsDirectory.
                if (string.IsNullOrEmpty(userSettings?.DownloadsDirectory))
                {
                    _logger.LogTrace("User does not have a downloads directory configured, skipping");
                    return;
                }

                // The value from GetLastHandledRequestId is passed along with the API token. A
                // failure here goes to the outer catch and ends the pass with nothing recorded.
                var savedModels = await _savedModelsClient.GetSavedModelsAsync(user.ApiToken, _downloadModelRequestsRepository.GetLastHandledRequestId(user));
                foreach (var savedModel in savedModels.SavedModels)
                {
                    _logger.LogTrace("Handling download request {id}, downloading {modelId} - {modelIdentifier} - {modelSha}", savedModel.Id, savedModel.ModelId, savedModel.Identifier, savedModel.VersionSha);
                    _fileSyncAnalyticsService.RecordDownloadStarting(savedModel.ModelId, savedModel.VersionSha);
                    // currentTry counts failed attempts, and failureReasons keeps one entry per
                    // failure, so a request that fails all three times is recorded with three
                    // reasons.
                    int currentTry = 0;
                    var failureReasons = new List<string>(3);
                    while (currentTry < 3) // 3 tries is what feels reasonable here
                    {
                        try
                        {
                            _logger.LogTrace("Downloading file at {downloadUrl}", savedModel.DownloadUrl);
                            var fileBytes = await _savedModelsClient.DownloadFileFromStorageAsync(user.ApiToken, savedModel.DownloadUrl);
                            // The file name comes from the URL path with the query string dropped.
                            // For a DownloadUrl ending in files/model.zip?sig=x, the split at '?'
                            // and at the last '/' give model.zip and the extension .zip. A name
                            // without a dot gives an empty extension.
                            var fileUrl = savedModel.DownloadUrl.Split("?")[0];
                            var fileNameArray = fileUrl.Split("/");
                            var providedFileName = fileNameArray[^1];
                            var extension = _fileSystem.Path.GetExtension(providedFileName);
                            var identifier = System.Web.HttpUtility.UrlDecode(savedModel.Identifier);
                            // Invalid file-name characters and every dot are replaced by '-', so
                            // the identifier a.b/c becomes a-b-c. Removing dots leaves the
                            // extension added later as the only one, and the result can never be
                            // '.' or '..'.
                            var normalizedFileName = string.Join("-", identifier.Split(_fileSystem.Path.GetInvalidFileNameChars().Append('.').ToArray()));

                            _logger.LogDebug("Saving downloaded file with name {fileName}", normalizedFileName);
                            
                            string modelPath;
                            if(extension == ".zip")
                            {
                                _logger.LogTrace("Handling zip file download");
                                // The temp file reuses the normalized name without an extension;
                                // it only has to hold the bytes until they are extracted.
                                var tempFilePath = _fileSystem.Path.Join(_fileSystem.Path.GetTempPath(), normalizedFileName);
                                // Dots are kept here, so a.b/c gives the directory name a.b-c.
                                // CombineWithinDirectory then rejects names such as '..', and its
                                // exception counts as a failed attempt.
                                var sanitizedPath = string.Join("-", identifier.Split(_fileSystem.Path.GetInvalidFileNameChars()));
                                modelPath = CalculateFilePathIfDuplicatesExist(CombineWithinDirectory(userSettings.DownloadsDirectory, sanitizedPath));
                                _logger.LogDebug("Final downloaded zip file directory {zipDirectory}", modelPath);

                                try 
                                {
                                    await _fileSystem.File.WriteAllBytesAsync(tempFilePath, fileBytes);
                                    // modelPath was just chosen by
                                    // CalculateFilePathIfDuplicatesExist so that nothing exists
                                    // there yet.
                                    _zipFileWrapper.ExtractToDirectory(tempFilePath, modelPath);

                                }
                                finally
                                {
                                    // The inner try keeps a failed temp-file delete from replacing
                                    // the write or extract exception, or from failing an attempt
                                    // that otherwise succeeded.
                                    try
                                    {
                                        if (_fileSystem.File.Exists(tempFilePath))
                                        {
                                            _logger.LogTrace("Cleaning up temp zip file at {tempFile}", tempFilePath);
                                            _fileSystem.File.Delete(tempFilePath);
                                        }
                                    } catch (Exception e)
                                    {
                                        _logger.LogError(e, "Error cleaning up downloaded temp zip file at {tempFile}", tempFilePath);
                                    }
                                }
                            }
                            else
                            {
                                // Non-zip files do not go through CombineWithinDirectory; the
                                // normalized name holds no dots and no invalid characters, and the
                                // extension is added back after it.
                                modelPath = CalculateFilePathIfDuplicatesExist(_fileSystem.Path.Combine(userSettings.DownloadsDirectory, normalizedFileName + extension));
                                _logger.LogDebug("Final downloaded file name {filePath}", modelPath);
                                await _fileSystem.File.WriteAllBytesAsync(modelPath, fileBytes);
                            }

                            _logger.LogTrace("Saved downloaded model from request {requestId} at {path}", savedModel.Id, modelPath);
                            // The local record is written before the service is told of success;
                            // the model is saved by then, so a failing remote call is only logged
                            // and does not make the attempt count as failed.
                            _downloadModelRequestsRepository.RecordRequestResult(new DownloadModelRequestResult{
                                Id = savedModel.Id,
                                UserId = user.Id,
                                ModelId = savedModel.ModelId,
                                ModelSha = savedModel.VersionSha,
                                ResultStatus = DownloadModelResultStatus.Success,
                                DownloadPath = modelPath,
                                HandledAt = DateTime.UtcNow,
                            });
                            
                            try
                            {
                                await _savedModelsClient.RecordDownloadSuccessfulAsync(user.ApiToken, savedModel.ModelId);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Telling the service of saved download request {requestId} failed", savedModel.Id);
                            }
                            // Any exception before the break, whether from the local record or
                            // from analytics, lands in the catch below and repeats the whole
                            // download as a new attempt.
                            _fileSyncAnalyticsService.RecordDownloadSuccessful(savedModel.ModelId, savedModel.VersionSha);
                            break;
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Handling download request {requestId} failed", savedModel.Id);
                            failureReasons.Add(e.ToString());
                            currentTry++;
                            
                            // The wait happens only after the first and second failures: fail,
                            // wait, fail, wait, fail, then the failure record. Thread.Sleep holds
                            // the timer's thread for the configured time instead of yielding as an
                            // await would.
                            if(currentTry < 3)
                            {
                                Thread.Sleep(_configurationModel.TimeBetweenRetriesInMilliseconds);
                                continue;
                            }

                            // After the third failure the while condition ends the loop, so no
                            // break is needed. If recording the failure throws, the exception
                            // leaves the loop for the outer catch, and the remaining requests wait
                            // for another pass.
                            _logger.LogError("Giving up on download request {requestId}", savedModel.Id);
                            _downloadModelRequestsRepository.RecordRequestResult(new DownloadModelRequestResult{
                                Id = savedModel.Id,
                                UserId = user.Id,
                                ModelId = savedModel.ModelId,
                                ModelSha = savedModel.VersionSha,
                                ResultStatus = DownloadModelResultStatus.Failure,
                                FailureReasons = failureReasons,
                                HandledAt = DateTime.UtcNow,
                            });
                            
                            _fileSyncAnalyticsService.RecordDownloadFailed(savedModel.ModelId, savedModel.VersionSha, failureReasons);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unexpected error downloading a model");
            }
            finally
            {
                // Cleared on every path out of the try, including the early returns, so the next
                // tick can run.
                _downloadsInProgress = false;
            }
        }

        private string CombineWithinDirectory(string baseDirectory, string name)
        {
            // Both paths are made absolute so that segments like '..' are resolved before they are
            // compared. With base /home/u/dl, the name m gives the relative path m and is
            // accepted, while '..' gives '..' and throws. '.' resolves to the base itself and is
            // rejected as well. So is a rooted relative result, which GetRelativePath returns when
            // the two paths share no root.
            var basePath = _fileSystem.Path.GetFullPath(baseDirectory);
            var fullPath = _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(basePath, name));
            var relative = _fileSystem.Path.GetRelativePath(basePath, fullPath);
            if (relative == "." || relative == ".."
                || relative.StartsWith(".." + _fileSystem.Path.DirectorySeparatorChar)
                || relative.StartsWith(".." + _fileSystem.Path.AltDirectorySeparatorChar)
                || _fileSystem.Path.IsPathRooted(relative))
            {
                throw new InvalidOperationException($"Model name '{name}' does not resolve to a location inside the downloads directory");
            }

            // The result keeps baseDirectory as it was given, not its full form, so a relative
            // downloads directory stays relative.
            return _fileSystem.Path.Combine(baseDirectory, name);
        }

        /// <summary>
        /// Returns the path unchanged when nothing exists there. Otherwise it inserts ' (n)' before
        /// the extension, or at the end of a name without one, with n chosen by GetNextFilename.
        /// For example, if model.bin exists and model (1).bin does not, the result is model
        /// (1).bin. HasExtension looks only at the text, so a directory named a.b is numbered as a
        /// (1).b.
        /// </summary>
        private string CalculateFilePathIfDuplicatesExist(string path) 
        {
            string GetNextFilename(string pattern)
            {
                // When both loops end, the path for max is free, and min is either 1 or a number
                // whose path exists.
                int min = 1, max = 1; // min and max are both inclusive

                // Iterate to find the highest existing filename
                while (_fileSystem.PathExists(string.Format(pattern, max)))
                {
                    // Doubling needs only about log2(n) checks. With (1), (2) and (3) taken, it
                    // checks 1, 2 and 4 and stops with min 2 and max 4.
                    min = max;
                    max *= 2; // Increment exponentially
                }

                // Binary search to see if any numbers between min and max are available
                while (max > min + 1)
                {
                    // Continuing that example, mid 3 exists, so min becomes 3 and the loop ends
                    // with max 4. The answer is always one past a taken number. With gaps, such as
                    // 1, 2 and 4 taken and 3 free, the search checks 8, 6 and 5 and returns 5.
                    int mid = (max + min) / 2;
                    if (_fileSystem.PathExists(string.Format(pattern, mid)))
                    {
                        min = mid;
                    }
                    else
                    {
                        max = mid;
                    }
                }

                // If (1) is free, the first loop never runs, the search is skipped, and 1 is
                // returned.
                return string.Format(pattern, max);
            }

            if (!_fileSystem.PathExists(path)) 
            {
                return path;
            }

            string duplicatedPattern;
            if(_fileSystem.Path.HasExtension(path)) 
            {
                var directory = _fileSystem.Path.GetDirectoryName(path);
                var fileName = _fileSystem.Path.GetFileNameWithoutExtension(path);
                var extension = _fileSystem.Path.GetExtension(path);
                duplicatedPattern = _fileSystem.Path.Join(directory, fileName + " ({0})" + extension);
            }
            else 
            {
                duplicatedPattern = path + " ({0})";
            }

            return GetNextFilename(duplicatedPattern);
        }
    }        
}
