/*
 * Request body for a model update carrying a message, a list of part events, a sha string, updated
 * assembly entries, an aggregator id and assembly parts, plus the entry and part types those lists
 * hold. Top-level fields are nullable while most entry and part fields are not. Parts is typed as
 * the base part, so an UpdatedGarrinexAssemblyPart placed in it is still written with its
 * partIdentifier by runtime type.
 */
using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

public class UpdateGarrinexModelRequest
{
    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("events")]
    public List<UpdateGarrinexModelEvent>? Events { get; set; }
    
    [JsonProperty("sha")]
    public string? Sha { get; set; }
    
    [JsonProperty("updatedAssemblies")]
    public List<UpdatedAssembliesEntry>? UpdatedAssemblies { get; set; }
    
    [JsonProperty("aggregatorId")] 
    public string? AggregatorId { get; set; }
    
    [JsonProperty("parts")]
    public List<GarrinexAssemblyPart>? Parts { get; set; }
}

public class UpdatedAssembliesEntry
{
    [JsonProperty("filename")]
    public string Filename { get; set; }
    
    [JsonProperty("name")]
    public string Name { get; set; }
    
    /// <summary>
    /// Typed as a string here, whereas the part events carry the same JSON key as a Guid.
    /// </summary>
    [JsonProperty("phyndexerId")]
    public string PhyndexerId { get; set; }
    
    [JsonProperty("originalPartName")]
    public string OriginalPartName { get; set; }
    
    [JsonProperty("partIdentifier")]
    public string PartIdentifier { get; set; }
    
    [JsonProperty("rootId")]
    public string? RootId { get; set; }
}


public class GarrinexAssemblyPart
{
    [JsonProperty("name")]
    public string Name { get; set; }
    
    [JsonProperty("originalFileName")] 
    public string OriginalFileName { get; set; }
    
    [JsonProperty("originalPartName")]
    public string OriginalPartName { get; set; }
    
    [JsonProperty("filename")]
    public string Filename { get; set; }
    
    /// <summary>
    /// Non-nullable, so a part built without a size is sent with size 0.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }
    
    [JsonProperty("isPrimary")]
    public bool IsPrimary { get; set; }
}

public class UpdatedGarrinexAssemblyPart : GarrinexAssemblyPart
{
    [JsonProperty("partIdentifier")]
    public string PartIdentifier { get; set; }
}
