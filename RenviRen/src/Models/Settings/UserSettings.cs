/*
 * Stored user settings serialized with camelCase JSON keys: private, public, download and bulk
 * upload directories, the API URL and the bulk upload CSV. It holds one more field than
 * SaveSettingsRequest, the API URL.
 */
using Newtonsoft.Json;

namespace RenviRen.Models.Settings;

public class UserSettings
{
    [JsonProperty("privateDirectory")]
    public string PrivateDirectory { get; set; }
    [JsonProperty("publicDirectory")]
    public string PublicDirectory { get; set; }
    [JsonProperty("downloadsDirectory")]
    public string DownloadsDirectory { get; set; }
    [JsonProperty("bulkUploadDirectory")]
    public string BulkUploadDirectory { get; set; }
    [JsonProperty("apiUrl")]
    public string ApiUrl { get; set; }
    [JsonProperty("bulkUploadCSV")]
    public string BulkUploadCSV { get; set; }
}
