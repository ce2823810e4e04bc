/*
 * Extracts an archive file into a destination directory through an interface.
 */
namespace RenviRen.Wrappers;

public interface IZipFileWrapper
{
    void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName);
}
