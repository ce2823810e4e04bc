/*
 * Wrapper that EventsClient serializes so its events go out as one JSON "events" array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TortaRia.System;

public class AnalyticsEventRequest
{
    [JsonProperty("events")]
    public List<JObject> Events;
}
