namespace Common.Config;

/// <summary>
/// Files the operating system or other programs leave in a folder, which are never shown or synced.
/// </summary>
public class IgnoredFiles
{
    private static readonly string[] IgnoredNames = { ".DS_Store", "Thumbs.db", "desktop.ini" };
    private static readonly string[] IgnoredExtensions = { ".tmp", ".crdownload", ".part" };

    public bool IsIgnoredFile(string path)
    {
        var name = Path.GetFileName(path);
        return IgnoredNames.Contains(name, StringComparer.OrdinalIgnoreCase)
               || name.StartsWith("~$")
               || name.StartsWith('.')
               || IgnoredExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
    }
}
