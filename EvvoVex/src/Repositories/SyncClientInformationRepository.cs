/*
 * Keeps one SyncClientInformation record in LiteDB that holds the sync client's Guid.
 * GetSyncClientId reads it and returns null until SaveSyncClientId has stored one, and
 * SaveSyncClientId then overwrites the id on that same record. Each method opens and disposes its
 * own connection and logs, then rethrows, any exception.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class SyncClientInformationRepository : ISyncClientInformationRepository
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<SyncClientInformationRepository> _logger;

    public SyncClientInformationRepository(
        ConnectionFactory connectionFactory,
        ILogger<SyncClientInformationRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public Guid? GetSyncClientId()
    {
        try
        {
            _logger.LogTrace("Beginning SyncClientInformationRepository GetSyncClientId");

            using var connection = _connectionFactory.Connect();
            var syncClientInfo = connection.GetCollection<SyncClientInformation>().FindAll().SingleOrDefault();
            // The null-conditional turns an empty collection into a null result rather than an
            // exception.
            return syncClientInfo?.SyncId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving sync client id");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncClientInformationRepository GetSyncClientId");
        }
    }

    public void SaveSyncClientId(Guid id)
    {
        try
        {
            _logger.LogTrace("Beginning SyncClientInformationRepository SaveSyncClientId");

            using var connection = _connectionFactory.Connect();
            var collection = connection.GetCollection<SyncClientInformation>();
            // Reusing the stored record, or creating one when none exists, lets Upsert update it
            // in place instead of adding a second record that would make SingleOrDefault throw on
            // the next read.
            var syncClientInformation = collection.FindAll().SingleOrDefault() ?? new SyncClientInformation();
            syncClientInformation.SyncId = id;
            collection.Upsert(syncClientInformation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving sync client id");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncClientInformationRepository SaveSyncClientId");
        }
    }
}
