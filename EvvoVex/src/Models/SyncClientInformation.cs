/*
 * LiteDB document holding the sync client Guid behind ISyncClientInformationRepository.
 */
namespace EvvoVex.Models;

public class SyncClientInformation
{
    public LiteDB.ObjectId Id { get; set; }

    public Guid SyncId { get; set; }
}
