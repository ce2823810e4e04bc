namespace TortaRia.Attachments;

/// <summary>
/// Attachment calls. No caller uses any yet, so it has no members.
/// </summary>
public interface IAttachmentsClient
{
}
