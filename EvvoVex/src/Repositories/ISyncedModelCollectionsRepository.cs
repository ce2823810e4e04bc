/*
 * Declares synchronous storage operations for SyncedModelCollection records, found either by local
 * directory plus a public/private flag or by a numeric model id.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface ISyncedModelCollectionsRepository
{
    void Upsert(SyncedModelCollection model);
    SyncedModelCollection FindByLocalDirectoryAndPrivacy(string localDirectory, bool isPublic);
    long TotalModelCount();
    void DeleteById(long syncedModelCollectionModelId);
    SyncedModelCollection LookupCollectionByModelId(long syncedCollectionModelId);
}
