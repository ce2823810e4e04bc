/*
 * Declares the storage contract for SyncedFile records, looked up by local path; every operation
 * is asynchronous except one synchronous variant of the last-status lookup.
 */
using System.Threading.Tasks;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface ISyncedFilesRepository
{
    Task Add(SyncedFile model);
    Task Remove(SyncedFile model);
    Task<SyncedFile> FindByLocalFile(string path);
    Task<SyncedFile> GetLastSyncStatus(string path);
    SyncedFile GetLastSyncStatusSyncronously(string path);
    Task<long> GetSyncingFilesCount();
    Task PruneNonUploadedSyncs(string path);
    Task Upsert(SyncedFile model);
}
