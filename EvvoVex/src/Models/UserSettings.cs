/*
 * Per-user folder settings keyed by UserId. UserSettingsRepository raises change events for the
 * four directory fields but not for BulkUploadCSV.
 */
using LiteDB;

namespace EvvoVex.Models;

public class UserSettings
{
    [BsonId]
    public long UserId { get; set; }
    public string PrivateSyncDirectory { get; set; } = string.Empty;
    public string PublicSyncDirectory { get; set; } = string.Empty;
    public string DownloadsDirectory { get; set; } = string.Empty;
    public string? BulkUploadDirectory { get; set; }
    public string? BulkUploadCSV { get; set; }
}
