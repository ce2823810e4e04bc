using TortaRia.FileUpload.ResponseModels;
using TortaRia.SendLogs.ResponseModels;

namespace TortaRia.SendLogs;

/// <summary>
/// Checks whether log sending is on and gets signed upload addresses for log files.
/// </summary>
public interface ISendLogsClient
{
    Task<SendLogsFeatureFlagResponse> GetSendLogsFeatureFlagAsync();

    /// <summary>
    /// The token is optional; without it the request goes out unauthenticated.
    /// </summary>
    Task<List<GetUploadUrlResponse>> GetLogsUploadUrlsAsync(List<string> fileNames, string deviceId, string? token);
}
