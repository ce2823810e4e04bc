/*
 * Posts this client's sync information as JSON to the system sync-information endpoint with a
 * bearer token. A rejected status is logged and reported as false, while exceptions such as
 * network failures are logged and rethrown.
 */
using System.Text;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TortaRia.Constants;
using TortaRia.SyncUserInformation.RequestModels;

namespace TortaRia.SyncUserInformation;

public class SyncUserInformationClient : ISyncUserInformationClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SyncUserInformationClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;

    public SyncUserInformationClient(
        IHttpClientFactory httpClientFactory,
        ILogger<SyncUserInformationClient> logger,
        ApiConfigurationModel apiConfiguration
    )
    {
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
    }

    /// <summary>
    /// A failed status is logged and returned as false; thrown exceptions propagate.
    /// </summary>
    public async Task<bool> SendSyncInformationToGarrinexAsync(string token, SendSyncInformationRequest request)
    {
        try
        {
            _logger.LogTrace("Beginning SendSyncInformationToGarrinexAsync");

            // Newtonsoft serialises the body, so the request's JsonProperty names decide the field
            // names sent.
            var sendSyncInformationRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiConfiguration.UrlBase + "system/sync-information")
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json")
            };
            sendSyncInformationRequest.Headers.Add("Authorization", "Bearer " + token);

            var response = await _httpClient.SendAsync(sendSyncInformationRequest);

            // A non-success status is not an error here: it is logged at information level and the
            // caller only sees false.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Sending sync information returned {badStatusCode}", response.StatusCode);
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending sync information");
            // Only exceptions reach this catch, not bad status codes, which returned false above.
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SendSyncInformationToGarrinexAsync");
        }
    }
}
