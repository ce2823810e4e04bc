/*
 * Plain settings classes hold configuration values as settable properties, and each unset numeric
 * setting is 0 except the tether interval. Event channel interfaces declare Task-returning events
 * next to same-named On methods, so handlers can be awaited. A background runner interface accepts
 * an async task and an optional cancellation token.
 */
namespace Common.Configuration
{
    public class DownloadSavedModelsConfigurationModel
    {
        public int TimeBetweenRetriesInMilliseconds { get; set; }
    }

    public class ApiConfigurationModel
    {
        public string UrlBase { get; set; }
        public string SyncHeaderVersion { get; set; }
        public string EventsUrl { get; set; }
    }

    public class AppOptionsConfigurationModel
    {
        public bool IsDebugModeEnabled { get; set; }
    }

    public class AutoUpdateConfigurationModel
    {
        public bool Enabled { get; set; }
        public int CheckIntervalInMinutes { get; set; }
    }

    public class DatabaseConfiguration
    {
        public string DatabaseFileFullPath { get; set; }
    }

    public class DeviceIdConfigurationModel
    {
        public string DeviceId { get; set; }
    }

    public class FeatureFlagConfigurationModel
    {
        public bool AutoLoginEnabled { get; set; }
        public bool AutoConfigurationEnabled { get; set; }
        public bool V2VersioningEndpoint { get; set; }
        public bool BlendSupport { get; set; }
        public bool FileSizeEnforcement { get; set; }
        public bool AssetGenerationGrouping { get; set; }
    }

    public class FileChangeDetectionConfigurationModel
    {
        /// <summary>
        /// Both frequencies are in milliseconds, while FileSyncConfigurationModel uses seconds, so
        /// values must match each property's unit suffix.
        /// </summary>
        public int CheckFilesReadyForProcessingFrequencyInMilliseconds { get; set; }
        public int ProcessRecentlyChangedFilesFrequencyInMilliseconds { get; set; }
    }

    public class FileSyncConfigurationModel
    {
        public int QuietPeriodInSeconds { get; set; }
        /// <summary>
        /// The initializer makes the tether interval 300 seconds (five minutes) when configuration
        /// leaves it unset, unlike QuietPeriodInSeconds, which stays 0.
        /// </summary>
        public int TetherIntervalInSeconds { get; set; } = 300;
    }

    public class FirstRunInformation
    {
        public bool IsFirstRun { get; set; }
    }

    public class LogDirectoryConfigurationModel
    {
        public string LogDirectory { get; set; }
    }

    public class SerilogConfigurationModel
    {
        public string MinimumLevel { get; set; }
        /// <summary>
        /// This is a second LogDirectory setting, separate from
        /// LogDirectoryConfigurationModel.LogDirectory, with nothing here tying the two together.
        /// </summary>
        public string LogDirectory { get; set; }
        public string LogFileName { get; set; }
        public int NumberOfDaysToKeepLogs { get; set; }
    }

    public class SiteConfigurationModel
    {
        public string UrlBase { get; set; }
    }

    public class SSOConfigurationModel
    {
        public string FacebookRedirectUrl { get; set; }
        public string AppleClientId { get; set; }
    }
}

namespace Common.EventChannels
{
    /// <summary>
    /// With several handlers attached, invoking a Task-returning delegate directly returns only the
    /// last handler's Task, so awaiting it does not wait for the others.
    /// </summary>
    public delegate Task ForceSyncRequested();
    public interface ISyncedFileDirectoryEventChannel
    {
        event SyncedFilesUpdated SyncedFilesUpdated;
        event ForceSyncRequested ForceSyncRequested;
        event SyncedModelCountRequested SyncedModelCountRequested;
        Task OnSyncedFilesUpdated();
        Task OnForceSyncRequested();
        Task OnSyncedModelCountRequested();
    }

    public interface IUserSettingsEventChannel
    {
        event SyncDirectoryChanged PrivateSyncDirectoryChanged;
        event SyncDirectoryChanged PublicSyncDirectoryChanged;
        event SyncDirectoryChanged DownloadsDirectoryChanged;
        event SyncDirectoryChanged BulkUploadDirectoryChanged;
        /// <summary>
        /// The flag defaults to false, so callers pass true only when the directory change comes
        /// from auto configuration; it matches the second parameter of SyncDirectoryChanged.
        /// </summary>
        Task OnPrivateSyncDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false);
        Task OnPublicSyncDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false);
        Task OnDownloadsDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false);
        Task OnBulkUploadDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration = false);
    }

    /// <summary>
    /// All four directory events in IUserSettingsEventChannel share this one signature, so one
    /// handler method can serve any of them.
    /// </summary>
    public delegate Task SyncDirectoryChanged(string newDirectory, bool isChangeFromAutoConfiguration);

    public delegate Task SyncedFilesUpdated();

    public delegate Task SyncedModelCountRequested();
}

namespace Common.Helpers
{
    public interface IBackgroundThreadRunner
    {
        /// <summary>
        /// The default token is CancellationToken.None, which can never be cancelled, so a caller
        /// that omits it cannot stop the task through the token.
        /// </summary>
        void RunInTheBackground(Func<Task> backgroundTask, CancellationToken cancellationToken = default(CancellationToken));
    }
}
