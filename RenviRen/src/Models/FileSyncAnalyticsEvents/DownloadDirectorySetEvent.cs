/*
 * Analytics event sent when the user sets a new download directory; the path is passed through
 * unchanged as the new_directory property, and null is allowed.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class DownloadDirectorySetEvent : FileSyncAnalyticsEvent
{
    public DownloadDirectorySetEvent(string newDirectory)
    {
        this.NewDirectory = newDirectory;
        this.EventType = "Sync Client Download Directory Set";
    }

    public string NewDirectory { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        new_directory = this.NewDirectory
    });
}
