/*
 * Holds one bulk-upload entry: its CSV row with the file's bytes, hashes, path and collection
 * flag. FileType stays Unsupported until it is set.
 */
namespace EvvoVex.Models;

public class BulkUploadCatalogue
{
    public BulkUploadCatalogueCsv BulkUploadCatalogueCsvRow { get; set; } = new();
    public byte[] Contents { get; set; } = [];
    public string Hash { get; set; } = string.Empty;
    
    public string Base64FileHash { get; set; } = string.Empty;
    public FileType FileType { get; set; } = FileType.Unsupported;
    public string FilePath { get; set; } = string.Empty;
    public bool IsCollection { get; set; }
}
