using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IDownloadModelRequestsRepository
{
    /// <summary>
    /// Gets the last handled download model request id
    /// </summary>
    /// <returns>null if there is no last handled request</returns>
    public long? GetLastHandledRequestId(User user);

    /// <summary>
    /// Adds a new result row; UpdateRequestResult changes an existing one.
    /// </summary>
    void RecordRequestResult(DownloadModelRequestResult result);

    void UpdateRequestResult(DownloadModelRequestResult result);

    /// <summary>
    /// Returns the results that are marked for deletion.
    /// </summary>
    List<DownloadModelRequestResult> GetModelsToDelete();
}
