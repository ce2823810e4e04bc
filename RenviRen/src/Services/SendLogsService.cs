/*
 * Uploads the newest app log files to signed storage URLs: once when the host starts, then on a
 * repeating 12-hour timer. SendLogs is the single worker for both paths, and _sendLogsInProgress
 * makes an overlapping call return at once. Each run checks a remote feature flag, then the stored
 * last-send date, so logs go out at most once per calendar day. It records today's date before
 * uploading, picks up to five matching log files, asks for one signed URL per file name and
 * uploads the matching bytes. Any failure is logged and reported through the analytics service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TortaRia.FileUpload;
using TortaRia.SendLogs;
using RenviRen.Helpers;
using RenviRen.Models;
using RenviRen.Wrappers;
using EvvoVex.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Common.Configuration;

namespace RenviRen.Services;

public class SendLogsService : IHostedService, IDisposable {

    private readonly ILogger<SavedModelsDownloadService> _logger;
    private readonly IUserRepository _userRepository;
    private readonly ITimerWrapper _timer;
    private readonly IFileSystem _fileSystem;
    private readonly ISendLogsDateRepository _sendLogsDateRepository;
    private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
    private readonly LogDirectoryConfigurationModel _logDirectoryConfigurationModel;
    private readonly DeviceIdConfigurationModel _deviceIdConfigurationModel;
    private readonly ISendLogsClient _sendLogsClient;
    private readonly FileHelpers _fileHelpers;
    private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
    private readonly IFileUploadClient _fileUploadClient;

    /// <summary>
    /// Re-entry guard shared by the startup call and every timer tick; cleared in SendLogs' finally
    /// block.
    /// </summary>
    private bool _sendLogsInProgress = false;

    public SendLogsService(ILogger<SavedModelsDownloadService> logger,
            IUserRepository userRepository, ITimerWrapper timer, IFileSystem fileSystem,
            ISendLogsDateRepository sendLogsDateRepository, IFileSyncAnalyticsService fileSyncAnalyticsService,
            LogDirectoryConfigurationModel logDirectoryConfigurationModel, DeviceIdConfigurationModel deviceIdConfigurationModel,
            ISendLogsClient sendLogsClient, FileHelpers fileHelpers, SupportedFileTypeHelpers supportedFileTypeHelpers,
            IFileUploadClient fileUploadClient) {

        _logger = logger;
        _userRepository = userRepository;
        _timer = timer;
        _fileSystem = fileSystem;
        _sendLogsDateRepository = sendLogsDateRepository;
        _fileSyncAnalyticsService = fileSyncAnalyticsService;
        _logDirectoryConfigurationModel = logDirectoryConfigurationModel;
        _deviceIdConfigurationModel = deviceIdConfigurationModel;
        _sendLogsClient = sendLogsClient;
        _fileHelpers = fileHelpers;
        _supportedFileTypeHelpers = supportedFileTypeHelpers;
        _fileUploadClient = fileUploadClient;
    }


    public async Task StartAsync(CancellationToken stoppingToken) {
        try {

            // do an initial send of logs on service start
            await SendLogs();

            _logger.LogTrace("Starting Send Logs Loop");

            // Setup timer to send logs every 12 hours
            _timer.Interval = 1000 * 60 * 60 * 12;
            _timer.AutoReset = true;
            _timer.Elapsed += async (_, _) => {
                await SendLogs();
            };
            // Enabled only after the Elapsed handler is attached, so the first tick already has a
            // handler. SendLogs catches its own exceptions, so none reach the timer thread.
            _timer.Enabled = true;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error starting send logs service");
            // Rethrown so the host sees the startup failure.
            throw;
        }
    }

    public Task StopAsync(CancellationToken stoppingToken) {
        try {
            _logger.LogTrace("Stopping send logs Loop");
            if (_timer != null) {
                _timer.Enabled = false;
            }

            return Task.CompletedTask;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error stopping the send logs service");
            throw;
        }
    }

    public void Dispose() {
        _logger.LogTrace("Disposing of {service}", nameof(SendLogsService));
        _timer?.Dispose();
    }

    private async Task SendLogs() {
        if (_sendLogsInProgress) {
            _logger.LogDebug("Previous send logs in progress, skipping");
            return;
        }
        try {
            _sendLogsInProgress = true;
            _logger.LogTrace("Processing sending logs");
            // The flag is checked before the date, so while it is off the stored date is left
            // unchanged.
            var sendLogsFeatureFlagResponse = await _sendLogsClient.GetSendLogsFeatureFlagAsync();
            if (!sendLogsFeatureFlagResponse.Enabled) {
                _logger.LogTrace("Send logs feature flag is off, skipping");
                return;
            }

            // Check if we already sent logs this day
            var logsDate = _sendLogsDateRepository.GetDate();
            // Compares only the date part of the stored timestamp with today's local date; with no
            // stored date the result is null, which is not equal to today, so the send proceeds.
            if (logsDate?.Date.Date == DateTime.Today) {
                _logger.LogTrace("Already sent logs today, skipping");
                return;
            }

            // Saved before any upload, so a run that fails after this point still blocks another
            // attempt until the next day.
            _sendLogsDateRepository.SetDate(new EvvoVex.Models.SendLogsDate {
                Date = DateTime.Now
            });

            // Get User's Garrinex API Token if present
            string? apiToken = null;
            var user = _userRepository.GetCurrentUser();
            if (user is null) {
                _logger.LogTrace("No user is logged in to send logs");
            } else {
                apiToken = user.ApiToken;
            }

            // Matches "log", eight digits, any single character (the dot is unescaped) and "txt",
            // e.g. "log12345678.txt".
            var garrinexSyncLogFilenamePattern = "^(log)\\d\\d\\d\\d\\d\\d\\d\\d.(txt)$";
            var logFilenameRegex = new Regex(garrinexSyncLogFilenamePattern);

            // Get List of 5 most recent log files
            var filesToSendLogs = _fileSystem.Directory.EnumerateFiles(_logDirectoryConfigurationModel.LogDirectory, "*.txt", SearchOption.TopDirectoryOnly)
                .Select(p => {
                    // Every top-level .txt file is read in full before the name filter runs.
                    var contents = _fileHelpers.ReadAllBytesNoLock(p);
                    return new FileToSync {
                        FilePath = p,
                        Contents = contents,
                        Hash = string.Empty,
                        Base64FileHash = string.Empty,
                        FileType = _supportedFileTypeHelpers.GetFileType(p)
                    };
                })
                .Where(p => p.Contents.Length > 0 && logFilenameRegex.IsMatch(_fileSystem.Path.GetFileName(p.FilePath)))
                .OrderByDescending(p => _fileSystem.Path.GetFileName(p.FilePath))
                .Take(5)
                .ToList();
            // These bare names are sent to the server and are later matched against each
            // response's NewFileName.
            var fileNames = filesToSendLogs.Select((@file) => _fileSystem.Path.GetFileName(@file.FilePath)).ToList();

            // Request a signed URL for each log file in most recent order
            var urls = await _sendLogsClient.GetLogsUploadUrlsAsync(fileNames, _deviceIdConfigurationModel.DeviceId, apiToken);
            // upload the log files to the signed URL
            foreach (var urlResponse in urls) {
                // upload the log files to the signed URL
                var fileBytes = filesToSendLogs.Where((f) => _fileSystem.Path.GetFileName(f.FilePath) == urlResponse.NewFileName)
                    .Select((f) => f.Contents)
                    .FirstOrDefault();
                await _fileUploadClient.UploadFileToStorageAsync(urlResponse.SignedUrl, "text/plain", fileBytes);
            }
        } catch (Exception e) {
            _logger.LogError(e, "Unexpected error sending logs");
            // Records the failure as an analytics event in addition to logging it.
            _fileSyncAnalyticsService.RecordSendLogsFailedEvent(e);
        } finally {
            _logger.LogTrace("Ending sending logs");
            // Runs on the early returns too, so a skipped run never leaves the guard stuck on.
            _sendLogsInProgress = false;
        }
    }
}
