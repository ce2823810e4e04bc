/*
 * Stores BulkUploadResume entries with async LiteDB calls. Add inserts an entry. Delete removes
 * every entry with the same user and file path. GetBulkUploadResume lists all entries for one
 * user. Each method opens its own async handle, writes begin and end trace lines, and logs and
 * rethrows any error.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class BulkUploadResumeRepository : IBulkUploadResumeRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<BulkUploadResumeRepository> _logger;

        public BulkUploadResumeRepository(ConnectionFactory connectionFactory, ILogger<BulkUploadResumeRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public async Task Add(BulkUploadResume bulkUploadResume)
        {
            try
            {
                _logger.LogTrace($"Beginning BulkUploadResume Add");

                // The using declaration disposes the handle only when the method finishes, after
                // the awaited calls below have completed.
                using var db = _connectionFactory.ConnectAsync();

                var collection = db.GetCollection<BulkUploadResume>();
                // There is no check for an existing entry with the same user and path, so adding
                // twice stores two documents. Delete later removes both.
                await collection.InsertAsync(bulkUploadResume);
                return;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error adding a BulkUploadResume");
                throw;

            }
            finally
            {
                _logger.LogTrace($"Ending BulkUploadResume Add");
            }
        }

        public async Task Delete(BulkUploadResume bulkUploadResume)
        {
            try
            {
                _logger.LogTrace($"Beginning BulkUploadResume Delete");

                using var db = _connectionFactory.ConnectAsync();

                var collection = db.GetCollection<BulkUploadResume>();
                // Matching is on UserId and FilePath rather than Id, so the argument does not need
                // a stored Id. If nothing matches, the method does nothing and returns.
                var matches = await collection.Query().Where(f => f.UserId == bulkUploadResume.UserId && f.FilePath == bulkUploadResume.FilePath).ToListAsync();
                foreach (var match in matches)
                {
                    // Each match is removed by its own document Id, one awaited call at a time.
                    await collection.DeleteAsync(match.Id);
                }
                return;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting a BulkUploadResume");
                throw;

            }
            finally
            {
                _logger.LogTrace($"Ending BulkUploadResume Delete");
            }
        }

        public async Task<List<BulkUploadResume>> GetBulkUploadResume(long userId)
        {
            try
            {
                _logger.LogTrace($"Beginning GetBulkUploadResume");

                using var db = _connectionFactory.ConnectAsync();

                var collection = db.GetCollection<BulkUploadResume>();
                // If the user has no entries, the result is an empty list, not null.
                return await collection.Query().Where(f => f.UserId == userId).ToListAsync();

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error GetBulkUploadResume");
                throw;

            }
            finally
            {
                _logger.LogTrace($"Ending GetBulkUploadResume");
            }
        }
    }
}
