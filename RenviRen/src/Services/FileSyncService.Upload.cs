/*
 * Prepares and uploads a local model's files to the remote service. GetChangedFilesInCollection
 * asks a repository, one file at a time, whether each path and hash has changed.
 * UploadNewModelFiles splits files by type and starts the geometry, image and reference upload
 * methods together. Each of those asks for upload URLs in groups of at most 500 paths, then sends
 * file contents in size-capped batches through AttachFileForUpload and UploadFilesInBatchAsync,
 * and returns one record per URL that pairs the local path with the server's new file name.
 * SyncModelAsync skips models without geometry, and otherwise chooses between creating and
 * updating the remote model.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TortaRia.FileUpload;
using TortaRia.FileUpload.ResponseModels;
using RenviRen.Helpers;
using RenviRen.Models;
using EvvoVex.Models;
using EvvoVex.Repositories;
using User = EvvoVex.Models.User;

namespace RenviRen.Services;

public partial class FileSyncService : IHostedService, IFileSyncService, IDisposable
{
    /// <summary>
    /// Files are checked one after another, each awaiting its repository lookup before the next
    /// starts; an empty input gives an empty list.
    /// </summary>
    private async Task<List<string>> GetChangedFilesInCollection(List<FileToSync> filesToSync)
    {
        var changedFilePaths = new List<string>();
        foreach(var file in filesToSync)
        {
            // A failed lookup is logged and that file is left out of the result, so one bad path
            // does not stop the rest of the collection from being checked.
            try
            {
                _logger.LogDebug("Checking if file {file} has changed", file.FilePath);
                var hasChanged =
                    await _changedFilesRepository.GetFileChanged(file.FilePath, file.Hash);
                _logger.LogDebug("Checked if file {file} has changed, got result {hasChanged}", file.FilePath, hasChanged);

                // Only paths the repository reports as changed are returned; the hash on each
                // FileToSync is what the repository compares against.
                if (hasChanged)
                {
                    changedFilePaths.Add(file.FilePath);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    "Error getting the files in a collection, error with path: {file}",
                    file.FilePath);
            }
        }

        return changedFilePaths;
    }

    /// <summary>
    /// Works like the attachment and geometry uploads, but also picks a MIME type for each file
    /// from its extension. Returns one Attachment per URL the service hands back.
    /// </summary>
    private async Task<List<Attachment>> UploadReferenceFiles(
        List<FileToSyncWithModelMetadata> files, GetModelResponseModel? garrinexModel = null)
    {
        // Paths are cut into groups of at most apiLimit, each requested in its own call. For
        // example, 1,201 paths give GetRange(0,500), GetRange(500,500) and GetRange(1000,201).
        var fileNames = files.Select(f => f.FilePath).ToList();
        var fileBatches = new List<List<string>>();
        var apiLimit = 500;
        for(var i = 0; i < fileNames.Count; i += apiLimit)
        {
            fileBatches.Add(fileNames.GetRange(i, Math.Min(apiLimit, fileNames.Count - i)));
        }

        // One user is read for the whole call, and its ApiToken is sent with every URL request.
        var currentUser = _userRepository.GetCurrentUser();

        var referenceUrls = new List<GetUploadUrlResponse>();
        // Requests run one after another and their results are appended in order;
        // garrinexModel?.Id passes null when no existing model is given.
        foreach(var batch in fileBatches)
        {
            var response =
                await _fileUploadClient.GetAttachmentFileUploadUrlsAsync(currentUser.ApiToken, batch,
                    garrinexModel?.Id);
            referenceUrls.AddRange(response);
        }

        // Batches are limited by total content size. A pending batch is sent before it would reach
        // 262,144,000 bytes (250 × 1024 × 1024), and any file at or above that size is sent on its
        // own.
        var batchUploadTasks = new List<Task>();
        var referenceFiles = new List<Attachment>();
        // batchFileSize is the byte total of files attached but not yet uploaded; currentFileSize
        // is the current file's length.
        var batchFileSize = 0L;
        var currentFileSize = 0L;
        for(var i = 0; i < referenceUrls.Count; i++)
        {
            // The extension is compared in lower case, so ".PDF" matches ".pdf". A missing or
            // unlisted extension keeps application/octet-stream.
            var mimeType = "application/octet-stream";
            switch(_fileSystem.Path.GetExtension(referenceUrls[i].FileName).ToLower())
            {
                case ".txt":
                    mimeType = "text/plain";
                    break;
                case ".md":
                    mimeType = "text/markdown";
                    break;
                case ".pdf":
                    mimeType = "application/pdf";
                    break;
            }

            // The server's FileName is matched back to the input by exact path. First throws if no
            // input path matches, and picks the earliest entry if paths repeat.
            var originalFile = files.First(r => r.FilePath == referenceUrls[i].FileName);
            currentFileSize = originalFile.Contents.Length;

            // Example: with a 40,000,000-byte batch pending, a 300,000,000-byte file first flushes
            // that batch, then goes up alone in a batch of one.
            if(currentFileSize >= 262144000)
            {
                // if the batch contains anything then upload it before moving to the next 'thread' of files.
                if(batchUploadTasks.Count > 0)
                {
                    _logger.LogTrace(
                        "UploadReferenceFiles closing batch upload containing {0} files and size:[{1}] before a large single file. Current/Total = {2}/{3}",
                        batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, referenceUrls.Count);
                    await UploadFilesInBatchAsync(batchUploadTasks);
                    batchUploadTasks.Clear();
                }

                // Upload the single file, clear the batch immediately to avoid updating the file twice.
                _logger.LogTrace(
                    "UploadReferenceFiles beginning of a batch containing single file of size:[{0}]. Current/Total = {1}/{2}",
                    currentFileSize.ToString("N0"), i + 1, referenceUrls.Count);
                // After this single-file batch is sent, the list is cleared and the size reset, so
                // the final-batch check below finds nothing left to resend.
                AttachFileForUpload(batchUploadTasks, originalFile, referenceUrls[i], mimeType);
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;
            }
            else if (currentFileSize + batchFileSize >= 262144000)
            {
                // if the file would go over the limit then upload the current batch and start a new one with the current file
                _logger.LogTrace(
                    "UploadReferenceFiles beginning of a batch upload containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, referenceUrls.Count);
                // Example: a 100,000,000 and a 120,000,000-byte file share a batch (220,000,000).
                // A 50,000,000-byte file would bring it to 270,000,000, so the two are sent first.
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;

                // The current file starts the new batch, so its size becomes the new running
                // total.
                AttachFileForUpload(batchUploadTasks, originalFile, referenceUrls[i], mimeType);
                batchFileSize += currentFileSize;
            }
            else // just add the file to the existing batch
            {
                AttachFileForUpload(batchUploadTasks, originalFile, referenceUrls[i], mimeType);
                batchFileSize += currentFileSize;
                _logger.LogTrace(
                    "UploadReferenceFiles adding to a batch now containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, referenceUrls.Count);
            }

            // On the last URL, whatever is still pending is sent. The list is not cleared here
            // because the loop ends after this pass.
            if(i == referenceUrls.Count - 1 && batchUploadTasks.Count > 0)
            {
                _logger.LogTrace(
                    "UploadReferenceFiles uploading last batch containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, referenceUrls.Count);
                await UploadFilesInBatchAsync(batchUploadTasks);
            }

            // The record is built after any upload for this file has been awaited. NewFileName is
            // the server-side name, and FileName is the local path it was issued for.
            referenceFiles.Add(new Attachment
            {
                Filename = referenceUrls[i].NewFileName,
                LocalPath = referenceUrls[i].FileName,
                Name = _fileSystem.Path.GetFileName(originalFile.FilePath),
                OriginalFilename = _fileSystem.Path.GetFileName(originalFile.FilePath),
                Size = originalFile.Contents.Length
            });
        }

        return referenceFiles;
    }

    /// <summary>
    /// Same URL-grouping and size-batching as the reference upload, without a MIME type, for image
    /// files. Returns one Attachment per URL.
    /// </summary>
    private async Task<List<Attachment>> UploadAttachmentFiles(
        List<FileToSyncWithModelMetadata> files, GetModelResponseModel? garrinexModel = null)
    {
        var fileNames = files.Select(f => f.FilePath).ToList();
        var fileBatches = new List<List<string>>();
        var apiLimit = 500;
        for(var i = 0; i < fileNames.Count; i += apiLimit)
        {
            fileBatches.Add(fileNames.GetRange(i, Math.Min(apiLimit, fileNames.Count - i)));
        }

        var currentUser = _userRepository.GetCurrentUser();

        var attachmentUrls = new List<GetUploadUrlResponse>();
        foreach(var batch in fileBatches)
        {
            var response =
                await _fileUploadClient.GetAttachmentFileUploadUrlsAsync(currentUser.ApiToken, batch,
                    garrinexModel?.Id);
            attachmentUrls.AddRange(response);
        }

        var batchUploadTasks = new List<Task>();
        var attachments = new List<Attachment>();
        var batchFileSize = 0L;
        var currentFileSize = 0L;
        for(var i = 0; i < attachmentUrls.Count; i++)
        {
            // The same lookup by exact path: it throws when the server returns a name that is not
            // among the inputs.
            var originalFile = files.First(r => r.FilePath == attachmentUrls[i].FileName);
            currentFileSize = originalFile.Contents.Length;
            // large files are a batch of one
            if(currentFileSize >= 262144000)
            {
                // if the batch contains anything then upload it before moving to the next 'thread' of files.
                if(batchUploadTasks.Count > 0)
                {
                    _logger.LogTrace(
                        "UploadAttachmentFiles closing batch upload containing {0} files and size:[{1}] before a large single file. Current/Total = {2}/{3}",
                        batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, attachmentUrls.Count);
                    await UploadFilesInBatchAsync(batchUploadTasks);
                    batchUploadTasks.Clear();
                }

                // Upload the single file, clear the batch immediately to avoid updating the file twice.
                _logger.LogTrace(
                    "UploadAttachmentFiles beginning of a batch containing single file of size:[{0}]. Current/Total = {1}/{2}",
                    currentFileSize.ToString("N0"), i + 1, attachmentUrls.Count);
                // Large files still bypass any pending batch and are sent alone, after any pending
                // batch has been flushed.
                AttachFileForUpload(batchUploadTasks, originalFile, attachmentUrls[i]);
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;
            }
            else if (currentFileSize + batchFileSize >= 262144000)
            {
                // if the file would go over the limit then upload the current batch and start a new one with the current file
                _logger.LogTrace(
                    "UploadAttachmentFiles beginning of a batch upload containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, attachmentUrls.Count);
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;

                AttachFileForUpload(batchUploadTasks, originalFile, attachmentUrls[i]);
                batchFileSize += currentFileSize;
            }
            else // just add the file to the existing batch
            {
                AttachFileForUpload(batchUploadTasks, originalFile, attachmentUrls[i]);
                batchFileSize += currentFileSize;

                _logger.LogTrace(
                    "UploadAttachmentFiles adding to a batch now containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, attachmentUrls.Count);
            }

            // This final flush is the only upload of files that fell into the last, under-limit
            // batch.
            if(i == attachmentUrls.Count - 1 && batchUploadTasks.Count > 0)
            {
                _logger.LogTrace(
                    "UploadAttachmentFiles uploading last batch containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, attachmentUrls.Count);
                await UploadFilesInBatchAsync(batchUploadTasks);
            }

            attachments.Add(new Attachment
            {
                Filename = attachmentUrls[i].NewFileName,
                LocalPath = attachmentUrls[i].FileName,
                Name = _fileSystem.Path.GetFileName(originalFile.FilePath),
                OriginalFilename = _fileSystem.Path.GetFileName(originalFile.FilePath),
                Size = originalFile.Contents.Length
            });
        }

        return attachments;
    }

    /// <summary>
    /// Geometry files get URLs from GetFileUploadUrlsAsync rather than the attachment endpoint, and
    /// become Part records; batching follows the same size rules.
    /// </summary>
    private async Task<List<Part>> UploadGeoFiles(List<FileToSyncWithModelMetadata> files,
        GetModelResponseModel? garrinexModel = null)
    {
        var fileNames = files.Select(f => f.FilePath).ToList();
        var fileBatches = new List<List<string>>();
        var apiLimit = 500;
        for(var i = 0; i < fileNames.Count; i += apiLimit)
        {
            fileBatches.Add(fileNames.GetRange(i, Math.Min(apiLimit, fileNames.Count - i)));
        }

        var currentUser = _userRepository.GetCurrentUser();

        var geoUrls = new List<GetUploadUrlResponse>();
        foreach(var batch in fileBatches)
        {
            // garrinexModel is optional here too, and the Id is null when no model is passed.
            var response =
                await _fileUploadClient.GetFileUploadUrlsAsync(currentUser.ApiToken, batch, garrinexModel?.Id);
            geoUrls.AddRange(response);
        }

        var batchUploadTasks = new List<Task>();
        var parts = new List<Part>();
        var batchFileSize = 0L;
        var currentFileSize = 0L;
        for(var i = 0; i < geoUrls.Count; i++)
        {
            // The returned FileName must equal an input FilePath exactly, or First throws.
            var originalFile = files.First(r => r.FilePath == geoUrls[i].FileName);
            currentFileSize = originalFile.Contents.Length;

            if(currentFileSize >= 262144000)
            {
                // if the batch contains anything then upload it before moving to the next 'thread' of files.
                if(batchUploadTasks.Count > 0)
                {
                    _logger.LogTrace(
                        "UploadGeoFiles closing batch upload containing {0} files and size:[{1}] before a large single file. Current/Total = {2}/{3}",
                        batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, geoUrls.Count);
                    await UploadFilesInBatchAsync(batchUploadTasks);
                    batchUploadTasks.Clear();
                }

                // Upload the single file, clear the batch immediately to avoid updating the file twice.
                _logger.LogTrace(
                    "UploadGeoFiles beginning of a batch containing single file of size:[{0}]. Current/Total = {1}/{2}",
                    currentFileSize.ToString("N0"), i + 1, geoUrls.Count);
                AttachFileForUpload(batchUploadTasks, originalFile, geoUrls[i]);
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;
            }
            else if (currentFileSize + batchFileSize >= 262144000)
            {
                // if the file would go over the limit then upload the current batch and start a new one with the current file
                _logger.LogTrace(
                    "UploadGeoFiles beginning of a batch upload containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, geoUrls.Count);
                await UploadFilesInBatchAsync(batchUploadTasks);
                batchUploadTasks.Clear();
                batchFileSize = 0;

                AttachFileForUpload(batchUploadTasks, originalFile, geoUrls[i]);
                batchFileSize += currentFileSize;
            }
            else // just add the file to the existing batch
            {
                AttachFileForUpload(batchUploadTasks, originalFile, geoUrls[i]);
                batchFileSize += currentFileSize;
                _logger.LogTrace(
                    "UploadGeoFiles adding to a batch now containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, geoUrls.Count);
            }

            if(i == geoUrls.Count - 1 && batchUploadTasks.Count > 0)
            {
                _logger.LogTrace(
                    "UploadGeoFiles uploading last batch containing {0} files and size:[{1}]. Current/Total = {2}/{3}",
                    batchUploadTasks.Count, batchFileSize.ToString("N0"), i + 1, geoUrls.Count);
                await UploadFilesInBatchAsync(batchUploadTasks);
            }

            // PartName and OriginalFilename both come from the local file name without its
            // directory, while Filename is the name the service assigned.
            parts.Add(new Part
            {
                PartName = _fileSystem.Path.GetFileName(originalFile.FilePath),
                OriginalFilename = _fileSystem.Path.GetFileName(originalFile.FilePath),
                Filename = geoUrls[i].NewFileName,
                Size = originalFile.Contents.Length,
                LocalPath = geoUrls[i].FileName
            });
        }

        return parts;
    }

    /// <summary>
    /// Builds the upload payload for a model from the three file types; files of any other FileType
    /// are not uploaded.
    /// </summary>
    private async Task<MultiPartFileUploadInfo> UploadNewModelFiles(List<FileToSyncWithModelMetadata> files)
    {
        try
        {
            // The three methods are called without awaiting, so all three begin before any result
            // is awaited below.
            var uploadGeoFilesTask = UploadGeoFiles(
                files.Where(f => f.FileType == FileType.Geo)
                    .ToList());
            var uploadAttachmentsTask = UploadAttachmentFiles(
                files.Where(f => f.FileType == FileType.Image)
                    .ToList());
            var uploadReferenceFilesTask = UploadReferenceFiles(
                files.Where(f => f.FileType == FileType.Reference)
                    .ToList());

            // Results are awaited in the order geometry, attachments, reference files; an empty
            // list for a type gives an empty result list.
            return new MultiPartFileUploadInfo
            {
                Parts = await uploadGeoFilesTask,
                Attachments = await uploadAttachmentsTask,
                ReferenceFiles = await uploadReferenceFilesTask
            };
        }
        catch(Exception e)
        {
            // Error rows are written only when the caught exception is an AggregateException with
            // inner exceptions; any other exception is rethrown with nothing recorded.
            var innerExceptions = Enumerable.Empty<Exception>();
            if(e is AggregateException && (e as AggregateException).InnerExceptions.Count > 0)
            {
                innerExceptions = (e as AggregateException).InnerExceptions;
            }

            foreach(var ex in innerExceptions)
            {
                // Only inner exceptions carrying a "filePath" entry in their Data can be tied to a
                // file and recorded.
                if(ex.Data["filePath"] != null)
                {
                    // The file is stored with Error status and the current UTC time, and its type
                    // is worked out again from the path.
                    await _syncedFilesRepository.Add(new SyncedFile
                    {
                        Path = ex.Data["filePath"].ToString(), SyncStatus = FileSyncStatus.Error, SyncTime = DateTime.UtcNow,
                        Filetype =  _supportedFileTypeHelpers.GetFileType(ex.Data["filePath"].ToString())
                    });
                }
            }

            // A bare throw rethrows the same exception with its stack trace, so callers still see
            // the failure after the error rows are saved.
            throw;
        }
    }

    /// <summary>
    /// Creates the remote model when garrinexModel is null and updates it otherwise.
    /// </summary>
    private async Task<SyncModelResult> SyncModelAsync(FileSystemEntityModelInformation modelPathData, List<FileToSync> filesToSync,
        bool isPublic, GetModelResponseModel garrinexModel)
    {
        try
        {
            // All is true for an empty list, so a model with no files takes this skip path too.
            if(filesToSync.All(file => file.FileType != FileType.Geo))
            {
                _logger.LogTrace(
                    "No geometric files found in model: {modelPath}, skipping sync", modelPathData.ModelFileSystemEntityPath);
                // A model that is already synced but no longer has geometry is removed from the
                // synced collections by its Id, so it is not treated as synced later.
                if(garrinexModel != null)
                {
                    _logger.LogTrace(
                        "Model: {modelPath} will be removed from synced models because it does not contain any geometric files",
                        modelPathData.ModelFileSystemEntityPath);
                    this._syncedModelCollectionsRepository.DeleteById(garrinexModel.Id);
                }
                // Null tells the caller that nothing was created or updated.
                return null;
            }
            
            // The model name comes from the entity path, and both the create and update paths use
            // it.
            var modelName = _fileHelpers.GetModelNameFromFileSystemEntity(modelPathData.ModelFileSystemEntityPath);

            // A null garrinexModel means the service has no model for this path yet.
            if(garrinexModel == null)
            {
                return await CreateNewModelInGarrinexAsync(modelPathData, filesToSync, isPublic, modelName);
            }

            return await UpdateModelInGarrinexAsync(modelPathData, filesToSync, isPublic, modelName, garrinexModel);
        }
        catch(Exception e)
        {
            // The error is logged here and then rethrown unchanged, so the caller still gets the
            // original exception.
            _logger
                .LogError(e, "Error when synchronizing a file");
            throw;
        }
    }
}
