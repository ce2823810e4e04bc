/*
 * Analytics event for a failed model file upload, recording visibility, collection flag, size,
 * model name, relative path, extension and the exception. Every value is copied as passed into a
 * snake_case property. The error must not be null, because its ToString text is read when the
 * event is serialized. The other strings may be null and are then sent with null values.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RenviRen.Models.FileSyncAnalyticsEvents;

public class ModelFileUploadFailedEvent : FileSyncAnalyticsEvent
{
    public ModelFileUploadFailedEvent(
        bool isPublic,
        bool isCollection,
        long size,
        string modelName,
        string relativeFilePath,
        string fileExtension,
        Exception error
    )
    {
        this.IsPublic = isPublic;
        this.IsCollection = isCollection;
        this.Size = size;
        this.ModelName = modelName;
        this.RelativeFilePath = relativeFilePath;
        this.FileExtension = fileExtension;
        this.Error = error;

        // The constructor sets every field before this point, so the base class gets its event
        // name only after the data is in place; the order does not matter to serialization, which
        // happens later.
        this.EventType = "Sync Client Model File Upload Failed";
    }

    public bool IsPublic { get; }
    public bool IsCollection { get; }
    public long Size { get; }
    public string ModelName { get; }
    public string FileExtension { get; }
    public string RelativeFilePath { get; }
    public Exception Error { get; }

    protected override JObject GetEventProperties() => JObject.FromObject(new
    {
        is_public = this.IsPublic,
        is_collection = this.IsCollection,
        size = this.Size,
        model_name = this.ModelName,
        file_extension = this.FileExtension,
        relative_file_path = this.RelativeFilePath,
        error = this.Error.ToString()
    });
}
