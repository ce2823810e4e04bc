/*
 * Adds sync summary records and returns the latest one, which may be null.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface ISyncSummaryRepository
{
    void Add(SyncSummary summary);

    SyncSummary? LastStatus();
}
