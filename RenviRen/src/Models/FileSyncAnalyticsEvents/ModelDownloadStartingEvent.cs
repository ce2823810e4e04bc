/*
 * Analytics event marking the start of a model download, identified by model id and version sha.
 * It carries no outcome; the matching success and failure events use the same two keys, model_id
 * and version_sha.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelDownloadStartingEvent : FileSyncAnalyticsEvent
{
    public ModelDownloadStartingEvent(long modelId, string versionSha)
    {
        this.ModelId = modelId;
        this.VersionSha = versionSha;
        this.EventType = "Sync Client Model Download Starting";
    }

    public long ModelId { get; }
    public string VersionSha { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        model_id = this.ModelId,
        version_sha = this.VersionSha
    });
}
