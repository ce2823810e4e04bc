namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// A node of an assembly's structure. Subs starts empty because callers walk it without a null check.
/// </summary>
public class ModelDescriptionEntry
{
    public string Filename { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public List<ModelDescriptionEntry> Subs { get; set; } = new();
}
