/*
 * A LiteDB record of one synced file, holding its ObjectId key, path, file type, sync time and
 * status, plus the two enums that classify the file type and track its sync status.
 */
using LiteDB;

namespace EvvoVex.Models;

public class SyncedFile
{
    public ObjectId Id { get; set; }
    public string Path { get; set; } = string.Empty;
    public FileType Filetype { get; set; }
    
    public DateTime SyncTime { get; set; }
    
    /// <summary>
    /// IsDeletedStatus treats Deleted and Reuploading alike.
    /// </summary>
    public FileSyncStatus SyncStatus { get; set; }
}

public enum FileSyncStatus
{
    Uploaded, 
    Error,
    InProgress,
    Pending,
    Deleted,
    Reuploading,
    Paused,
    Queued
}

public enum FileType
{
    Image,
    Geo,
    Reference,
    Unsupported
}
