namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// One part of a model; assemblies nest their sub-parts in Parts, which may be null.
/// </summary>
public class GetModelParts
{
    public string Filename { get; set; } = string.Empty;

    public string PartIdentifier { get; set; } = string.Empty;

    public string OriginalFileName { get; set; } = string.Empty;

    public string OriginalPartName { get; set; } = string.Empty;

    public long Size { get; set; }

    public List<GetModelParts>? Parts { get; set; }
}
