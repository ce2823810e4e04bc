/*
 * Brings an existing Garrinex model up to date with its local files, as one part of
 * FileSyncService. It first decides whether a new model version is needed by comparing local part
 * files with the server model's parts. If so, it uploads the parts and any needed reference files,
 * validates them, and sends versioning through the V1 or V2 endpoint, chosen by a feature flag.
 * Changed attachments and reference files then go in a details update. For models under the bulk
 * upload directory, name, description, categories and tags from the current CSV rows override
 * differing server values. The result carries the model id and a sync time that depends on whether
 * any server call changed the model.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DeviceId;
using ElectronNET.API;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System.Collections.Immutable;
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using RenviRen.Helpers;
using TortaRia.FileUpload;
using TortaRia.FileUpload.RequestModels;
using TortaRia.FileUpload.ResponseModels;
using RenviRen.Models;
using EvvoVex;
using EvvoVex.Models;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Web;
using Microsoft.Net.Http.Headers;

namespace RenviRen.Services;

public partial class FileSyncService : IHostedService, IFileSyncService, IDisposable
{
    /// <summary>
    /// Syncs one local collection or single-part model with the server model garrinexModel.
    /// filesToSync holds every local file of the model, typed as Geo, Image or Reference. Some of
    /// these objects get their FileType rewritten to Reference along the way, so the caller's list
    /// is changed in place. Each stage can set wasModelUpdated on its own. Nothing here catches
    /// exceptions, so a failing client call or upload propagates to the caller.
    /// </summary>
    private async Task<SyncModelResult> UpdateModelInGarrinexAsync(FileSystemEntityModelInformation modelPathData,
        List<FileToSync> filesToSync, bool isPublic, string modelName, GetModelResponseModel garrinexModel)
    {
        _logger.LogDebug("Updating model {modelId} for {modelPath}", garrinexModel.Id, modelPathData.ModelFileSystemEntityPath);
        // Only paths in this set count as changed for the support-file step near the end. Part
        // versioning instead compares against the server model through GetComparativePartStatus.
        var changedFilePaths = await GetChangedFilesInCollection(filesToSync);
        _logger.LogDebug("Changed files for {modelPath} are {@changedFiles}", modelPathData.ModelFileSystemEntityPath, changedFilePaths);
        // The user's ApiToken authenticates every client call below. The settings supply the bulk,
        // public and private sync directories.
        var currentUser = _userRepository.GetCurrentUser();
        var currentUserSettings = _userSettingsRepository.GetUserSettings(currentUser);
        var isBulk = false;
        // The field is read once into a local, so every CSV lookup below works on the same list
        // object even if the field is reassigned meanwhile.
        var currentCsv = _currentCsv;
        // These values, and the tag list, stay empty unless the model is under the bulk upload
        // directory. The details step at the end skips empty values, so non-bulk models never get
        // CSV overrides.
        var bulkUploadModelName = string.Empty; 
        var bulkUploadDescription = string.Empty; 
        var bulkUploadTags = new List<string>(); 
        var bulkUploadCategory = string.Empty; 
        var bulkUploadSecondaryCategory = string.Empty; 
        // A model counts as bulk only when a bulk directory is configured and the model path lies
        // beneath it. Each field comes from the first CSV row whose FilePath equals the model
        // path, ignoring case. With no such row every lookup yields null, and that field is
        // skipped later.
        if (!string.IsNullOrEmpty(currentUserSettings.BulkUploadDirectory) && modelPathData.ModelFileSystemEntityPath.IsSubPathOf(currentUserSettings.BulkUploadDirectory))
        {
            isBulk = true;
            bulkUploadModelName = currentCsv.Where(c => c.FilePath.Equals(modelPathData.ModelFileSystemEntityPath, StringComparison.InvariantCultureIgnoreCase)).Select(c => c.ModelName).FirstOrDefault();
            bulkUploadDescription = currentCsv.Where(c => c.FilePath.Equals(modelPathData.ModelFileSystemEntityPath, StringComparison.InvariantCultureIgnoreCase)).Select(c => c.Description).FirstOrDefault();
            // A missing row or a null Tags cell fails this pattern and leaves the tag list empty.
            if (currentCsv.Where(c => c.FilePath.Equals(modelPathData.ModelFileSystemEntityPath, StringComparison.InvariantCultureIgnoreCase)).Select(c => c.Tags).FirstOrDefault() is { } csvTags)
            {
                // Tags in the CSV are colon-separated, so "a:b:c" gives three tags. An empty tag
                // cell gives no tags.
                var tags = csvTags.Split(":", StringSplitOptions.RemoveEmptyEntries);
                bulkUploadTags = new List<string>(tags.Length);
                bulkUploadTags.AddRange(tags);
            }
            else
            {
                bulkUploadTags = new List<string>();
            }
            bulkUploadCategory = currentCsv.Where(c => c.FilePath.Equals(modelPathData.ModelFileSystemEntityPath, StringComparison.InvariantCultureIgnoreCase)).Select(c => c.Category).FirstOrDefault();
            bulkUploadSecondaryCategory = currentCsv.Where(c => c.FilePath.Equals(modelPathData.ModelFileSystemEntityPath, StringComparison.InvariantCultureIgnoreCase)).Select(c => c.SecondaryCategory).FirstOrDefault();
        }

        // Holds the bare file names of local Geo files whose status is Added or Changed. The
        // assembly check later counts how many of them the validated assembly still lists.
        var potentiallyDeletedParts = new List<string>();
        var doesANewVersionOfTheModelNeedUploaded = false;

        // 1) Check if there's changes in the model folder compared to what is in Garrinex
        foreach (var toSync in filesToSync.Where(file => file.FileType ==  FileType.Geo))
        {
            // A null status is ignored. Any non-null status other than NoChange means the part set
            // differs, so a new version is needed.
            var comparativePartStatus = GetComparativePartStatus(garrinexModel, toSync);
            if (comparativePartStatus != null &&
                comparativePartStatus.EventType != PartEventType.NoChange)
            {
                doesANewVersionOfTheModelNeedUploaded = true;
            }

            if (comparativePartStatus != null)
            {
                if (comparativePartStatus.EventType == PartEventType.Added || comparativePartStatus.EventType == PartEventType.Changed)
                {
                    potentiallyDeletedParts.Add(_fileSystem.Path.GetFileName(toSync.FilePath));
                }
            }
        }

        // Fetched before any upload. The last history entry supplies the previous version's file
        // list, and the newest CreatedDateUtc becomes the sync time when nothing is changed.
        var getModelHistoryDataResponse = await _fileUploadClient.GetGarrinexModelHistoryAsync(currentUser.ApiToken, garrinexModel.Id);
        
        // 2) Check if there's parts that no longer exist in the local directory compared to what is in Garrinex
        if (!doesANewVersionOfTheModelNeedUploaded)
        {
            // Runs only when step 1 found no difference. Names are compared as bare file names, so
            // a server part "x/abc/bracket.stl" matches a local "models/bracket.stl". The first
            // server part with no local match is enough, so the loop stops there.
            var currentGarrinexRevisionFilenames = garrinexModel.Parts.Select(s => s.Filename).ToList();
            var localSyncFilenames = filesToSync.Where(s => s.FileType == FileType.Geo).Select(s => _fileSystem.Path.GetFileName(s.FilePath))
                .ToList();
            
            foreach (var garrinexPartFile in currentGarrinexRevisionFilenames)
            {
                var fileName = _fileSystem.Path.GetFileName(garrinexPartFile);
                if (!localSyncFilenames.Contains(fileName))
                {
                    doesANewVersionOfTheModelNeedUploaded = true;
                    break;
                }
            }
        }

        var result = new SyncModelResult();
        var wasModelUpdated = false;
        var referenceFilesSyncedDuringModelVersioning = new List<FileToSync>();
        var folderId = string.Empty;
        // A null folder id or category becomes an empty string, because both are sent back in the
        // details requests below.
        if (garrinexModel.FolderId != null)
        {
            folderId = garrinexModel.FolderId;
        }

        var category = string.Empty;
        if (garrinexModel.Category != null)
        {
            category = garrinexModel.Category;
        }

        // An ineligible file alone is enough to enter the versioning branch, even with no part
        // changes. Every Geo file is still uploaded and validated there. A version is sent
        // afterwards only if the flag is still set or an ineligible file ended up in the reference
        // list.
        var filesToSyncContainsIneligibleFiles = filesToSync.Any(f => f.EligableForGarrinex == false);

        if (doesANewVersionOfTheModelNeedUploaded || filesToSyncContainsIneligibleFiles)
        {
            var uploadPartList =
                filesToSync.Where(p => p.FileType == FileType.Geo).Select(FileSyncWithModelMetadata).ToList();
            // UploadGeoFiles returns the stored parts. Their Filename values are the server-side
            // names used for validation, for the events, and for matching back to local files.
            var partList = await UploadGeoFiles(uploadPartList, garrinexModel);

            var partsList = new List<CreateGarrinexModelPart>();
            foreach (var part in partList)
            {
                // Every uploaded part starts non-primary, with an empty folder and a fixed
                // description. IsPrimary is later set only for the first part of a single-part
                // model.
                partsList.Add(new CreateGarrinexModelPart
                {
                    Name = part.PartName,
                    FolderId = string.Empty,
                    Description = "Uploaded by Garrinex Sync",
                    OriginalFileName = part.OriginalFilename,
                    OriginalPartName = part.OriginalFilename,
                    IsPublic = isPublic,
                    IsPrimary = false,
                    Filename = part.Filename,
                    Size = part.Size
                });
            }
            
            // ToDictionary throws if two server parts share a Filename. The dictionary is used
            // only to attach the old PartIdentifier to delete events.
            var previousVersionPartIdentifiers = garrinexModel.Parts.ToDictionary(part => part.Filename,
                part => part.PartIdentifier);
            
            // [^1] is the last history entry, so an empty history throws here. Each change
            // contributes its filename and PhyndexerId.
            var previousVersionFileList = getModelHistoryDataResponse[^1].Changes.Select(c => (c.Filename, c.PhyndexerId)).ToList();
            var geoFilenames = partsList.Select(p => p.Filename).ToList();
            
            // sha is the second-to-last '/' segment of the first uploaded filename, so
            // "u/abc123/bracket.stl" gives "abc123". It stays null when no part was uploaded, and
            // it is only put on the request for assemblies.
            string sha = null;
            if(partList.Count > 0)
            {
                var split = partList[0].Filename.Split('/');
                sha = split[^2];
            }
            List<ValidateFilesResponse> validationResponse = null;
            // With no Geo files there is nothing to validate, so validationResponse stays null and
            // the assembly-only request fields are never set.
            if(geoFilenames.Count > 0)
            {
                //Check if the model is a blender model
                if (geoFilenames.Any(g => g.ToLower().EndsWith("blend")))
                {
                    _logger.LogInformation("Blender model is being synced, sending all image files as reference files");

                    // The test lowercases before EndsWith("blend"), so "Scene.BLEND" also triggers
                    // it. Every ineligible file, not only images, is then retyped as Reference and
                    // queued for upload.
                    var imageFilesToSync = filesToSync.Where(f => f.EligableForGarrinex == false).ToList();
                    foreach (var image in imageFilesToSync)
                    {
                        image.FileType = FileType.Reference;
                    }

                    referenceFilesSyncedDuringModelVersioning.AddRange(imageFilesToSync);
                }
                _logger.LogInformation("Files sent to validateFiles: {files}", geoFilenames);
                // Only the first validation response is read for missing dependencies, assembly
                // status and ModelId.
                validationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, geoFilenames);
                
                if (validationResponse[0].MissingDependencies?.Any() == true)
                {
                    // Each dependency's last '/' segment is matched as a plain suffix of local
                    // paths, so "deps/tex.png" matches a local path ending in "tex.png". The first
                    // matching file is retyped as Reference and added to the list once.
                    foreach (var missingDependency in validationResponse[0].MissingDependencies)
                    {
                        var split = missingDependency.Split("/");
                        var trueName = split[^1];
                        var matchingReferenceFile = filesToSync.FirstOrDefault(s => s.FilePath.EndsWith(trueName));
                        if (matchingReferenceFile != null && !referenceFilesSyncedDuringModelVersioning.Contains(matchingReferenceFile))
                        {
                            referenceFilesSyncedDuringModelVersioning.Add(matchingReferenceFile);
                            matchingReferenceFile.FileType = FileType.Reference;
                        }
                    }
                }

                // The reference files are uploaded without a model. validationResponse is then
                // replaced by the result of validating the part and reference names together.
                if (referenceFilesSyncedDuringModelVersioning.Count != 0)
                {
                    var referenceUploadList =
                        referenceFilesSyncedDuringModelVersioning.Select(FileSyncWithModelMetadata).ToList();
                    var referenceFiles = await UploadReferenceFiles(referenceUploadList, null);
                    var referenceFilenames = referenceFiles.Select(p => p.Filename).ToList();
                    
                    var filenames = new List<string>();
                    filenames.AddRange(geoFilenames);
                    filenames.AddRange(referenceFilenames);
                    validationResponse = await _fileUploadClient.ValidateFilesAsync(currentUser.ApiToken, filenames);
                }

                // Logic for if validation response is an assembly file
                if (modelPathData.IsCollectionModel)
                {
                    // Collection models choose between assembly and multi-part versioning by the
                    // first validation result. A single-part model skips this and just marks its
                    // only part as primary.
                    if (validationResponse[0].IsAssembly)
                    {
                        _logger.LogInformation("Versioning as assembly");
                        // Counts how many Added or Changed names the assembly lists among its
                        // Parts. For example, two changed files that are both absent from the
                        // assembly take the count from 2 to 0, which clears the new-version flag.
                        // An ineligible reference file can still force a version below.
                        if (potentiallyDeletedParts.Count != 0)
                        {
                            // Element 0 is already known to be an assembly, so Find returns that
                            // same element.
                            var foundAssembly = validationResponse.Find(x => x.IsAssembly == true);
                            var filesInCurrentModel = potentiallyDeletedParts.Count;
                            foreach (var name in potentiallyDeletedParts)
                            {
                                var isPartInCurrentModel = foundAssembly.Parts.Find(x => x == name);
                                if (isPartInCurrentModel == null)
                                {
                                    filesInCurrentModel--;
                                }
                            }

                            if (filesInCurrentModel == 0)
                            {
                                doesANewVersionOfTheModelNeedUploaded = false;
                            }
                        }

                        // CrawlSubs fills subAssemblies from the top-level ModelDescription. Each
                        // entry's last '\\' segment picks the uploaded part whose filename ends
                        // with it, and a copy of that part takes the entry's Name as
                        // OriginalPartName. Uploaded parts that no entry matches are left out of
                        // the new partsList.
                        var subAssemblies = new List<ModelDescriptionEntry>();
                        CrawlSubs(subAssemblies, validationResponse[0].ModelDescription);
                        var subAssemblyParts = new List<CreateGarrinexModelPart>();
                        foreach (var subAssembly in subAssemblies)
                        {
                            var split = subAssembly.Filename.Split("\\");
                            var trueName = split[^1];
                            var matchingPart = partsList.Find(p => p.Filename.EndsWith(trueName));
                            
                            if (matchingPart != null)
                            {
                                var part = new CreateGarrinexModelPart
                                {
                                    Name = matchingPart.Name,
                                    FolderId = matchingPart.FolderId,
                                    Description = matchingPart.Description,
                                    OriginalFileName = matchingPart.OriginalFileName,
                                    OriginalPartName = subAssembly.Name,
                                    IsPublic = matchingPart.IsPublic,
                                    IsPrimary = matchingPart.IsPrimary,
                                    Filename = matchingPart.Filename,
                                    Size = matchingPart.Size
                                };

                                subAssemblyParts.Add(part);
                            }
                        }

                        // OrderByDescending on a bool puts true first and keeps the rest in their
                        // order. So the part whose Filename exactly equals the top-level model's
                        // Filename leads the list; with no exact match the order is unchanged.
                        var filenameOfTopLevelModel = validationResponse[0].ModelDescription.Filename;
                        var correctlyOrderedPartsList = new List<CreateGarrinexModelPart>();
                        correctlyOrderedPartsList.AddRange(subAssemblyParts.OrderByDescending(x => x.Filename == filenameOfTopLevelModel));
                        partsList = correctlyOrderedPartsList;
                    }
                    else
                    {
                        _logger.LogInformation("Versioning as multi part");
                    }
                }
                else
                {
                    // partsList is non-empty here, because geoFilenames was built from it.
                    partsList[0].IsPrimary = true;
                }
            }

            // True only when an ineligible file was retyped into the reference list, either by the
            // blend rule or as a missing dependency.
            var referenceFilesContainsIneligibleFiles = referenceFilesSyncedDuringModelVersioning.Any(f => f.EligableForGarrinex == false);
            if (doesANewVersionOfTheModelNeedUploaded || referenceFilesContainsIneligibleFiles)
            {
                _logger.LogTrace("Uploading a new version of model at {path}", modelPathData.ModelFileSystemEntityPath);
                
                // Analytics get the model path relative to the bulk directory for bulk models,
                // otherwise relative to the public or private sync directory chosen by isPublic.
                // The file counts use FileType values after any retyping above.
                if (modelPathData.IsCollectionModel)
                {
                    _fileSyncAnalyticsService.RecordCollectionModelVersionStarting(garrinexModel.Id, isPublic, filesToSync.Sum(f => f.Contents.Length), garrinexModel.Name, _fileSystem.Path.GetRelativePath(isBulk ? currentUserSettings.BulkUploadDirectory : isPublic ? currentUserSettings.PublicSyncDirectory : currentUserSettings.PrivateSyncDirectory, modelPathData.ModelFileSystemEntityPath), filesToSync.Count(f => f.FileType ==  FileType.Geo), filesToSync.Count(f => f.FileType ==  FileType.Image), filesToSync.Count(f => f.FileType ==  FileType.Reference));
                }
                else
                {
                    // Single throws unless there is exactly one Geo file, so a non-collection
                    // model must have exactly one part file.
                    var singlePartFileToSync = filesToSync.Single(f => f.FileType == FileType.Geo);
                    _fileSyncAnalyticsService.RecordSinglePartModelVersionStarting(garrinexModel.Id, isPublic, singlePartFileToSync.Contents.Length, modelName, _fileSystem.Path.GetRelativePath(isBulk? currentUserSettings.BulkUploadDirectory : isPublic ? currentUserSettings.PublicSyncDirectory : currentUserSettings.PrivateSyncDirectory, modelPathData.ModelFileSystemEntityPath), _fileSystem.Path.GetExtension(singlePartFileToSync.FilePath), filesToSync.Count(f => f.FileType ==  FileType.Geo), filesToSync.Count(f => f.FileType ==  FileType.Image), filesToSync.Count(f => f.FileType ==  FileType.Reference), modelPathData.IsModelPathADirectory);
                }
                // These files are uploaded against the model and attached through a details
                // update. That update keeps the server's name, description, license, folder and
                // category, and sends no attachments.
                if (referenceFilesContainsIneligibleFiles)
                {
                    // reference files don't always get synced if not related to parts. So we sync them here
                    var referenceFilesContainingIneligibleFilesList = await referenceFilesSyncedDuringModelVersioning.ToAsyncEnumerable().WhereAwait(async x => x.EligableForGarrinex == false).ToListAsync();
                    var createdRefrenceFilesList = new List<CreateGarrinexModelReferenceFile>();
                    if (referenceFilesContainingIneligibleFilesList.Count > 0)
                    {
                        var referenceUploadList =
                            referenceFilesContainingIneligibleFilesList.Select(FileSyncWithModelMetadata).ToList();
                        var referenceFiles = await UploadReferenceFiles(referenceUploadList, garrinexModel);
                        createdRefrenceFilesList = referenceFiles.Select(a => new CreateGarrinexModelReferenceFile
                        {
                            Name = a.Name,
                            OriginalFilename = a.OriginalFilename,
                            Filename = a.Filename,
                            Size = a.Size
                        }).ToList();
                    }
                
                    // update model with the non-eligable directory to Garrinex
                    await _fileUploadClient.UpdateGarrinexModelDetailsAsync(currentUser.ApiToken, garrinexModel.Id, new UpdateGarrinexModelDetailsRequest
                    {
                        Name = garrinexModel.Name,
                        Description = garrinexModel.Description,
                        Material = string.Empty,
                        Height = string.Empty,
                        IsPublic = garrinexModel.IsPublic,
                        Weight = string.Empty,
                        Category = category,
                        License = garrinexModel.License,
                        FolderId = folderId,
                        Attachments = new List<CreateGarrinexModelAttachment>(),
                        ReferenceFiles = createdRefrenceFilesList
                    });
                }
                
                // Each part in partsList yields one part entry and one event, tagged with a fresh
                // PhyndexerId. A part whose status is NoChange or Changed keeps its existing
                // PartIdentifier and becomes a replacedPart event. Any other status becomes a new
                // part with an addedPart event. No part is marked primary here.
                var events = new List<UpdateGarrinexModelEvent>();
                var parts = new List<GarrinexAssemblyPart>();
                var phyndexerFileList = new List<(string Filename, Guid phyndexerid)>();

                foreach (var part in partsList)
                {
                    var phyndexerId = Guid.NewGuid();
                    phyndexerFileList.Add((part.Filename, phyndexerId));
                    // Single requires exactly one local part file whose name ends the uploaded
                    // filename. No match, or several, throws.
                    var toSync = filesToSync.Single(f => f.FileType == FileType.Geo && part.Filename.EndsWith("/" + _fileSystem.Path.GetFileName(f.FilePath)));
                    // The status is recomputed against the server model for the local file that
                    // produced this uploaded part.
                    var comparisonResult = GetComparativePartStatus(garrinexModel, toSync);
                    if (comparisonResult.EventType == PartEventType.NoChange || comparisonResult.EventType == PartEventType.Changed)
                    {
                        parts.Add(new UpdatedGarrinexAssemblyPart
                        {
                            PartIdentifier = comparisonResult.PartIdentifier, 
                            Name = _fileSystem.Path.GetFileName(part.Filename),
                            OriginalFileName = part.OriginalFileName,
                            OriginalPartName = part.OriginalPartName,
                            Filename = part.Filename,
                            Size = part.Size,
                            IsPrimary = false
                        });
                        events.Add(new ReplacedPartEvent
                        {
                            Action = "replacedPart",
                            PhyndexerId = phyndexerId,
                            Filename = part.Filename,
                            Size = part.Size,
                            Name = _fileSystem.Path.GetFileName(part.Filename),
                            PartIdentifier = comparisonResult.PartIdentifier,
                            Comparison = new UpdateGarrinexComparisonOptions
                            {
                                Scan = null,
                                Overlay = null
                            }
                        });
                    }
                    else
                    {
                        parts.Add(new GarrinexAssemblyPart
                        {
                            Name = _fileSystem.Path.GetFileName(part.Filename),
                            OriginalFileName = part.OriginalFileName,
                            OriginalPartName = part.OriginalPartName,
                            Filename = part.Filename,
                            Size = part.Size,
                            IsPrimary = false
                        });
                        events.Add(new AddedPartEvent
                        {
                            Action = "addedPart", 
                            Filename = part.Filename,
                            PhyndexerId = phyndexerId,
                            OriginalFileName = part.OriginalFileName,
                            OriginalPartName = part.OriginalPartName,
                            Size = part.Size,
                            Name = _fileSystem.Path.GetFileName(part.Filename),
                            Description = string.Empty
                        });
                    }
                }
                // These are full uploaded filenames, while the loop below tests bare file names
                // against them.
                var partNamesInCurrentModel = phyndexerFileList.Select(a => a.Filename).ToList();
                    
                // Built from every local file whatever its FileType, so a previous file whose name
                // matches a local image or reference file gets no delete event.
                var newModelFilenames = filesToSync.Select(a => _fileSystem.Path.GetFileName(a.FilePath)).ToList();
                    
                foreach (var previousFile in previousVersionFileList)
                {
                    var fileName = previousFile.Filename;
                    var phyndexerId = previousFile.PhyndexerId;
                    var justFilename = _fileSystem.Path.GetFileName(fileName);

                    // A previous file with no local file of the same name becomes a delete
                    // event. Previous files still present but not in the new parts list keep their
                    // old id.
                    if (!newModelFilenames.Contains(justFilename))
                    {
                        // The delete event carries the server PartIdentifier when the previous
                        // filename is a current server part, and null otherwise.
                        events.Add(new DeletedPartEvent
                        {
                            Action = "deletedPart", 
                            Filename = fileName,
                            Name = justFilename,
                            PartIdentifier = previousVersionPartIdentifiers.TryGetValue(fileName, out var partIdentifier) ? partIdentifier : null
                        });
                    }
                    else if (!partNamesInCurrentModel.Contains(justFilename))
                    {
                        phyndexerFileList.Add((fileName, phyndexerId));
                    }
                }
                    
                // The commit message names the first part, which for assemblies is the top-level
                // model after the reordering above. An empty partsList throws here.
                var trueName = _fileSystem.Path.GetFileName(partsList.First().Filename);

                var updateGarrinexModelRequest = new UpdateGarrinexModelRequest
                {
                    Message = "Updated " + trueName,
                    Events = events
                };

                var partsCreatedWithinModelVersioning = new List<GarrinexAssemblyPart>();

                // For assemblies the request also carries the full part list. GetChildparts
                // flattens the previous server parts. Those whose bare name matches no new part,
                // and whose filename got no delete event, are kept with their old PartIdentifier
                // ahead of the new parts. Example: previous parts a.stl and b.stl, one new part
                // a.stl, and no delete event for b.stl give [b.stl (old), a.stl (new)].
                if (validationResponse?.FirstOrDefault()?.IsAssembly == true)
                {
                    var prevParts = new List<GetModelParts>();
                    GetChildparts(prevParts, garrinexModel.Parts);
                    var previousAssemblyParts = new List<GarrinexAssemblyPart>();
                    foreach (var prevPart in prevParts)
                    {
                        previousAssemblyParts.Add(new UpdatedGarrinexAssemblyPart
                        {
                            PartIdentifier = prevPart.PartIdentifier, 
                            Name = _fileSystem.Path.GetFileName(prevPart.Filename),
                            OriginalFileName = prevPart.OriginalFileName,
                            OriginalPartName = prevPart.OriginalPartName,
                            Filename = prevPart.Filename,
                            Size = prevPart.Size,
                            IsPrimary = false
                        });
                    }

                    var partsToCreate = new List<GarrinexAssemblyPart>();
                    // Every local part is uploaded again under a new name, so earlier parts are
                    // matched to the new ones by file name.
                    var newPartNames = parts.Select(a => _fileSystem.Path.GetFileName(a.Filename)).ToList();
                    var deletedPartNames = events.Where(e => e.Action == "deletedPart").Select(e => e.Filename).ToList();
                    partsCreatedWithinModelVersioning = previousAssemblyParts.Where(a => !newPartNames.Contains(_fileSystem.Path.GetFileName(a.Filename)) && !deletedPartNames.Contains(a.Filename)).ToList();
                    partsToCreate.AddRange(partsCreatedWithinModelVersioning);
                    partsToCreate.AddRange(parts);
                    updateGarrinexModelRequest.Sha = sha;
                    updateGarrinexModelRequest.AggregatorId = validationResponse?.FirstOrDefault()?.ModelId;
                    updateGarrinexModelRequest.UpdatedAssemblies = new List<UpdatedAssembliesEntry>();
                    updateGarrinexModelRequest.Parts = partsToCreate;
                }
  
                // The V2 request sends only filename and size: kept previous parts first, then
                // current parts, skipping null filenames. The UpdateGarrinexModelRequest built
                // above, including its events, is used only by the V1 call.
                if (_featureFlagConfiguration.V2VersioningEndpoint)
                {
                    var updateGarrinexModelRequestV2 = new UpdateGarrinexModelRequestV2
                    {
                        Files = new List<FilesV2>()
                    };
                    //add parts to create list
                    foreach (var part in partsCreatedWithinModelVersioning)
                    {
                        if (part.Filename != null) updateGarrinexModelRequestV2.Files.Add(new FilesV2 {Size = part.Size,Filename = part.Filename});
                    }
                    //add parts from current model list
                    foreach (var part in parts)
                    {
                        if (part.Filename != null) updateGarrinexModelRequestV2.Files.Add(new FilesV2 {Size = part.Size,Filename = part.Filename});
                    }

                    //Remove parts that are no longer part of assembly
                    if (validationResponse?.FirstOrDefault()?.IsAssembly == true)
                    {
                        var foundAssembly = validationResponse.Find(x => x.IsAssembly == true);
                        // The loop runs backwards so that RemoveAt does not shift entries still to
                        // be checked. A file stays only if its full filename appears exactly in
                        // the assembly's Parts.
                        for (int i = updateGarrinexModelRequestV2.Files.Count - 1; i >= 0; i--)
                        {
                            var isPartInCurrentModel = foundAssembly.Parts.Find(x => x == updateGarrinexModelRequestV2.Files[i].Filename);
                            if (isPartInCurrentModel == null)
                            {
                                updateGarrinexModelRequestV2.Files.RemoveAt(i);
                            }
                        }
                    }
                    
                    await _fileUploadClient.UpdateGarrinexModelAsyncV2(currentUser.ApiToken, garrinexModel.Id, updateGarrinexModelRequestV2);
                } else {
                    await _fileUploadClient.UpdateGarrinexModelAsync(currentUser.ApiToken, garrinexModel.Id, updateGarrinexModelRequest);
                }
                
                wasModelUpdated = true;
            }
        }

        // Reference files already sent during versioning are excluded, so each file is uploaded
        // only once. Only files whose contents changed since the last sync are sent.
        var changedReferenceFiles = filesToSync.Except(referenceFilesSyncedDuringModelVersioning)
            .Where(f => f is { FileType: FileType.Reference, EligableForGarrinex: true } && changedFilePaths.Contains(f.FilePath)).ToList();
        // Attachments are changed, eligible Image files. Both support lists are empty when
        // GetChangedFilesInCollection reported none of their paths.
        var changedAttachments = filesToSync.Where(f => f.FileType == FileType.Image && changedFilePaths.Contains(f.FilePath))
            .Where(f => f is { FileType: FileType.Image, EligableForGarrinex: true }).ToList();
        if (changedReferenceFiles.Count > 0 || changedAttachments.Count > 0)
        {
            _logger.LogDebug("Showing the following support files need to be updated: Attachments - {@attachments}, Reference files - {@referenceFiles}", changedAttachments, changedReferenceFiles);
            var attachmentFilesToSyncNotTypedIneligible = await changedAttachments.ToAsyncEnumerable()
                .WhereAwait(async f => f.FileType == FileType.Image && f.EligableForGarrinex == true)
                .ToListAsync();
            // Each kind is uploaded against the model only when its list is non-empty. A kind with
            // nothing to upload goes into the details update as an empty list.
            var attachmentList = new List<CreateGarrinexModelAttachment>();
            List<Attachment> attachmentFilesUploaded = new List<Attachment>();
            if (attachmentFilesToSyncNotTypedIneligible.Count > 0)
            {
                var uploadPartList =
                    attachmentFilesToSyncNotTypedIneligible.Select(FileSyncWithModelMetadata).ToList();
                attachmentFilesUploaded = await UploadAttachmentFiles(uploadPartList, garrinexModel);
                attachmentList = attachmentFilesUploaded.Select(a => new CreateGarrinexModelAttachment
                {
                    Name = a.Name,
                    OriginalFilename = a.OriginalFilename,
                    Filename = a.Filename,
                    Size = a.Size
                }).ToList();
            }

            var referenceFilesToSyncNotTypedIneligible = await changedReferenceFiles.ToAsyncEnumerable()
                .WhereAwait(async f => f.FileType == FileType.Reference && f.EligableForGarrinex == true)
                .ToListAsync();
            var createdReferenceFilesList = new List<CreateGarrinexModelReferenceFile>();
            List<Attachment> referenceFilesUploaded = new List<Attachment>();
            if (referenceFilesToSyncNotTypedIneligible.Count > 0)
            {
                var metadataFilesToBeUploadedList = referenceFilesToSyncNotTypedIneligible.Select(FileSyncWithModelMetadata).ToList();
                referenceFilesUploaded = await UploadReferenceFiles(metadataFilesToBeUploadedList, garrinexModel);
                createdReferenceFilesList = referenceFilesUploaded.Select(a => new CreateGarrinexModelReferenceFile
                {
                    Name = a.Name,
                    OriginalFilename = a.OriginalFilename,
                    Filename = a.Filename,
                    Size = a.Size
                }).ToList();
            }

            // One details update carries both lists, together with the server's current name,
            // description and license and the defaulted folder and category.
            await _fileUploadClient.UpdateGarrinexModelDetailsAsync(currentUser.ApiToken, garrinexModel.Id, new UpdateGarrinexModelDetailsRequest
            {
                Name = garrinexModel.Name,
                Description = garrinexModel.Description,
                Material = string.Empty,
                Height = string.Empty,
                IsPublic = garrinexModel.IsPublic,
                Weight = string.Empty,
                Category = category,
                License = garrinexModel.License,
                FolderId = folderId,
                Attachments = attachmentList,
                ReferenceFiles = createdReferenceFilesList
            });

            wasModelUpdated = true;
        }

        var detailsWereUpdated = false;

        // The request starts from the server's current values, so only fields that differ below
        // change what is sent.
        var detailsRequest = new UpdateGarrinexModelDetailsRequestV4
        {
            Name = garrinexModel.Name,
            Description = garrinexModel.Description,
            Category = garrinexModel.Category,
            SecondaryCategory = garrinexModel.SecondaryCategory,
            Tags = garrinexModel.Tags
        };

        // Each CSV value applies only when it is non-empty and differs from the server value,
        // ignoring case. For example, a CSV name "Bracket" against a server name "bracket"
        // triggers no update.
        if (!string.IsNullOrEmpty(bulkUploadModelName))
        {
            // A server model with no name, description, category or secondary category counts
            // as differing from the CSV value.
            if (!string.Equals(garrinexModel.Name, bulkUploadModelName, StringComparison.InvariantCultureIgnoreCase))
            {
                detailsWereUpdated = true;
                detailsRequest.Name = bulkUploadModelName;
            }
        }

        if(!string.IsNullOrEmpty(bulkUploadDescription))
        {
            if (!string.Equals(garrinexModel.Description, bulkUploadDescription, StringComparison.InvariantCultureIgnoreCase))
            {
                detailsWereUpdated = true;
                detailsRequest.Description = bulkUploadDescription;
            }
        }
        
        if(!string.IsNullOrEmpty(bulkUploadCategory))
        {
            if (!string.Equals(garrinexModel.Category, bulkUploadCategory, StringComparison.InvariantCultureIgnoreCase))
            {
                detailsWereUpdated = true;
                detailsRequest.Category = bulkUploadCategory;
            }
        }

        if (!string.IsNullOrEmpty(bulkUploadSecondaryCategory))
        {
            if (!string.Equals(garrinexModel.SecondaryCategory, bulkUploadSecondaryCategory, StringComparison.InvariantCultureIgnoreCase))
            {
                detailsWereUpdated = true;
                detailsRequest.SecondaryCategory = bulkUploadSecondaryCategory;
            }
        }

        // Tags compare as sorted sequences, so order is ignored but case and repeats count.
        // ["b","a"] equals ["a","b"], while ["a","a"] differs from ["a"].
        if (bulkUploadTags.Count != 0)
        {
            if (!garrinexModel.Tags.OrderBy(t=> t).SequenceEqual(bulkUploadTags.OrderBy(t=> t)))
            {
                detailsWereUpdated = true;
                detailsRequest.Tags = bulkUploadTags;
            }
        }
        
        // The V4 details call is made only if at least one field differed, and it then sends every
        // field of detailsRequest.
        if (detailsWereUpdated)
        {
            await _fileUploadClient.UpdateGarrinexModelDetailsAsyncV4(currentUser.ApiToken, garrinexModel.Id, detailsRequest);

            wasModelUpdated = true;
        }

        result.ModelId = garrinexModel.Id;
        // When nothing was updated, the sync time is the newest CreatedDateUtc in the history
        // fetched earlier rather than the current time.
        result.LastSyncTime = wasModelUpdated ? DateTime.UtcNow : getModelHistoryDataResponse.Max(x => x.CreatedDateUtc);
        return result;
    }
}
