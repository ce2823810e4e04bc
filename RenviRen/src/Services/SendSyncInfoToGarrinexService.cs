/*
 * Every five minutes, while a user is signed in, reports to Garrinex a persistent sync client id
 * and whether the user has a downloads directory set. StartAsync sends one report, then starts a
 * repeating timer that calls the same method. SendInfoToGarrinex catches and logs its own
 * exceptions, so StartAsync's catch sees only timer setup failures. The client id is read from its
 * repository, and on first use it is generated and saved there, so later reports carry the same
 * id.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Threading;
using TortaRia.SyncUserInformation;
using EvvoVex.Repositories;
using EvvoVex.Models;
using RenviRen.Wrappers;
using TortaRia.SyncUserInformation.RequestModels;
using RenviRen.Models;

namespace RenviRen.Services;

public class SendSyncInfoToGarrinexService : IHostedService, IDisposable {
    private readonly ILogger<SendSyncInfoToGarrinexService> _logger;
    private readonly IUserRepository _userRepository;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly ISyncUserInformationClient _syncUserInformationClient;
    private readonly ISyncClientInformationRepository _syncClientInformationRepository;
    private readonly ITimerWrapper _timer;

    public SendSyncInfoToGarrinexService(ILogger<SendSyncInfoToGarrinexService> logger,
            IUserRepository userRepository, ITimerWrapper timer, IUserSettingsRepository userSettingsRepository,
            ISyncUserInformationClient syncUserInformationClient, ISyncClientInformationRepository syncClientInformationRepository) {

        _logger = logger;
        _userRepository = userRepository;
        _userSettingsRepository = userSettingsRepository;
        _syncUserInformationClient = syncUserInformationClient;
        _syncClientInformationRepository = syncClientInformationRepository;
        _timer = timer;
    }

    public async Task StartAsync(CancellationToken stoppingToken) {
        try {
            _logger.LogTrace("Sending info to Garrinex on service start");
            await SendInfoToGarrinex();
            _logger.LogTrace("Sending info to Garrinex on service start completed successfully");

            _logger.LogTrace("Starting Send Sync Info To Garrinex Loop");
            // 1000 * 60 * 5 = 300,000 ms, i.e. five minutes between reports.
            _timer.Interval = 1000 * 60 * 5;
            _timer.AutoReset = true;
            // The callback is async void. SendInfoToGarrinex swallows its own errors, so nothing
            // escapes onto the timer thread.
            _timer.Elapsed += async (_, _) => {
                await SendInfoToGarrinex();
            };
            // Enabled only after the handler is attached, so the first tick already has work to
            // do.
            _timer.Enabled = true;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error starting the saved models download service");
            // Rethrown so the host treats the service as failed to start.
            throw;
        }
    }

    public Task StopAsync(CancellationToken stoppingToken) {
        try {
            _logger.LogTrace("Stopping Saved Models Download Loop");
            // Disabling stops further ticks; a report already running is not cancelled.
            if(_timer != null) {
                _timer.Enabled = false;
            }

            return Task.CompletedTask;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error stopping the saved models download service");
            throw;
        }
    }
    public void Dispose() {
        _logger.LogTrace("Disposing of {service}", nameof(SavedModelsDownloadService));
        _timer?.Dispose();
    }

    private async Task SendInfoToGarrinex() {
        try {
            _logger.LogTrace("Uploading sync info to Garrinex");
            var user = _userRepository.GetCurrentUser();
            if (user is null) {
                _logger.LogTrace("No user is logged in, skipping sending info to Garrinex");
                return;
            }

            // A report is sent only when a user is signed in. The sync client id is created once,
            // the first time it is needed, and kept from then on.
            var syncClientId = _syncClientInformationRepository.GetSyncClientId();
            // GetSyncClientId returns a nullable Guid; a missing value triggers creation and
            // storage of a new one.
            if (!syncClientId.HasValue) {
                _logger.LogTrace("Sync client id not set, creating one");
                syncClientId = Guid.NewGuid();
                _syncClientInformationRepository.SaveSyncClientId(syncClientId.Value);
            }

            var userSettings = _userSettingsRepository.GetUserSettings(user);
            // False both when no settings exist for the user and when the directory is null or
            // empty.
            var hasDownloadDirectory = !string.IsNullOrEmpty(userSettings?.DownloadsDirectory);
            await _syncUserInformationClient.SendSyncInformationToGarrinexAsync(user.ApiToken, new SendSyncInformationRequest {
                SyncId = syncClientId!.Value,
                HasDownloadDirectory = hasDownloadDirectory
            });
        } catch (Exception e) {
            // Errors are only logged; the next attempt happens on the following timer tick.
            _logger.LogError(e, "Error sending sync info to Garrinex");
        }
    }
}
