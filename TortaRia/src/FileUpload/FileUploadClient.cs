/*
 * Calls the model-upload API. Most methods go through SendAsync, which builds the request with
 * CreateApiRequest, checks the status with EnsureSuccess and reads the body with
 * ReadResponseAsync. Four methods write that flow out by hand: a 404 becomes
 * ModelNotFoundException, one answer has no body, one is a bare JSON string, and one is a storage
 * PUT. Request bodies are written with Newtonsoft, while answers are read with System.Text.Json.
 * Every method logs an error and rethrows.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TortaRia.Constants;
using TortaRia.FileUpload.Exceptions;
using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;

namespace TortaRia.FileUpload;

/// <summary>
/// API calls go through the "DefaultHttpClient" with the user's bearer token and Newtonsoft
/// bodies; storage uploads go to the signed address through the file upload client, without the
/// token. Any failed status throws.
/// </summary>
public class FileUploadClient : IFileUploadClient
{
    /// <summary>
    /// Web defaults read property names case-insensitively, so {"modelId":5} binds to ModelId.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Both clients are created once in the constructor and kept for the lifetime of this
    /// singleton.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly HttpClient _storageHttpClient;
    private readonly ILogger<FileUploadClient> _logger;
    private readonly ApiConfigurationModel _apiConfiguration;

    public FileUploadClient(
        IHttpClientFactory httpClientFactory,
        ILogger<FileUploadClient> logger,
        ApiConfigurationModel apiConfiguration
    )
    {
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
        _storageHttpClient = httpClientFactory.CreateClient(HttpClientNames.FileUploadClientName);
        _logger = logger;
        _apiConfiguration = apiConfiguration;
    }

    public async Task<GetModelResponseModel> GetGarrinexModelAsync(string token, long modelId)
    {
        try
        {
            _logger.LogTrace("Beginning GetGarrinexModelAsync");

            var request = CreateApiRequest(HttpMethod.Get, $"models/{modelId}", token);
            var response = await _httpClient.SendAsync(request);

            // Checked before EnsureSuccess so that callers get ModelNotFoundException instead of
            // WebException. The when filter below lets that exception pass without an error log.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation("Model {modelId} was not found in Garrinex", modelId);
                throw new ModelNotFoundException();
            }

            EnsureSuccess(response, $"Getting model {modelId}");

            return await ReadResponseAsync<GetModelResponseModel>(response, $"Getting model {modelId}");
        }
        catch (Exception ex) when (ex is not ModelNotFoundException)
        {
            _logger.LogError(ex, "Error getting model {modelId}", modelId);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending GetGarrinexModelAsync");
        }
    }

    public Task<List<GetModelHistoryEntry>> GetGarrinexModelHistoryAsync(string token, long modelId)
    {
        return SendAsync<List<GetModelHistoryEntry>>(nameof(GetGarrinexModelHistoryAsync),
            $"Getting history of model {modelId}", HttpMethod.Get, $"models/{modelId}/history", token);
    }

    /// <summary>
    /// The description counts the names; three files give "Getting upload urls for 3 model files".
    /// </summary>
    public Task<List<GetUploadUrlResponse>> GetFileUploadUrlsAsync(string token, List<string> fileNames, long? modelId)
    {
        return SendAsync<List<GetUploadUrlResponse>>(nameof(GetFileUploadUrlsAsync),
            $"Getting upload urls for {fileNames.Count} model files", HttpMethod.Post, "models/upload-urls", token,
            new GetUploadUrlRequest { FileNames = fileNames, ModelId = modelId });
    }

    /// <summary>
    /// Uses the same request model as model files but an attachments path.
    /// </summary>
    public Task<List<GetUploadUrlResponse>> GetAttachmentFileUploadUrlsAsync(string token, List<string> fileNames,
        long? modelId)
    {
        return SendAsync<List<GetUploadUrlResponse>>(nameof(GetAttachmentFileUploadUrlsAsync),
            $"Getting upload urls for {fileNames.Count} attachment files", HttpMethod.Post,
            "attachments/upload-urls", token,
            new GetUploadUrlRequest { FileNames = fileNames, ModelId = modelId });
    }

    /// <summary>
    /// The whole file is sent from memory. A content type that cannot be parsed throws
    /// FormatException, which is logged and rethrown.
    /// </summary>
    public async Task UploadFileToStorageAsync(string signedUrl, string contentType, byte[] contents)
    {
        try
        {
            _logger.LogTrace("Beginning UploadFileToStorageAsync");

            var content = new ByteArrayContent(contents);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            // The signed address carries its own authorization, so no bearer token is sent.
            var request = new HttpRequestMessage(HttpMethod.Put, signedUrl) { Content = content };

            var response = await _storageHttpClient.SendAsync(request);

            // The message includes the size and type, for example "Uploading 2048 bytes of
            // model/stl to storage".
            EnsureSuccess(response, $"Uploading {contents.Length} bytes of {contentType} to storage");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading file to storage");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UploadFileToStorageAsync");
        }
    }

    /// <summary>
    /// The description lists every file name, so a long list gives a long log line.
    /// </summary>
    public Task<List<ValidateFilesResponse>> ValidateFilesAsync(string token, List<string> fileNames)
    {
        return SendAsync<List<ValidateFilesResponse>>(nameof(ValidateFilesAsync),
            $"Validating {string.Join(", ", fileNames)}", HttpMethod.Post, "models/validate-files", token,
            new ValidateFilesRequest { FileNames = fileNames });
    }

    public async Task<string> DetectPrimarypartAsync(string token, List<string> fileNames)
    {
        try
        {
            _logger.LogTrace("Beginning DetectPrimarypartAsync");

            var request = CreateApiRequest(HttpMethod.Post, "models/detect-primary-part", token,
                new DetectPrimaryPartRequest { FileNames = fileNames });
            var response = await _httpClient.SendAsync(request);

            EnsureSuccess(response, $"Detecting the primary part of {string.Join(", ", fileNames)}");

            // The answer is a JSON string; "" (or null) means no primary part was found.
            return await response.Content.ReadFromJsonAsync<string>(ResponseJsonOptions) ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting primary part");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending DetectPrimarypartAsync");
        }
    }

    /// <summary>
    /// Returns the new group's id as a bare JSON number. request.Assets must be non-null, because
    /// the description reads its Count before anything is sent.
    /// </summary>
    public Task<long> CreateAssetGroupAsync(string token, CreateAssetGroupRequest request)
    {
        return SendAsync<long>(nameof(CreateAssetGroupAsync),
            $"Creating an asset group of {request.Assets.Count} assets", HttpMethod.Post, "asset-groups", token,
            request);
    }

    public Task<List<long>> CreateGarrinexModelAsync(string token, CreateGarrinexModelRequest request)
    {
        return SendAsync<List<long>>(nameof(CreateGarrinexModelAsync), $"Creating model {request.Name}",
            HttpMethod.Post, "models", token, request);
    }

    /// <summary>
    /// The asset group id goes in the query string; the body is the same as in plain model
    /// creation.
    /// </summary>
    public Task<List<long>> CreateGarrinexModelAssetGenAsync(string token, CreateGarrinexModelRequest request,
        long assetGroupId)
    {
        return SendAsync<List<long>>(nameof(CreateGarrinexModelAssetGenAsync),
            $"Creating model {request.Name} from asset group {assetGroupId}", HttpMethod.Post,
            $"models?assetGroupId={assetGroupId}", token, request);
    }

    public Task<GetModelResponseModel> UpdateGarrinexModelAsync(string token, long modelId,
        UpdateGarrinexModelRequest request)
    {
        return SendAsync<GetModelResponseModel>(nameof(UpdateGarrinexModelAsync),
            $"Adding a version to model {modelId}", HttpMethod.Post, $"models/{modelId}/versions", token, request);
    }

    /// <summary>
    /// Same as UpdateGarrinexModelAsync but with the v2 path and request type.
    /// </summary>
    public Task<GetModelResponseModel> UpdateGarrinexModelAsyncV2(string token, long modelId,
        UpdateGarrinexModelRequestV2 request)
    {
        return SendAsync<GetModelResponseModel>(nameof(UpdateGarrinexModelAsyncV2),
            $"Adding a version (v2) to model {modelId}", HttpMethod.Post, $"v2/models/{modelId}/versions", token,
            request);
    }

    public Task<GetModelResponseModel> UpdateGarrinexModelDetailsAsync(string token, long modelId,
        UpdateGarrinexModelDetailsRequest request)
    {
        return SendAsync<GetModelResponseModel>(nameof(UpdateGarrinexModelDetailsAsync),
            $"Updating details of model {modelId}", HttpMethod.Put, $"models/{modelId}", token, request);
    }

    public async Task UpdateGarrinexModelDetailsAsyncV4(string token, long modelId,
        UpdateGarrinexModelDetailsRequestV4 request)
    {
        try
        {
            _logger.LogTrace("Beginning UpdateGarrinexModelDetailsAsyncV4");

            var httpRequest = CreateApiRequest(HttpMethod.Put, $"v4/models/{modelId}", token, request);
            // Only the status is checked, so a success answer with any body completes.
            var response = await _httpClient.SendAsync(httpRequest);

            // The answer body is not needed by callers, so only the status is checked.
            EnsureSuccess(response, $"Updating details (v4) of model {modelId}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating details (v4) of model {modelId}", modelId);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UpdateGarrinexModelDetailsAsyncV4");
        }
    }

    public Task<List<long>> CheckIfModelsAreDeleted(string token, List<long?> modelIds)
    {
        return SendAsync<List<long>>(nameof(CheckIfModelsAreDeleted),
            $"Checking {modelIds.Count} models for deletion", HttpMethod.Post, "models/deleted", token,
            new CheckModelsDeletedRequest { ModelIds = modelIds });
    }

    /// <summary>
    /// Sends one API call and reads its JSON answer, logging and rethrowing any failure.
    /// </summary>
    private async Task<T> SendAsync<T>(string methodName, string description, HttpMethod method, string path,
        string token, object? body = null)
    {
        // Failures from sending, from the status check or from reading the body are all logged
        // under the method name and rethrown unchanged.
        try
        {
            _logger.LogTrace("Beginning {methodName}", methodName);

            var request = CreateApiRequest(method, path, token, body);
            var response = await _httpClient.SendAsync(request);

            EnsureSuccess(response, description);

            return await ReadResponseAsync<T>(response, description);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in {methodName}", methodName);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending {methodName}", methodName);
        }
    }

    private HttpRequestMessage CreateApiRequest(HttpMethod method, string path, string token, object? body = null)
    {
        // UrlBase is joined to the path as plain text, so it needs a trailing "/". For example,
        // "base/" with "models/5" gives "base/models/5"; without the slash the result is
        // "basemodels/5".
        var request = new HttpRequestMessage(method, _apiConfiguration.UrlBase + path);
        // The token is set on each request rather than on the shared client, because each call
        // supplies its own token.
        request.Headers.Add("Authorization", "Bearer " + token);

        // Calls without a body, such as the GETs, send no content at all.
        if (body != null)
        {
            // Newtonsoft writes the [JsonProperty] names and list elements by their runtime type
            // (the update events are subclasses).
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        return request;
    }

    private void EnsureSuccess(HttpResponseMessage response, string description)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        _logger.LogError("{description} returned {badStatusCode}", description, response.StatusCode);
        // Any non-success status, 404 included for callers other than GetGarrinexModelAsync, ends
        // as a WebException carrying the status.
        throw new WebException($"{description} returned {response.StatusCode}");
    }

    private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, string description)
    {
        // A literal JSON null turns into a WebException. For value types such as long the result
        // is never null, so that check cannot fire for them.
        var result = await response.Content.ReadFromJsonAsync<T>(ResponseJsonOptions);

        return result ?? throw new WebException($"{description} returned an empty body");
    }
}
