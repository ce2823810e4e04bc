/*
 * True when the path names an existing directory or file.
 */
using System.IO.Abstractions;

namespace RenviRen.Helpers;

public static class FileSystemExtensions
{
    public static bool PathExists(this IFileSystem fileSystem, string path) => fileSystem.Directory.Exists(path) || fileSystem.File.Exists(path);
}
