namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// A file in a history entry and the phyndexer id it was stored under.
/// </summary>
public class GetModelHistoryChange
{
    public string Filename { get; set; } = string.Empty;

    public Guid PhyndexerId { get; set; }
}
