/*
 * Sends a batch of analytics events to the configured events URL in one POST. Each event is first
 * changed in place: it gets the device id, and its event_properties object, created when absent,
 * gets the sync header version and a lowercase operating-system name. The batch is then wrapped in
 * AnalyticsEventRequest and serialized with Newtonsoft.Json. It is sent with the current user's
 * API token when a user exists. SendEvent simply wraps one event in a list and goes through the
 * same path.
 */
using System.Text;
using System.Web;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TortaRia.Constants;
using EvvoVex.Repositories;

namespace TortaRia.System;

public class EventsClient : IEventsClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<EventsClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;
    private readonly IUserRepository _userRepository;
    private readonly DeviceIdConfigurationModel _deviceIdConfiguration;

    public EventsClient(
        IHttpClientFactory httpClientFactory,
        ILogger<EventsClient> logger,
        ApiConfigurationModel apiConfiguration,
        IUserRepository userRepository,
        DeviceIdConfigurationModel deviceIdConfiguration)
    {
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
        _userRepository = userRepository;
        _deviceIdConfiguration = deviceIdConfiguration;
    }

    public async Task SendEvents(List<JObject> analyticsEvents)
    {
        // The value stays empty on platforms other than Windows, macOS and Linux, and the event
        // still gets an operatingSystem key.
        var operatingSystem = string.Empty;

        if (OperatingSystem.IsWindows())
        {
            operatingSystem = "windows";
        }
        else if (OperatingSystem.IsMacOS())
        {
            operatingSystem = "macos";
        }
        else if (OperatingSystem.IsLinux())
        {
            operatingSystem = "linux";
        }

        foreach (var analyticsEvent in analyticsEvents)
        {
            // JObject.Add throws when the property already exists, so events must arrive without
            // device_id, syncVersion or operatingSystem keys, and the same objects cannot pass
            // through here twice.
            analyticsEvent.Add("device_id",  _deviceIdConfiguration.DeviceId);
            
            // A missing property casts to null and is created below; an event_properties value
            // that is not a JSON object makes this cast throw.
            var eventPropertyObject = (JObject)analyticsEvent["event_properties"];
            
            if (eventPropertyObject is null)
            {
                eventPropertyObject = new JObject();
                analyticsEvent.Add("event_properties", eventPropertyObject);
            }
            
            eventPropertyObject.Add("syncVersion", _apiConfiguration.SyncHeaderVersion);
            eventPropertyObject.Add("operatingSystem", operatingSystem);
        }

        // The enrichment above runs before the try block, so its failures propagate without the
        // error log.
        var analyticsEventRequest = new AnalyticsEventRequest
        {
            Events = analyticsEvents
        };

        try
        {
            _logger.LogTrace("Sending {count} Events", analyticsEvents.Count);

            var user = _userRepository.GetCurrentUser();

            var createAnalyticsEventRequest = new HttpRequestMessage(HttpMethod.Post, _apiConfiguration.EventsUrl)
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(analyticsEventRequest),
                    Encoding.UTF8,
                    "application/json")
            };
            
            // Without a signed-in user the request still goes out, just with no Authorization
            // header.
            if (user is not null)
            {
                createAnalyticsEventRequest.Headers.Add("Authorization", "Bearer " + user.ApiToken);
            }

            var createAnalyticsEventResponse =
                await _httpClient.SendAsync(createAnalyticsEventRequest);
            
            // A rejected status is only logged at information level and not thrown; only
            // exceptions from building or sending the request are logged as errors and rethrown.
            if (!createAnalyticsEventResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation("Sending amplitude event returned {badStatusCode}",
                    createAnalyticsEventResponse.StatusCode);
                return;
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error Sending amplitude event");
            throw;
        }
    }

    public Task SendEvent(JObject analyticsEvent)
    {
        return SendEvents(new List<JObject> { analyticsEvent });
    }
}
