/*
 * Analytics event for a failed bulk upload CSV generation; the exception's ToString text becomes
 * "error", so the error must not be null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class GenerateCsvFailedEvent : FileSyncAnalyticsEvent
{
    public GenerateCsvFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client - Bulk Upload - Generate CSV failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
