/*
 * Describes one uploaded part: its part name, file names, size and local path.
 */
namespace RenviRen.Models;

public class Part
{
    public string PartName { get; set; }
    public string OriginalFilename { get; set; }
    public string Filename { get; set; }
    public long Size { get; set; }
    public string LocalPath { get; set; }
}
