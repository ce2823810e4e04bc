using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// One asset group: its model files and the supporting files they need. SupportingFiles starts
/// empty so callers can add to it directly.
/// </summary>
public class CreateAssetGroupRequestFiles
{
    [JsonProperty("modelFiles")]
    public List<string> ModelFiles { get; set; } = new();

    [JsonProperty("supportingFiles")]
    public List<string> SupportingFiles { get; set; } = new();
}
