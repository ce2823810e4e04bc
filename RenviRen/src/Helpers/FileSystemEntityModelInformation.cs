/*
 * Result of classifying a sync path: where the model lives, its privacy and shape, any matching
 * synced model, and the scanned file list for reuse.
 */
using System.Collections.Generic;

namespace RenviRen.Helpers;

public class FileSystemEntityModelInformation
{
    public bool IsPublic { get; set; }
    public string ModelFileSystemEntityPath { get; set; }
    public bool IsCollectionModel { get; set; }
    public bool IsModelPathADirectory { get; set; }
    public long? ExistingModelId { get; set; }
    public bool? IsExistingModelACollection { get; set; }
    public IEnumerable<string> AlreadyCheckedPaths { get; set; }
}
