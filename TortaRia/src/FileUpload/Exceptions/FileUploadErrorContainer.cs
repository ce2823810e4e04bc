using Newtonsoft.Json.Linq;

namespace TortaRia.FileUpload.Exceptions
{
    /// <summary>
    /// Collects error details for one analytics event. FileNames is not copied into the event
    /// payload.
    /// </summary>
    public class FileUploadErrorContainer
    {
        public string? EventType { get; set; }
        public string? Source { get; set; }
        public string? ExceptionString { get; set; }
        public string? FileExtension { get; set; }
        public List<string>? FileNames { get; set; }
        public long? FileSize { get; set; }
        public bool? IsPublic { get; set; }
        public bool? IsCollection { get; set; }

        /// <summary>
        /// Used to create a JObject that is sent to the analytics pipeline using the CreateFileUploadClientErrorEvent command type.
        /// </summary>
        /// <returns>A JObject containing the event info.</returns>
        public JObject CreateFileSyncErrorEvent()
        {
            // Anonymous object whose property names become the JSON keys; the nested key names the
            // command type.
            var eventWrapper = new
            {
                EventType,
                CreateFileUploadClientErrorEvent = new
                {
                    SendImmediately = true, // Set to true so that the event is sent immediately (rather than being batched)
                    Source,
                    FileExtension,
                    FileSize,
                    IsPublic,
                    IsCollection,
                    Exception = ExceptionString
                }
            };
            // Null fields are kept as JSON nulls, because FromObject uses the default serializer
            // settings.
            return JObject.FromObject(eventWrapper);
        }
    }
}
