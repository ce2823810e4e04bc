/*
 * Binds a JSON "enabled" boolean; a missing value reads as false.
 */
using System.Text.Json.Serialization;

namespace TortaRia.SendLogs.ResponseModels;

public class SendLogsFeatureFlagResponse
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}
