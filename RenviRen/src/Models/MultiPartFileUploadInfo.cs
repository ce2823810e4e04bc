/*
 * Groups the parts, attachments and reference files of one multi-part upload.
 */
namespace RenviRen.Models;

public class MultiPartFileUploadInfo
{
    public List<Part> Parts { get; set; }
    public List<Attachment> Attachments { get; set; }
    public List<Attachment> ReferenceFiles { get; set; }

}
