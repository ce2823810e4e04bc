/*
 * Stores and reads sync run summaries in LiteDB. Each method opens its own connection from the
 * ConnectionFactory and disposes it before it returns, so no two calls share a connection. A
 * failure is logged with its exception and rethrown with throw, which keeps the original stack.
 * The finally block writes the ending trace entry on both paths.
 */
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class SyncSummaryRepository : ISyncSummaryRepository
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<SyncSummaryRepository> _logger;

    public SyncSummaryRepository(
        ConnectionFactory connectionFactory,
        ILogger<SyncSummaryRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public void Add(SyncSummary summary)
    {
        try
        {
            _logger.LogTrace("Beginning SyncSummaryRepository Add");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncSummary>();
                collection.Insert(summary);
            }

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding sync summary record");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncSummaryRepository Add");
        }
    }

    public SyncSummary? LastStatus()
    {
        try
        {
            _logger.LogTrace("Beginning SyncSummaryRepository LastStatus");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncSummary>();
                // Picks the newest by Timestamp, not by insertion order, so a summary with a later
                // Timestamp wins even if it was added first. An empty collection yields null.
                return collection.Query().OrderByDescending(x => x.Timestamp).Limit(1).FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting last sync summary status");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncSummaryRepository LastStatus");
        }
    }
}
