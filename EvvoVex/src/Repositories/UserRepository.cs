/*
 * Keeps the signed-in user in LiteDB and mirrors it in a static field shared by every
 * UserRepository instance. GetCurrentUser reloads from the database and refreshes that field; Set,
 * Update and Remove write to the database and then to the field. GetCurrentUserCache only returns
 * the field, so it stays null until one of the other methods has run in this process. Each
 * database call uses its own connection, and errors are logged and rethrown.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class UserRepository : IUserRepository
{
    /// <summary>
    /// Static, so every instance and thread sees the same cached user; only the methods below
    /// change it.
    /// </summary>
    private static User? _currentUser;
    
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<UserRepository> _logger;

    public UserRepository(
        ConnectionFactory connectionFactory,
        ILogger<UserRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public User? GetCurrentUser()
    {
        try
        {
            _logger.LogTrace("Beginning UserRepository GetCurrentUser");

            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<User>();
                // SingleOrDefault returns null on an empty collection and throws if more than one
                // user is stored. Whatever it returns, null included, replaces the cache.
                return _currentUser = collection.FindAll().SingleOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving logged in user");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserRepository GetCurrentUser");
        }
    }

    public void SetCurrentUser(User user)
    {
        try
        {
            _logger.LogTrace("Beginning UserRepository SetCurrentUser");

            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<User>();
                // Any existing user is deleted before the insert, so after this call the
                // collection holds only the new user.
                if (collection.Count() > 0)
                {
                    _logger.LogTrace("Another user was logged in, removing the user.");
                    collection.DeleteAll();
                }
                collection.Insert(user);
                _currentUser = user;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting current user");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserRepository SetCurrentUser");
        }
    }
    
    public void RemoveCurrentUser()
    {
        try
        {
            _logger.LogTrace("Beginning UserRepository RemoveCurrentUser");

            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<User>();
                if (collection.Count() > 0)
                {
                    collection.DeleteAll();
                }
                // The cache is cleared even when no user was stored.
                _currentUser = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing the current user");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserRepository RemoveCurrentUser");
        }
    }

    public void UpdateCurrentUser(User user)
    {
        try
        {
            _logger.LogTrace("Beginning UserRepository UpdateCurrentUser");

            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<User>();
                // Update matches the stored document by its Id.
                collection.Update(user);
                _currentUser = user;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating current user");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserRepository UpdateCurrentUser");
        }
    }

    public User? GetCurrentUserCache()
    {
        try
        {
            _logger.LogTrace("Beginning UserRepository GetCurrentUserCache");
            // No database access here; this reflects only the last value set by the other methods.
            return _currentUser;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving current user cache");
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserRepository GetCurrentUserCache");
        }
    }
}
