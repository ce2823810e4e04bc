/*
 * Calls the saved-models API with a caller-supplied bearer token to fetch one page of saved
 * models, collect saved-model ids across paged requests, download a file from a signed storage
 * URL, and post a download record. Every method sends through the one named HttpClient created in
 * the constructor. API URLs are built by appending paths directly to the configured UrlBase, so
 * UrlBase must end with a slash. A non-success status becomes a WebException, which the
 * surrounding catch logs a second time with the exception and rethrows. Trace logs in finally mark
 * each public method's entry and exit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using TortaRia.Constants;
using TortaRia.SavedModels.ResponseModels;

namespace TortaRia.SavedModels;

public class SavedModelsClient : ISavedModelsClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SavedModelsClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;

    public SavedModelsClient(
        IHttpClientFactory httpClientFactory,
        ILogger<SavedModelsClient> logger,
        ApiConfigurationModel apiConfiguration
    )
    {
        // The instance keeps this one HttpClient for its lifetime; the factory builds it from the
        // settings registered under the default client name.
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
    }

    public async Task<GetSavedModelsPage> GetSavedModelsAsync(string token, long? startingId)
    {
        try
        {
            _logger.LogTrace("Beginning GetSavedModelsAsync");

            // Always asks for the first page of ten, starting from startingId; a null startingId
            // is sent as 0, so null gives startingId=0 while 42 gives startingId=42.
            var request =
                new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{_apiConfiguration.UrlBase}saved-models?page=0&pageSize=10&startingId={startingId ?? 0}"
                );
            request.Headers.Add("Authorization", "Bearer " + token);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = $"Getting user saved models returned {response.StatusCode}";

                _logger.LogError(errorMessage);
                throw new WebException(errorMessage);
            }

            return await response.Content.ReadFromJsonAsync<GetSavedModelsPage>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user saved models");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending GetSavedModelsAsync");
        }
    }

    public async Task<List<long>> GetSavedModelIdsAsync(string token)
    {
        try
        {
            _logger.LogTrace("Beginning GetSavedModelIdsAsync");

            // Ids are gathered from pages of 1000 with at most five requests, so no more than 5000
            // ids come back even when the server reports more pages.
            var allSavedModelIds = new List<long>();

            for (var page = 0; page < 5; page++)
            {
                var result = await GetSavedModelIdsByPage(token, page);
                allSavedModelIds.AddRange(result.SavedModelIds);
                // Stops once the reported page count is reached: with Pages = 2, page 0 checks 2
                // <= 1 and continues, then page 1 checks 2 <= 2 and stops; a reply without a total
                // keeps Pages = 0 and stops after the first request.
                if (result.Total.Pages <= page + 1)
                {
                    break;
                }
            }

            return allSavedModelIds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user saved models");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending GetSavedModelIdsAsync");
        }
    }

    public async Task<byte[]> DownloadFileFromStorageAsync(string token, string signedUrl)
    {
        try
        {
            _logger.LogTrace("Beginning DownloadFileFromStorageAsync");

            var request =
                new HttpRequestMessage(
                    HttpMethod.Get,
                    signedUrl
                );
            // The signed URL carries its own authorization, so the API's bearer token is not sent to
            // storage.

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = $"Downloading saved model from storage returned {response.StatusCode}";

                _logger.LogError(errorMessage);
                throw new WebException(errorMessage);
            }

            // The whole response body is read into memory as one byte array.
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading file from storage");
            // The failing URL is attached to the exception's Data so handlers further up can tell
            // which download failed; the exception is then rethrown unchanged.
            ex.Data.Add("signedUrl", signedUrl);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending DownloadFileFromStorageAsync");
        }
    }

    public async Task RecordDownloadSuccessfulAsync(string token, long modelId)
    {
        try
        {
            _logger.LogTrace("Beginning RecordDownloadSuccessful");

            // Posts with no body; the model id travels only in the path, so modelId 7 posts to
            // {UrlBase}saved-models/7/record-download.
            var request =
                new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{_apiConfiguration.UrlBase}saved-models/{modelId}/record-download"
                );
            request.Headers.Add("Authorization", "Bearer " + token);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = $"Recording a successful download in Garrinex returned {response.StatusCode}";

                _logger.LogError(errorMessage);
                throw new WebException(errorMessage);
            }

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording download successful in Garrinex");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending RecordDownloadSuccessful");
        }
    }

    /// <summary>
    /// Not wrapped in its own try/catch; failures are logged and rethrown by
    /// GetSavedModelIdsAsync.
    /// </summary>
    private async Task<UserSavedModelIdsResponse> GetSavedModelIdsByPage(string token, int pageNumber)
    {
        // Page numbers are zero-based, matching the loop counter in GetSavedModelIdsAsync, and
        // each page asks for 1000 ids.
        var request =
            new HttpRequestMessage(
                HttpMethod.Get,
                $"{_apiConfiguration.UrlBase}saved-models/ids?page={pageNumber}&pageSize=1000"
            );
        request.Headers.Add("Authorization", "Bearer " + token);

        var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = $"Getting user saved models returned {response.StatusCode}";

            _logger.LogError(errorMessage);
            throw new WebException(errorMessage);
        }

        return await response.Content
            .ReadFromJsonAsync<UserSavedModelIdsResponse>();
    }

    /// <summary>
    /// Private shape for the ids endpoint, bound by explicit JSON names; Total starts as a new
    /// object so a reply without a total reads as Pages = 0 and ends paging.
    /// </summary>
    private class UserSavedModelIdsResponse
    {
        [JsonPropertyName("savedModelIds")] public List<long> SavedModelIds { get; set; } = null!;
        [JsonPropertyName("total")] public Total Total { get; set; } = new();
    }

    private class Total
    {
        [JsonPropertyName("pages")] public int Pages { get; set; }
        [JsonPropertyName("entries")] public int Entries { get; set; }
    }
}
