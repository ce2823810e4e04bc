/*
 * Keeps a single ApplicationInfo document in its own LiteDB collection and opens a fresh
 * connection for each call. GetApplicationInfo returns that document or null. SetApplicationInfo
 * replaces whatever is stored. Errors are logged and rethrown to the caller.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class ApplicationInfoRepository
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<ApplicationInfoRepository> _logger;

    public ApplicationInfoRepository(ConnectionFactory connectionFactory, ILogger<ApplicationInfoRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public ApplicationInfo? GetApplicationInfo()
    {
        try
        {
            using var database = _connectionFactory.Connect();
            // SingleOrDefault throws if two or more documents exist. SetApplicationInfo prevents
            // that by clearing the collection before each insert.
            return database.GetCollection<ApplicationInfo>().FindAll().SingleOrDefault();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error retrieving Application Info");
            throw;
        }
    }

    public void SetApplicationInfo(ApplicationInfo applicationInfo)
    {
        try
        {
            using var database = _connectionFactory.Connect();
            var collection = database.GetCollection<ApplicationInfo>();
            // Deleting before inserting keeps at most one document. If the insert then fails, the
            // collection is left empty and the getter returns null.
            if (collection.Count() > 0)
            {
                collection.DeleteAll();
            }
            collection.Insert(applicationInfo);

            return;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error setting application info");
            throw;
        }
    }
}
