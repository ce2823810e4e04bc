// Stand-in for the LiteDB.Async package (not served by any registry here).
// Only the members the EvvoVex repositories call; each call runs whole inside one
// synchronous delegate on LiteDB 5, because shared mode holds a thread-affine mutex.
using System.Linq.Expressions;

namespace LiteDB.Async
{
    public sealed class LiteDatabaseAsync : IDisposable
    {
        private readonly LiteDatabase _db;

        public LiteDatabaseAsync(ConnectionString connectionString, BsonMapper? mapper = null)
        {
            _db = new LiteDatabase(connectionString, mapper);
        }

        /// <summary>
        /// Every call here runs synchronously on the caller's thread and returns an already
        /// finished task, unlike the LiteDB.Async package, which queues work to its own background
        /// thread.
        /// </summary>
        public LiteCollectionAsync<T> GetCollection<T>() => new(_db.GetCollection<T>());

        public Task<bool> CommitAsync() => Task.FromResult(_db.Commit());

        public void Dispose() => _db.Dispose();
    }

    public sealed class LiteCollectionAsync<T>
    {
        private readonly ILiteCollection<T> _collection;

        internal LiteCollectionAsync(ILiteCollection<T> collection) => _collection = collection;

        public Task<BsonValue> InsertAsync(T entity) => Task.FromResult(_collection.Insert(entity));

        public Task<bool> UpdateAsync(T entity) => Task.FromResult(_collection.Update(entity));

        public Task<bool> UpsertAsync(T entity) => Task.FromResult(_collection.Upsert(entity));

        public Task<bool> DeleteAsync(BsonValue id) => Task.FromResult(_collection.Delete(id));

        public LiteQueryableAsync<T> Query() => new(_collection.Query());
    }

    public sealed class LiteQueryableAsync<T>
    {
        private readonly ILiteQueryable<T> _query;

        internal LiteQueryableAsync(ILiteQueryable<T> query) => _query = query;

        public LiteQueryableAsync<T> Where(Expression<Func<T, bool>> predicate) => new(_query.Where(predicate));

        public LiteQueryableAsync<T> OrderByDescending<K>(Expression<Func<T, K>> keySelector) => new(_query.OrderByDescending(keySelector));

        public Task<T> FirstOrDefaultAsync() => Task.FromResult(_query.FirstOrDefault());

        public Task<List<T>> ToListAsync() => Task.FromResult(_query.ToList());

        public Task<int> CountAsync() => Task.FromResult(_query.Count());
    }
}
