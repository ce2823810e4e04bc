/*
 * Exposes first-run state to the renderer over three Electron IPC channels, registered only when
 * Electron is active. Two are request/reply pairs: each reads a value (the injected
 * FirstRunInformation flag, or the task record from the first-run tasks repository), copies it
 * into a small model, and replies to the first browser window. The reply goes on a "-successful"
 * channel, or on the matching "-failed" channel if anything throws. The third channel is one-way:
 * it records that the first-time setup dialog was shown, but only when the auto-configuration
 * feature flag is on. The handlers share the injected dependencies and keep no state of their own.
 */
using System;
using System.Linq;
using Common.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RenviRen.Models.FirstRun;
using EvvoVex.Repositories;

namespace RenviRen.ClientEventHandlers
{
    public class FirstRunTasksEventHandlers
    {
        private readonly ILogger<FirstRunTasksEventHandlers> _logger;
        private readonly IFirstRunTasksRepository _firstRunTasksRepository;
        /// <summary>
        /// Supplies the IsFirstRun value read on each get-first-run-settings request; this class
        /// only reads it.
        /// </summary>
        private readonly FirstRunInformation _firstRunInformation;
        private readonly FeatureFlagConfigurationModel _featureFlagConfiguration;

        public FirstRunTasksEventHandlers(ILogger<FirstRunTasksEventHandlers> logger, IFirstRunTasksRepository firstRunTasksRepository, FirstRunInformation firstRunInformation, FeatureFlagConfigurationModel featureFlagConfiguration)
        {
            _logger = logger;
            _firstRunTasksRepository = firstRunTasksRepository;
            _firstRunInformation = firstRunInformation;
            _featureFlagConfiguration = featureFlagConfiguration;
        }

        public void CreateHandlers()
        {
            _logger.LogTrace("Creating FirstRunTasksEventHandlers handlers");
            if (HybridSupport.IsElectronActive)
            {
                _logger.LogTrace("Creating get get-first-run-settings event handler");
                Electron.IpcMain.On("get-first-run-settings", (_) =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning get-first-run-settings event handler");

                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Only IsFirstRun is copied into the model, so the serialized reply holds
                        // just that one flag.
                        var firstRunInformation = new FirstRunInformationModel()
                        {
                            IsFirstRun = _firstRunInformation.IsFirstRun
                        };
                        _logger.LogDebug("Returning first run information {@firstRunInformation}", firstRunInformation);
                        Electron.IpcMain.Send(mainWindow, "get-first-run-settings-successful", JsonConvert.SerializeObject(firstRunInformation));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling get-first-run-settings event");
                        // The failure reply sits in its own try because looking up the window or
                        // sending can fail again, for instance when no window exists. That second
                        // error is logged rather than escaping the handler.
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "get-first-run-settings-failed");
                        }
                        catch (Exception exception)
                        {
                            _logger.LogError(exception, "Error sending get-first-run-settings-failed");
                        }
                    }
                    finally
                    {
                        _logger.LogTrace("Ending get-first-run-settings event handler");
                    }
                });

                _logger.LogTrace("Creating get get-first-run-tasks event handler");
                Electron.IpcMain.On("get-first-run-tasks", (_) =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning get-first-run-tasks event handler");

                        // If the repository throws, or returns null so the property reads below
                        // throw, the catch sends get-first-run-tasks-failed instead of a success
                        // reply.
                        var firstRunTasks = _firstRunTasksRepository.GetFirstRunTasks();

                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Only these two completion flags reach the renderer, and the same values
                        // are what set-first-time-setup-dialog-shown can change.
                        var firstRunTasksModel = new FirstRunTasksModel()
                        {
                            IsAutoConfigurationComplete = firstRunTasks.IsAutoConfigurationComplete,
                            IsFirstTimeSetupDialogShownComplete = firstRunTasks.IsFirstTimeSetupDialogShownComplete
                        };
                        _logger.LogDebug("Returning first run tasks {@firstRunTasks}", firstRunTasks);
                        Electron.IpcMain.Send(mainWindow, "get-first-run-tasks-successful", JsonConvert.SerializeObject(firstRunTasksModel));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling get-first-run-tasks event");
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "get-first-run-tasks-failed");
                        }
                        catch (Exception exception)
                        {
                            _logger.LogError(exception, "Error sending get-first-run-tasks-failed");
                        }
                    }
                    finally
                    {
                        _logger.LogTrace("Ending get-first-run-tasks event handler");
                    }
                });

                _logger.LogTrace("Creating get set-first-time-setup-dialog-shown event handler");
                Electron.IpcMain.On("set-first-time-setup-dialog-shown", (_) =>
                {
                    try
                    {
                        _logger.LogTrace("Beginning set-first-time-setup-dialog-shown event handler");

                        // With the flag off, the event is received but nothing is stored, so later
                        // get-first-run-tasks replies keep IsFirstTimeSetupDialogShownComplete as
                        // the repository already had it. No reply is sent in either case, and
                        // errors are only logged.
                        if (_featureFlagConfiguration.AutoConfigurationEnabled)
                        {
                            _firstRunTasksRepository.SetFirstTimeSetupDialogShownComplete();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling set-first-time-setup-dialog-shown event");
                    }
                    finally
                    {
                        _logger.LogTrace("Ending set-first-time-setup-dialog-shown event handler");
                    }
                });
            }
        }
    }
}
