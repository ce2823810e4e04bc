/*
 * Analytics event for a failed daily restart, carrying the exception whose ToString text is sent
 * as "error"; the error must not be null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class DailyRestartFailedEvent: FileSyncAnalyticsEvent
{
    public DailyRestartFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client - Daily Restart Failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
