/*
 * Records a file-system path, together with its public flag, as recently changed.
 */
namespace RenviRen.Services;

public interface IFileChangeDetectionService
{
    void AddFileSystemEntityToRecentlyChangedCollection(string path, bool isPublic);
}
