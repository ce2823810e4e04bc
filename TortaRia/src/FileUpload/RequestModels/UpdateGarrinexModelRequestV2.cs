/*
 * Request body listing files, each written to JSON as a size and filename pair.
 */
using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels;

public class UpdateGarrinexModelRequestV2
{
    [JsonProperty("files")]
    public List<FilesV2>? Files { get; set; }
    
}

public class FilesV2{
    
    [JsonProperty("size")]
    public long Size { get; set; }
    
    [JsonProperty("filename")]
    public string Filename { get; set; }
}
