/*
 * Persists one FirstRunTasks document that holds one-time setup flags. Every read and every
 * read-modify-write runs under a static lock shared by all instances, so two setters cannot both
 * read the old document and then overwrite each other's change. When no document is stored,
 * callers get a new default FirstRunTasks. The setter methods mark a flag true through
 * UpdateFirstRunTaskProperty.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories
{
    public class FirstRunTasksRepository : IFirstRunTasksRepository
    {
        /// <summary>
        /// Static, so the lock covers every instance of the repository in the process, not just
        /// one.
        /// </summary>
        private static readonly object _doSingleThreadedDatabaseOperationsLockObject = new object();
        private readonly ConnectionFactory _connectionFactory;
        private readonly ILogger<FirstRunTasksRepository> _logger;

        public FirstRunTasksRepository(ConnectionFactory connectionFactory, ILogger<FirstRunTasksRepository> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public FirstRunTasks GetFirstRunTasks()
        {
            try
            {
                _logger.LogTrace("Beginning FirstRunTasksRepository GetFirstRunTasks");
                // Set inside the locked lambda, which runs synchronously before the return below
                // reads it.
                FirstRunTasks? firstRunTasks = null;

                DoSingleThreadedDatabaseOperations(() =>
                {
                    using var database = _connectionFactory.Connect();
                    firstRunTasks = database.GetCollection<FirstRunTasks>().FindAll().SingleOrDefault();
                });

                // Never returns null. The default object returned when nothing is stored is not
                // saved.
                return firstRunTasks ?? new FirstRunTasks();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving first run tasks");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending FirstRunTasksRepository GetFirstRunTasks");
            }
        }

        public void SetAutoConfigurationComplete()
        {
            _logger.LogTrace("Beginning SetAutoConfigurationComplete in FirstRunTasksRepository");

            UpdateFirstRunTaskProperty((firstRunTasks) =>
            {
                firstRunTasks.IsAutoConfigurationComplete = true;
            });
        }

        public void SetFirstTimeSetupDialogShownComplete()
        {
            _logger.LogTrace("Beginning SetFirstTimeSetupDialogShownComplete in FirstRunTasksRepository");

            UpdateFirstRunTaskProperty((firstRunTasks) =>
            {
                firstRunTasks.IsFirstTimeSetupDialogShownComplete = true;
            });
        }

        private void DoSingleThreadedDatabaseOperations(Action databaseOperation)
        {
            try
            {
                _logger.LogTrace("Beginning DoSingleThreadedDatabaseOperations in FirstRunTasksRepository");
                // The lock is held while the connection is opened, used and disposed, because the
                // using sits inside the passed action.
                lock (_doSingleThreadedDatabaseOperationsLockObject)
                {
                    databaseOperation.Invoke();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error doing single threaded database operation in FirstRunTasksRepository");
                throw;
            }
        }

        private void UpdateFirstRunTaskProperty(Action<FirstRunTasks> updatePropertyAction)
        {
            DoSingleThreadedDatabaseOperations(() =>
            {
                using var database = _connectionFactory.Connect();                

                var collection = database.GetCollection<FirstRunTasks>();                
                // Reading and writing under the same lock keeps this step together. A missing
                // document becomes a new default one.
                var firstRunTasks = collection.FindAll().SingleOrDefault() ?? new FirstRunTasks();

                updatePropertyAction(firstRunTasks);

                // Upsert inserts the first time and updates the same document afterward. For
                // example, calling SetAutoConfigurationComplete and then
                // SetFirstTimeSetupDialogShownComplete leaves one document with both flags true.
                collection.Upsert(firstRunTasks);
            });
        }
    }
}
