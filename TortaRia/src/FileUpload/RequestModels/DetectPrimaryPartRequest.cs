using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// Uploaded file names of a multi-part model, from which the server picks the primary part.
/// </summary>
public class DetectPrimaryPartRequest
{
    [JsonProperty("fileNames")]
    public List<string>? FileNames { get; set; }
}
