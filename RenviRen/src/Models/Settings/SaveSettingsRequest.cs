/*
 * Directory and bulk upload CSV values sent to save settings; it has no API URL field.
 */
namespace RenviRen.Models.Settings;

public class SaveSettingsRequest
{
    public string PrivateDirectory { get; set; }
    public string PublicDirectory { get; set; }
    public string DownloadsDirectory { get; set; }
    public string BulkUploadDirectory { get; set; }
    public string BulkUploadCSV { get; set; }
}
