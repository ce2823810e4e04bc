/*
 * Base for every sync client analytics event: each subclass sets EventType in its constructor and
 * supplies its own properties. ToApiAnalyticsEvent builds the common envelope from these two parts
 * and returns JSON with event_type and event_properties.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public abstract class FileSyncAnalyticsEvent
{
    protected string EventType { get; init; }

    public JObject ToApiAnalyticsEvent()
    {
        var eventProps = JObject.FromObject(new { include_in_metrics = true });
        // Subclass properties are merged on top of the include_in_metrics flag, so that flag is
        // present in every event unless a subclass sends its own non-null value with the same key.
        eventProps.Merge(this.GetEventProperties(), new JsonMergeSettings
        {
            MergeArrayHandling = MergeArrayHandling.Union,
            MergeNullValueHandling = MergeNullValueHandling.Ignore
        }); 

        return JObject.FromObject(new
        {
            event_type = this.EventType,
            event_properties = eventProps
        });
    }

    protected abstract JObject GetEventProperties();
}
