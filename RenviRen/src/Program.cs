/*
 * Builds a web host that runs inside Electron and wires it up in a fixed order. Each configuration
 * section is read into one shared model object. Values derived at start are then written onto some
 * of those objects: the full database path, the first-run flag, the log folder and the device id.
 * Logging, HTTP clients, repositories, API clients, helpers and background services are registered
 * next. The host is started, the main window is opened when Electron is active, and the process
 * then waits for shutdown.
 */
using System.IO.Abstractions;
using Common.Config;
using Common.Configuration;
using Common.EventChannels;
using DeviceId;
using ElectronNET.API;
using ElectronNET.API.Entities;
using EvvoVex;
using EvvoVex.Repositories;
using RenviRen.ClientEventHandlers;
using RenviRen.Helpers;
using RenviRen.Services;
using RenviRen.Wrappers;
using RenviRen.Wrappers.Electron;
using Serilog;
using Serilog.Events;
using TortaRia.Attachments;
using TortaRia.Authentication;
using TortaRia.Constants;
using TortaRia.FileUpload;
using TortaRia.ModelQuery;
using TortaRia.SavedModels;
using TortaRia.SendLogs;
using TortaRia.SyncUserInformation;
using TortaRia.System;
using TortaRia.User;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseElectron(args);

// Reads the section into a new T, or into a default T when the section is missing, and registers
// that same object as a singleton. It returns the object so later lines can change it. Every
// consumer is handed this one instance, so the derived values set below are what they read.
T Bind<T>(string section) where T : class, new()
{
    var model = builder.Configuration.GetSection(section).Get<T>() ?? new T();
    builder.Services.AddSingleton(model);
    return model;
}

Bind<ApiConfigurationModel>("Api");
var appOptions = Bind<AppOptionsConfigurationModel>("AppOptions");
Bind<AutoUpdateConfigurationModel>("AutoUpdate");
var database = Bind<DatabaseConfiguration>("Database");
var deviceId = Bind<DeviceIdConfigurationModel>("DeviceId");
Bind<FeatureFlagConfigurationModel>("FeatureFlag");
Bind<FileChangeDetectionConfigurationModel>("FileChangeDetection");
Bind<FileSyncConfigurationModel>("FileSync");
var firstRunInformation = Bind<FirstRunInformation>("FirstRunInformation");
var logDirectory = Bind<LogDirectoryConfigurationModel>("LogDirectory");
var serilog = Bind<SerilogConfigurationModel>("Serilog");
Bind<SiteConfigurationModel>("Site");
Bind<SSOConfigurationModel>("SSO");
Bind<DownloadSavedModelsConfigurationModel>("DownloadSavedModels");

// Values computed at start: the expanded folders, whether the database is new, the device id.
database.DatabaseFileFullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(database.DatabaseFileFullPath));
// Creates the folder that will hold the database, using the full path computed just above. The
// null-forgiving operator assumes the path has a folder part.
Directory.CreateDirectory(Path.GetDirectoryName(database.DatabaseFileFullPath)!);
// The database file does not exist yet when the host starts, so its absence at this point marks a
// first run.
firstRunInformation.IsFirstRun = !File.Exists(database.DatabaseFileFullPath);
// The log folder comes from the Serilog section, for example "%LOCALAPPDATA%\logs" with the
// variable expanded, and is stored on the LogDirectory model. The logger below and any consumer of
// that model then use the same folder.
logDirectory.LogDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(serilog.LogDirectory));
// A device id already set in configuration is kept. Only a missing or empty one is built from the
// machine name and user name, so it stays the same across runs on the same account.
if (string.IsNullOrEmpty(deviceId.DeviceId))
{
    deviceId.DeviceId = new DeviceIdBuilder().AddMachineName().AddUserName().ToString();
}

// The minimum level is parsed ignoring case, so "debug" gives Debug, and an unknown name throws at
// start. "Microsoft" and "System.Net.Http" sources are limited to Warning. The file rolls daily
// and keeps NumberOfDaysToKeepLogs files.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Is(Enum.Parse<LogEventLevel>(serilog.MinimumLevel, true))
    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
    .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(logDirectory.LogDirectory, serilog.LogFileName), rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: serilog.NumberOfDaysToKeepLogs)
    .CreateLogger();
// Hands host logging to the static Log.Logger, which therefore must be configured before this
// call.
builder.Host.UseSerilog();

var services = builder.Services;
// Two named clients: the default one for API calls and the upload one for storage uploads.
// FileUploadClient creates one of each.
services.AddHttpClient(HttpClientNames.DefaultClientName);
services.AddHttpClient(HttpClientNames.FileUploadClientName);
services.AddSingleton<IFileSystem, FileSystem>();
// Transient, so each ITimerWrapper parameter gets its own timer. FileChangeDetectionService takes
// two of them; as a singleton they would be one timer firing both handlers.
services.AddTransient<ITimerWrapper, TimerWrapper>();
services.AddSingleton<IZipFileWrapper, ZipFileWrapper>();
services.AddSingleton<IPathWrapper, RenviRen.Wrappers.Electron.PathWrapper>();

// Common
services.AddSingleton<ISyncedFileDirectoryEventChannel, SyncedFileDirectoryEventChannel>();
services.AddSingleton<IUserSettingsEventChannel, UserSettingsEventChannel>();
services.AddSingleton<IgnoredFiles>();

// EvvoVex
services.AddSingleton<ConnectionFactory>();
services.AddSingleton<RepositoryBootstrapping>();
services.AddSingleton<ApplicationInfoBootstrapping>();
services.AddSingleton<ApplicationInfoRepository>();
services.AddSingleton<IUserRepository, UserRepository>();
services.AddSingleton<IUserSettingsRepository, UserSettingsRepository>();
services.AddSingleton<ISyncedModelsRepository, SyncedModelsRepository>();
services.AddSingleton<ISyncedModelCollectionsRepository, SyncedModelCollectionsRepository>();
services.AddSingleton<ISyncedFilesRepository, SyncedFilesRepository>();
services.AddSingleton<ISyncSummaryRepository, SyncSummaryRepository>();
services.AddSingleton<IChangedFilesRepository, ChangedFilesRepository>();
services.AddSingleton<IFirstRunTasksRepository, FirstRunTasksRepository>();
services.AddSingleton<IDailyRestartDateRepository, DailyRestartDateRepository>();
services.AddSingleton<IDownloadModelRequestsRepository, DownloadModelRequestsRepository>();
services.AddSingleton<ISendLogsDateRepository, SendLogsDateRepository>();
services.AddSingleton<ISyncClientInformationRepository, SyncClientInformationRepository>();
services.AddSingleton<IBulkUploadResumeRepository, BulkUploadResumeRepository>();

// TortaRia
services.AddSingleton<EventsClient>();
// Resolves the interface to the concrete singleton, so both names share one instance.
services.AddSingleton<IEventsClient>(sp => sp.GetRequiredService<EventsClient>());
services.AddSingleton<IAuthenticationClient, AuthenticationClient>();
services.AddSingleton<IUserClient, UserClient>();
services.AddSingleton<ISavedModelsClient, SavedModelsClient>();
services.AddSingleton<ISendLogsClient, SendLogsClient>();
services.AddSingleton<ISyncUserInformationClient, SyncUserInformationClient>();
services.AddSingleton<IFileUploadClient, FileUploadClient>();
services.AddSingleton<IModelQueryClient, ModelQueryClient>();
services.AddSingleton<IAttachmentsClient, AttachmentsClient>();

// RenviRen
services.AddSingleton<FileHelpers>();
services.AddSingleton<SupportedFileTypeHelpers>();
services.AddSingleton<CollectionsHelpers>();
services.AddSingleton<IFileSyncAnalyticsService, FileSyncAnalyticsService>();
services.AddSingleton<IAutoConfigurationService, AutoConfigurationService>();
// FileSyncService, FileChangeDetectionService and BulkUploadCatalogueService are each registered
// once as concrete types. Their interfaces and hosted-service entries forward to that instance, so
// the queue other services fill is the one the host runs. AddHostedService<T> on its own would
// build a second instance.
services.AddSingleton<FileSyncService>();
services.AddSingleton<IFileSyncService>(sp => sp.GetRequiredService<FileSyncService>());
services.AddSingleton<FileChangeDetectionService>();
services.AddSingleton<IFileChangeDetectionService>(sp => sp.GetRequiredService<FileChangeDetectionService>());
services.AddSingleton<BulkUploadCatalogueService>();
services.AddSingleton<IBulkUploadCatalogueService>(sp => sp.GetRequiredService<BulkUploadCatalogueService>());
services.AddSingleton<AuthenticationEventHandlers>();
services.AddSingleton<SettingsEventHandlers>();
services.AddSingleton<WindowStateChangeEventHandlers>();
services.AddSingleton<LoadAppEventHandlers>();
services.AddSingleton<SyncStatusEventHandlers>();
services.AddSingleton<DebugToolsEventHandlers>();
services.AddSingleton<AnalyticsEventHandlers>();
services.AddSingleton<DotnetEnvEventHandlers>();
services.AddSingleton<SystemEventHandlers>();
services.AddSingleton<FirstRunTasksEventHandlers>();
services.AddSingleton<FrontEndLoggingEventHandlers>();
services.AddSingleton<BulkUploadCatalogueEventHandlers>();

// The host starts hosted services one after another in registration order, so BootstrappingService
// starts first.
services.AddHostedService<BootstrappingService>();
services.AddHostedService(sp => sp.GetRequiredService<FileSyncService>());
services.AddHostedService(sp => sp.GetRequiredService<FileChangeDetectionService>());
services.AddHostedService(sp => sp.GetRequiredService<BulkUploadCatalogueService>());
services.AddHostedService<SavedModelsDownloadService>();
services.AddHostedService<SavedModelsDownloadCleanUpService>();
services.AddHostedService<SendLogsService>();
services.AddHostedService<SendSyncInfoToGarrinexService>();
services.AddHostedService<DailyRestartService>();
services.AddHostedService<UpdateService>();

var app = builder.Build();
// Starts the server and every hosted service before any window is created.
await app.StartAsync();

// The main window is created once every handler is registered; replies go to the first window.
if (HybridSupport.IsElectronActive)
{
    // The command-line flag can only turn debug mode on: with |=, a true value from configuration
    // stays true.
    appOptions.IsDebugModeEnabled |= await CommandLineArgumentHelper.GetDebugModeValueAsync();
    // The window starts hidden when the hidden flag is given. Closable is false, so the window
    // cannot be closed from its close button.
    var mainWindow = await Electron.WindowManager.CreateWindowAsync(new BrowserWindowOptions
    {
        Show = !await CommandLineArgumentHelper.GetHiddenAsync(),
        Closable = false
    });
    // The menu is removed unless the show-menu flag is given.
    if (!await CommandLineArgumentHelper.GetShowMenuValueAsync())
    {
        mainWindow.RemoveMenu();
    }
}

// Keeps the process alive until the host is shut down.
await app.WaitForShutdownAsync();
