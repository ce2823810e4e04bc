/*
 * Creates LiteDB handles for the database file whose path is in the configuration, and logs that
 * path once when the factory is constructed. Connect returns a synchronous LiteDatabase and
 * ConnectAsync returns an async wrapper. Every call opens a new handle, which the caller owns and
 * must dispose, as the repositories do with using.
 */
using Microsoft.Extensions.Logging;
using LiteDB;
using Common.Configuration;
using LiteDB.Async;

namespace EvvoVex
{
    public class ConnectionFactory
    {
        private readonly ILogger<ConnectionFactory> _logger;
        private readonly DatabaseConfiguration _databaseConfiguration;

        public ConnectionFactory(ILogger<ConnectionFactory> logger,
            DatabaseConfiguration databaseConfiguration)
        {
            _logger = logger;
            _databaseConfiguration = databaseConfiguration;
            _logger.LogInformation("Setup database at {databaseFullFilePath}", _databaseConfiguration.DatabaseFileFullPath);
        }

        public LiteDatabase Connect()
        {
            _logger.LogTrace("Beginning ConnectionFactory Connect");

            // Shared mode lets the many short-lived handles opened by separate repository calls
            // use the same file.
            return new LiteDatabase(new ConnectionString()
            {
                Filename = _databaseConfiguration.DatabaseFileFullPath,
                Connection = ConnectionType.Shared
            }, null);
        }

        public LiteDatabaseAsync ConnectAsync()
        {
            _logger.LogTrace("Beginning ConnectionFactory Connect");

            // Same file and mode as Connect, so sync and async callers see the same data.
            return new LiteDatabaseAsync(new ConnectionString()
            {
                Filename = _databaseConfiguration.DatabaseFileFullPath,
                Connection = ConnectionType.Shared, 
            }, null);
        }
    }
}
