using EvvoVex.Models;
using RenviRen.Services;

namespace RenviRen.Tests;

/// <summary>
/// A file sync with no sync in progress, for the services that only ask whether one runs.
/// </summary>
public class IdleFileSyncService : IFileSyncService
{
    public bool Paused { get; set; }
    public void AddModelToBeSynced(string fileSystemEntityPath, bool isPublicFile) => throw new NotSupportedException();
    public bool PauseButtonPressed() => throw new NotSupportedException();
    public bool UnpauseButtonPressed() => throw new NotSupportedException();
    public List<BulkUploadCatalogueCsv> GetCurrentCsv() => throw new NotSupportedException();
    public void SetCurrentCsv(List<BulkUploadCatalogueCsv> currentCsv) => throw new NotSupportedException();
    public void SetBulkUploadModelCount(int value) => throw new NotSupportedException();
    public void EnableUploadButton() => throw new NotSupportedException();
    public void DisableUploadButton() => throw new NotSupportedException();
    public bool GetSyncInProgress() => false;
}
