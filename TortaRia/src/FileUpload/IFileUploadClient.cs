using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;

namespace TortaRia.FileUpload;

/// <summary>
/// Model calls of the sync upload: reading models, upload addresses, storage uploads, validation,
/// creating and versioning models, and the deleted check.
/// </summary>
public interface IFileUploadClient
{
    /// <summary>
    /// Throws ModelNotFoundException when the server no longer has the model.
    /// </summary>
    Task<GetModelResponseModel> GetGarrinexModelAsync(string token, long modelId);

    Task<List<GetModelHistoryEntry>> GetGarrinexModelHistoryAsync(string token, long modelId);

    Task<List<GetUploadUrlResponse>> GetFileUploadUrlsAsync(string token, List<string> fileNames, long? modelId);

    Task<List<GetUploadUrlResponse>> GetAttachmentFileUploadUrlsAsync(string token, List<string> fileNames,
        long? modelId);

    Task UploadFileToStorageAsync(string signedUrl, string contentType, byte[] contents);

    Task<List<ValidateFilesResponse>> ValidateFilesAsync(string token, List<string> fileNames);

    /// <summary>
    /// Returns the uploaded name of the primary part, or "" when none was detected.
    /// </summary>
    Task<string> DetectPrimarypartAsync(string token, List<string> fileNames);

    Task<long> CreateAssetGroupAsync(string token, CreateAssetGroupRequest request);

    /// <summary>
    /// Returns the created ids; the first one is the model id.
    /// </summary>
    Task<List<long>> CreateGarrinexModelAsync(string token, CreateGarrinexModelRequest request);

    Task<List<long>> CreateGarrinexModelAssetGenAsync(string token, CreateGarrinexModelRequest request,
        long assetGroupId);

    Task<GetModelResponseModel> UpdateGarrinexModelAsync(string token, long modelId,
        UpdateGarrinexModelRequest request);

    Task<GetModelResponseModel> UpdateGarrinexModelAsyncV2(string token, long modelId,
        UpdateGarrinexModelRequestV2 request);

    Task<GetModelResponseModel> UpdateGarrinexModelDetailsAsync(string token, long modelId,
        UpdateGarrinexModelDetailsRequest request);

    Task UpdateGarrinexModelDetailsAsyncV4(string token, long modelId, UpdateGarrinexModelDetailsRequestV4 request);

    /// <summary>
    /// Returns the ids, among those given, that were deleted on the server.
    /// </summary>
    Task<List<long>> CheckIfModelsAreDeleted(string token, List<long?> modelIds);
}
