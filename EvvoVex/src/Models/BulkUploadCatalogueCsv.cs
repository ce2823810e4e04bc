namespace EvvoVex.Models;

public class BulkUploadCatalogueCsv
{
    public long ModelId { get; set; }
    /// <summary>
    /// The path is relative, not absolute; FilePathSegments holds named parts of that path.
    /// </summary>
    public string RelativeFilePath { get; set; } = string.Empty;
    public Dictionary<string, string> FilePathSegments { get; set; } = new();
    public string ModelName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string SecondaryCategory { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    /// <summary>
    /// Absolute path: the bulk folder joined with RelativeFilePath, set where the rows are read.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
}
