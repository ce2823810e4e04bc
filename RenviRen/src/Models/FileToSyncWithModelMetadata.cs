/*
 * Flattened view of a file to sync plus the model it belongs to: visibility, collection flag,
 * model name, relative path and base sync directory.
 */
using EvvoVex.Models;

namespace RenviRen.Models;

public class FileToSyncWithModelMetadata
{
    public string FilePath { get; set; }
    public byte[] Contents { get; set; }
    public string Hash { get; set; }
    public string Base64FileHash { get; set; }
    public FileType FileType { get; set; }
    public bool IsPublic { get; set; }
    public bool IsCollection { get; set; }
    public string ModelName { get; set; }
    public string RelativeFilePath { get; set; }
    public string BaseSyncDirectory { get; set; }

    /// <summary>
    /// Setting it copies the file's fields into the flat properties above.
    /// </summary>
    public FileToSync FileToSync
    {
        // Only the file path, contents, hashes and file type are copied. EligableForGarrinex is
        // not carried over, and the model fields keep their values. Assigning null throws when
        // value is read.
        set
        {
            FilePath = value.FilePath;
            Contents = value.Contents;
            Hash = value.Hash;
            Base64FileHash = value.Base64FileHash;
            FileType = value.FileType;
        }
    }
}
