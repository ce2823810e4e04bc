/*
 * Newtonsoft.Json request body carrying a sync id and a download-directory flag under camelCase
 * keys.
 */
using Newtonsoft.Json;

namespace TortaRia.SyncUserInformation.RequestModels;

public class SendSyncInformationRequest
{
    [JsonProperty("syncId")]
    public Guid SyncId { get; set; }

    [JsonProperty("hasDownloadDirectory")]
    public bool HasDownloadDirectory { get; set; }
}
