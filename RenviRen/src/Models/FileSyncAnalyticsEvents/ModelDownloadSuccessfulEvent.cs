/*
 * Analytics event marking a completed model download, carrying the same model_id and version_sha
 * keys as the starting event. This lets the start and the result of one download be paired.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelDownloadSuccessfulEvent : FileSyncAnalyticsEvent
{
    public ModelDownloadSuccessfulEvent(long modelId, string versionSha)
    {
        this.ModelId = modelId;
        this.VersionSha = versionSha;
        this.EventType = "Sync Client Model Download Successful";
    }

    public long ModelId { get; }
    public string VersionSha { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        model_id = this.ModelId,
        version_sha = this.VersionSha
    });
}
