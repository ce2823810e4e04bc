using TortaRia.SavedModels.ResponseModels;

namespace TortaRia.SavedModels;

/// <summary>
/// Lists the user's saved models, downloads their files and reports finished downloads.
/// </summary>
public interface ISavedModelsClient
{
    Task<GetSavedModelsPage> GetSavedModelsAsync(string token, long? startingId);

    Task<List<long>> GetSavedModelIdsAsync(string token);

    Task<byte[]> DownloadFileFromStorageAsync(string token, string signedUrl);

    Task RecordDownloadSuccessfulAsync(string token, long modelId);
}
