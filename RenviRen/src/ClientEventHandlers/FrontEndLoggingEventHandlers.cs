/*
 * Relays log messages sent from the Electron front end over IPC into the host's ILogger.
 * CreateHandlers registers the "record-log" listener and does nothing outside Electron. Each
 * message is converted to a private payload type and logged at its requested level.
 */
using ElectronNET.API;
using Newtonsoft.Json.Linq;

namespace RenviRen.ClientEventHandlers;

public class FrontEndLoggingEventHandlers
{
    private readonly ILogger<FrontEndLoggingEventHandlers> _logger;

    public FrontEndLoggingEventHandlers(ILogger<FrontEndLoggingEventHandlers> logger)
    {
        _logger = logger;
    }
    public void CreateHandlers()
    {
        if (HybridSupport.IsElectronActive)
        {
            Electron.IpcMain.On("record-log", async (args) =>
            {
                try
                {
                    // A payload that isn't a JObject yields null here and is reported as empty
                    // instead of throwing.
                    var loggingObject = (args as JObject)?.ToObject<FrontEndLoggingObject>();
                    if (loggingObject == null)
                    {
                        _logger.LogInformation("Recording front-end log received an empty message");
                        return;
                    }

                    // Parsing ignores case, so "warning" maps to Warning; a null or unknown level
                    // falls back to Trace.
                    if (!Enum.TryParse(loggingObject.Level, true, out LogLevel level))
                    {
                        level = LogLevel.Trace;
                    }
                    _logger.Log(level, "Front-end log: {message} with {@data}", loggingObject.Message, loggingObject.Data);
                }
                catch (Exception ex)
                {
                    // Conversion or logging failures are caught so they don't escape the IPC
                    // callback.
                    _logger.LogError(ex, "Error logging front end log");
                }
            });
        }
    }
    // ReSharper disable once ClassNeverInstantiated.Local
    private class FrontEndLoggingObject
    {
        public string? Level { get; set; }
        public string? Message { get; set; }
        public object? Data { get; set; }
    }
}
