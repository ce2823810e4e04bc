/*
 * Analytics event recording that the deletion of a synced model was skipped; only the model id is
 * sent.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class WouldNotDeleteModelEvent : FileSyncAnalyticsEvent
{

    public WouldNotDeleteModelEvent(long modelId)
    {
        ModelId = modelId;
        EventType = "Sync Client Delete Model Skipped";
    }
    public long ModelId { get; }

    protected override JObject GetEventProperties()
    {
        return JObject.FromObject(new
        {
            ModelId
        });
    }
}
