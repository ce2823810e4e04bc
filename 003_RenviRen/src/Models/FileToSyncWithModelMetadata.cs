using EvvoVex.Models;

namespace RenviRen.Models;

/// <summary>
/// Same fields as FileToSync plus the model context needed for upload and for failure analytics.
/// </summary>
public class FileToSyncWithModelMetadata
{
    public string FilePath { get; set; }
    public byte[] Contents { get; set; }
    public string Hash { get; set; }
    public string Base64FileHash { get; set; }
    public EvvoVex.Models.FileType FileType { get; set; }
    public bool IsPublic { get; set; }
    public bool IsCollection { get; set; }
    public string ModelName { get; set; }
    public string RelativeFilePath { get; set; }
}
