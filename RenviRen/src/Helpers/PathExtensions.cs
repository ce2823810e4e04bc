/*
 * True only for a path strictly inside the base: an equal path gives ".", and a path above gives
 * "..", so both are rejected.
 */
using System.IO;

namespace RenviRen.Helpers;

public static class PathExtensions
{
    public static bool IsSubPathOf(this string subPath, string basePath)
    {
        var relativePath = Path.GetRelativePath(basePath, subPath);

        return !relativePath.StartsWith('.') && !Path.IsPathRooted(relativePath);
    }
}
