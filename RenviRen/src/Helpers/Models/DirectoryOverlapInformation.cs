/*
 * Records one overlap between two configured folders: identical paths, or Directory1 lying inside
 * Directory2.
 */
#nullable enable
namespace RenviRen.Helpers.Models;

public class DirectoryOverlapInformation
{
    public DirectoryToCalculateOverlap?  Directory1 { get; set; }
    public DirectoryToCalculateOverlap? Directory2 { get; set; }
    public bool AreTheSame { get; set; }
    public bool OneIsSubdirectoryOfTwo { get; set; }


}
