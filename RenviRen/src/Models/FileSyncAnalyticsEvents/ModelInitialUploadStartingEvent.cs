/*
 * Analytics event sent when the first upload of a model starts, carrying visibility, size, name,
 * path and counts of geometry, attachment and reference files. The extension and the in-folder
 * flag apply only to single models, so for a collection they stay null even when arguments are
 * given. For example, a collection built with fileExtension "stl" still reports file_extension as
 * null and is_in_a_folder as null.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelInitialUploadStartingEvent : FileSyncAnalyticsEvent
{
    public ModelInitialUploadStartingEvent(
        bool isPublic,
        bool isCollection,
        long size,
        string modelName,
        string relativeFilePath,
        int geoFileCount,
        int attachmentFileCount,
        int referenceFileCount,
        string fileExtension = null,
        bool isSinglePartModelInAFolder = false
    )
    {
        this.IsPublic = isPublic;
        this.IsCollection = isCollection;
        this.Size = size;
        this.ModelName = modelName;
        this.RelativeFilePath = relativeFilePath;
        this.GeoFileCount = geoFileCount;
        this.AttachmentFileCount = attachmentFileCount;
        this.ReferenceFileCount = referenceFileCount;

        // IsInAFolder is a nullable bool so that null marks a collection, while false marks a
        // single model that is not in a folder.
        if (!isCollection)
        {
            this.FileExtension = fileExtension;
            this.IsInAFolder = isSinglePartModelInAFolder;
        }

        this.EventType = "Sync Client Model Initial Upload Starting";
    }

    public bool IsPublic { get; }
    public bool IsCollection { get; }
    public long Size { get; }
    public string ModelName { get; }
    public string FileExtension { get; }
    public string RelativeFilePath { get; }
    public int GeoFileCount { get; }
    public int AttachmentFileCount { get; }
    public int ReferenceFileCount { get; }
    public bool? IsInAFolder { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        is_public = this.IsPublic,
        is_collection = this.IsCollection,
        size = this.Size,
        model_name = this.ModelName,
        file_extension = this.FileExtension,
        relative_file_path = this.RelativeFilePath,
        geo_file_count = this.GeoFileCount,
        attachment_file_count = this.AttachmentFileCount,
        reference_file_count = this.ReferenceFileCount,
        is_in_a_folder = this.IsInAFolder
    });
}
