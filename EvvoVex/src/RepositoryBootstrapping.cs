/*
 * Prepares LiteDB collections at startup by ensuring their indexes. SyncSummary is indexed on
 * Timestamp, SyncedModel on Path and ModelId, and SyncedFile on Path. EnsureIndex only creates an
 * index that does not yet exist, so Bootstrap can run on every start. One connection serves all
 * steps and is disposed when the method ends.
 */
using Common.Configuration;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex;

public class RepositoryBootstrapping
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<RepositoryBootstrapping> _logger;

    public RepositoryBootstrapping(ConnectionFactory connectionFactory, 
        ILogger<RepositoryBootstrapping> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public void Bootstrap()
    {
        _logger.LogTrace("Beginning RepositoryBootstrapping Bootstrap");

        using var database = _connectionFactory.Connect();
        _logger.LogTrace("In RepositoryBootstrapping Bootstrap: Setting up SyncSummary collection");
        database.GetCollection<SyncSummary>()
            .EnsureIndex(x => x.Timestamp);
        _logger.LogTrace("In RepositoryBootstrapping Bootstrap: Setting up SyncedModel collection");
        var modelsCollection = database.GetCollection<SyncedModel>();
        // These indexes are created without the unique flag, so duplicate paths or model ids
        // remain allowed.
        modelsCollection.EnsureIndex(x => x.Path);
        modelsCollection.EnsureIndex(x => x.ModelId);
        _logger.LogTrace("In RepositoryBootstrapping Bootstrap: Setting up SyncedFile collection");
        database.GetCollection<SyncedFile>()
            .EnsureIndex(x => x.Path);
            
        _logger.LogTrace("Ending RepositoryBootstrapping Bootstrap");
    }
}
