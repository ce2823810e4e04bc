/*
 * Passes changes to four directories on to subscribed handlers, along with a flag saying whether
 * the change came from automatic configuration. All four events use the SyncDirectoryChanged
 * delegate type, so one handler method can subscribe to several of them. Each On method raises
 * only its own event and writes trace lines before and after.
 */
using Microsoft.Extensions.Logging;

namespace Common.EventChannels; 

public sealed class UserSettingsEventChannel : IUserSettingsEventChannel {
    private readonly ILogger<UserSettingsEventChannel> _logger;
    
    public event SyncDirectoryChanged? PrivateSyncDirectoryChanged;
    public event SyncDirectoryChanged? PublicSyncDirectoryChanged;
    public event SyncDirectoryChanged? DownloadsDirectoryChanged;
    public event SyncDirectoryChanged? BulkUploadDirectoryChanged;

    public UserSettingsEventChannel(ILogger<UserSettingsEventChannel> logger) {
        _logger = logger;
    }

    /// <summary>
    /// The flag defaults to false, so callers that leave it out report the change as not coming
    /// from automatic configuration. The newDirectory string is passed through unchecked, so
    /// handlers get whatever the caller gave, even an empty string.
    /// </summary>
    public async Task OnPrivateSyncDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false) {
        _logger.LogTrace($"Beginning {nameof(OnPrivateSyncDirectoryChanged)}");

        if (PrivateSyncDirectoryChanged != null) {
            await PrivateSyncDirectoryChanged.Invoke(newDirectory, isChangeFromAutoConfiguration);
        }
        
        _logger.LogTrace($"Ending {nameof(OnPrivateSyncDirectoryChanged)}");
    }
    
    public async Task OnPublicSyncDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false) {
        _logger.LogTrace($"Beginning {nameof(OnPublicSyncDirectoryChanged)}");

        if (PublicSyncDirectoryChanged != null) {
            await PublicSyncDirectoryChanged.Invoke(newDirectory, isChangeFromAutoConfiguration);
        }
        
        _logger.LogTrace($"Ending {nameof(OnPublicSyncDirectoryChanged)}");
    }
    
    public async Task OnDownloadsDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false) {
        _logger.LogTrace($"Beginning {nameof(OnDownloadsDirectoryChanged)}");

        if (DownloadsDirectoryChanged != null) {
            await DownloadsDirectoryChanged.Invoke(newDirectory, isChangeFromAutoConfiguration);
        }
        
        _logger.LogTrace($"Ending {nameof(OnDownloadsDirectoryChanged)}");
    }
    
    public async Task OnBulkUploadDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false) {
        _logger.LogTrace($"Beginning {nameof(OnBulkUploadDirectoryChanged)}");

        // An exception thrown by a handler propagates through this await to the caller, and the
        // Ending trace line is then not written.
        if (BulkUploadDirectoryChanged != null) {
            await BulkUploadDirectoryChanged.Invoke(newDirectory, isChangeFromAutoConfiguration);
        }
        
        _logger.LogTrace($"Ending {nameof(OnBulkUploadDirectoryChanged)}");
    }
}
