/*
 * Classifies a path in a sync folder as a single-file model, a folder model or a multi-part
 * collection, and reports whether it already matches a synced model or collection record. The
 * user's settings choose the watched folder and its privacy. The path is then tested in turn
 * against the legacy collection folders, synced model records, the folder directly under the
 * watched folder that holds it, and finally a scan of that folder's geometry files. Folder lookups
 * go through FileHelpers.GetSubdirectoryFolder, and the two collection folder names are shared by
 * the legacy path checks.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Serilog;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.Helpers;

public class CollectionsHelpers
{
    public const string CollectionsReadmeFileName = "readme.txt";
    public const string MultipartModelsFolderName = "Multipart Models";

    public const string MyCollectionsFolderName = "MyCollections";

    private readonly IFileSystem _fileSystem;
    private readonly ISyncedModelCollectionsRepository _syncedModelCollectionsRepository;
    private readonly FileHelpers _fileHelpers;
    private readonly ISyncedModelsRepository _syncedModelsRepository;
    private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
    private readonly IUserRepository _userRepository;
    private readonly IUserSettingsRepository _userSettingsRepository;

    public CollectionsHelpers(IFileSystem fileSystem,
        FileHelpers fileHelpers,
        SupportedFileTypeHelpers supportedFileTypeHelpers,
        IUserRepository userRepository,
        IUserSettingsRepository userSettingsRepository,
        ISyncedModelsRepository syncedModelsRepository,
        ISyncedModelCollectionsRepository syncedModelCollectionsRepository)
    {
        _fileSystem = fileSystem;
        _fileHelpers = fileHelpers;
        _supportedFileTypeHelpers = supportedFileTypeHelpers;
        _userRepository = userRepository;
        _userSettingsRepository = userSettingsRepository;
        _syncedModelsRepository = syncedModelsRepository;
        _syncedModelCollectionsRepository = syncedModelCollectionsRepository;
    }

    /// <summary>
    /// True when either folder name occurs anywhere in the path text, ignoring case; for example
    /// "C:\Sync\mycollections\gear.stl" matches.
    /// </summary>
    public static bool IsFileInALegacyCollectionFolder(string filepath)
    {
        return Regex.IsMatch(filepath, (MultipartModelsFolderName.ToLowerInvariant()), RegexOptions.IgnoreCase) ||
               Regex.IsMatch(filepath, (MyCollectionsFolderName.ToLowerInvariant()), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Runs its checks in order and returns at the first hit, so later checks run only when earlier
    /// ones find nothing. When a folder scan is needed, a result from
    /// alreadyCheckedFileModelInfoList with the same set of files is returned instead of a new one,
    /// so callers handling many files in one folder can pass earlier results back in.
    /// </summary>
    public FileSystemEntityModelInformation GetModelTypeAndPathInformationFromFileOrDirectoryPath(string fileSystemEntityPath, List<FileSystemEntityModelInformation> alreadyCheckedFileModelInfoList = null)
    {
        var currentUser = _userRepository.GetCurrentUser();
        var userSettings = _userSettingsRepository.GetUserSettings(currentUser);

        bool isPublic;
        string watchedDirectoryPath;
        // The private folder wins when a path lies under both folders; a path under neither is
        // treated as private and resolved against the bulk upload folder.
        if (!string.IsNullOrEmpty(userSettings.PrivateSyncDirectory) && fileSystemEntityPath.IsSubPathOf(userSettings.PrivateSyncDirectory))
        {
            isPublic = false;
            watchedDirectoryPath = userSettings.PrivateSyncDirectory;
        }
        else if (!string.IsNullOrEmpty(userSettings.PublicSyncDirectory) && fileSystemEntityPath.IsSubPathOf(userSettings.PublicSyncDirectory))
        {
            isPublic = true;
            watchedDirectoryPath = userSettings.PublicSyncDirectory;
        }
        else
        {
            isPublic = false;
            watchedDirectoryPath = userSettings.BulkUploadDirectory;
        }

        // A path in a legacy folder always counts as a directory collection: the model path is the
        // folder directly under Multipart Models or MyCollections, and an existing id comes only
        // from a collection record.
        if (IsFileInALegacyCollectionFolder(fileSystemEntityPath))
        {
            var collectionFolderPath = GetCollectionFolderFullPathFromPath(watchedDirectoryPath, fileSystemEntityPath);
            var modelCollection = _syncedModelCollectionsRepository.FindByLocalDirectoryAndPrivacy(collectionFolderPath,
                isPublic);
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = collectionFolderPath,
                IsCollectionModel = true,
                IsModelPathADirectory = true,
                ExistingModelId = modelCollection?.ModelId,
                IsExistingModelACollection = modelCollection != null ? true : null,
                AlreadyCheckedPaths = null
            };
        }

        // A model synced from exactly this path takes precedence over any folder-level match.
        var model = _syncedModelsRepository.FindByLocalFile(fileSystemEntityPath);

        if (model != null)
        {
            // Existence is checked before GetAttributes, so a deleted path yields false instead of
            // failing; a directory is a collection only with more than one geometry file, e.g. two
            // .stl files.
            var isDirectory = _fileSystem.PathExists(fileSystemEntityPath) && _fileSystem.File.GetAttributes(fileSystemEntityPath).HasFlag(FileAttributes.Directory);
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = fileSystemEntityPath,
                IsCollectionModel = isDirectory && _fileSystem.Directory.GetFiles(fileSystemEntityPath, "*.*", SearchOption.AllDirectories).Count(_supportedFileTypeHelpers.IsFileTypeGeometric) > 1,
                IsModelPathADirectory = isDirectory,
                ExistingModelId = model.ModelId,
                IsExistingModelACollection = false,
                AlreadyCheckedPaths = null,
            };
        }

        // The folder directly under the watched folder that holds the path: watched "C:\Sync" and
        // "C:\Sync\Car\Wheels\rim.stl" give "C:\Sync\Car". It is null for a file directly in the
        // watched folder or outside it.
        var filePathParentDirectory = _fileHelpers.GetSubdirectoryFolder(watchedDirectoryPath, fileSystemEntityPath);

        // Such a file is a standalone single-file model with no known id.
        if (string.IsNullOrEmpty(filePathParentDirectory))
        {
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = fileSystemEntityPath,
                IsCollectionModel = false,
                IsModelPathADirectory = false,
                ExistingModelId = null,
                IsExistingModelACollection = null,
                AlreadyCheckedPaths = null
            };

        }
        var collection = _syncedModelCollectionsRepository.FindByLocalDirectoryAndPrivacy(filePathParentDirectory,
            isPublic);

        if (collection != null)
        {
            // Only existence is checked here, so a folder that no longer exists is still reported
            // as a collection, in line with its collection record.
            var isDirectory = _fileSystem.PathExists(filePathParentDirectory);
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = filePathParentDirectory,
                IsCollectionModel = !isDirectory || _fileSystem.Directory.GetFiles(filePathParentDirectory, "*.*", SearchOption.AllDirectories)
                    .Count(_supportedFileTypeHelpers.IsFileTypeGeometric) > 1,
                IsModelPathADirectory = true,
                ExistingModelId = collection.ModelId,
                IsExistingModelACollection = true,
                AlreadyCheckedPaths = null
            };
        }
        
        // A model synced from the folder itself makes the folder a single model, never a
        // collection.
        var parentDirectoryModel = _syncedModelsRepository.FindByLocalFile(filePathParentDirectory);

        if (parentDirectoryModel != null)
        {
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = filePathParentDirectory,
                IsCollectionModel = false,
                IsModelPathADirectory = true,
                ExistingModelId = parentDirectoryModel.ModelId,
                IsExistingModelACollection = false,
                AlreadyCheckedPaths = null
            };
        }
        
        // Every file under the folder, recursively; this list is both the input to the scan and
        // the key stored in AlreadyCheckedPaths.
        var allFolderFiles = _fileSystem.Directory.GetFiles(filePathParentDirectory, "*.*", SearchOption.AllDirectories);


        if (alreadyCheckedFileModelInfoList != null)
        {
            foreach (var alreadyCheckedFileModelInformation in alreadyCheckedFileModelInfoList)
            {
                // The two Except checks together test set equality, ignoring order and duplicates,
                // so a cached result is reused only when the folder holds the same files.
                if (alreadyCheckedFileModelInformation.AlreadyCheckedPaths != null &&
                    !alreadyCheckedFileModelInformation.AlreadyCheckedPaths.Except(allFolderFiles).Any()
                    && !allFolderFiles.Except(alreadyCheckedFileModelInformation.AlreadyCheckedPaths).Any())
                {
                    return alreadyCheckedFileModelInformation;
                }
            }
        }

        // modelParts counts geometry files in the folder. existingModelAttachments counts those
        // already synced as their own models.
        var modelParts = 0;
        var existingModelAttachments = 0;
        // Keeps the last synced geometry file found; it is read only when exactly one was found,
        // so at that point it is the only one.
        SyncedModel? fileModelAttachment = null;

        foreach (var file in allFolderFiles)
        {
            if (_supportedFileTypeHelpers.IsFileTypeGeometric(file))
            {
                modelParts++;
                var parentFileModel = _syncedModelsRepository.FindByLocalFile(file);
                if (parentFileModel != null)
                {
                    fileModelAttachment = parentFileModel;
                    existingModelAttachments++;
                }
            }
        }

        // Two or more separately synced geometry files mean the folder holds independent models,
        // so the path is classified on its own as a new file; for example, a.stl and b.stl both
        // synced give a count of 2.
        if (existingModelAttachments >= 2)
        {
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = fileSystemEntityPath,
                IsCollectionModel = false,
                IsModelPathADirectory = false,
                ExistingModelId = null,
                IsExistingModelACollection = null,
                AlreadyCheckedPaths = allFolderFiles
            };
        }

        // One synced part makes the whole folder that model; with three geometry files, the folder
        // becomes a collection under the existing id.
        if (existingModelAttachments == 1)
        {
            return new FileSystemEntityModelInformation
            {
                IsPublic = isPublic,
                ModelFileSystemEntityPath = filePathParentDirectory,
                IsCollectionModel = modelParts > 1,
                IsModelPathADirectory = true,
                ExistingModelId = fileModelAttachment.ModelId,
                IsExistingModelACollection = false,
                AlreadyCheckedPaths = allFolderFiles
            };
        }

        // With no synced parts, the folder is a new model, and a collection when it has more than
        // one geometry file.
        return new FileSystemEntityModelInformation
        {
            IsPublic = isPublic,
            ModelFileSystemEntityPath = filePathParentDirectory,
            IsCollectionModel = modelParts > 1,
            IsModelPathADirectory = true,
            ExistingModelId = null,
            IsExistingModelACollection = null,
            AlreadyCheckedPaths = allFolderFiles
        };
    }

    /// <summary>
    /// Returns the Multipart Models subfolder when it exists, else MyCollections, else an empty
    /// string; the first wins if both exist.
    /// </summary>
    public string CheckIfValidCollectionExistsReturnPath(string path)
    {
        var newPath = string.Empty;
        if (_fileSystem.Directory.Exists(_fileSystem.Path.Combine(path, MultipartModelsFolderName)))
        {
            newPath = _fileSystem.Path.Combine(path, MultipartModelsFolderName);
        }
        else if (_fileSystem.Directory.Exists(_fileSystem.Path.Combine(path, MyCollectionsFolderName)))
        {
            newPath = _fileSystem.Path.Combine(path, MyCollectionsFolderName);
        }

        return newPath;
    }

    /// <summary>
    /// Finds the folder directly under either legacy container that holds the path:
    /// "C:\Sync\MyCollections\Robot\arm.stl" gives "C:\Sync\MyCollections\Robot", and a path under
    /// neither gives null.
    /// </summary>
    public string GetCollectionFolderFullPathFromPath(string watchedDirectoryPath, string path)
    {
        var targetParentPaths = new List<string>
        {
            _fileSystem.Path.Combine(watchedDirectoryPath, MultipartModelsFolderName),
            _fileSystem.Path.Combine(watchedDirectoryPath, MyCollectionsFolderName),
        };

        return _fileHelpers.GetSubdirectoryFolder(targetParentPaths, path);
    }
}
