using Newtonsoft.Json;

namespace TortaRia.FileUpload.RequestModels
{
    /// <summary>
    /// Full model details update. IsPublic is a plain bool, so leaving it unset still sends false
    /// and unpublishes the model.
    /// </summary>
    public class UpdateGarrinexModelDetailsRequest
    {
        /// <summary>
        /// Model name.
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Model description.
        /// </summary>
        [JsonProperty("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Material.
        /// </summary>
        [JsonProperty("material")]
        public string? Material { get; set; }

        /// <summary>
        /// Height.
        /// </summary>
        [JsonProperty("height")]
        public string? Height { get; set; }

        /// <summary>
        /// If you want to publish this model.
        /// </summary>
        [JsonProperty("isPublic")]
        public bool IsPublic { get; set; }

        /// <summary>
        /// Weight.
        /// </summary>
        [JsonProperty("weight")]
        public string? Weight { get; set; }

        /// <summary>
        /// Display Category.
        /// </summary>
        [JsonProperty("category")]
        public string? Category { get; set; }

        /// <summary>
        /// License.  Can be empty or CC-BY or CC-BY-ND.
        /// </summary>
        [JsonProperty("license")]
        public string? License { get; set; }

        /// <summary>
        /// Folder.
        /// </summary>
        [JsonProperty("folderId")]
        public string? FolderId { get; set; }

        /// <summary>
        /// Attachments for the model.
        /// </summary>
        [JsonProperty("attachments")]
        public List<CreateGarrinexModelAttachment>? Attachments { get; set; }

        /// <summary>
        /// Reference files.
        /// </summary>
        [JsonProperty("referenceFiles")]
        public List<CreateGarrinexModelReferenceFile>? ReferenceFiles { get; set; }
    }
}
