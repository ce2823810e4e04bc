/*
 * Holds one file to sync: path, raw bytes, hashes and file type. EligableForGarrinex starts as
 * true.
 */
using EvvoVex.Models;

namespace RenviRen.Models;

public class FileToSync
{
    public string FilePath { get; set; }
    public byte[] Contents { get; set; }
    public string Hash { get; set; }
    public string Base64FileHash { get; set; }
    public FileType FileType { get; set; }
    public bool EligableForGarrinex { get; set; } = true;
}
