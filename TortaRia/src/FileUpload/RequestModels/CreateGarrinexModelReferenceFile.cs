using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// An uploaded reference file of a model; Filename is the storage name the upload address gave.
/// </summary>
public class CreateGarrinexModelReferenceFile
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("originalFilename")]
    public string? OriginalFilename { get; set; }

    [JsonProperty("filename")]
    public string? Filename { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }
}
