/*
 * An abstract base with action, filename and name fields, and three subclasses that add part data
 * for replaced, deleted and added parts. Newtonsoft.Json writes each object by its runtime type,
 * so a list typed as the base still emits every subclass field alongside the shared ones.
 */
using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

public abstract class UpdateGarrinexModelEvent
{
    [JsonProperty("action")]
    public string? Action { get; set; }

    [JsonProperty("filename")]
    public string? Filename { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}

public class ReplacedPartEvent : UpdateGarrinexModelEvent
{
    /// <summary>
    /// Non-nullable, so an unset size is written as 0 rather than left out.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }
    
    [JsonProperty("partIdentifier")]
    public string PartIdentifier { get; set; }
    
    [JsonProperty("comparison")]
    public UpdateGarrinexComparisonOptions Comparison { get; set; }
    
    [JsonProperty("phyndexerId")]
    public Guid PhyndexerId { get; set; }
}

public class DeletedPartEvent : UpdateGarrinexModelEvent
{
    [JsonProperty("partIdentifier")]
    public string PartIdentifier { get; set; }
}

public class AddedPartEvent : UpdateGarrinexModelEvent
{
    
    /// <summary>
    /// Also non-nullable here, so 0 is sent whenever the caller never sets it.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }
    
    [JsonProperty("phyndexerId")]
    public Guid PhyndexerId { get; set; }
    
    [JsonProperty("description")]
    public string Description { get; set; }
    
    [JsonProperty("originalFileName")]
    public string OriginalFileName { get; set; }
    
    [JsonProperty("originalPartName")]
    public string OriginalPartName { get; set; }
}
