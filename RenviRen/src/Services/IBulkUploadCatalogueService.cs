/*
 * Handles bulk upload from catalogue CSV records: shows log and error messages, validates
 * categories through a returned string, generates CSVs, and uploads and creates models
 * asynchronously.
 */
using EvvoVex.Models;

namespace RenviRen.Services;

public interface IBulkUploadCatalogueService
{
    void ShowLogMessage(string logMessage);
    void ShowErrorMessage(string errorMessage);
    Task UploadAndCreateModel(List<BulkUploadCatalogueCsv> records, User user, UserSettings userSettings);
    void SendNewestCsv(string csv);
    string IsCategoryValid(string category);
    string GenerateCsv(UserSettings userSettings);
}
