/*
 * Keeps the originally installed version string in a LiteDB document keyed by Id.
 */
using LiteDB;

namespace EvvoVex.Models;

public class ApplicationInfo
{
    [BsonId] public long Id { get; set; }
    public string? OriginalInstalledVersion { get; set; }
}
