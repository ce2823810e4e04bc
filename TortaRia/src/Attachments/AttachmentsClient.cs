namespace TortaRia.Attachments;

/// <summary>
/// Empty: attachments are uploaded through IFileUploadClient.
/// </summary>
public class AttachmentsClient : IAttachmentsClient
{
}
