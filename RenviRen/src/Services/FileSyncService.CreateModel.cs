/*
 * Builds a new model on the Garrinex service from the local files found for one model path, and
 * returns the id the service assigns. The files are uploaded first. The resulting part filenames
 * are then validated by `_fileUploadClient`, and any local file that validation reports as a
 * missing dependency is re-uploaded as a reference file. After that, parts are ordered
 * (assemblies) or a primary part is marked (other models), an optional asset-group request is
 * built, and a single create request is sent. Bulk metadata is read from the shared `_currentCsv`
 * rows, and the `FileType` of the caller's `FileToSync` objects is changed in place when they are
 * re-classified as references.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Abstractions;
using System.Threading.Channels;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;
using TortaRia.FileUpload;
using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;
using RenviRen.Helpers;
using RenviRen.Models;
using EvvoVex;
using EvvoVex.Models;
using FileType = EvvoVex.Models.FileType;

namespace RenviRen.Services;

public partial class FileSyncService : IHostedService, IFileSyncService, IDisposable
{
    /// <summary>
    /// Expects the service to return at least one validation entry and one id, since element 0 of
    /// each is read. For a single-part model, `filesToSync` must hold exactly one Geo file, or
    /// `Single` throws. `partsList` also needs at least one entry on the paths that mark
    /// `partsList[0]` as primary. The result carries `ids[0]` and the current UTC time.
    /// </summary>
    private async Task<SyncModelResult> CreateNewModelInGarrinexAsync(FileSystemEntityModelInformation modelPathData,
        List<FileToSync> filesToSync, bool isPublic, string modelName)
    {
        // Instantiate variables for new model
        MultiPartFileUploadInfo             modelInfo;
        // These three lists, together with `partsList`, become the Parts, Attachments and
        // ReferenceFiles of the `CreateGarrinexModelRequest` built near the end.
        List<CreateGarrinexModelAttachment>   attachmentList   = new();
        List<CreateGarrinexModelPart>         partsList        = new();
        List<CreateGarrinexModelReferenceFile> referenceFileList = new();

        _logger.LogDebug("Creating a new model for {modelPath}, isCollection: {isCollection}",
            modelPathData.ModelFileSystemEntityPath, modelPathData.IsCollectionModel);

        var currentUser         = _userRepository.GetCurrentUser();
        var currentUserSettings = _userSettingsRepository.GetUserSettings(currentUser);

        var isBulk = false;
        // Rows are matched to the model by exact equality of `FilePath` with the model path. If
        // several rows match, the first one supplies every field.
        var currentCsvFile = _currentCsv;

        var bulkUploadModelName        = string.Empty;
        var bulkUploadDescription      = string.Empty;
        var bulkUploadTags             = new List<string>();
        var bulkUploadCategory         = string.Empty;
        var bulkUploadSecondaryCategory = string.Empty;
        // A model counts as bulk only when a bulk directory is configured and the model path lies
        // under it. Each field is looked up separately, so a missing row leaves the string fields
        // null rather than empty. Tags are split on colons with empty entries dropped, so
        // "chair:wood::oak" becomes chair, wood and oak. A null Tags value gives an empty list.
        if (!string.IsNullOrEmpty(currentUserSettings.BulkUploadDirectory) && modelPathData.ModelFileSystemEntityPath.IsSubPathOf(currentUserSettings.BulkUploadDirectory))
        {
            isBulk              = true;
            bulkUploadModelName = currentCsvFile.Where(c => c.FilePath == modelPathData.ModelFileSystemEntityPath).Select(c => c.ModelName).FirstOrDefault();
            bulkUploadDescription = currentCsvFile.Where(c => c.FilePath == modelPathData.ModelFileSystemEntityPath).Select(c => c.Description).FirstOrDefault();
            bulkUploadTags = currentCsvFile.Where(c => c.FilePath == modelPathData.ModelFileSystemEntityPath).Select(c => c.Tags).FirstOrDefault()?.Split(':', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();
            bulkUploadCategory = currentCsvFile.Where(c => c.FilePath == modelPathData.ModelFileSystemEntityPath).Select(c => c.Category).FirstOrDefault();
            bulkUploadSecondaryCategory = currentCsvFile.Where(c => c.FilePath == modelPathData.ModelFileSystemEntityPath).Select(c => c.SecondaryCategory).FirstOrDefault();
        }

        // The analytics argument `modelName = isBulk ? ... : modelName` is an assignment. After
        // this call, `modelName` already holds the bulk name when the model is bulk. The relative
        // path is measured from the bulk directory, or else from the public or private sync
        // directory chosen by `isPublic`.
        if (modelPathData.IsCollectionModel)
        {
            _fileSyncAnalyticsService.RecordCollectionModelInitialUploadStarting(isPublic,
                                                                                 filesToSync.Sum(x => x.Contents.Length),
                                                                                 modelName = isBulk ? bulkUploadModelName : modelName,
                                                                                 _fileSystem.Path.GetRelativePath(isBulk ? currentUserSettings.BulkUploadDirectory : isPublic ? currentUserSettings.PublicSyncDirectory : currentUserSettings.PrivateSyncDirectory, modelPathData.ModelFileSystemEntityPath),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Geo),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Image),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Reference));
        }
        else
        {
            // `Single` throws when there are zero Geo files or more than one, so a non-collection
            // model must resolve to exactly one geometry file.
            var singlePartFileToSync = filesToSync.Single(x => x.FileType == FileType.Geo);
            _fileSyncAnalyticsService.RecordSinglePartModelInitialUploadStarting(isPublic,
                                                                                 singlePartFileToSync!.Contents.Length,
                                                                                 modelName = isBulk ? bulkUploadModelName : modelName,
                                                                                 _fileSystem.Path.GetRelativePath(isBulk ? currentUserSettings.BulkUploadDirectory : isPublic ? currentUserSettings.PublicSyncDirectory : currentUserSettings.PrivateSyncDirectory, modelPathData.ModelFileSystemEntityPath),
                                                                                 _fileSystem.Path.GetExtension(singlePartFileToSync.FilePath),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Geo),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Image),
                                                                                 filesToSync.Count(x => x.FileType == FileType.Reference),
                                                                                 modelPathData.IsModelPathADirectory);
        }

        // Upload the data
        modelInfo = await UploadNewModelFiles(filesToSync.Select(x => new FileToSyncWithModelMetadata()
        {
            FileToSync        = x,
            IsPublic          = isPublic,
            BaseSyncDirectory = _fileSystem.Path.GetDirectoryName(modelPathData.ModelFileSystemEntityPath)
        }).ToList());

        // Every uploaded part starts with `IsPrimary` false. The primary flag is set further down,
        // once validation and primary detection have run.
        foreach (var uploadedPart in modelInfo.Parts)
        {
            partsList.Add(new CreateGarrinexModelPart()
            {
                Name             = uploadedPart.PartName,
                FolderId         = string.Empty,
                Description      = "Uploaded by Garrinex Sync",
                OriginalFileName = uploadedPart.OriginalFilename,
                OriginalPartName = uploadedPart.OriginalFilename,
                IsPublic         = isPublic,
                IsPrimary        = false,
                Filename         = uploadedPart.Filename,
                Size             = uploadedPart.Size
            });
        }

        /***
         * Need to capture multipartweird files and upload them as reference files
         */
        var geoFilenames = new List<string>();
        // `geoFilenames` holds the server-side part filenames. The dependency handling below
        // removes entries from it when a geometry file turns out to be a dependency of another
        // part.
        foreach (var part in partsList)
        {
            geoFilenames.Add(part.Filename);
        }
        // All parts are validated in one call. Later code reads only the first entry of the
        // response for the assembly flag, the model description and missing dependencies.
        var validationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, geoFilenames);
        // Blender is detected by the substring "model.blend" in any part filename. Images are
        // chosen by a case-sensitive ".jpg" or ".png" ending. All attachments are cleared, not
        // just those images, so a Blender model is created with no attachments at all.
        if (geoFilenames.Any(x => x.Contains("model.blend")))
        {
            _logger.LogInformation("Blender model is being created, sending all image files as reference files");
            var imageFilesToSync = filesToSync.Where(x => x.FilePath.EndsWith(".jpg") || x.FilePath.EndsWith(".png")).ToList();
            if (imageFilesToSync.Count > 0)
            {
                foreach (var imageFile in imageFilesToSync)
                {
                    // Marking these files as Reference keeps the dependency loops below from
                    // picking them up again, because those loops skip files whose type is already
                    // Reference.
                    imageFile.FileType = FileType.Reference;
                }
                modelInfo.Attachments.Clear();
                var weirdAttachments = await UploadReferenceFiles(imageFilesToSync.Select(x => new FileToSyncWithModelMetadata()
                {
                    FileToSync        = x,
                    IsPublic          = isPublic,
                    BaseSyncDirectory = _fileSystem.Path.GetDirectoryName(modelPathData.ModelFileSystemEntityPath)
                }).ToList());
                modelInfo.ReferenceFiles.AddRange(weirdAttachments!);
            }
        }
        var validationResponseAllPartsInCollection = new List<ValidateFilesResponse>();
        // This per-part path runs only with asset grouping enabled, for a collection that the
        // combined validation did not report as an assembly and that is not a Blender model. Every
        // other case falls to the else branch, which uses only the combined response.
        if (_featureFlagConfiguration.AssetGenerationGrouping && modelPathData.IsCollectionModel && !validationResponse[0].IsAssembly && !geoFilenames.Any(x => x.Contains("model.blend")))
        {
            // Each part is validated on its own, one request per filename. The responses are kept
            // in `validationResponseAllPartsInCollection` so that each part's dependencies can be
            // looked up later when its asset group is built.
            foreach (var fileName in geoFilenames)
            {
                var partValidationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, new List<string>(1) {fileName});
                validationResponseAllPartsInCollection.Add(partValidationResponse[0]);
            }

            // Missing dependencies from every part are pooled without removing duplicates.
            // Duplicates are harmless because a matched file becomes Reference and is then skipped
            // on its next occurrence.
            var listAllDependencies = new List<string>();
            foreach (var item in validationResponseAllPartsInCollection)
            {
                foreach (var dep in item.MissingDependencies ?? Enumerable.Empty<string>())
                {
                    listAllDependencies.Add(dep);
                }
            }

            // Go through the dependency paths and look for a matching file that exists on disk in the collection that was not scanned
            var fileList = new List<FileToSync>();
            foreach (string missingDependency in listAllDependencies)
            {
                // Only the last "/" segment of a dependency is used. For example,
                // "textures/wood.png" becomes "wood.png", and the first local file whose path ends
                // with that name is taken.
                var pathSegments = missingDependency.Split("/");
                var trueName = pathSegments[pathSegments.Length - 1];
                var file     = filesToSync.FirstOrDefault(n => n.FilePath.EndsWith(trueName));
                // A reference file was already uploaded with the model's files.
                if (file != null && file.FileType != FileType.Reference)
                {
                    fileList.Add(file);
                    // A geometry file that another part depends on stops being a part. It is
                    // removed from `modelInfo.Parts`, `partsList` and `geoFilenames`, so it is
                    // neither submitted as a part nor validated again as one. When `Find` matches
                    // nothing, `Remove` receives null and removes nothing.
                    if (file.FileType == FileType.Geo)
                    {
                        modelInfo.Parts.Remove(modelInfo.Parts.Find(e => e.Filename.EndsWith(trueName)));
                        partsList.RemoveAll(e => e.Filename.EndsWith("/" + trueName));
                        geoFilenames.RemoveAll(e => e.EndsWith("/" + trueName));
                    }
                    else if (file.FileType == FileType.Image)
                    {
                        modelInfo.Attachments.Remove(modelInfo.Attachments.Find(e => e.Filename.EndsWith(trueName)));
                    }
                    // Reclassifying the shared `FileToSync` also marks it as already handled for
                    // any repeated dependency name in `listAllDependencies`.
                    file.FileType = FileType.Reference;
                }
            }

            // Found a match, upload it as reference file
            var weirdAttachments = await UploadReferenceFiles(fileList.Select(x => new FileToSyncWithModelMetadata()
            {
                FileToSync = x,
                IsPublic = isPublic,
                BaseSyncDirectory = _fileSystem.Path.GetDirectoryName(modelPathData.ModelFileSystemEntityPath)
            }).ToList());
            // Null upload results are dropped before being added to the model's reference files.
            modelInfo.ReferenceFiles.AddRange(weirdAttachments.Where(n => n != null));

            // Run one more time with the new reference files
            validationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, geoFilenames.Concat(weirdAttachments.Select(x => x.Filename)).ToList());
        }
        else
        {
            // The non-grouping path repeats the same matching, but only for the missing
            // dependencies reported in the first validation entry. It revalidates only when there
            // was something missing.
            if (validationResponse[0].MissingDependencies?.Any() == true)
            {
                var fileList = new List<FileToSync>();
                foreach (string missingDependency in validationResponse[0].MissingDependencies)
                {
                    var pathSegments = missingDependency.Split("/");
                    var trueName = pathSegments[pathSegments.Length - 1];
                    var file     = filesToSync.FirstOrDefault(n => n.FilePath.EndsWith(trueName));
                    if (file != null && file.FileType != FileType.Reference)
                    {
                        fileList.Add(file);
                        if (file.FileType == FileType.Geo)
                        {
                            modelInfo.Parts.Remove(modelInfo.Parts.Find(e => e.Filename.EndsWith(trueName)));
                            partsList.RemoveAll(e => e.Filename.EndsWith("/" + trueName));
                            geoFilenames.RemoveAll(e => e.EndsWith("/" + trueName));
                        }
                        else if (file.FileType == FileType.Image)
                        {
                            modelInfo.Attachments.Remove(modelInfo.Attachments.Find(e => e.Filename.EndsWith(trueName)));
                        }
                        file.FileType = FileType.Reference;
                    }
                }

                // The matched files are uploaded as reference files. The following revalidation
                // covers the remaining parts plus these new reference filenames, so
                // `validationResponse[0]` reflects the model with its dependencies supplied.
                var weirdAttachments = await UploadReferenceFiles(fileList.Select(x => new FileToSyncWithModelMetadata()
                {
                    FileToSync = x,
                    IsPublic = isPublic,
                    BaseSyncDirectory = _fileSystem.Path.GetDirectoryName(modelPathData.ModelFileSystemEntityPath)
                }).ToList());
                modelInfo.ReferenceFiles.AddRange(weirdAttachments.Where(n => n != null));

                validationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, geoFilenames.Concat(weirdAttachments.Select(x => x.Filename)).ToList());
            }
        }

        // The asset-group request is filled in whether or not grouping is enabled, but it is sent
        // only when `AssetGenerationGrouping` is on.
        var assetRequest = new CreateAssetGroupRequest();
        if (modelPathData.IsCollectionModel)
        {
            // Reorder primary so it lists first
            if (validationResponse[0].IsAssembly)
            {
                _logger.LogInformation("Creating as assembly");
                var modelParts = new List<ModelDescriptionEntry>();
                // `CrawlSubs` is handed the empty `modelParts` list together with the assembly's
                // `ModelDescription`. The loop below then iterates whatever entries it has placed
                // there.
                CrawlSubs(modelParts, validationResponse[0].ModelDescription);

                var reorderedPartsList = new List<CreateGarrinexModelPart>();
                if (_featureFlagConfiguration.AssetGenerationGrouping)
                {
                    // For assemblies, a single asset group is created at index 0. Its `ModelFiles`
                    // are filled after the loop, and the reference-file loop near the end does not
                    // touch it because this is a collection.
                    assetRequest.Assets.Add(new CreateAssetGroupRequestFiles());
                }

                var unorderedFilenamesToOrderedListOfFiles = new HashSet<string>();
                foreach (var item in modelParts)
                {
                    // Description filenames are split on backslashes, and the last segment must
                    // equal a part filename exactly. For example, "C:\proj\bolt.sldprt" gives
                    // "bolt.sldprt". Parts not named in the description are left out of the
                    // reordered list and so are not submitted.
                    var pathSegments = item.Filename.Split("\\");
                    var trueName = pathSegments[pathSegments.Length - 1];
                    var part     = partsList.Find(e => e.Filename == trueName);
                    if (part != null)
                    {
                        // The copy keeps every field of the uploaded part except
                        // `OriginalPartName`, which takes the name from the assembly description
                        // entry.
                        var orderedPart = new CreateGarrinexModelPart()
                        {
                            Name             = part.Name,
                            FolderId         = part.FolderId,
                            Description      = part.Description,
                            OriginalFileName = part.OriginalFileName,
                            OriginalPartName = item.Name,
                            IsPublic         = part.IsPublic,
                            IsPrimary        = part.IsPrimary,
                            Filename         = part.Filename,
                            Size             = part.Size
                        };
                        reorderedPartsList.Add(orderedPart);
                        if (_featureFlagConfiguration.AssetGenerationGrouping)
                        {
                            unorderedFilenamesToOrderedListOfFiles.Add(part.Filename);
                        }
                    }
                }

                var assemblyFileName = validationResponse[0].ModelDescription.Filename;
                // Sorting descending on a boolean puts the part whose filename ends the assembly's
                // own filename first. Because LINQ ordering is stable, the remaining parts keep
                // the description order.
                partsList = reorderedPartsList.OrderByDescending(x => assemblyFileName.EndsWith(x.Filename)).ToList();
                if (_featureFlagConfiguration.AssetGenerationGrouping)
                {
                    // The set collapses repeated filenames, so a part listed several times in the
                    // description appears once in the group.
                    assetRequest.Assets[0].ModelFiles = new List<string>(unorderedFilenamesToOrderedListOfFiles);
                }
            }
            else
            {
                // Set Primary file so it detects them correctly
                var primaryFile = await _fileUploadClient.DetectPrimarypartAsync(currentUser.ApiToken, geoFilenames);

                // An empty result from primary detection makes the first part primary. Otherwise
                // only the part whose filename equals the detected name exactly is marked, and the
                // loop stops at the first match.
                if (primaryFile.Length > 0)
                {
                    foreach (var part in partsList)
                    {
                        if (part.Filename == primaryFile)
                        {
                            part.IsPrimary = true;
                            break;
                        }
                    }
                }
                else
                {
                    partsList[0].IsPrimary = true;
                }
                // Put together groupings

                if (_featureFlagConfiguration.AssetGenerationGrouping)
                {
                    // Each part gets its own asset group containing that part as its only model
                    // file.
                    foreach (var part in partsList)
                    {
                        var supportingFileNames = new HashSet<string>();
                        // if this is the case, it's a blend file, just stick everything in and dont validate
                        if (geoFilenames.Any(x => x.Contains("model.blend")))
                        {
                            // For Blender models, every reference file is added to each part's
                            // group without checking dependencies, with the "uploads/attachments/"
                            // prefix removed.
                            var refFiles = new List<string>();
                            foreach (var refFile in modelInfo.ReferenceFiles)
                            {
                                refFiles.Add(RemovePrefixFromString(refFile.Filename, "uploads/attachments/"));
                            }
                            assetRequest.Assets.Add(new CreateAssetGroupRequestFiles()
                            {
                                ModelFiles = new List<string>(1) { part.Filename },
                                SupportingFiles = refFiles
                            });
                        }
                        else{
                            // If no per-part validation entry has this filename, the
                            // null-conditional chains below yield no dependencies, and the group
                            // gets an empty supporting list.
                            var singularPartValidationResponse = validationResponseAllPartsInCollection.Find(e => e.Filename == part.Filename);

                            foreach (var refFile in modelInfo.ReferenceFiles)
                            {
                                var refFileName = _fileSystem.Path.GetFileName(refFile.Filename);
                                foreach (var dependency in singularPartValidationResponse?.Dependencies ?? Enumerable.Empty<string>())
                                {
                                    // Comparison is case-insensitive, between the reference file's
                                    // bare name and the dependency string exactly as reported. A
                                    // dependency reported with a directory, such as
                                    // "textures/wood.png", does not equal "wood.png".
                                    if (refFileName.ToLowerInvariant() == dependency.ToLowerInvariant())
                                    {
                                        supportingFileNames.Add(RemovePrefixFromString(refFile.Filename, "uploads/attachments/"));
                                    }
                                }
                                foreach (var dependency in singularPartValidationResponse?.MissingDependencies ?? Enumerable.Empty<string>())
                                {
                                    if (refFileName.ToLowerInvariant() == dependency.ToLowerInvariant())
                                    {
                                        supportingFileNames.Add(RemovePrefixFromString(refFile.Filename, "uploads/attachments/"));
                                    }
                                }
                            }

                            // Using a set means a reference file that appears in both
                            // `Dependencies` and `MissingDependencies` is listed once.
                            var supportingFileNamesList = new List<string>(supportingFileNames.Count);
                            supportingFileNamesList.AddRange(supportingFileNames);

                            assetRequest.Assets.Add(new CreateAssetGroupRequestFiles()
                            {
                                ModelFiles      = new List<string>(1) { part.Filename },
                                SupportingFiles = supportingFileNamesList
                            });

                        }
                    }
                }

                _logger.LogInformation("Creating as multi part");
            }
        }
        else
        {
            // A single-part model always has its one part as primary. Its single group at index 0
            // receives the reference files in the loop below.
            partsList[0].IsPrimary = true;
            // in the case that its single part grouping with assetRequest, we know that all future attachments must be grouped to part 0
            if (_featureFlagConfiguration.AssetGenerationGrouping)
            {
                assetRequest.Assets.Add(new CreateAssetGroupRequestFiles()
                {
                    ModelFiles = new List<string>(1) { partsList[0].Filename },
                });
            }
        }

        // Every reference file goes into the create request. For non-collection models with
        // grouping enabled, it is also added, with its prefix stripped, to the supporting files of
        // group 0.
        foreach (var file in modelInfo.ReferenceFiles)
        {
            referenceFileList.Add(new CreateGarrinexModelReferenceFile()
            {
                Filename = file.Filename
            });
            if (_featureFlagConfiguration.AssetGenerationGrouping && !modelPathData.IsCollectionModel)
            {
                // this is already handled for collections
                assetRequest?.Assets[0]?.SupportingFiles?.Add(RemovePrefixFromString(file.Filename, "uploads/attachments/"));
            }
        }

        // Attachments are sent with empty captions. After the Blender branch has run, this list is
        // empty.
        foreach (var file in modelInfo.Attachments)
        {
            attachmentList.Add(new CreateGarrinexModelAttachment()
            {
                Caption  = string.Empty,
                Filename = file.Filename
            });
        }

        // Create new sync model on server
        var createRequest = new CreateGarrinexModelRequest()
        {
            Name                = isBulk ? bulkUploadModelName : modelName,
            Description         = isBulk ? bulkUploadDescription : "Uploaded by Garrinex Sync",
            FolderId            = string.Empty,
            IsPublic            = isPublic,
            Attachments         = attachmentList,
            ReferenceFiles      = referenceFileList,
            Parts               = partsList,
            Tags                = isBulk ? bulkUploadTags : new(),
            Category            = isBulk ? bulkUploadCategory : string.Empty,
            SecondaryCategory   = isBulk ? bulkUploadSecondaryCategory : string.Empty
        };
        // When the final validation reports an assembly, the model is linked to the validated
        // assembly through `AggregatorId`.
        if (validationResponse[0].IsAssembly)
        {
            createRequest.AggregatorId = validationResponse[0].ModelId;
        }

        var ids = new List<long>();
        // With grouping enabled, the asset group is created first and `PollAssetGroupAsync` is
        // awaited on its id. The model is then created against that group id. Otherwise, the plain
        // create call is used.
        if (_featureFlagConfiguration.AssetGenerationGrouping)
        {
            var assetGroupId = await _fileUploadClient.CreateAssetGroupAsync(currentUser.ApiToken, assetRequest);
            await PollAssetGroupAsync(currentUser.ApiToken, assetGroupId);
            ids = await _fileUploadClient.CreateGarrinexModelAssetGenAsync(currentUser.ApiToken, createRequest, assetGroupId);
        }
        else{
            ids = await _fileUploadClient.CreateGarrinexModelAsync(currentUser.ApiToken, createRequest);
        }

        // Only the first returned id is kept as the model id.
        return new SyncModelResult()
        {
            ModelId       = ids[0],
            LastSyncTime  = DateTime.UtcNow
        };
    }
}
