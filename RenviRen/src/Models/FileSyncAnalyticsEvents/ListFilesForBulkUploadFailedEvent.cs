/*
 * Analytics event for an error while listing files for bulk upload; the error's ToString output is
 * sent as "error", so it must not be null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ListFilesForBulkUploadFailedEvent : FileSyncAnalyticsEvent
{
    public ListFilesForBulkUploadFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client - Bulk Upload - List Files Error";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
