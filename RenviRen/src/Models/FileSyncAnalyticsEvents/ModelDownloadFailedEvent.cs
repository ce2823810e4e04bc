/*
 * Analytics event for a failed model download: model id, version sha and the list of failure
 * reasons. The reasons list is stored as passed, so changes made to it before serialization show
 * up in the event, and it becomes a JSON array under failure_reasons.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelDownloadFailedEvent : FileSyncAnalyticsEvent
{
    public ModelDownloadFailedEvent(long modelId, string versionSha, List<string> failureReasons)
    {
        this.ModelId = modelId;
        this.VersionSha = versionSha;
        this.FailureReasons = failureReasons;
        this.EventType = "Sync Client Model Download Failed";
    }

    public long ModelId { get; }
    public string VersionSha { get; }
    public List<string> FailureReasons { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        model_id = this.ModelId,
        version_sha = this.VersionSha,
        failure_reasons = this.FailureReasons
    });
}
