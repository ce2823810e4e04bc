/*
 * Analytics event for a failed bulk upload resume; the error's ToString output becomes the "error"
 * property, so a null error would throw during serialization.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class BulkUploadResumeFailedEvent : FileSyncAnalyticsEvent
{
    public BulkUploadResumeFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client - Bulk Upload - Resume Error";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
