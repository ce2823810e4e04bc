/*
 * Contract for the sync service: a settable pause flag with pause and unpause button handlers that
 * return bool, queuing of paths to sync with a public flag, bulk-upload CSV rows and count, upload
 * button state, and a sync-in-progress query.
 */
using EvvoVex.Models;

namespace RenviRen.Services;

public interface IFileSyncService
{
    bool Paused { get; set; }
    void AddModelToBeSynced(string fileSystemEntityPath, bool isPublicFile);
    bool PauseButtonPressed();
    bool UnpauseButtonPressed();
    List<BulkUploadCatalogueCsv> GetCurrentCsv();
    void SetCurrentCsv(List<BulkUploadCatalogueCsv> currentCsv);
    void SetBulkUploadModelCount(int value);
    void EnableUploadButton();
    void DisableUploadButton();
    bool GetSyncInProgress();
}
