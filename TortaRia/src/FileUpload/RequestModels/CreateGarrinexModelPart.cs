using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// An uploaded geometry file of a new model; one part per model should have IsPrimary set.
/// </summary>
public class CreateGarrinexModelPart
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("folderId")]
    public string? FolderId { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("originalFileName")]
    public string? OriginalFileName { get; set; }

    [JsonProperty("originalPartName")]
    public string? OriginalPartName { get; set; }

    [JsonProperty("filename")]
    public string? Filename { get; set; }

    [JsonProperty("isPublic")]
    public bool IsPublic { get; set; }

    [JsonProperty("isPrimary")]
    public bool IsPrimary { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }
}
