/*
 * Persists SyncedModelCollection records in LiteDB and looks them up either by local directory and
 * privacy flag or by ModelId. Upsert stores a copy built by CreateDbModel with a lowercased Path,
 * and FindByLocalDirectoryAndPrivacy lowercases and trims its argument to match that stored form.
 * Upsert is the only method here that signals the directory event channel; deletes do not. All
 * methods use a synchronous connection opened per call and disposed before returning, and they
 * log, then rethrow, any exception.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Common.EventChannels;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class SyncedModelCollectionsRepository : ISyncedModelCollectionsRepository
    {
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<SyncedModelsRepository> _logger;
        private readonly ISyncedFileDirectoryEventChannel _syncedFileDirectoryEventChannel;


        public SyncedModelCollectionsRepository(ConnectionFactory connectionFactory, ISyncedFileDirectoryEventChannel syncedFileDirectoryEventChannel, ILogger<SyncedModelsRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
            _syncedFileDirectoryEventChannel = syncedFileDirectoryEventChannel;
        }

        public void Upsert(SyncedModelCollection model)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedModelCollectionsRepository Upsert");

                using (var db = _connectionFactory.Connect())
                {
                    // The copy, not the caller's object, is stored, so the caller's Path keeps its
                    // original casing.
                    db.GetCollection<SyncedModelCollection>().Upsert(CreateDbModel(model));
                    // The notification is sent inside the using block, after the upsert succeeds
                    // and before the connection is disposed.
                    _syncedFileDirectoryEventChannel.OnSyncedFilesUpdated();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error upserting a synced model collection");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedModelCollectionsRepository Upsert");
            }
        }

        public SyncedModelCollection FindByLocalDirectoryAndPrivacy(string localDirectory, bool isPublic)
        {

            try
            {
                _logger.LogTrace("Beginning SyncedModelCollectionsRepository FindByLocalDirectory");

                using var db = _connectionFactory.Connect();
                var collection = db.GetCollection<SyncedModelCollection>();
                // The argument is lowercased and trimmed and the stored Path is trimmed, so a
                // search for " C:/Models/A " compares as "c:/models/a"; both sides must also agree
                // on IsPublic, so the same directory can have separate public and private records.
                var lowerLocalDirectory = localDirectory.ToLowerInvariant().Trim();
                _logger.LogInformation("Looking for collection at {path}", localDirectory);
                var result = collection.Query()
                    .Where(m => m.Path.Trim() == lowerLocalDirectory && m.IsPublic == isPublic)
                    .FirstOrDefault();
                // FirstOrDefault yields null when nothing matched, and that null is both logged
                // and returned.
                _logger.LogInformation("Found {result} at {path}", result, localDirectory);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding synced model collection by local directory path {path}", localDirectory);
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedModelCollectionsRepository FindByLocalFile");
            }
        }

        /// <summary>
        /// Deletes by ModelId, which is the record's id.
        /// </summary>
        public void DeleteById(long syncedModelCollectionModelId)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedModelCollectionsRepository DeleteById");

                using var db = _connectionFactory.Connect();
                // LiteDB's Delete returns false for an unknown id, and that result is ignored
                // here, so deleting a missing record does nothing.
                db.GetCollection<SyncedModelCollection>().Delete(syncedModelCollectionModelId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting synced model collection by id {id}", syncedModelCollectionModelId);
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedModelCollectionsRepository DeleteById");
            }
        }

        public long TotalModelCount()
        {
            try
            {
                _logger.LogTrace("Beginning SyncedModelCollectionsRepository TotalModelCount");

                using var db = _connectionFactory.Connect();
                // Counts stored records, one per collection, not the files listed inside them.
                return db.GetCollection<SyncedModelCollection>().Count();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting synced model count (multipart)");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedModelCollectionsRepository TotalModelCount");
            }
        }

        public SyncedModelCollection LookupCollectionByModelId(long syncedCollectionModelId)
        {
            try
            {
                _logger.LogTrace("Beginning SyncedModelCollectionRepository LookupCollectionByModelId");

                using var db = _connectionFactory.Connect();
                // Filters on the ModelId field through Query and returns null when no record has
                // that id.
                return db.GetCollection<SyncedModelCollection>().Query()
                    .Where(m => m.ModelId == syncedCollectionModelId)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error LookupCollectionByModelId");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending SyncedModelCollectionRepository LookupCollectionByModelId");
            }
        }

        /// <summary>
        /// Builds a fresh object with a lowercased Path. ModelId, the record's id, is copied, so
        /// Upsert replaces the stored record of the same model.
        /// </summary>
        private static SyncedModelCollection CreateDbModel(SyncedModelCollection inputModel)
        {
            // Only the listed properties are carried over; any other property of the input keeps
            // the new object's default.
            return new SyncedModelCollection
            {
                ModelId = inputModel.ModelId,
                GeoFiles = inputModel.GeoFiles,
                ReferenceFiles = inputModel.ReferenceFiles,
                AttachmentFiles = inputModel.AttachmentFiles,
                Path = inputModel.Path.ToLowerInvariant(),
                IsPublic = inputModel.IsPublic,
                LastSyncTime = inputModel.LastSyncTime,
                Status = inputModel.Status
            };
        }
    }
}
