/*
 * Passes three parameterless sync notifications from callers to the handlers subscribed to its
 * events, awaiting those handlers and writing begin and end trace lines around each pass. The
 * three On methods are independent and share only the logger and the event fields.
 */
using Microsoft.Extensions.Logging;

namespace Common.EventChannels; 
public sealed class SyncedFileDirectoryEventChannel : ISyncedFileDirectoryEventChannel {
    private readonly ILogger<SyncedFileDirectoryEventChannel> _logger;
    
    public event SyncedFilesUpdated? SyncedFilesUpdated;
    public event ForceSyncRequested? ForceSyncRequested;
    public event SyncedModelCountRequested? SyncedModelCountRequested;

    public SyncedFileDirectoryEventChannel(ILogger<SyncedFileDirectoryEventChannel> logger) {
        _logger = logger;
    }

    /// <summary>
    /// With no subscribers this only writes the two trace lines. With several handlers, Invoke
    /// calls each in turn, and the awaited task is the one returned by the last handler.
    /// </summary>
    public async Task OnSyncedFilesUpdated() {
        _logger.LogTrace($"Beginning {nameof(OnSyncedFilesUpdated)}");

        if (SyncedFilesUpdated != null) {
            await SyncedFilesUpdated.Invoke();
        }
        
        _logger.LogTrace($"Ending {nameof(OnSyncedFilesUpdated)}");
    }

    public async Task OnForceSyncRequested() {
        _logger.LogTrace($"Beginning {nameof(OnForceSyncRequested)}");

        if (ForceSyncRequested != null) {
            await ForceSyncRequested.Invoke();
        }
        
        _logger.LogTrace($"Ending {nameof(OnForceSyncRequested)}");
    }
    
    public async Task OnSyncedModelCountRequested() {
        _logger.LogTrace($"Beginning {nameof(OnSyncedModelCountRequested)}");

        if (SyncedModelCountRequested != null) {
            await SyncedModelCountRequested.Invoke();
        }
        
        _logger.LogTrace($"Ending {nameof(OnSyncedModelCountRequested)}");
    }
}
