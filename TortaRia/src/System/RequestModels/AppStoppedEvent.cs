using Newtonsoft.Json;

namespace TortaRia.System.RequestModels;

/// <summary>
/// Analytics event sent when the app closes. It carries no event_properties, so EventsClient adds
/// its own.
/// </summary>
public class AppStoppedEvent
{
    public AppStoppedEvent(string eventType)
    {
        EventType = eventType;
    }

    [JsonProperty("event_type")]
    public string EventType { get; }
}
