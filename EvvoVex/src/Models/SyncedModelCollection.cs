/*
 * Sync state of a model collection, keyed by ModelId: path, visibility, geo, reference and
 * attachment file lists, and a nullable last sync time and status.
 */
using LiteDB;

namespace EvvoVex.Models;

public class SyncedModelCollection
{
    [BsonId]
    public long ModelId { get; set; }
    public string Path { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public List<SyncedGeoFile> GeoFiles { get; set; } = new();
    public List<SyncedAttachmentFile> ReferenceFiles { get; set; } = new();
    public List<SyncedAttachmentFile> AttachmentFiles { get; set; } = new();
    public DateTime? LastSyncTime { get; set; }
    public FileSyncStatus? Status { get; set; }
}
