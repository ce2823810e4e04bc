using Newtonsoft.Json;

namespace TortaRia.SendLogs;

/// <summary>
/// Request body for log upload addresses: the log file names and the device they come from.
/// </summary>
public class GetLogsUploadUrlsRequest
{
    [JsonProperty("fileNames")]
    public List<string>? FileNames { get; set; }

    [JsonProperty("deviceId")]
    public string? DeviceId { get; set; }
}
