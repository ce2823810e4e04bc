/*
 * LiteDB record of a file path and its optional MD5 hash string.
 */
using LiteDB;

namespace EvvoVex.Models;

public class ChangedFile
{
    public ObjectId Id { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Md5Hash { get; set; }
}
