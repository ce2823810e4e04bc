/*
 * Records file-sync analytics events: unsupported files, upload errors, the start of model
 * uploads, download outcomes, download directory changes, and failures in CSV, bulk upload, log
 * sending, restart, auto-update and file detection work. Each recorder is synchronous, and
 * FlushAsync is the only asynchronous member. Size and file-count arguments describe the upload
 * being recorded.
 */
using Newtonsoft.Json.Linq;
using TortaRia.FileUpload.Exceptions;

namespace RenviRen.Services;

public interface IFileSyncAnalyticsService
{
    void RecordFileNotSupported(string fileName, string source);
    void RecordFileUploadError(FileUploadErrorContainer fileUploadErrorContainer);

    /// <summary>
    /// Differs from the collection initial-upload recorder only by the leading modelId.
    /// </summary>
    void RecordCollectionModelVersionStarting(long modelId, bool isPublic, long size, string modelName, string relativeCollectionPath, int geoFileCount, int attachmentFileCount, int referenceFileCount);
    
    /// <summary>
    /// Unlike the collection variants, the single-part recorders also take a file extension and
    /// whether the file sits in a folder.
    /// </summary>
    void RecordSinglePartModelVersionStarting(long modelId, bool isPublic, long size, string modelName, string relativeFilePath, string fileExtension, 
        int geoFileCount, int attachmentFileCount, int referenceFileCount, bool isInAFolder);
    void RecordCollectionModelInitialUploadStarting(bool isPublic, long size, string modelName, string relativeCollectionPath, int geoFileCount, int attachmentFileCount, int referenceFileCount);
    
    void RecordSinglePartModelInitialUploadStarting(bool isPublic, long size, string modelName, string relativeFilePath, string fileExtension, 
        int geoFileCount, int attachmentFileCount, int referenceFileCount, bool isInAFolder);
    void RecordDownloadStarting(long modelId, string versionSha);
    void RecordDownloadSuccessful(long modelId, string versionSha);
    /// <summary>
    /// Carries a list of failure reasons instead of a single exception.
    /// </summary>
    void RecordDownloadFailed(long modelId, string versionSha, List<string> failureReasons);
    void RecordDownloadDirectorySet(string newDirectory);
    void RecordModelFileUploadFailed(bool isPublic, bool isCollection, long size, string modelName, string relativeFilePath, string fileExtension, Exception error);
    void RecordWouldNotDeleteModel(long modelId);
    void RecordGenerateCsvFailedEvent(Exception error);
    void RecordParseCsvFailedEvent(Exception error);
    void RecordListFilesForBulkUploadFailedEvent(Exception error);
    void RecordBulkUploadResumeFailedEvent(Exception error);
    void RecordSendLogsFailedEvent(Exception error);
    void RecordDailyRestartFailedEvent(Exception error);
    void RecordAutoUpdateClearCacheFailedEvent(Exception error);
    void RecordFileDetectionProcessDirectoryFailedEvent(Exception error);
    void RecordCheckForAutoUpdateFailedEvent(Exception error);
    /// <summary>
    /// Returns a task so that callers can await the flush.
    /// </summary>
    Task FlushAsync();
}
