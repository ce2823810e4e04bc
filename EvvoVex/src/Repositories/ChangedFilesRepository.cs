/*
 * Records the last known MD5 hash for each file path, so callers can tell whether a file's content
 * differs from what was stored. Upsert saves or refreshes the hash for a path. GetFileChanged
 * compares a given hash with the stored one. Each call opens its own async handle, and errors are
 * logged and rethrown.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class ChangedFilesRepository : IChangedFilesRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<ChangedFilesRepository> _logger;

        public ChangedFilesRepository(ConnectionFactory connectionFactory, ILogger<ChangedFilesRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public async Task Upsert(ChangedFile file)
        {
            try
            {
                _logger.LogTrace("Beginning ChangedFilesRepository Add");

                using var db = _connectionFactory.ConnectAsync();
                var collection = db.GetCollection<ChangedFile>();
                // The path acts as the key. If several documents share a path, only the first one
                // found is used.
                var found = await collection.Query().Where(f => f.Path == file.Path).FirstOrDefaultAsync();
                if (found != null)
                {
                    // The query already matched on Path, so in effect only the hash changes.
                    found.Path = file.Path;
                    found.Md5Hash = file.Md5Hash;
                    // The update uses the found document's Id, so the existing record is
                    // overwritten instead of a second one being added.
                    await collection.UpdateAsync(found);
                    return;
                }

                // A path not seen before is inserted exactly as passed.
                await collection.InsertAsync(file);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error adding a changed file");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending ChangedFilesRepository Add");
            }
        }

        public async Task<bool> GetFileChanged(string path, string md5hash)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository GetLastSyncStatus");
                using var db = _connectionFactory.ConnectAsync();
                var result = await db.GetCollection<ChangedFile>().Query().Where(f => f.Path == path).FirstOrDefaultAsync();

                _logger.LogDebug("Checking if a file at {path} has changed, got {@result} from the database", path, result);

                // If there is no entry in the DB about this file we assume it's not been synced before and it's changed.
                if (result == null)
                {
                    return true;
                }

                // Comparison is ordinal and case-sensitive. With "abc" stored, passing "abc" gives
                // false, while "abd" or "ABC" gives true.
                return result.Md5Hash != md5hash;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking if a synced file has changed");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository GetFileChanged");
            }
        }
    }
}
