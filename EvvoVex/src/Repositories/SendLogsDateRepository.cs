/*
 * Stores a single SendLogsDate record in a LiteDB collection: SetDate replaces whatever is stored
 * with the given value, and GetDate reads it back. Each call opens its own connection from the
 * shared factory and disposes it before returning, and any failure is logged and rethrown
 * unchanged.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class SendLogsDateRepository : ISendLogsDateRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<UserRepository> _logger;

        public SendLogsDateRepository(
            ConnectionFactory connectionFactory,
            ILogger<UserRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public SendLogsDate GetDate()
        {
            try
            {
                _logger.LogTrace("Beginning SendLogsDateRepository GetDate");

                using var connection = _connectionFactory.Connect();
                // SingleOrDefault returns the default when the collection is empty and throws if
                // it holds more than one record, so reads depend on SetDate keeping at most one.
                return connection.GetCollection<SendLogsDate>().FindAll().SingleOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving date for SendLogsDateRepository");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SendLogsDateRepository GetDate");
            }
        }

        public void SetDate(SendLogsDate date)
        {
            try
            {
                _logger.LogTrace("Beginning SendLogsDateRepository SetDate");

                using var connection = _connectionFactory.Connect();
                var collection = connection.GetCollection<SendLogsDate>();
                // Clearing before inserting keeps the collection at one record; with an empty
                // collection the delete is skipped and the insert alone creates it.
                if (collection.Count() > 0)
                {
                    _logger.LogTrace("Found an old date, removing");
                    collection.DeleteAll();
                }
                collection.Insert(date);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting date for SendLogsDateRepository");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SendLogsDateRepository SetDate");
            }
        }
    }
}
