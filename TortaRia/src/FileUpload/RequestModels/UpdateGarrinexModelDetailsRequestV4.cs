using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// Slimmer details update carrying names, categories and tags only; it has no publish flag,
/// material or size fields.
/// </summary>
public class UpdateGarrinexModelDetailsRequestV4
{
    /// <summary>
    /// Model name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Model description.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Display Category.
    /// </summary>
    [JsonProperty("category")]
    public string? Category { get; set; }
    
    /// <summary>
    /// Display Category 2.
    /// </summary>
    [JsonProperty("secondaryCategory")]
    public string? SecondaryCategory {get; set;}

    /// <summary>
    /// Tags.
    /// </summary>
    [JsonProperty("tags")]
    public List<string>? Tags { get; set; }
}
