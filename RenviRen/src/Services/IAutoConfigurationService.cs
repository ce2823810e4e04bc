/*
 * Supplies the collections folder and readme names, asynchronous lookups of two directories, and
 * an emptiness check on a sync directory.
 */
namespace RenviRen.Services;

public interface IAutoConfigurationService
{
    string CollectionsFolderName { get; }
    Task<string> GetAutoConfigurationPrivateDirectoryAsync();
    Task<string> GetAutoConfigurationGarrinexTopLevelDirectoryAsync();
    string CollectionsReadmeFileName { get; }
    bool IsSyncDirectorySyncEmpty(string syncDirectoryPath);
}
