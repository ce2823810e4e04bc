/*
 * Declares synchronous storage for SyncedModel records, looked up by local file path or numeric
 * model id, and removable by record or by id.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface ISyncedModelsRepository
{
    void Upsert(SyncedModel model);
    void Remove(SyncedModel model);
    SyncedModel FindByLocalFile(string localFile);
    long TotalModelCount();
    void DeleteById(long syncedModelModelId);
    SyncedModel LookupModelByModelId(long syncedModelModelId);
}
