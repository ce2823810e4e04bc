/*
 * Keeps at most one DailyRestartDate document. GetDate reads it, and SetDate replaces it. Both
 * open a synchronous connection per call, write begin and end trace lines, and log and rethrow any
 * failure.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class DailyRestartDateRepository : IDailyRestartDateRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<UserRepository> _logger;

        public DailyRestartDateRepository(ConnectionFactory connectionFactory, ILogger<UserRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public DailyRestartDate? GetDate()
        {
            try
            {
                _logger.LogTrace("Beginning DailyRestartDateRepository GetDate");
                using var database = _connectionFactory.Connect();
                // Returns null when no date has been stored. It throws if more than one document
                // exists, which SetDate's delete-then-insert prevents.
                return database.GetCollection<DailyRestartDate>().FindAll().SingleOrDefault();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving date for DailyRestartDateRepository");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DailyRestartDateRepository GetDate");
            }
        }

        public void SetDate(DailyRestartDate date)
        {
            try
            {
                _logger.LogTrace("Beginning DailyRestartDateRepository SetDate");
                using var database = _connectionFactory.Connect();
                var collection = database.GetCollection<DailyRestartDate>();
                // The old date is cleared first so the collection never holds two documents. If
                // the insert below fails, the collection stays empty and GetDate returns null.
                if (collection.Count() > 0)
                {
                    _logger.LogTrace("Found an old date, removing");
                    collection.DeleteAll();
                }
                collection.Insert(date);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error setting date for DailyRestartDateRepository");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DailyRestartDateRepository SetDate");
            }
        }
    }
}
