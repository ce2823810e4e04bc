/*
 * Analytics event for a failed CSV parse during bulk upload; the exception is sent as its full
 * ToString text, including the message and stack trace.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ParseCsvFailedEvent : FileSyncAnalyticsEvent
{
    public ParseCsvFailedEvent(Exception error)
    {
        Error = error;
        EventType = "Sync Client - Bulk Upload - Parse CSV failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties()
    {
        return JObject.FromObject(new
        {
            Error = Error.ToString()
        });
    }
}
