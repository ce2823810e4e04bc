namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// One version in a model's history (oldest first) and the files it holds.
/// </summary>
public class GetModelHistoryEntry
{
    public DateTime CreatedDateUtc { get; set; }

    public List<GetModelHistoryChange> Changes { get; set; } = new();
}
