using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// Groups uploaded files for asset generation; callers add groups to the ready-made list.
/// </summary>
public class CreateAssetGroupRequest
{
    [JsonProperty("assets")]
    public List<CreateAssetGroupRequestFiles> Assets { get; set; } = new();
}
