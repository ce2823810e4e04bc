/*
 * Answers a renderer request for the main process's configuration. When Electron is active, one
 * IPC listener gathers five injected configuration objects and sends them back as a single JSON
 * string. The reply goes out on send-dotnet-env rather than the request channel, so the renderer
 * must listen there to receive it. Nothing is registered outside Electron.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenviRen.ClientEventHandlers
{
    public class DotnetEnvEventHandlers
    {
        private readonly ILogger<DotnetEnvEventHandlers> _logger;
        private readonly SiteConfigurationModel _siteConfiguration;
        private readonly SSOConfigurationModel _ssoConfiguration;
        private readonly ApiConfigurationModel _apiConfiguration;
        private readonly FileSyncConfigurationModel _fileSyncConfiguration;
        private readonly FeatureFlagConfigurationModel _featureFlagConfiguration;

        public DotnetEnvEventHandlers(ILogger<DotnetEnvEventHandlers> logger, SiteConfigurationModel siteConfiguration, SSOConfigurationModel ssoConfiguration, ApiConfigurationModel apiConfiguration, FileSyncConfigurationModel fileSyncConfiguration, FeatureFlagConfigurationModel featureFlagConfiguration)
        {
            _logger = logger;
            _siteConfiguration = siteConfiguration;
            _ssoConfiguration = ssoConfiguration;
            _apiConfiguration = apiConfiguration;
            _fileSyncConfiguration = fileSyncConfiguration;
            _featureFlagConfiguration = featureFlagConfiguration;
        }

        public void CreateHandlers()
        {
            if (HybridSupport.IsElectronActive)
            {
                Electron.IpcMain.On("request-dotnet-env", (args) =>
                {
                    try
                    {
                        // The reply goes to the first window in the window manager's list, which
                        // is not necessarily the sender. With no windows, First throws and the
                        // catch below logs it, so the renderer gets no reply.
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        _logger.LogInformation("Event received: dotnet-env");
                        // Each dictionary key becomes a top-level property holding that
                        // configuration object's serialized form, giving JSON shaped like
                        // {"Site":{...},"Api":{...},"SSO":{...},"FileSync":{...},"FeatureFlag":{...}}.
                        Electron.IpcMain.Send(mainWindow, "send-dotnet-env", JsonConvert.SerializeObject(JObject.FromObject(new Dictionary<string, object>()
                        {
                            { "Site", _siteConfiguration },
                            { "Api", _apiConfiguration },
                            { "SSO", _ssoConfiguration },
                            { "FileSync", _fileSyncConfiguration },
                            { "FeatureFlag", _featureFlagConfiguration },
                        })));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error handling send-event event");
                    }
                });
            }
        }
    }
}
