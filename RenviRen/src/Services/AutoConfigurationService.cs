/*
 * Finds the auto-configured private sync folder, decides whether a sync directory counts as empty,
 * and removes an unused auto-configured folder. The private folder path is built in two steps: the
 * desktop path from Electron, then the top-level folder name, then the private folder name. The
 * constructor subscribes a handler to private sync directory changes on the user settings channel.
 * When the feature flag is on, the handler checks the new choice and checks for emptiness. If both
 * allow it, the handler deletes the readme, the collections folder and the private folder, in that
 * order. It then deletes the top-level folder if that is left with nothing in it.
 */
using Microsoft.Extensions.Logging;
using RenviRen.Wrappers.Electron;
using Common.EventChannels;
using ElectronNET.API.Entities;
using System.IO;
using Common.Configuration;

namespace RenviRen.Services;

public class AutoConfigurationService : IAutoConfigurationService
{
    /// <summary>
    /// Joined onto the desktop path to form the auto-configured top-level folder; the private
    /// folder sits directly inside it.
    /// </summary>
    private const string TopLevelGarrinexFolderName = "Garrinex";
    private const string PrivateFolderName = "Private";
    private readonly ILogger<AutoConfigurationService> _logger;
    private readonly IPathWrapper _electronPathWrapper;
    private readonly FeatureFlagConfigurationModel _featureFlagConfiguration;

    public AutoConfigurationService(ILogger<AutoConfigurationService> logger,
            IPathWrapper electronPathWrapper,
            IUserSettingsEventChannel userSettingsEventChannel,
            FeatureFlagConfigurationModel featureFlagConfiguration)
    {
        _logger = logger;
        _electronPathWrapper = electronPathWrapper;
        _featureFlagConfiguration = featureFlagConfiguration;
        // Subscribing here means the cleanup handler runs on every private sync directory change
        // the channel publishes from the moment this service is constructed.
        userSettingsEventChannel.PrivateSyncDirectoryChanged += RemoveAutoConfiguredPrivateSyncDirectoryIfNecessaryAsync;
    }
    
    /// <summary>
    /// Shared by the emptiness check and the cleanup; a collections folder holding at most this
    /// readme is the only content an "empty" sync directory may have.
    /// </summary>
    public string CollectionsFolderName => "MyCollections";
    
    public string CollectionsReadmeFileName => "readme.txt";

    // We consider a sync directory to be empty if it is one of the following:
    // 1. Empty
    // 2. Has a single subdirectory with the collections readme file in it and nothing else
    public bool IsSyncDirectorySyncEmpty(string syncDirectoryPath)
    {
        _logger.LogTrace("Beginning IsSyncDirectorySyncEmpty");
        // A missing directory throws instead of returning a result, so callers test existence
        // first, as the cleanup handler does.
        if (!Directory.Exists(syncDirectoryPath))
        {
            throw new Exception($"Sync directory does not exist {syncDirectoryPath}");
        }
        // Any file at the top level makes the directory non-empty; only subdirectories are
        // examined after this.
        var files = Directory.GetFiles(syncDirectoryPath);
        if(files.Length > 0){
            _logger.LogDebug("Sync directory is not empty, it has files, {syncDirectory}", syncDirectoryPath);
            return false;
        }
        var syncDirectoryCollectionsPath = Path.Combine(syncDirectoryPath, CollectionsFolderName);
        // Traces: no subdirectories gives true; a single "MyCollections" holding only readme.txt
        // gives true; an empty "MyCollections" also gives true; two subdirectories give false.
        var dirs = Directory.GetDirectories(syncDirectoryPath);
        if (dirs.Length > 0)
        {
            if (dirs.Length > 1)
            {
                _logger.LogDebug("Sync directory is not empty, it has multiple subdirectories, {syncDirectory}", syncDirectoryPath);
                return false;
            }
            
            // GetDirectories returns paths built on the path passed in, so comparing with a
            // Path.Combine of the same input works; case is ignored, so "mycollections" also
            // matches.
            if (!dirs[0].Equals(syncDirectoryCollectionsPath,StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogDebug("Sync directory is not empty, it has one sub directory that isn't the collections folder, {syncDirectory}", syncDirectoryPath);
                return false;
            }
            
            var collectionsDirs = Directory.GetDirectories(syncDirectoryCollectionsPath);
            if (collectionsDirs.Length > 0)
            {
                _logger.LogDebug("Sync directory is not empty, it has subdirectories under the collections folder, {syncDirectory}", syncDirectoryPath);
                return false;
            }

            var collectionsFiles = Directory.GetFiles(syncDirectoryCollectionsPath);
            // At most one file may remain here, and that file must be the readme, which is checked
            // next.
            if (collectionsFiles.Length > 1)
            {
                _logger.LogDebug("Sync directory is not empty, it has multiple files in the collections folder, {syncDirectory}", syncDirectoryPath);
                return false;
            }

            var readmePath = Path.Combine(syncDirectoryCollectionsPath, CollectionsReadmeFileName);
            // With no files, this condition is false, so an empty collections folder passes.
            if (collectionsFiles.Length > 0 && !collectionsFiles[0].Equals(readmePath, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogDebug("Sync directory is not empty, it has a file in the collections folder that isn't the readme, {syncDirectory}", syncDirectoryPath);
                return false;
            }
        }
        return true;
    }

    public async Task<string> GetAutoConfigurationPrivateDirectoryAsync()
    {
        _logger.LogTrace($"Beginning {nameof(GetAutoConfigurationPrivateDirectoryAsync)}");
        // For a desktop path D, the result is D/Garrinex/Private, with the platform's separator.
        var garrinexTopLevelDirectory = await GetAutoConfigurationGarrinexTopLevelDirectoryAsync();
        return Path.Combine(garrinexTopLevelDirectory, PrivateFolderName);
    }

    public async Task<string> GetAutoConfigurationGarrinexTopLevelDirectoryAsync()
    {
        _logger.LogTrace($"Beginning {nameof(GetAutoConfigurationGarrinexTopLevelDirectoryAsync)}");

        // The folder is built on the desktop path.
        var desktopDirectory = await _electronPathWrapper.GetAppPathAsync(PathName.Desktop);
        // The desktop path is requested on each call; nothing is cached here.
        return Path.Combine(desktopDirectory, TopLevelGarrinexFolderName);
    }
    
    /// <summary>
    /// The cleanup needs every one of these: the flag is on, the change came from the user, the new
    /// directory is not the auto-configured one, and the auto-configured folder exists and is
    /// "empty". Every exception is caught and logged, so the event raiser never sees a failure.
    /// </summary>
    private async Task RemoveAutoConfiguredPrivateSyncDirectoryIfNecessaryAsync(string newDirectory,  bool isChangeFromAutoConfiguration )
    {
        try
        {
            _logger.LogTrace($"Beginning {nameof(RemoveAutoConfiguredPrivateSyncDirectoryIfNecessaryAsync)}");
            if (_featureFlagConfiguration.AutoConfigurationEnabled)
            {
                // Changes made by auto-configuration itself never trigger cleanup.
                if (isChangeFromAutoConfiguration)
                {
                    _logger.LogTrace("Not removing auto-configured directories because this change was from auto-configuration");
                    return;
                }
                var autoConfigPrivateDirectory = await GetAutoConfigurationPrivateDirectoryAsync();
                // Picking the auto-configured folder itself is not moving away from it.
                if (Path.TrimEndingDirectorySeparator(Path.GetFullPath(newDirectory)).Equals(autoConfigPrivateDirectory, StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.LogTrace("Not removing auto-configured directories because the user picked the auto-configured private directory");
                    return;
                }
                
                _logger.LogTrace("Testing if auto-configured private sync directory exists");
                // IsSyncDirectorySyncEmpty throws for a missing directory, so existence is tested
                // first; a missing folder simply means nothing to remove.
                if (Directory.Exists(autoConfigPrivateDirectory))
                {
                    _logger.LogTrace("Auto-configured private sync directory exists");
                    if (!IsSyncDirectorySyncEmpty(autoConfigPrivateDirectory))
                    {
                        _logger.LogDebug("Not deleting auto-configured private directory.  It is not 'empty'");
                        return;
                    }
                    
                    // Deletion goes innermost first, because Directory.Delete without the
                    // recursive flag fails on a non-empty directory: readme, then collections
                    // folder, then private folder.
                    var collectionsFolderPath = Path.Combine(autoConfigPrivateDirectory, CollectionsFolderName);
                    var readmeFilePath = Path.Combine(collectionsFolderPath, CollectionsReadmeFileName);
                    if (File.Exists(readmeFilePath))
                    {
                        _logger.LogTrace("Auto-configured private sync directory is empty, removing the collections readme file");
                        File.Delete(readmeFilePath);
                    }
                    
                    if (Directory.Exists(collectionsFolderPath))
                    {
                        _logger.LogTrace("Auto-configured private sync directory is empty, removing the collections folder");
                        Directory.Delete(collectionsFolderPath);
                    }

                    _logger.LogTrace("Auto-configured private sync directory is empty and no longer being used by user, deleting it");
                    // If other content appeared after the emptiness check, this throws and the
                    // catch logs it; the readme and collections folder may already be gone by
                    // then.
                    Directory.Delete(autoConfigPrivateDirectory);
                    
                    var autoConfigGarrinexTopLevelDirectory = await GetAutoConfigurationGarrinexTopLevelDirectoryAsync();
                    // The top-level folder is removed only when it holds no files or directories
                    // at all once the private folder is gone; any other content keeps it.
                    if (Directory.GetFileSystemEntries(autoConfigGarrinexTopLevelDirectory).Length == 0)
                    {
                        _logger.LogTrace("Auto-configured Garrinex directory is empty and no longer being used by user, deleting it");
                        Directory.Delete(autoConfigGarrinexTopLevelDirectory);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed cleanup leaves whatever folders remain
            // in place.
            _logger.LogError(ex, "Could not delete auto-configured private sync folder");
        }
    }
}
