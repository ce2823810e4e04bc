/*
 * Forwards analytics events from the Electron renderer process to EventsClient and sends an
 * app-stopped event when the first window's session ends. CreateHandlers does nothing unless
 * Electron is active; otherwise it registers an IPC listener for "send-event" and a window-created
 * handler that attaches the session-end hook once.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using TortaRia.System;

namespace RenviRen.ClientEventHandlers;



public class AnalyticsEventHandlers {

    private readonly ILogger<AnalyticsEventHandlers> _logger;
    private readonly EventsClient _eventsClient;
    /// <summary>
    /// Set after the session-end hook is attached, because BrowserWindowCreated fires for every new
    /// window and the hook must be added only once.
    /// </summary>
    private bool _mappedQuitEvent = false;

    public AnalyticsEventHandlers(ILogger<AnalyticsEventHandlers> logger, EventsClient eventsClient) {
        _logger = logger;
        _eventsClient = eventsClient;
    }

    public void CreateHandlers() {
        if (HybridSupport.IsElectronActive) { 
            Electron.IpcMain.On("send-event", async (args) => {
                // The "as" cast yields null for a payload that is not a JObject; the null
                // dereference below then throws inside the try and is logged.
                var analyticsEvent = args as Newtonsoft.Json.Linq.JObject;
                try {
                    _logger.LogInformation("Event received: {analyticsEvent}", analyticsEvent!.ToString());
                    await _eventsClient.SendEvent(analyticsEvent);
                    _logger.LogInformation("Event sent: {analyticsEvent}", analyticsEvent!.ToString());
                } catch (Exception e) {
                    _logger.LogError(e, "Error handling send-event event");
                }
            });

            Electron.App.BrowserWindowCreated += () => {
                if(!_mappedQuitEvent) {
                    // Takes the first window in the manager's list, not necessarily the window
                    // whose creation raised this event.
                    BrowserWindow appWindow = Electron.WindowManager.BrowserWindows.First();
                    appWindow.OnSessionEnd += () => {
                        var analyticsEvent = Newtonsoft.Json.Linq.JObject.FromObject(new TortaRia.System.RequestModels.AppStoppedEvent("renviren - app exit"));
                        _eventsClient.SendEvent(analyticsEvent);
                    };
                    _mappedQuitEvent = true;
                }
            };
        }
    }


}
