/*
 * Analytics event recorded when clearing the browser cache during an auto update fails; the
 * exception text goes out as "error", so the error must not be null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class AutoUpdateClearCacheFailedEvent : FileSyncAnalyticsEvent
{
    public AutoUpdateClearCacheFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client Auto Update Clear Cache Failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
