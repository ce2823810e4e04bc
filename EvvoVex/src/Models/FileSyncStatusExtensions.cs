/*
 * Deleted and Reuploading both count as deleted states; every other status returns false.
 */
namespace EvvoVex.Models;

public static class FileSyncStatusExtensions
{
    public static bool IsDeletedStatus(this FileSyncStatus status)
    {
        return status == FileSyncStatus.Deleted || status == FileSyncStatus.Reuploading;
    }
}
