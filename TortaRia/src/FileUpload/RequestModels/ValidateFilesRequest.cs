/*
 * Request body holding an optional list of file names, keyed fileNames.
 */
using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels
{
    public class ValidateFilesRequest
    {
        [JsonProperty("fileNames")]
        public List<string>? FileNames { get; set; }
    }
}
