/*
 * LiteDB record that pairs a user id with a file path, kept as bulk-upload resume state.
 */
using LiteDB;

namespace EvvoVex.Models;

public class BulkUploadResume
{
    public ObjectId Id { get; set; } = new ObjectId("000000000000000000000000");
    public long UserId { get; set; }
    public string FilePath { get; set; } = string.Empty;
}
