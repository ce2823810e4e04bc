/*
 * Tracks per-file sync records (SyncedFile) in LiteDB, keyed by Id and queried by Path, SyncStatus
 * and SyncTime. Writers add, upsert, remove or prune records; Add and Upsert then signal the
 * directory event channel so listeners can refresh, while Remove and PruneNonUploadedSyncs do not.
 * Readers find a file's record by path, take its latest record by SyncTime, or count records still
 * InProgress. Most methods use an async connection, but GetLastSyncStatusSyncronously takes a
 * synchronous one from the same factory; each connection is opened per call and disposed when the
 * method ends, and errors are logged and rethrown.
 */
using LiteDB.Async;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.EventChannels;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class SyncedFilesRepository : ISyncedFilesRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ISyncedFileDirectoryEventChannel _syncedFileDirectoryEventChannel;
        private readonly ILogger<SyncedFilesRepository> _logger;

        public SyncedFilesRepository(ConnectionFactory connectionFactory, ISyncedFileDirectoryEventChannel syncedFileDirectoryEventChannel, ILogger<SyncedFilesRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _syncedFileDirectoryEventChannel = syncedFileDirectoryEventChannel;
            _logger = logger;
        }

        public async Task Add(SyncedFile model)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository Add");

                // The using declaration disposes the connection at method end, after both the
                // awaited insert and the notification.
                using var db = _connectionFactory.ConnectAsync();
                await db.GetCollection<SyncedFile>().InsertAsync(model);
                
                // Raised only after the insert succeeds; if InsertAsync throws, the catch runs and
                // no notification is sent.
                _syncedFileDirectoryEventChannel.OnSyncedFilesUpdated();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding a synced file");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository Add");
            }
        }

        public async Task Remove(SyncedFile model)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository Remove");

                using var db = _connectionFactory.ConnectAsync();
                await db.GetCollection<SyncedFile>().DeleteAsync(model.Id);
                // Remove commits explicitly after the delete; the other writers here do not call
                // CommitAsync.
                await db.CommitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing a synced file");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository Remove");
            }
        }

        public async Task<SyncedFile> FindByLocalFile(string localFile)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository FindByLocalFile");

                using var db = _connectionFactory.ConnectAsync();
                var collection = db.GetCollection<SyncedFile>();
                // Only the argument is lowercased, so the query matches stored paths that are
                // already lowercase; for example "Dir/File.TXT" is searched as "dir/file.txt", and
                // the result is null when nothing matches.
                var lowerLocalFile = localFile.ToLowerInvariant();
                return await collection.Query()
                    .Where(m => m.Path == lowerLocalFile)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding synced file by local file path {path}", localFile);
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository FindByLocalFile");
            }
        }

        public async Task<SyncedFile> GetLastSyncStatus(string path)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository GetLastSyncStatus");

                using var db = _connectionFactory.ConnectAsync();
                var collection = db.GetCollection<SyncedFile>();
                // Pending records are skipped, so the newest record by SyncTime among the
                // remaining statuses is returned; for a path with only Pending records, or none,
                // the result is null. The path is compared exactly as given.
                return await collection.Query()
                    .Where(f => f.Path == path && f.SyncStatus != FileSyncStatus.Pending)
                    .OrderByDescending(f => f.SyncTime)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting the last sync status");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository GetLastSyncStatus");
            }
        }

        public SyncedFile? GetLastSyncStatusSyncronously(string path)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository GetLastSyncStatusSyncronously");

                using var db = _connectionFactory.Connect();
                var collection = db.GetCollection<SyncedFile>();
                // Unlike GetLastSyncStatus, this version applies no status filter, so a Pending
                // record is returned if it has the latest SyncTime; the path is also compared
                // exactly as given.
                return collection.Query()
                    .Where(f => f.Path == path)
                    .OrderByDescending(f => f.SyncTime)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting the last sync status Syncronously");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository GetLastSyncStatusSyncronously");
            }
        }

        public async Task<long> GetSyncingFilesCount()
        {
            try
            {
                using var db = _connectionFactory.ConnectAsync();
                var collection = db.GetCollection<SyncedFile>();
                // Counts only InProgress records across all paths, giving the number of files
                // currently marked as syncing.
                return await collection.Query()
                    .Where(f => f.SyncStatus == FileSyncStatus.InProgress)
                    .CountAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting the syncing models count");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository GetSyncingFilesCount");
            }
        }

        public async Task PruneNonUploadedSyncs(string path)
        {
            try
            {
                using var db = _connectionFactory.ConnectAsync();
                var collection = db.GetCollection<SyncedFile>();
                // Every record for the path whose status is anything other than Uploaded is loaded
                // into a list first, so the deletes run after the query has finished reading; with
                // no matches the loop does nothing.
                var syncedFiles = await collection.Query()
                    .Where(f => f.Path == path && f.SyncStatus != FileSyncStatus.Uploaded)
                    .ToListAsync();
                foreach (var syncedFile in syncedFiles)
                {
                    await collection.DeleteAsync(syncedFile.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error pruning in-progress syncs of {file}", path);
                throw;
            }
        }

        public async Task Upsert(SyncedFile model)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedFilesRepository Upsert");

                using var db = _connectionFactory.ConnectAsync();
                // Upsert inserts when no record with the model's Id exists and replaces it
                // otherwise, then the channel is notified as in Add.
                await db.GetCollection<SyncedFile>().UpsertAsync(model);

                _syncedFileDirectoryEventChannel.OnSyncedFilesUpdated();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error upserting a synced file");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedFilesRepository Add");
            }
        }
    }
}
