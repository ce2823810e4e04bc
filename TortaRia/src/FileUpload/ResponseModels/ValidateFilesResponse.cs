namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// Validation result for one uploaded file: whether it is an assembly, its parts, its dependencies
/// and the ones not found.
/// </summary>
public class ValidateFilesResponse
{
    public string Filename { get; set; } = string.Empty;

    public bool IsAssembly { get; set; }

    public string? ModelId { get; set; }

    public List<string> Parts { get; set; } = new();

    public List<string>? Dependencies { get; set; }

    public List<string>? MissingDependencies { get; set; }

    public ModelDescriptionEntry ModelDescription { get; set; } = new();
}
