/*
 * Stores the outcome of each model download request as a DownloadModelRequestResult document. It
 * can report the highest Id recorded for a user, insert a new result, overwrite a stored one, and
 * list results in a fixed handling window that are not yet processed. Each method opens its own
 * synchronous connection, writes begin and end trace lines, and logs and rethrows any error.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class DownloadModelRequestsRepository : IDownloadModelRequestsRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<DownloadModelRequestsRepository> _logger;

        public DownloadModelRequestsRepository(ConnectionFactory connectionFactory, ILogger<DownloadModelRequestsRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public long? GetLastHandledRequestId(User user)
        {
            try
            {
                _logger.LogTrace("Beginning DownloadModelRequestsRepository GetLastHandledRequestId");

                using var database = _connectionFactory.Connect();
                var collection = database.GetCollection<DownloadModelRequestResult>();

                // Find filters by user, and its results are read by Max below while the database
                // is still open.
                var userResults = collection.Find(r => r.UserId == user.Id);

                // Casting to long? makes Max return null when the user has no results, instead of
                // throwing. Results with Ids 5, 9 and 7 give 9.
                return userResults.Max(r => (long?)r.Id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error getting the last handled download request id");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DownloadModelRequestsRepository GetLastHandledRequestId");
            }
        }

        public void RecordRequestResult(DownloadModelRequestResult result)
        {
            try
            {
                _logger.LogTrace("Beginning DownloadModelRequestsRepository RecordRequestResult");

                using var database = _connectionFactory.Connect();
                var collection = database.GetCollection<DownloadModelRequestResult>();

                // Each call adds a new document. Changes to a stored result go through
                // UpdateRequestResult.
                collection.Insert(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error recording the result of a download request");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DownloadModelRequestsRepository RecordRequestResult");
            }
        }

        public void UpdateRequestResult(DownloadModelRequestResult result)
        {
            try
            {
                _logger.LogTrace("Beginning DownloadModelRequestsRepository UpdateRequestResult");

                using var database = _connectionFactory.Connect();
                var collection = database.GetCollection<DownloadModelRequestResult>();

                // Update matches on the document Id. When no document matches, it returns false
                // and inserts nothing, and that result is not checked here.
                collection.Update(result);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error recording the result of a download request");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DownloadModelRequestsRepository UpdateRequestResult");
            }
        }

        public List<DownloadModelRequestResult> GetModelsToDelete()
        {
            try
            {
                _logger.LogTrace("Beginning GetModelToDelete");
                using var database = _connectionFactory.Connect();
                // Both date bounds are exclusive, so a result handled exactly at either bound is
                // left out. Only results whose Processed is still null qualify. ToList reads
                // everything before the database is disposed.
                return database.GetCollection<DownloadModelRequestResult>().Query().Where(f => f.HandledAt > new DateTime(2024, 4,17) && f.HandledAt < new DateTime(2024, 4, 26) && f.Processed == null).ToList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error recording the result of a download request");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending DownloadModelRequestsRepository RecordRequestResult");
            }
        }
    }
}
