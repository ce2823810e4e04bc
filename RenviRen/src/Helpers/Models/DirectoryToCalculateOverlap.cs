/*
 * Holds a directory's identifier and path as two settable strings.
 */
namespace RenviRen.Helpers.Models;

public class DirectoryToCalculateOverlap
{
    public string DirectoryIdentifier { get; set; }
    public string DirectoryPath { get; set; }
}
