/*
 * Plain data holder for one attachment file: its names, local path and size.
 */
namespace RenviRen.Models;

public class Attachment
{
    public string Filename { get; set; }
    public string LocalPath { get; set; }
    public string Name { get; set; }
    public string OriginalFilename { get; set; }
    public long Size { get; set; }
}
