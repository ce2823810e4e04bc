namespace EvvoVex.Models;

public class SyncClientInformation
{
    /// <summary>
    /// This id identifies this sync client installation.
    /// </summary>
    public Guid SyncId { get; set; }
}
