/*
 * Loads and saves per-user folder settings in LiteDB and announces directory changes on the
 * settings event channel. SaveUserSettings first reads the stored settings, then upserts the new
 * ones, then checks the four directory fields one at a time. It raises an event for each field
 * that is non-blank and differs from the stored value, and passes on whether the change came from
 * auto-configuration. Reads go through a private overload that opens its own connection.
 */
using System.Linq;
using Common.EventChannels;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public class UserSettingsRepository : IUserSettingsRepository
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<UserRepository> _logger;
    private readonly IUserSettingsEventChannel _userSettingsEventChannel;

    public UserSettingsRepository(
        ConnectionFactory connectionFactory,
        ILogger<UserRepository> logger,
        IUserSettingsEventChannel userSettingsEventChannel)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
        _userSettingsEventChannel = userSettingsEventChannel;
    }

    /// <summary>
    /// Looks the settings up by the user's Id; the result is null when that user has none saved.
    /// </summary>
    public UserSettings? GetUserSettings(User user)
    {
        try
        {
            _logger.LogTrace("Beginning UserSettingsRepository GetUserSettings");

            return GetUserSettings(user.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving user settings for {userId}", user.Id);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserSettingsRepository GetUserSettings");
        }
    }

    public void SaveUserSettings(UserSettings settings, bool isChangeFromAutoConfiguration = false)
    {
        try
        {
            _logger.LogTrace("Beginning UserSettingsRepository SaveUserSettings");

            // This must be read before the upsert below, or the comparison would see the new
            // values and no event would fire. When nothing is stored yet, oldSettings is null and
            // every non-blank directory counts as changed.
            var oldSettings = GetUserSettings(settings.UserId);
            
            using (var db = _connectionFactory.Connect())
            {
                var collection = db.GetCollection<UserSettings>();
                // Upsert keys on UserId, so one settings document is kept per user.
                collection.Upsert(settings);
                
                _logger.LogTrace("In UserSettingsRepository SaveUserSettings: Settings have just been upserted.");

                // A blank or whitespace value never raises an event, so clearing a directory is
                // saved but not announced. The comparison is ordinal and case-sensitive, so
                // changing 'C:\Sync' to 'c:\sync' fires the event.
                if (!string.IsNullOrWhiteSpace(settings.PrivateSyncDirectory))
                {
                    if (oldSettings?.PrivateSyncDirectory != settings.PrivateSyncDirectory)
                    {
                        _logger.LogTrace("In UserSettingsRepository SaveUserSettings: Private sync directory has changed.");
                        // Raised after the upsert while the connection is still open. If this call
                        // throws, the later directory checks are skipped and the error is logged
                        // and rethrown.
                        _userSettingsEventChannel.OnPrivateSyncDirectoryChanged(settings.PrivateSyncDirectory, isChangeFromAutoConfiguration);
                    }
                }
                
                if (!string.IsNullOrWhiteSpace(settings.PublicSyncDirectory))
                {
                    if (oldSettings?.PublicSyncDirectory != settings.PublicSyncDirectory)
                    {
                        _logger.LogTrace("In UserSettingsRepository SaveUserSettings: Public sync directory has changed.");
                        _userSettingsEventChannel.OnPublicSyncDirectoryChanged(settings.PublicSyncDirectory, isChangeFromAutoConfiguration);
                    }
                }

                if (!string.IsNullOrWhiteSpace(settings.DownloadsDirectory))
                {
                    if (oldSettings?.DownloadsDirectory != settings.DownloadsDirectory)
                    {
                        _logger.LogTrace("In UserSettingsRepository SaveUserSettings: Downloads directory has changed.");
                        _userSettingsEventChannel.OnDownloadsDirectoryChanged(settings.DownloadsDirectory, isChangeFromAutoConfiguration);
                    }
                }

                // IsNullOrWhiteSpace also covers this nullable field being null.
                if (!string.IsNullOrWhiteSpace(settings.BulkUploadDirectory))
                {
                    if (oldSettings?.BulkUploadDirectory != settings.BulkUploadDirectory)
                    {
                        _logger.LogTrace("In UserSettingsRepository SaveUserSettings: Bulk upload directory has changed.");
                        _userSettingsEventChannel.OnBulkUploadDirectoryChanged(settings.BulkUploadDirectory, isChangeFromAutoConfiguration);
                    }
                }

            }

            return;
        }
        catch (Exception ex)
        {
            // The @ in {@settings} has the logger record the whole settings object in the entry.
            _logger.LogError(ex, "Error saving user settings {@settings}", settings);
            throw;
        }
        finally
        {
            _logger.LogTrace("Ending UserSettingsRepository SaveUserSettings");
        }
    }
    
    private UserSettings? GetUserSettings(long userId)
    {
        using (var db = _connectionFactory.Connect())
        {
            var collection = db.GetCollection<UserSettings>();
            // UserId is the BsonId, so at most one document can match and SingleOrDefault returns
            // it or null.
            return collection.Find(s => s.UserId == userId).SingleOrDefault();
        }
    }
}
