using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Configuration;
using ElectronNET.API;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenviRen.Wrappers;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.Services;

public class DailyRestartService : IHostedService, IDisposable {
    private readonly ILogger<DailyRestartService>          _logger;
    private readonly IUserRepository               _userRepository;
    private readonly ITimerWrapper                 _timer;
    private readonly IDailyRestartDateRepository   _dailyRestartDateRepository;
    private readonly IFileSyncAnalyticsService     _fileSyncAnalyticsService;
    private readonly LogDirectoryConfigurationModel _logDirectoryConfigurationModel;
    private readonly IFileSyncService              _fileSyncService;

    private bool _restartInProgress;

    public DailyRestartService(ILogger<DailyRestartService> logger, IUserRepository userRepository, ITimerWrapper timer, IDailyRestartDateRepository dailyRestartDateRepository, IFileSyncAnalyticsService fileSyncAnalyticsService, LogDirectoryConfigurationModel logDirectoryConfigurationModel, IFileSyncService fileSyncService) {
        _logger                         = logger;
        _userRepository                 = userRepository;
        _timer                          = timer;
        _dailyRestartDateRepository     = dailyRestartDateRepository;
        _fileSyncAnalyticsService       = fileSyncAnalyticsService;
        _logDirectoryConfigurationModel = logDirectoryConfigurationModel;
        _fileSyncService                = fileSyncService;
    }

    public Task StartAsync(CancellationToken stoppingToken) {
        try {
            _logger.LogTrace("Starting Daily Restart Loop");
            // The 8-minute interval must stay shorter than the 10-minute restart window in
            // DailyRestart.
            _timer.Interval  = 480000; // 8 minutes in milliseconds
            _timer.AutoReset = true;
            _timer.Elapsed  += async (_, _) => await DailyRestart();
            _timer.Enabled   = true;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error starting daily restart service");
            throw;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken stoppingToken) {
        try {
            _logger.LogTrace("Stopping Daily Restart Loop");
            if (_timer != null)
            {
                _timer.Enabled = false;
            }
            return Task.CompletedTask;
        } catch (Exception e) {
            _logger.LogCritical(e, "Error stopping the daily restart service");
            throw;
        }
    }

    public void Dispose() {
        _logger.LogTrace("Disposing of {service}", nameof(DailyRestartService));
        _timer?.Dispose();
    }

    private Task DailyRestart() {
        _logger.LogTrace("Beginning daily restart check");

        // Ticks can overlap because AutoReset keeps firing while a previous handler is still
        // running.
        if (_restartInProgress) {
            _logger.LogDebug("Previous daily restart in progress, skipping");
            return Task.CompletedTask;
        }
        // ReSharper disable once InvertIf
        if (_fileSyncService.GetSyncInProgress()) {
            _logger.LogDebug("Currently uploading, skipping restart");
            return Task.CompletedTask;
        }

        try {
            // The finally block clears this flag on every path, including the early returns, so a
            // failed check never blocks later ticks.
            _restartInProgress = true;
            // A missing stored date gives null, which never equals today, so a first run restarts
            // if inside the window.
            var dailyRestartDate = _dailyRestartDateRepository.GetDate()?.Date.Date;
            if (dailyRestartDate == DateTime.Today) {
                _logger.LogDebug("Already restarted today, skipping");
                return Task.CompletedTask;
            }
            var dailyRestartTime = new TimeSpan(3, 50, 0);
            var restartWindowEnd = new TimeSpan(4, 0, 0);
            // Both bounds are exclusive, so the window is 03:50–04:00 local time, 10 minutes wide.
            // The 8-minute interval means at least one tick lands inside it, for example 03:49
            // then 03:57. A tick skipped for a running sync may leave no second chance that day.
            if (DateTime.Now.TimeOfDay > dailyRestartTime && DateTime.Now.TimeOfDay < restartWindowEnd) {
                _logger.LogTrace("Daily restart service is restarting Sync");
                // The date is saved before relaunching so the next instance sees today's date and
                // skips the restart.
                _dailyRestartDateRepository.SetDate(new DailyRestartDate { Date = DateTime.Now });
                // Relaunch only schedules a new instance. The current one must still quit, which
                // the following steps arrange.
                Electron.App.Relaunch();
                // First throws if no window is open, and that error is logged and reported below.
                var browserWindow = Electron.WindowManager.BrowserWindows.First();
                browserWindow.SetClosable(true);
                Electron.IpcMain.Send(browserWindow, "app-really-is-closing");
                return Task.CompletedTask;
            }
            _logger.LogTrace("Not the right time to restart, skipping");
        } catch (Exception e) {
            _logger.LogError(e, "Unexpected error daily restart");
            _fileSyncAnalyticsService.RecordDailyRestartFailedEvent(e);
        } finally {
            _logger.LogTrace("Ending daily restart check");
            _restartInProgress = false;
        }

        return Task.CompletedTask;
    }
}
