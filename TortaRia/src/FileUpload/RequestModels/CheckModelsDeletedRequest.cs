using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

/// <summary>
/// Model ids to check; the server answers with the ones it has deleted.
/// </summary>
public class CheckModelsDeletedRequest
{
    [JsonProperty("modelIds")]
    public List<long?>? ModelIds { get; set; }
}
