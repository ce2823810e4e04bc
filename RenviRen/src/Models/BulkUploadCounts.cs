/*
 * Maps the JSON fields totalCount and modelSyncing onto typed properties.
 */
using Newtonsoft.Json;
namespace RenviRen.Models;

public class BulkUploadCounts
{
    [JsonProperty("totalCount")]
    public int TotalCount { get; set; }

    [JsonProperty("modelSyncing")]
    public string ModelSyncing { get; set; }
}
