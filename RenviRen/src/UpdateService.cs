/*
 * Hosted service that keeps the Electron app up to date. When Electron is active and auto update
 * is enabled, StartAsync hooks the auto updater events and starts a repeating timer that calls
 * CheckForUpdates. When an update finishes downloading, the handler records an upgrade event,
 * clears the window's cache (waiting at most about 30 seconds), waits 30 more seconds, tells the
 * web UI to close and then quits and installs. Every failure is logged and, where possible,
 * recorded through the analytics service instead of being thrown. StopAsync and Dispose only stop
 * or release the timer.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TortaRia.System;
using Common.Configuration;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
using System.Collections.Generic;
using RenviRen.Models;
using RenviRen.Services;

public class UpdateService : IHostedService, IDisposable
{
    private readonly ILogger<UpdateService> _logger;
    private readonly AutoUpdateConfigurationModel _configuration;
    private readonly EventsClient _eventsClient;
    private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
    /// <summary>
    /// Stays null when Electron is inactive or updates are disabled, which is why StopAsync and
    /// Dispose check for null.
    /// </summary>
    private Timer _timer;

    public UpdateService(
        ILogger<UpdateService> logger,
        AutoUpdateConfigurationModel configuration,
        EventsClient eventsClient,
        IFileSyncAnalyticsService fileSyncAnalyticsService
        )
    {
        _logger = logger;
        _configuration = configuration;
        _eventsClient = eventsClient;
        _fileSyncAnalyticsService = fileSyncAnalyticsService;
    }

    public Task StartAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting Update Service.  Configuration: {configuration}", _configuration.Enabled);

        // Without both conditions no handlers or timer are set up, and the service does nothing
        // until it stops.
        if (HybridSupport.IsElectronActive && _configuration.Enabled)
        {       
            Electron.AutoUpdater.OnError += (message) =>
            {
                _logger.LogWarning("Error getting auto updates: {message}", message);
            };

            Electron.AutoUpdater.OnCheckingForUpdate += () =>
            {
                _logger.LogInformation("Checking for update");
            };

            Electron.AutoUpdater.OnUpdateNotAvailable += (info) =>
            {
                _logger.LogInformation("No update available: {version}", info.Version);
            };

            Electron.AutoUpdater.OnUpdateAvailable += (info) =>
            { 
                _logger.LogInformation("Update is available: {version}", info.Version);
            };
     
            // The whole install path after download takes roughly 32 to 62 seconds: up to 30 for
            // the cache clear, then a fixed 30 plus 2.
            Electron.AutoUpdater.OnUpdateDownloaded += async (info) =>
            {
                // One of the first things we want to do is log the upgrading event.
                // This is so we can find out what is upgrading per client.
                LogUpgradingEvent(info);

                // With no window open there is nothing to clear and close, so the install is
                // skipped.
                var mainWindow = Electron.WindowManager.BrowserWindows.FirstOrDefault();
                if (mainWindow == null)
                {
                    _logger.LogWarning("Update is downloaded but no window is open, not installing: {version}", info.Version);
                    return;
                }

                _logger.LogInformation("Update is downloaded: {version}", info.Version);

                // Clear the cache.
                // https://stackoverflow.com/questions/44357161/electron-2-0-deleting-cache-data
                // Need this, otherwise some users get stuck upgrading forever with cached versions (probably that was the issue anyway).
                await SafeClearCache(mainWindow);

                _logger.LogInformation("Quitting and reinstalling");
       
                _logger.LogInformation("Waiting 30 seconds and then Force quitting");
                // This fixed wait comes on top of the cache clear wait, so the install never
                // starts sooner than 32 seconds after the download.
                await Task.Delay(TimeSpan.FromSeconds(30));

                // Tell the WebGUI to quit and wait for 2 seconds for it to quit
                Electron.IpcMain.Send(mainWindow, "close-app-updating");

                // Temporarily set the main window to force close.  This will close the system tray which isn't what we want in this case.
                mainWindow.SetClosable(true);

                // This allows the app to "exit" before calling Electron.AutoUpdater.QuitAndInstall
                await Task.Delay(TimeSpan.FromSeconds(2));

                _logger.LogInformation("Invoking QuitAndInstall");
                // The two true arguments ask Electron.NET for a silent install and a relaunch
                // afterwards.
                Electron.AutoUpdater.QuitAndInstall(true, true);
            };


            _logger.LogInformation("Starting Update Service.  Configuration: {configuration}", _configuration.Enabled);
            
            // The interval is in milliseconds: for example 60 minutes becomes 60 * 1000 * 60 =
            // 3,600,000 ms. The first check runs only after one full interval has passed, not at
            // startup.
            _timer = new Timer(_configuration.CheckIntervalInMinutes * 1000 * 60);
            _timer.AutoReset = true;
            // The handler is async void, so an exception escaping it could not be observed;
            // CheckForUpdates catches everything for that reason.
            _timer.Elapsed += async (sender, e) =>
            {
                await CheckForUpdates();
            };
            _timer.Enabled = true;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The result's version is read with null-conditional access, so a missing result or update
    /// info logs a null version instead of throwing.
    /// </summary>
    private async Task CheckForUpdates()
    {
        try
        {
            _logger.LogInformation("Checking for updates");
            UpdateCheckResult updateCheckResult = await Electron.AutoUpdater.CheckForUpdatesAsync();
            string updateCheckResultVersion = updateCheckResult?.UpdateInfo?.Version;

            _logger.LogInformation("Done checking for updates.  Found {version}", updateCheckResultVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Error checking for updates: {error}", ex);
            // Recording the failure can fail too, so this inner catch keeps such an error from
            // escaping into the timer's async handler.
            try
            {
                _fileSyncAnalyticsService.RecordCheckForAutoUpdateFailedEvent(ex);
            }
            catch (Exception recordException)
            {
                _logger.LogWarning("Error checking for updates and after trying to send the error to amplitude: {error}", recordException);
            }
        }
    }

    /// <summary>
    /// Catches its own errors, so a failed analytics send never stops the update handler before it
    /// installs.
    /// </summary>
    private void LogUpgradingEvent(UpdateInfo info)
    {
        try
        {
            var eventObject = JObject.FromObject(new
            {
                event_type = "renviren - upgrading",
                event_properties = new
                {
                    version = info.Version
                }
            });

            _eventsClient.SendEvent(eventObject);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error recording upgrade event");
        }
    }

    /// <summary>
    /// Races the cache clear against a 30-second delay, so the install continues even if clearing
    /// hangs. A clear that is still running after the timeout is not cancelled and keeps running in
    /// the background.
    /// </summary>
    private async Task SafeClearCache(BrowserWindow browserWindow)
    {
        try
        {
            _logger.LogInformation("SafeClearCache beginning");
            var taskList = new List<Task>() {
                Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogInformation("Clearing cache...");
                        await browserWindow.WebContents.Session.ClearCacheAsync();
                        _logger.LogInformation("Clearing cache done");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error clearing cache");
                        _fileSyncAnalyticsService.RecordAutoUpdateClearCacheFailedEvent(ex);
                    }
                }),

                Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogInformation("Waiting 30 seconds until clearing the cache is finished...");
                        await Task.Delay(TimeSpan.FromSeconds(30));

                        _logger.LogInformation("Clear cache timer complete");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error clearing cache");
                        _fileSyncAnalyticsService.RecordAutoUpdateClearCacheFailedEvent(ex);
                    }
                })
            };

            // WhenAny returns as soon as either task finishes. Both tasks catch their own
            // exceptions, so the outer catch only sees errors from building the task list.
            await Task.WhenAny(taskList);
            _logger.LogInformation("SafeClearCache ending");
        }

        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error clearing cache");
            _fileSyncAnalyticsService.RecordAutoUpdateClearCacheFailedEvent(ex);
        }
    }
    /// <summary>
    /// Only disables the timer. A check or install that is already running is not cancelled, and
    /// the updater event handlers stay attached.
    /// </summary>
    public Task StopAsync(CancellationToken stoppingToken)
    {
        if (_timer != null)
        {
            _timer.Enabled = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Safe to call even when StartAsync never created the timer.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
    }

}
