/*
 * Fetches the current user from the API's users/current endpoint with a caller-supplied bearer
 * token. When stored application info exists, the originally installed version goes along as an
 * extra header. A non-success status yields null rather than an exception, so callers must handle
 * a missing user. Exceptions are logged and rethrown, and trace logs mark entry and exit.
 */
using System.Net.Http.Json;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using TortaRia.Constants;
using TortaRia.User.ResponseModels;
using EvvoVex.Repositories;

namespace TortaRia.User;

public class UserClient : IUserClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<UserClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;
    private readonly ApplicationInfoRepository _applicationInfoRepository;

    public UserClient(
        IHttpClientFactory httpClientFactory,
        ILogger<UserClient> logger,
        ApiConfigurationModel apiConfiguration,
        ApplicationInfoRepository applicationInfoRepository)
    {
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
        _applicationInfoRepository = applicationInfoRepository;
    }

    public async Task<GetCurrentUserResponse?> GetCurrentUserAsync(string token)
    {
        try
        {
            // This read sits inside the try, so a repository failure is logged and rethrown like a
            // network error.
            var applicationInfo = _applicationInfoRepository.GetApplicationInfo();
            _logger.LogTrace("Beginning GetCurrentUserAsync");

            var getCurrentUserRequest = new HttpRequestMessage(HttpMethod.Get,
                _apiConfiguration.UrlBase + "users/current");
            getCurrentUserRequest.Headers.Add("Authorization", "Bearer " + token);
            // With no stored application info the request goes out without the version header.
            if (applicationInfo != null)
            {
                getCurrentUserRequest.Headers.Add("x-garrinex-original-sync-version", applicationInfo.OriginalInstalledVersion);
            }

            var getCurrentUserResponse = await _httpClient.SendAsync(getCurrentUserRequest);
            // Unlike the saved-models calls, a rejected status such as 401 comes back as a null
            // result and is logged only at information level.
            if (!getCurrentUserResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation("Getting user data for current user returned {badStatusCode}",
                    getCurrentUserResponse.StatusCode);
                return null;
            }

            return await getCurrentUserResponse.Content.ReadFromJsonAsync<GetCurrentUserResponse>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file upload urls");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending GetCurrentUserAsync");
        }
    }
}
