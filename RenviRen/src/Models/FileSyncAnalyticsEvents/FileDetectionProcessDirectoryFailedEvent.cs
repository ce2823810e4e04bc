/*
 * Analytics event for a failure while file detection processes a directory; it sends the
 * exception's ToString text as "error", so a null error would throw.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class FileDetectionProcessDirectoryFailedEvent : FileSyncAnalyticsEvent
{
    public FileDetectionProcessDirectoryFailedEvent(Exception error)
    {
        this.Error = error;
        this.EventType = "Sync Client File Detection Process Directory Failed";
    }

    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        error = this.Error.ToString()
    });
}
