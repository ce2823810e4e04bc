/*
 * Forwards operating-system suspend and resume notifications from Electron's power monitor to the
 * events client. Handlers are subscribed only when running under Electron, so outside it nothing
 * is logged or sent. Each handler logs the transition and then sends a JSON object to the events
 * client.
 */
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TortaRia.System;

namespace RenviRen.ClientEventHandlers;

public class SystemEventHandlers
{
    private readonly ILogger<SystemEventHandlers> _logger;
    private readonly EventsClient _eventsClient;

    public SystemEventHandlers(ILogger<SystemEventHandlers> logger, EventsClient eventsClient)
    {
        _logger = logger;
        _eventsClient = eventsClient;
    }

    public void CreateHandlers()
    {
        if (HybridSupport.IsElectronActive)
        {
            Electron.PowerMonitor.OnSuspend += () =>
            {
                _logger.LogInformation("System Suspending");
                
                // The payload's only property is state, holding a fixed label that tells suspend
                // apart from resume.
                var payload = JObject.FromObject(new
                {
                    state = "renviren - system suspend"
                });
                
                _eventsClient.SendEvent(payload);
            };
            
            Electron.PowerMonitor.OnResume += () =>
            {
                _logger.LogInformation("System Resuming");

                var payload = JObject.FromObject(new
                {
                    state = "renviren - system resume"
                });
                
                _eventsClient.SendEvent(payload);
            };
        }
    }
}
