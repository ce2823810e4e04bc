/*
 * Tracks which models are synced and where, in a LiteDB collection of SyncedModel keyed by
 * ModelId. Upsert writes through CreateDbModel, which lowercases Path, and FindByLocalFile
 * lowercases its argument the same way, so path lookups ignore case. A record stored with a
 * mixed-case path by any other route would not be found by path. Every method opens a fresh
 * connection, writes begin and end trace entries, and logs then rethrows failures.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class SyncedModelsRepository : ISyncedModelsRepository
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<SyncedModelsRepository> _logger;

    public SyncedModelsRepository(
        ConnectionFactory connectionFactory,
        ILogger<SyncedModelsRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Inserts, or replaces the record with the same ModelId, so saving one model twice leaves a
    /// single document holding the latest path and hash.
    /// </summary>
    public void Upsert(SyncedModel model)
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository Upsert");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                collection.Upsert(CreateDbModel(model));
            }

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error upserting a synced model");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository Upsert");
        }
    }

    /// <summary>
    /// Deletes by ModelId alone. The argument's path and hash are ignored, and an unknown ModelId
    /// deletes nothing.
    /// </summary>
    public void Remove(SyncedModel model)
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository Remove");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                collection.Delete(model.ModelId);
                db.Commit();
            }
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing a synced model");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository Remove");
        }
    }

    public SyncedModel? FindByLocalFile(string localFile)
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository FindByLocalFile");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                // Exact equality against the stored lowercased path: 'C:\Models\A.stl' finds a
                // record saved from 'c:\models\A.STL', but separators and relative forms are not
                // normalised. Returns null when nothing matches.
                string lowerLocalFile = localFile.ToLowerInvariant();
                // If several records share a path, the first one the query returns is used.
                return collection.Query().Where(m=> m.Path == lowerLocalFile).FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding synced model by local file path {path}", localFile);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository FindByLocalFile");
        }
    }

    /// <summary>
    /// Same delete-by-key as Remove, but it takes the id directly; a missing id raises no error.
    /// </summary>
    public void DeleteById(long syncedModelModelId)
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository DeleteById");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                collection.Delete(syncedModelModelId);
            }

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting synced model by id {id}", syncedModelModelId);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository DeleteById");
        }
    }

    public long TotalModelCount()
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository TotalModelCount");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                // Counts every stored SyncedModel with no filter; the int count is widened to
                // long.
                return collection.Count();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting synced model count (single file)");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository TotalModelCount");
        }
    }

    public SyncedModel? LookupModelByModelId(long syncedModelModelId)
    {
        try
        {
            _logger.LogTrace("Beginning SyncedModelsRepository LookupModelByModelId");
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<SyncedModel>();
                // Filters on ModelId, the BsonId key, so at most one record matches; returns null
                // when it is absent.
                return collection.Query().Where(m => m.ModelId == syncedModelModelId).FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error LookupModelByModelId");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending SyncedModelsRepository LookupModelByModelId");
        }
    }

    /// <summary>
    /// Copies only Hash, ModelId and Path, and lowercases Path with the invariant culture so that
    /// stored keys do not depend on the machine's culture. The caller's instance is left unchanged,
    /// and a null Path throws here.
    /// </summary>
    private static SyncedModel CreateDbModel(SyncedModel inputModel)
    {
        return new SyncedModel
        {
            Hash = inputModel.Hash,
            ModelId = inputModel.ModelId,
            Path = inputModel.Path.ToLowerInvariant(),
        };
    }
}
