/*
 * Gets the sync client Guid as a nullable value and saves a given one.
 */
namespace EvvoVex.Repositories;

public interface ISyncClientInformationRepository
{
    Guid? GetSyncClientId();

    void SaveSyncClientId(Guid id);
}
