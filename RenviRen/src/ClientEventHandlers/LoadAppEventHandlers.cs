/*
 * Serves the renderer's startup data over three Electron request/response IPC channels, registered
 * only when Electron is active: app options from configuration, the logged-in user, and that
 * user's settings. Each handler reads from the injected configuration or repositories, copies the
 * result into a model, serializes it with Json.NET and sends it to the first browser window on the
 * matching "-response" channel. User and UserSettings here are aliased to the RenviRen.Models
 * types, and the repository objects are copied into them before sending. On any exception the
 * handler only logs, so the renderer gets no answer to that request.
 */
using System;
using System.Linq;
using Common.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RenviRen.Models.AppOptions;
using RenviRen.Models.Settings;
using EvvoVex.Models;
using EvvoVex.Repositories;
using User = RenviRen.Models.User;
using UserSettings = RenviRen.Models.Settings.UserSettings;

namespace RenviRen.ClientEventHandlers
{
    public class LoadAppEventHandlers
    {
        private readonly ILogger<LoadAppEventHandlers> _logger;
        private readonly IUserRepository _userRepository;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly AppOptionsConfigurationModel _appOptionsConfigurationModel;
        private readonly ApiConfigurationModel _apiConfiguration;

        public LoadAppEventHandlers(ILogger<LoadAppEventHandlers> logger, IUserRepository userRepository, IUserSettingsRepository userSettingsRepository, AppOptionsConfigurationModel appOptionsConfigurationModel, ApiConfigurationModel apiConfiguration)
        {
            _logger = logger;
            _userRepository = userRepository;
            _userSettingsRepository = userSettingsRepository;
            _appOptionsConfigurationModel = appOptionsConfigurationModel;
            _apiConfiguration = apiConfiguration;
        }

        public void CreateHandlers()
        {
            _logger.LogTrace("Creating LoadAppEventHandlers");
            if (HybridSupport.IsElectronActive)
            {
                _logger.LogTrace("Creating load-app-options handler");
                Electron.IpcMain.On("load-app-options-request", (args) =>
                {
                    _logger.LogTrace("Beginning load-app-options handler");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Only the debug-mode flag from configuration is copied into the reply.
                        Electron.IpcMain.Send(mainWindow, "load-app-options-response", JsonConvert.SerializeObject(new AppOptions()
                        {
                            IsDebugModeEnabled = _appOptionsConfigurationModel.IsDebugModeEnabled
                        }));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling load-app-options event");
                    }
                });

                _logger.LogTrace("Creating load-logged-in-user handler");
                Electron.IpcMain.On("load-logged-in-user-request", (args) =>
                {
                    _logger.LogTrace("Beginning load-logged-in-user handler");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        var currentUser = _userRepository.GetCurrentUser();
                        _logger.LogTrace("Current user retrieved {user}", currentUser);

                        // With no logged-in user the reply is still sent, carrying the JSON text
                        // null. A missing user therefore produces a null reply, while a failure
                        // produces no reply at all. The copied fields include the API token.
                        var user = currentUser is null
                            ? null
                            : new User()
                            {
                                Username = currentUser.Username,
                                AvatarUrl = currentUser.AvatarUrl,
                                FullName = currentUser.FullName,
                                ApiToken = currentUser.ApiToken,
                                Email = currentUser.Email
                            };

                        Electron.IpcMain.Send(mainWindow, "load-logged-in-user-response", JsonConvert.SerializeObject(user));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling load-logged-in-user event");
                    }
                });

                _logger.LogTrace("Creating load-user-settings handler");
                Electron.IpcMain.On("load-user-settings-request", (args) =>
                {
                    _logger.LogTrace("Beginning load-user-settings handler");
                    try
                    {
                        // The window is looked up before the user check, so with no window the
                        // handler throws and logs even when nobody is logged in.
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        var currentUser = _userRepository.GetCurrentUser();
                        // Unlike load-logged-in-user, having no current user sends no response at
                        // all; only a debug message is logged.
                        if (currentUser is not null)
                        {
                            var currentUserSettings = _userSettingsRepository.GetUserSettings(currentUser);
                            _logger.LogTrace("Current user settings retrieved {@userSettings}", currentUserSettings);

                            // A user with no stored settings gets the JSON text null. Field names
                            // change on the way: PrivateSyncDirectory becomes PrivateDirectory and
                            // PublicSyncDirectory becomes PublicDirectory. ApiUrl comes from the
                            // API configuration rather than the stored settings, so every reply
                            // carries the configured UrlBase.
                            var userSettings = currentUserSettings is null
                                ? null
                                : new UserSettings()
                                {
                                    PrivateDirectory = currentUserSettings.PrivateSyncDirectory,
                                    PublicDirectory = currentUserSettings.PublicSyncDirectory,
                                    DownloadsDirectory = currentUserSettings.DownloadsDirectory,
                                    BulkUploadDirectory = currentUserSettings.BulkUploadDirectory,
                                    BulkUploadCSV = currentUserSettings.BulkUploadCSV,
                                    ApiUrl = _apiConfiguration.UrlBase
                                };

                            Electron.IpcMain.Send(mainWindow, "load-user-settings-response", JsonConvert.SerializeObject(userSettings));
                        }
                        else
                        {
                            _logger.LogDebug("Current user settings could not be retrieved, no user logged in.");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling load-user-settings event");
                    }
                });
            }
        }
    }
}
