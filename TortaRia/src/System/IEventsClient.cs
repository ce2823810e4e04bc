using Newtonsoft.Json.Linq;

namespace TortaRia.System;

/// <summary>
/// Posts analytics events to the events address.
/// </summary>
public interface IEventsClient
{
    Task SendEvents(List<JObject> analyticsEvents);

    Task SendEvent(JObject analyticsEvent);
}
