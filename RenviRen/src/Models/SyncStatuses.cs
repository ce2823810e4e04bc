/*
 * JSON shapes for sync status reporting. A client status holds a list of folder statuses and a
 * last sync time. Each folder holds the models synced under it, and SyncedModelCounts carries
 * totals for regular and bulk files and models. Nullable times and model ids allow null when a
 * model has not synced yet or has no id.
 */
using EvvoVex.Models;
using Newtonsoft.Json;

namespace RenviRen.Models;

public class SyncClientStatus
{
    [JsonProperty("syncStatuses")]
    public List<SyncFolderStatus> SyncStatuses { get; set; }

    [JsonProperty("lastSyncTime")]
    public DateTime? LastSyncTime { get; set; }
}

public class SyncFolderStatus
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("path")]
    public string Path { get; set; }

    [JsonProperty("models")]
    public List<SyncedModelStatus> Models { get; set; } = new();
}

public class SyncedModelStatus
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("path")]
    public string Path { get; set; }

    [JsonProperty("folder")]
    public string Folder { get; set; }

    [JsonProperty("isBulkString")]
    public string IsBulkString { get; set; }

    [JsonProperty("status")] 
    public string Status { get; set; }

    [JsonProperty("lastSyncTime")]
    public DateTime? LastSyncTime { get; set; }

    [JsonProperty("modelId")]
    public long? ModelId { get; set; }

}

public class SyncedModelCounts
{
    [JsonProperty("filesSyncing")]
    public long FilesSyncing { get; set; }

    [JsonProperty("modelsSynced")]
    public long ModelsSynced { get; set; }

    [JsonProperty("bulkFilesSyncing")]
    public long BulkFilesSyncing { get; set; }

    [JsonProperty("bulkModelsSynced")]
    public long BulkModelsSynced { get; set; }
}
