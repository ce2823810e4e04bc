/*
 * Reads a server-side switch for log sending and requests upload URLs for named log files on a
 * device, using the factory's default named HttpClient against paths appended to the configured
 * base URL. The flag check sends no token and turns a bad status into a disabled result. The URL
 * request can carry a bearer token and turns a bad status into a logged WebException. Both methods
 * log failures and rethrow them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TortaRia.Constants;
using TortaRia.FileUpload;
using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;
using TortaRia.SendLogs;
using TortaRia.SendLogs.ResponseModels;

namespace TortaRia.SyncUserInformation;

public class SendLogsClient : ISendLogsClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SyncUserInformationClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;

    public SendLogsClient(
        IHttpClientFactory httpClientFactory,
        ILogger<SyncUserInformationClient> logger,
        ApiConfigurationModel apiConfiguration
    )
    {
        // Paths are appended directly to UrlBase, so it must end with a slash for the request URLs
        // to be well formed.
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
    }

    /// <summary>
    /// Has no finally block, so only the beginning trace is written for this call.
    /// </summary>
    public async Task<SendLogsFeatureFlagResponse> GetSendLogsFeatureFlagAsync()
    {
        try
        {
            _logger.LogTrace("Beginning GetSendLogsFeatureFlagAsync");

            var sendLogsFeatureFlagRequest = new HttpRequestMessage(
                HttpMethod.Get,
                _apiConfiguration.UrlBase + "system/sync-send-logs-enabled"
            );
            var sendLogsFeatureFlagResponse = await _httpClient.SendAsync(sendLogsFeatureFlagRequest);
            if (!sendLogsFeatureFlagResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation("Checking send logs feature flag returned {badStatusCode}",
                    sendLogsFeatureFlagResponse.StatusCode);
                // A failed status is treated as the feature being off rather than an error; thrown
                // exceptions still propagate.
                return new SendLogsFeatureFlagResponse { Enabled = false };
            }

            // A success response whose body is JSON null returns null rather than a disabled flag,
            // so callers should check for null before reading Enabled.
            return await sendLogsFeatureFlagResponse.Content.ReadFromJsonAsync<SendLogsFeatureFlagResponse>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking send logs feature flag");
            throw;
        }
    }

    /// <summary>
    /// A null fileNames throws at the Count check before the try, so that failure is neither traced
    /// nor logged here.
    /// </summary>
    public async Task<List<GetUploadUrlResponse>> GetLogsUploadUrlsAsync(List<string> fileNames, string deviceId, string token)
    {
        // Returns early without a request for an empty file list.
        if (fileNames.Count == 0)
        {
            return new List<GetUploadUrlResponse>();
        }

        try
        {
            _logger.LogTrace("Beginning GetLogsUploadUrlsAsync");

            var request = new HttpRequestMessage(HttpMethod.Post, _apiConfiguration.UrlBase + "system/sync-logs-upload-urls")
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(new GetLogsUploadUrlsRequest { FileNames = fileNames, DeviceId = deviceId },
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        }),
                    Encoding.UTF8,
                    "application/json")
            };

            // Authorization is optional here; without a token the request goes out
            // unauthenticated.
            if (token != null) {
                request.Headers.Add("Authorization", "Bearer " + token);
            }

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // Unlike the flag check, a bad status here is an error and surfaces as a
                // WebException caught, logged again and rethrown below.
                var errorMessage = $"Getting log upload urls for {string.Join(", ", fileNames)} with {deviceId} returned {response.StatusCode}";

                _logger.LogError(errorMessage);
                throw new WebException(errorMessage);
            }

            // A success response whose body is JSON null returns null instead of an empty list.
            return await response.Content.ReadFromJsonAsync<List<GetUploadUrlResponse>>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting log upload urls");
            throw;
        }
        finally
        {
            // Runs on success and failure alike, but not for the early empty-list return, which
            // happens outside the try.
            _logger.LogTrace("Ending GetLogsUploadUrlsAsync");
        }
    }
}
