/*
 * Fetches an asset group's generation status from the API with a bearer-token GET and returns the
 * parsed body. Non-success codes and a null body both become a WebException; any exception is
 * logged and rethrown, so callers see every failure as a throw.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using TortaRia.Constants;
using TortaRia.ModelQuery.ResponseModels;

namespace TortaRia.ModelQuery;

public class ModelQueryClient : IModelQueryClient
{
    /// <summary>
    /// The status comes as its name, e.g. "Complete", so enums are read as strings.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _httpClient;
    private readonly ILogger<ModelQueryClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;

    public ModelQueryClient(
        IHttpClientFactory httpClientFactory,
        ILogger<ModelQueryClient> logger,
        ApiConfigurationModel apiConfiguration
    )
    {
        // The named client comes from the factory, so its settings are shared with the other API
        // clients using the same name.
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
    }

    /// <summary>
    /// A failed status throws; the caller counts failures and retries.
    /// </summary>
    public async Task<AssetGenerationStatusResponse> GetAssetGenerationStatusAsync(string token, long assetGroupId)
    {
        try
        {
            _logger.LogTrace("Beginning GetAssetGenerationStatusAsync");

            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_apiConfiguration.UrlBase}asset-groups/{assetGroupId}/status");
            request.Headers.Add("Authorization", "Bearer " + token);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Getting status of asset group {assetGroupId} returned {badStatusCode}",
                    assetGroupId, response.StatusCode);
                // This throw is caught by the catch below, so a bad status is logged twice: once
                // with the code, once with the exception.
                throw new WebException(
                    $"Getting status of asset group {assetGroupId} returned {response.StatusCode}");
            }

            // A body of the JSON literal null deserialises to null, which the coalesce turns into
            // an exception instead of returning null.
            return await response.Content.ReadFromJsonAsync<AssetGenerationStatusResponse>(ResponseJsonOptions)
                   ?? throw new WebException($"Getting status of asset group {assetGroupId} returned an empty body");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting status of asset group {assetGroupId}", assetGroupId);
            // A bare throw keeps the original stack trace.
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending GetAssetGenerationStatusAsync");
        }
    }
}
