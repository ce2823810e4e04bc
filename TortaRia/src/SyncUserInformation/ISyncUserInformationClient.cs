using TortaRia.SyncUserInformation.RequestModels;

namespace TortaRia.SyncUserInformation;

/// <summary>
/// Reports this sync client's id and whether it has a downloads folder.
/// </summary>
public interface ISyncUserInformationClient
{
    /// <summary>
    /// Returns whether the server accepted the report.
    /// </summary>
    Task<bool> SendSyncInformationToGarrinexAsync(string token, SendSyncInformationRequest request);
}
