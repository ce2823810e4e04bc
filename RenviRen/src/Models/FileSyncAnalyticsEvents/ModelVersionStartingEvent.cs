/*
 * Analytics event raised when a model version begins syncing, carrying the model's id, privacy,
 * size, name, relative path and file counts. GetEventProperties overrides the base hook to turn
 * these values into a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelVersionStartingEvent : FileSyncAnalyticsEvent
{

    public ModelVersionStartingEvent(long modelId, bool isPublic, bool isCollection, long size, string modelName, string relativeFilePath, int geoFileCount, int attachmentFileCount, int referenceFileCount, string? fileExtension = null, bool isSinglePartModelInAFolder = false)
    {
        ModelId = modelId;
        IsPublic = isPublic;
        IsCollection = isCollection;
        Size = size;
        ModelName = modelName;
        RelativeFilePath = relativeFilePath;
        GeoFileCount = geoFileCount;
        AttachmentFileCount = attachmentFileCount;
        ReferenceFileCount = referenceFileCount;
        // The extension and in-folder flag are set only for single models; for a collection, both
        // stay null and are still written as null values. A single model built without the
        // optional arguments reports IsInAFolder as false.
        if (!isCollection)
        {
            FileExtension = fileExtension;
            IsInAFolder = isSinglePartModelInAFolder;
        }

        EventType = "Sync Client Version Starting";
    }

    public long ModelId { get; }
    public bool IsPublic { get; }
    public bool IsCollection { get; }
    public long Size { get; }
    public string ModelName { get; }
    public string? FileExtension { get; }
    public string RelativeFilePath { get; }
    public int GeoFileCount { get; }
    public int AttachmentFileCount { get; }
    public int ReferenceFileCount { get; }
    public bool? IsInAFolder { get; }

    protected override JObject GetEventProperties()
    {
        return JObject.FromObject(new
        {
            ModelId,
            IsPublic,
            IsCollection,
            Size,
            ModelName,
            RelativeFilePath,
            FileExtension,
            GeoFileCount,
            AttachmentFileCount,
            ReferenceFileCount,
            IsInAFolder
        });
    }
}
