/*
 * Wraps the static ZipFile extraction behind IZipFileWrapper, so callers depend on an interface
 * instead of the static call.
 */
using System.IO.Compression;

namespace RenviRen.Wrappers;

public class ZipFileWrapper : IZipFileWrapper
{
    public void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
    {
        ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
    }
}
