/*
 * Helpers for the file sync service: they compare a local file against the parts of a cloud model,
 * send throttled heartbeat check-ins, forward log text to the Electron window, poll asset
 * generation until it completes, and load and upload files. A model's nested parts are flattened
 * first, and a local file is then matched to a part by file name and size. Uploads run in two
 * steps: AttachFileForUpload starts each upload and adds its task to a shared list, and
 * UploadFilesInBatchAsync then awaits that whole list.
 */
using System.Timers;
using Common.Configuration;
using CsvHelper;
using ElectronNET.API;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Abstractions;
using System.Net.Mime;
using System.Runtime.InteropServices;
using TortaRia.FileUpload;
using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;
using RenviRen.Models;
using EvvoVex.Models;
using EvvoVex.Repositories;
using TortaRia.ModelQuery.ResponseModels;
using TortaRia.ModelQuery;
using Polly;
using RenviRen.Helpers;
using Microsoft.AspNetCore.StaticFiles;
using TortaRia.System;

namespace RenviRen.Services
{
    public partial class FileSyncService : IHostedService, IFileSyncService, IDisposable
    {
        public struct FilePathAndIsCollection
        {
            public string OriginalPathKey { get; set; }
            public FileSystemEntityModelInformation ModelAndPathData { get; set; }
        }

        private class SyncModelResult
        {
            public long ModelId { get; set; }
            public DateTime LastSyncTime { get; set; }
        }

        /// <summary>
        /// Lazy depth-first walk that yields each parent before its children; a part whose Parts is
        /// null or empty is a leaf. For example, A with children B(D) and C yields A, B, D, C.
        /// </summary>
        private static IEnumerable<GetModelParts> FlattenParts(IEnumerable<GetModelParts> parts)
        {
            foreach (var part in parts)
            {
                yield return part;

                if (part.Parts?.Any() == true)
                {
                    foreach (var childPart in FlattenParts(part.Parts))
                    {
                        yield return childPart;
                    }
                }
            }
        }

        private ComparitivePartStatus GetComparativePartStatus(GetModelResponseModel garrinexModel, FileToSync partFileToSync)
        {
            var parts = FlattenParts(garrinexModel.Parts).ToList();
            // Matching uses the file name alone, without its directory. If several nested parts
            // share that name, the first one in flattened order wins.
            var partInModel = parts.Find(p => p.OriginalFileName == _fileSystem.Path.GetFileName(partFileToSync.FilePath));
            if (partInModel != null)
            {
                // Only the byte length is compared. A part Size of 1024 and a local file of 1024
                // bytes gives NoChange; a local file of 1030 bytes gives Changed.
                return partInModel.Size == partFileToSync.Contents.Length
                    ? new ComparitivePartStatus { PartIdentifier = partInModel.PartIdentifier, EventType = PartEventType.NoChange }
                    : new ComparitivePartStatus { PartIdentifier = partInModel.PartIdentifier, EventType = PartEventType.Changed };

            }

            // No part has this file name, so the file is new. There is no identifier to report
            // yet.
            return new ComparitivePartStatus { PartIdentifier = string.Empty, EventType = PartEventType.Added };

        }

        private async void CheckInWithGarrinex(bool syncing)
        {
            // Check-ins are throttled. With an interval of 30 and a last heartbeat 12 seconds ago,
            // the method returns without sending anything.
            if (_lastHeartbeat.HasValue)
            {
                var timeSinceLastHeartbeat = DateTime.Now - _lastHeartbeat.Value;
                if (timeSinceLastHeartbeat.TotalSeconds < _fileSyncConfiguration.TetherIntervalInSeconds)
                {
                    _logger.LogTrace("Last heartbeat was {duration} seconds ago.  Waiting until {quiet} seconds have passed.", timeSinceLastHeartbeat.TotalSeconds, _fileSyncConfiguration.TetherIntervalInSeconds);
                    return;
                }
            }

            try
            {
                _logger.LogTrace("Verifying Garrinex cloud connection");
                var events = new List<JObject>();
                var currentUser = _userRepository.GetCurrentUser();

                // If user is logged in, also send a desktop tether event
                if (currentUser?.ApiToken != null)
                {
                    // The tether event goes only to a logged-in user with an API token. The
                    // heartbeat below is added either way.
                    events.Add(CreateTetherEvent(syncing));
                }

                events.Add(CreateHeartbeatEvent(syncing));
                await _eventsClient.SendEvents(events);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking in with Garrinex.");
            }
            finally
            {
                // Runs on failure too, so a failed check-in also waits a full interval before the
                // next attempt.
                _lastHeartbeat = DateTime.Now;
            }
        }

        private void ShowBulkUploadLogMessage(string message)
        {
            try
            {
                // If no window is open, First throws; the catch logs it and the message is
                // dropped.
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                Electron.IpcMain.Send(mainWindow, "bulk-upload-update-log-message", message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error handling bulk-upload-update-log-message event");
            }
        }

        private async Task<bool> PollAssetGroupAsync(string token, long assetGroupId)
        {
            try
            {
                _logger.LogTrace("Beginning PollAssetGroupAsync");

                // Fixed five-second delay, whatever the attempt number.
                TimeSpan sleepDurationProvider(int _) => TimeSpan.FromSeconds(5);

                // Retries with no limit while the result is false. The loop ends only on a true
                // result or on an exception, which this result-only policy does not handle.
                var retryForeverUntilSuccessfulPolicy = Policy
                    .HandleResult<bool>(r => !r)
                    .WaitAndRetryForeverAsync(sleepDurationProvider);

                var badStatusCounter = 0;

                async Task<bool> executePolicyFunc()
                {
                    const int allowedRetries = 10;
                    // Counts consecutive exceptions, since a successful status call resets the
                    // counter to zero.
                    badStatusCounter++;

                    try
                    {
                        var assetGenerationStatus = await _garrinexClient.GetAssetGenerationStatusAsync(token, assetGroupId);

                        _logger.LogTrace("Asset status for asset group assetGroupId: {groupId:l}", assetGroupId);

                        badStatusCounter = 0;
                        // Any status other than Complete returns false, so the policy waits five
                        // seconds and asks again.
                        return assetGenerationStatus.Status == AssetGenerationCheckStatus.Complete;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Error checking status, asset group Id:{assetGroupId}. Attempt:{badStatusCounter}. Max attempts:{allowedRetries}");

                        // Try again
                        if (badStatusCounter < allowedRetries)
                        {
                            return false;
                        }

                        _logger.LogError($"Unexpected error, giving up and retrying upload (upload may have succeeded) assetGroupId:{assetGroupId}", e);
                        throw;
                    }
                }

                // Because false results keep retrying, this call can only return true or throw.
                var result = await retryForeverUntilSuccessfulPolicy.ExecuteAsync(executePolicyFunc);

                _logger.LogTrace($"Asset generation complete with asset group Id:{assetGroupId}");

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error polling asset group Id:{assetGroupId}");
                throw;
            }
            finally
            {
                _logger.LogTrace("Ending PollAssetGroupAsync");
            }
        }

        private FileToSync CreateFileToSync(string path)
        {
            // The bytes are read once and then reused for both hashes and for the upload contents.
            var contents = _fileHelpers.ReadAllBytesNoLock(path);
            return new FileToSync
            {
                FilePath = path,
                Contents = contents,
                Hash = FileHelpers.ComputeFileHash(contents),
                Base64FileHash = Convert.ToBase64String(FileHelpers.ComputeFileHashBytes(contents)),
                FileType = _supportedFileTypeHelpers.GetFileType(path),
            };
        }

        private static FileToSyncWithModelMetadata FileSyncWithModelMetadata(FileToSync fileToSync)
        {
            return new FileToSyncWithModelMetadata { FileToSync = fileToSync };
        }

        /// <summary>
        /// Adds the upload of one file to the batch; a failure carries the local path in
        /// Data["filePath"] so the caller can record which file failed.
        /// </summary>
        private void AttachFileForUpload(List<Task> batchUploadTasks, FileToSyncWithModelMetadata file,
            GetUploadUrlResponse uploadUrl, string? mimeType = null)
        {
            // Calling the local async function starts the upload at once. The batch method only
            // waits for tasks that are already running.
            batchUploadTasks.Add(UploadFileAsync());

            async Task UploadFileAsync()
            {
                try
                {
                    // Falls back to a generic binary content type when the caller passes no MIME
                    // type.
                    await _fileUploadClient.UploadFileToStorageAsync(uploadUrl.SignedUrl, mimeType ?? "application/octet-stream", file.Contents);
                }
                catch (Exception e)
                {
                    // Tags the exception before rethrowing it, so the path survives inside the
                    // aggregate exception.
                    e.Data["filePath"] = file.FilePath;
                    throw;
                }
            }
        }

        /// <summary>
        /// Waits for the whole batch and throws the AggregateException of every failed upload.
        /// </summary>
        private static async Task UploadFilesInBatchAsync(List<Task> batchUploadTasks)
        {
            // WhenAll waits for every upload to finish, even after one of them fails.
            var batch = Task.WhenAll(batchUploadTasks);
            try
            {
                await batch;
            }
            catch
            {
                // Awaiting would rethrow only the first inner failure. Throwing the task's
                // Exception keeps every failed upload, each still tagged with its file path.
                throw batch.Exception!;
            }
        }
    }
}
