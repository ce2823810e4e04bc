/*
 * Maps a model id to a local path and hash; the repository stores Path lowercased.
 */
using LiteDB;

namespace EvvoVex.Models;

public class SyncedModel
{
    [BsonId]
    public long ModelId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Hash { get; set; }
}
