/*
 * Geo file path with optional MD5 hash strings, plain and Base64, keyed by ModelId.
 */
using LiteDB;

namespace EvvoVex.Models;

public class SyncedGeoFile
{
    [BsonId]
    public long ModelId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Md5Hash { get; set; }
    public string? Base64Md5Hash { get; set; }
}
