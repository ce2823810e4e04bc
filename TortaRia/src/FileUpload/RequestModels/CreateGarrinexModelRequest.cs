using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// Creates a model from files already uploaded to storage. AggregatorId is the assembly's model id
/// from validation, set only for assemblies.
/// </summary>
public class CreateGarrinexModelRequest
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("folderId")]
    public string? FolderId { get; set; }

    [JsonProperty("category")]
    public string? Category { get; set; }

    [JsonProperty("secondaryCategory")]
    public string? SecondaryCategory { get; set; }

    [JsonProperty("isPublic")]
    public bool IsPublic { get; set; }

    [JsonProperty("attachments")]
    public List<CreateGarrinexModelAttachment>? Attachments { get; set; }

    [JsonProperty("referenceFiles")]
    public List<CreateGarrinexModelReferenceFile>? ReferenceFiles { get; set; }

    [JsonProperty("parts")]
    public List<CreateGarrinexModelPart>? Parts { get; set; }

    [JsonProperty("tags")]
    public List<string>? Tags { get; set; }

    [JsonProperty("aggregatorId")]
    public string? AggregatorId { get; set; }
}
