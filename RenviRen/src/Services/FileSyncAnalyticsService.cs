/*
 * Gathers file-sync analytics. Each Record method builds a typed event, converts it to a JObject
 * at once and queues it. Queued events leave only when FlushAsync drains the queue and sends them
 * as one batch. Upload errors skip the queue and are sent straight away, and unsupported files are
 * only logged.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using RenviRen.Models.FileSyncAnalyticsEvents;
using TortaRia.FileUpload.Exceptions;
using TortaRia.System;

namespace RenviRen.Services;

/// <summary>
/// Queues each recorded event as its analytics JObject; FlushAsync sends what is queued in one
/// batch. Upload errors are sent at once.
/// </summary>
public class FileSyncAnalyticsService : IFileSyncAnalyticsService
{
    private readonly ILogger<FileSyncAnalyticsService> _logger;
    private readonly IEventsClient _eventsClient;
    /// <summary>
    /// A concurrent queue, because events are recorded from timer callbacks and other threads while
    /// a flush may be draining it.
    /// </summary>
    private readonly ConcurrentQueue<JObject> _queuedEvents = new();

    public FileSyncAnalyticsService(ILogger<FileSyncAnalyticsService> logger, IEventsClient eventsClient)
    {
        _logger = logger;
        _eventsClient = eventsClient;
    }

    /// <summary>
    /// No event exists for an unsupported file; it is only logged.
    /// </summary>
    public void RecordFileNotSupported(string fileName, string source) =>
        _logger.LogDebug("File {fileName} from {source} is not supported", fileName, source);

    /// <summary>
    /// async void, so callers cannot await it. Every exception is caught, because one escaping an
    /// async void method would go unobserved to the thread pool and end the process.
    /// </summary>
    public async void RecordFileUploadError(FileUploadErrorContainer fileUploadErrorContainer)
    {
        try
        {
            await _eventsClient.SendEvent(fileUploadErrorContainer.CreateFileSyncErrorEvent());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending the file upload error event");
        }
    }

    /// <summary>
    /// The bool after isPublic is true here and false in the single-part variant, which marks the
    /// event as a collection; the collection path fills the path slot.
    /// </summary>
    public void RecordCollectionModelVersionStarting(long modelId, bool isPublic, long size, string modelName, string relativeCollectionPath, int geoFileCount, int attachmentFileCount, int referenceFileCount) =>
        Queue(new ModelVersionStartingEvent(modelId, isPublic, true, size, modelName, relativeCollectionPath, geoFileCount, attachmentFileCount, referenceFileCount));

    /// <summary>
    /// Single-part events also carry the file extension and whether the file sits in a folder.
    /// </summary>
    public void RecordSinglePartModelVersionStarting(long modelId, bool isPublic, long size, string modelName, string relativeFilePath, string fileExtension,
        int geoFileCount, int attachmentFileCount, int referenceFileCount, bool isInAFolder) =>
        Queue(new ModelVersionStartingEvent(modelId, isPublic, false, size, modelName, relativeFilePath, geoFileCount, attachmentFileCount, referenceFileCount, fileExtension, isInAFolder));

    /// <summary>
    /// Initial-upload events take no model id, unlike the version-starting events above.
    /// </summary>
    public void RecordCollectionModelInitialUploadStarting(bool isPublic, long size, string modelName, string relativeCollectionPath, int geoFileCount, int attachmentFileCount, int referenceFileCount) =>
        Queue(new ModelInitialUploadStartingEvent(isPublic, true, size, modelName, relativeCollectionPath, geoFileCount, attachmentFileCount, referenceFileCount));

    public void RecordSinglePartModelInitialUploadStarting(bool isPublic, long size, string modelName, string relativeFilePath, string fileExtension,
        int geoFileCount, int attachmentFileCount, int referenceFileCount, bool isInAFolder) =>
        Queue(new ModelInitialUploadStartingEvent(isPublic, false, size, modelName, relativeFilePath, geoFileCount, attachmentFileCount, referenceFileCount, fileExtension, isInAFolder));

    public void RecordDownloadStarting(long modelId, string versionSha) => Queue(new ModelDownloadStartingEvent(modelId, versionSha));

    public void RecordDownloadSuccessful(long modelId, string versionSha) => Queue(new ModelDownloadSuccessfulEvent(modelId, versionSha));

    public void RecordDownloadFailed(long modelId, string versionSha, List<string> failureReasons) =>
        Queue(new ModelDownloadFailedEvent(modelId, versionSha, failureReasons));

    public void RecordDownloadDirectorySet(string newDirectory) => Queue(new DownloadDirectorySetEvent(newDirectory));

    /// <summary>
    /// Here the caller passes the collection flag and the error to store on the event.
    /// </summary>
    public void RecordModelFileUploadFailed(bool isPublic, bool isCollection, long size, string modelName, string relativeFilePath, string fileExtension, Exception error) =>
        Queue(new ModelFileUploadFailedEvent(isPublic, isCollection, size, modelName, relativeFilePath, fileExtension, error));

    public void RecordWouldNotDeleteModel(long modelId) => Queue(new WouldNotDeleteModelEvent(modelId));

    public void RecordGenerateCsvFailedEvent(Exception error) => Queue(new GenerateCsvFailedEvent(error));

    public void RecordParseCsvFailedEvent(Exception error) => Queue(new ParseCsvFailedEvent(error));

    public void RecordListFilesForBulkUploadFailedEvent(Exception error) => Queue(new ListFilesForBulkUploadFailedEvent(error));

    public void RecordBulkUploadResumeFailedEvent(Exception error) => Queue(new BulkUploadResumeFailedEvent(error));

    public void RecordSendLogsFailedEvent(Exception error) => Queue(new SendLogsFailedEvent(error));

    public void RecordDailyRestartFailedEvent(Exception error) => Queue(new DailyRestartFailedEvent(error));

    public void RecordAutoUpdateClearCacheFailedEvent(Exception error) => Queue(new AutoUpdateClearCacheFailedEvent(error));

    /// <summary>
    /// FileChangeDetectionService calls this for failures in its scan, its path processing and its
    /// readiness checks.
    /// </summary>
    public void RecordFileDetectionProcessDirectoryFailedEvent(Exception error) => Queue(new FileDetectionProcessDirectoryFailedEvent(error));

    public void RecordCheckForAutoUpdateFailedEvent(Exception error) => Queue(new CheckForAutoUpdateFailedEvent(error));

    /// <summary>
    /// Each event is dequeued once, so concurrent flushes never send the same event twice.
    /// </summary>
    public async Task FlushAsync()
    {
        var events = new List<JObject>();
        // Drains until the queue is empty; events recorded during the drain may join this batch.
        while (_queuedEvents.TryDequeue(out var analyticsEvent))
        {
            events.Add(analyticsEvent);
        }

        // No call is made when nothing is queued.
        if (events.Count == 0) return;

        try
        {
            // On failure the batch is logged and dropped, not queued again, so those events are
            // lost.
            await _eventsClient.SendEvents(events);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending {count} analytics events", events.Count);
        }
    }

    /// <summary>
    /// The event is converted when it is recorded, so the JObject holds the values as they were at
    /// that moment.
    /// </summary>
    private void Queue(FileSyncAnalyticsEvent analyticsEvent) => _queuedEvents.Enqueue(analyticsEvent.ToApiAnalyticsEvent());
}
