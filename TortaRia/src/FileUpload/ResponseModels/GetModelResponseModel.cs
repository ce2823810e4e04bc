namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// A model as the server holds it, with its current parts as a tree.
/// </summary>
public class GetModelResponseModel
{
    public long Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool IsPublic { get; set; }

    public string? FolderId { get; set; }

    public string? Category { get; set; }

    public string? SecondaryCategory { get; set; }

    public string? License { get; set; }

    public List<string> Tags { get; set; } = new();

    public List<GetModelParts> Parts { get; set; } = new();
}
