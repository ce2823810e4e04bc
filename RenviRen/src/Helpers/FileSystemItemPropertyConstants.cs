namespace RenviRen.Helpers;

/// <summary>
/// Names of the sync client's own files that are kept inside a model folder and never uploaded.
/// </summary>
public static class FileSystemItemPropertyConstants
{
    public const string GarrinexSyncMetadataFileInDirectoryEndsWith = ".garrinex-sync";
}
