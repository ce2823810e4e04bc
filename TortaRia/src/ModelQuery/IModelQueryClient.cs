using TortaRia.ModelQuery.ResponseModels;

namespace TortaRia.ModelQuery;

/// <summary>
/// Asks how far asset generation for an asset group has got.
/// </summary>
public interface IModelQueryClient
{
    Task<AssetGenerationStatusResponse> GetAssetGenerationStatusAsync(string token, long assetGroupId);
}
