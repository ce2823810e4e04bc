/*
 * Runs once when the host starts and prepares the app before any client events are handled.
 * StartAsync first bootstraps the repository. It bootstraps application info only on a first run.
 * Then it registers each event-handler group in a fixed order. Any exception is logged as critical
 * and rethrown. StopAsync does nothing.
 */
using RenviRen.ClientEventHandlers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Common.Configuration;
using EvvoVex;

namespace RenviRen.Services;

public class BootstrappingService : IHostedService
{
    private readonly AuthenticationEventHandlers _authenticationEventHandlers;
    private readonly SettingsEventHandlers _settingsEventHandlers;
    private readonly WindowStateChangeEventHandlers _windowStateChangeEventHandlers;
    private readonly LoadAppEventHandlers _loadAppEventHandlers;
    private readonly SyncStatusEventHandlers _syncStatusEventHandlers;
    private readonly DebugToolsEventHandlers _debugToolsEventHandlers;
    private readonly AnalyticsEventHandlers _analyticsEventHandlers;
    private readonly DotnetEnvEventHandlers _dotnetEnvEventHandlers;
    private readonly SystemEventHandlers _systemEventHandlers;
    private readonly FirstRunTasksEventHandlers _firstRunTasksEventHandlers;
    private readonly RepositoryBootstrapping _repositoryBootstrapping;
    private readonly FrontEndLoggingEventHandlers _frontEndLoggingEventHandlers;
    private readonly ApplicationInfoBootstrapping _applicationInfoBootstrapping;
    private readonly ILogger<BootstrappingService> _logger;
    private readonly FirstRunInformation _firstRunInformation;
    private readonly BulkUploadCatalogueEventHandlers _bulkUploadCatalogueEventHandlers;

    /// <summary>
    /// Dependencies are only stored here; nothing is bootstrapped or registered until StartAsync.
    /// </summary>
    public BootstrappingService(AuthenticationEventHandlers authenticationEventHandlers, SettingsEventHandlers settingsEventHandlers, LoadAppEventHandlers loadAppEventHandlers, SyncStatusEventHandlers syncStatusEventHandlers, RepositoryBootstrapping repositoryBootstrapping, WindowStateChangeEventHandlers windowStateChangeEventHandlers, DebugToolsEventHandlers debugToolsEventHandlers, AnalyticsEventHandlers analyticsEventHandlers, DotnetEnvEventHandlers dotnetEnvEventHandlers, SystemEventHandlers systemEventHandlers, FirstRunTasksEventHandlers firstRunTasksEventHandlers, ApplicationInfoBootstrapping applicationInfoBootstrapping, ILogger<BootstrappingService> logger, FirstRunInformation firstRunInformation, FrontEndLoggingEventHandlers frontEndLoggingEventHandlers, BulkUploadCatalogueEventHandlers bulkUploadCatalogueEventHandlers)
    {
        _authenticationEventHandlers = authenticationEventHandlers;
        _settingsEventHandlers = settingsEventHandlers;
        _loadAppEventHandlers = loadAppEventHandlers;
        _syncStatusEventHandlers = syncStatusEventHandlers;
        _repositoryBootstrapping = repositoryBootstrapping;
        _windowStateChangeEventHandlers = windowStateChangeEventHandlers;
        _debugToolsEventHandlers = debugToolsEventHandlers;
        _analyticsEventHandlers = analyticsEventHandlers;
        _dotnetEnvEventHandlers = dotnetEnvEventHandlers;
        _systemEventHandlers = systemEventHandlers;
        _applicationInfoBootstrapping = applicationInfoBootstrapping;
        _logger = logger;
        _firstRunInformation = firstRunInformation;
        _frontEndLoggingEventHandlers = frontEndLoggingEventHandlers;
        _firstRunTasksEventHandlers = firstRunTasksEventHandlers;
        _bulkUploadCatalogueEventHandlers = bulkUploadCatalogueEventHandlers;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Repository bootstrapping completes before any handler group is registered or
            // application info is bootstrapped.
            _repositoryBootstrapping.Bootstrap();
            // Application info bootstrapping is skipped on every run except the first.
            if (_firstRunInformation.IsFirstRun)
            {
                _applicationInfoBootstrapping.Bootstrap();
            }
            // Groups register one after another; if one throws, the groups after it are never
            // registered.
            _authenticationEventHandlers.CreateHandlers();
            _settingsEventHandlers.CreateHandlers();
            _windowStateChangeEventHandlers.CreateHandlers();
            _loadAppEventHandlers.CreateHandlers();
            _syncStatusEventHandlers.CreateHandlers();
            _debugToolsEventHandlers.CreateHandlers();
            _analyticsEventHandlers.CreateHandlers();
            _dotnetEnvEventHandlers.CreateHandlers();
            _systemEventHandlers.CreateHandlers();
            _firstRunTasksEventHandlers.CreateHandlers();
            _frontEndLoggingEventHandlers.CreateHandlers();
            // Registered last; this group registers nothing when Electron is not active.
            _bulkUploadCatalogueEventHandlers.CreateHandlers();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Error setting up event handlers");
            // StartAsync is not async, so the rethrown exception reaches its caller directly
            // instead of as a faulted task.
            throw;
        }
        // All work above is synchronous, so a completed task is returned; the cancellation token
        // is not consulted.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing is torn down on stop; registered handlers stay in place.
        return Task.CompletedTask;
    }
}
