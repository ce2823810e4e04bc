/*
 * Async contract to upsert a changed file and check a path against an MD5.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IChangedFilesRepository
{
    Task Upsert(ChangedFile model);
    Task<bool> GetFileChanged(string path, string md5Hash);
}
