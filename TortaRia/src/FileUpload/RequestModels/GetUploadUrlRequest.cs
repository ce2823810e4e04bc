/*
 * Request body whose three nullable fields Newtonsoft.Json writes under the camelCase names set by
 * the JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

public class GetUploadUrlRequest
{
    [JsonProperty("fileNames")]
    public List<string>? FileNames { get; set; }

    [JsonProperty("modelId")]
    public long? ModelId { get; set; }

    [JsonProperty("sendContentLengthRangeHeader")]
    public bool? SendContentLengthRangeHeader { get; set; }
}
