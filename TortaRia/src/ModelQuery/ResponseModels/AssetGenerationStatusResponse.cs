namespace TortaRia.ModelQuery.ResponseModels;

/// <summary>
/// Where an asset group's generation stands.
/// </summary>
public class AssetGenerationStatusResponse
{
    public AssetGenerationCheckStatus Status { get; set; }
}
