/*
 * Analytics event recorded when a periodic auto update check throws; the error must not be null,
 * because ToString runs when the event is turned into JSON.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class CheckForAutoUpdateFailedEvent : FileSyncAnalyticsEvent
{
    public CheckForAutoUpdateFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client Check For Auto Update Failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
