/*
 * Analytics event for a failed log upload; the exception is sent as its full ToString text,
 * including the message and stack trace.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class SendLogsFailedEvent : FileSyncAnalyticsEvent
{

    public SendLogsFailedEvent(Exception error)
    {
        Error = error;
        EventType = "Sync Client - Send Logs Failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties()
    {
        return JObject.FromObject(new
        {
            Error = Error.ToString()
        });
    }
};
