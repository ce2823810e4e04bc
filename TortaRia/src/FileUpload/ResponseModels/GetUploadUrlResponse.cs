namespace TortaRia.FileUpload.ResponseModels;

/// <summary>
/// A signed upload address. FileName echoes the requested name; NewFileName is the name in storage.
/// </summary>
public class GetUploadUrlResponse
{
    public string FileName { get; set; } = string.Empty;

    public string NewFileName { get; set; } = string.Empty;

    public string SignedUrl { get; set; } = string.Empty;
}
