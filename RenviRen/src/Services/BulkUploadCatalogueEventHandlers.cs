/*
 * Wires three Electron IPC messages from the bulk-upload screen to work done by the bulk-upload
 * catalogue service. The "generate csv" and "update from directory" handlers do the same work with
 * different messages: they generate a CSV for the current user's bulk upload directory and send it
 * to the front end. They share one in-progress flag, so a press of either one is skipped while
 * either is running. The bulk upload handler picks the CSV with the highest version number in that
 * directory and parses it with CsvHelper. It blanks any category the service rejects and then
 * awaits the service's upload. CreateHandlers does all the registering and does nothing when
 * Electron is not active.
 */
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;
using EvvoVex.Repositories;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO.Abstractions;
using Electron = ElectronNET.API.Electron;

namespace RenviRen.Services;

public class BulkUploadCatalogueEventHandlers
{
    private readonly ILogger<BulkUploadCatalogueService> _logger;
    private readonly IUserRepository _userRepository;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
    private readonly IFileSystem _fileSystem;
    private readonly IFileSyncService _fileSyncService;
    private readonly IBulkUploadCatalogueService _bulkUploadCatalogueService;
    
    /// <summary>
    /// Set for the length of a generation by either generate handler and cleared in finally; a
    /// press while it is set returns at once. The bulk upload handler does not read it.
    /// </summary>
    private bool _generateCsvInProgress;

    public BulkUploadCatalogueEventHandlers(ILogger<BulkUploadCatalogueService> logger, IUserRepository userRepository, IFileSyncAnalyticsService fileSyncAnalyticsService, IFileSystem fileSystem, IUserSettingsRepository userSettingsRepository, IFileSyncService fileSyncService, IBulkUploadCatalogueService bulkUploadCatalogueService)
    {
        _logger = logger;
        _userRepository = userRepository;
        _fileSyncAnalyticsService = fileSyncAnalyticsService;
        _fileSystem = fileSystem;
        _userSettingsRepository = userSettingsRepository;
        _fileSyncService = fileSyncService;
        _bulkUploadCatalogueService = bulkUploadCatalogueService;
    }


    public void CreateHandlers()
    {
        if (HybridSupport.IsElectronActive)
        {
            Electron.IpcMain.On("bulk-upload-press-generate-csv", (args) =>
            {
                _logger.LogInformation("Pressed generate csv");
                
                // Tested before the user lookups; on these early returns the flag was never set,
                // so nothing needs clearing.
                if (_generateCsvInProgress) {
                    _logger.LogDebug("Previous generation of a csv in progress, skipping");
                    return;
                }
                
                // No current user, or settings without a bulk upload directory, ends the handler
                // quietly with only a trace log.
                User user = _userRepository.GetCurrentUser();
                if (user == null) {
                    _logger.LogTrace("No user is logged in to bulk upload, skipping");
                    return;
                }
                UserSettings userSettings = _userSettingsRepository.GetUserSettings(user);
                // The null-conditional covers missing settings as well as a null or empty
                // directory string.
                if (string.IsNullOrEmpty(userSettings?.BulkUploadDirectory)) {
                    _logger.LogTrace("User does not have a bulk upload directory configured, skipping");
                    return;
                }

                try {
                    // Set inside the try so the finally clears it even when GenerateCsv throws.
                    _generateCsvInProgress = true;
                    // The generated result goes straight to SendNewestCsv, and the completion
                    // message is shown only if both calls succeed.
                    string generatedCsv = _bulkUploadCatalogueService.GenerateCsv(userSettings);
                    _bulkUploadCatalogueService.SendNewestCsv(generatedCsv);
                    _bulkUploadCatalogueService.ShowLogMessage("Generating CSV done.");
                } catch (UnauthorizedAccessException ex) {
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    string errorMessage = $"There was an error generating the CSV. {ex.Message}";
                    _bulkUploadCatalogueService.ShowErrorMessage(errorMessage);
                } catch (IOException) {
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    _bulkUploadCatalogueService.ShowErrorMessage("There was an error accessing the CSV. Please close other programs accessing it.");
                } catch (Exception ex) {
                    _logger.LogWarning(ex, "Error generating csv at {csv}", userSettings.BulkUploadDirectory);
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    _bulkUploadCatalogueService.ShowErrorMessage("Unexpected error while generating CSV.");
                    _fileSyncAnalyticsService.RecordGenerateCsvFailedEvent(ex);
                } finally {
                    _logger.LogInformation("Ending generate csv");
                    _generateCsvInProgress = false;
                }
            });

            // Same steps and guards as the generate handler; only the log and completion messages
            // differ.
            Electron.IpcMain.On("bulk-upload-press-update-from-directory", (args) =>
            {
                _logger.LogTrace("Pressed update from directory button");
                
                if (_generateCsvInProgress) {
                    _logger.LogDebug("Previous generation of a csv in progress, skipping");
                    return;
                }
                
                User user = _userRepository.GetCurrentUser();
                if (user == null) {
                    _logger.LogTrace("No user is logged in to bulk upload, skipping");
                    return;
                }
                UserSettings userSettings = _userSettingsRepository.GetUserSettings(user);
                if (string.IsNullOrEmpty(userSettings?.BulkUploadDirectory)) {
                    _logger.LogTrace("User does not have a bulk upload directory configured, skipping");
                    return;
                }
                try {
                    _generateCsvInProgress = true;
                    string generatedCsv = _bulkUploadCatalogueService.GenerateCsv(userSettings);
                    _bulkUploadCatalogueService.SendNewestCsv(generatedCsv);
                    _bulkUploadCatalogueService.ShowLogMessage("Update CSV from directory done.");
                } catch (UnauthorizedAccessException ex) {
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    string errorMessage = $"There was an error generating the CSV. {ex.Message}";
                    _bulkUploadCatalogueService.ShowErrorMessage(errorMessage);
                } catch (IOException) {
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    _bulkUploadCatalogueService.ShowErrorMessage("There was an error accessing the CSV. Please close other programs accessing it.");
                } catch (Exception ex) {
                    _logger.LogWarning(ex, "Error generating csv at {csv}", userSettings.BulkUploadDirectory);
                    _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                    _bulkUploadCatalogueService.ShowErrorMessage("Unexpected error while generating CSV.");
                    _fileSyncAnalyticsService.RecordGenerateCsvFailedEvent(ex);
                } finally {
                    _logger.LogInformation("Ending update from directory");
                    _generateCsvInProgress = false;
                }
            });

            // The lambda is async so the upload can be awaited; every failure before the upload,
            // and any thrown by it, re-enables the button.
            Electron.IpcMain.On("bulk-upload-press-bulk-upload", async (args) =>
            {
                _logger.LogTrace("Pressed bulk upload button");
                
                // The button is disabled before the user checks, and every path that queues
                // nothing enables it again.
                _fileSyncService.DisableUploadButton();

                User user = _userRepository.GetCurrentUser();
                if (user == null) {
                    _logger.LogTrace("No user is logged in to bulk upload, skipping");
                    _fileSyncService.EnableUploadButton();
                    return;
                }

                UserSettings userSettings = _userSettingsRepository.GetUserSettings(user);
                if (string.IsNullOrEmpty(userSettings?.BulkUploadDirectory)) {
                    _logger.LogTrace("User does not have a bulk upload directory configured, skipping");
                    _fileSyncService.EnableUploadButton();
                    return;
                }
                try {
                    _logger.LogInformation("Processing csv...");
                    _bulkUploadCatalogueService.ShowLogMessage("Beginning bulk upload...");
                    // Starts empty and is replaced by the parsed records when parsing succeeds.
                    List<BulkUploadCatalogueCsv> bulkUploadCsvs = new();
                    try {
                        // Only top-level entries matching the pattern are listed, and
                        // IsVersionedCsv narrows them further before any number is parsed.
                        List<string> csvsInDirectory = _fileSystem.Directory
                            .EnumerateFileSystemEntries(userSettings.BulkUploadDirectory, "GarrinexBulkUpload-v*.csv", SearchOption.TopDirectoryOnly)
                            .Where(BulkUploadCatalogueService.IsVersionedCsv)
                            .ToList();

                        //grab csv with highest number since they increase
                        int highestCsvNumber = 0;
                        // Takes the version number between the prefix and the last ".csv"; for
                        // "GarrinexBulkUpload-v12.csv" it reads 12. A name whose middle is not an
                        // integer, such as a renamed copy, was left out of the list above.
                        foreach (var csv in csvsInDirectory) {
                            // Enumeration returns full paths, so IndexOf finds the prefix within
                            // the whole path and the slice starts right after it.
                            var csvVersionIndexStart = csv.IndexOf("GarrinexBulkUpload-v") + "GarrinexBulkUpload-v".Length;
                            var csvVersionIndexEnd = csv.LastIndexOf(".csv");
                            string csvVersionString = csv[csvVersionIndexStart..csvVersionIndexEnd];
                            // A parse failure falls to the general catch below, which logs it,
                            // records it in analytics and rethrows.
                            int csvVersion = int.Parse(csvVersionString);
                            // The comparison is numeric, so v10 wins over v9 even though "v10"
                            // sorts before "v9" as text.
                            if (csvVersion > highestCsvNumber) {
                                highestCsvNumber = csvVersion;
                            }
                        }

                        // Zero remains when no listed file has a version above 0; the user is told
                        // to generate a CSV first and the button is enabled again.
                        if (highestCsvNumber == 0) {
                            _bulkUploadCatalogueService.ShowLogMessage("No CSV found. Please generate a CSV first.");
                            _fileSyncService.EnableUploadButton();
                            return;
                        }

                        // The file read is rebuilt from the directory and the highest number
                        // rather than taken from the list.
                        using (var reader = new StreamReader(Path.Join(userSettings.BulkUploadDirectory, $"GarrinexBulkUpload-v{highestCsvNumber}.csv")))
                        {
                            // With HeaderValidated and MissingFieldFound set to null, CsvHelper's
                            // header and field checks are off, so absent columns do not throw.
                            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                            {
                                HeaderValidated = null,
                                MissingFieldFound = null,
                            };
                            using (var csv = new CsvReader(reader, config))
                            {
                                // ToList reads every record while the reader is still open; the
                                // loop then changes the records in place.
                                bulkUploadCsvs = csv.GetRecords<BulkUploadCatalogueCsv>().ToList();
                                for (int i = 0; i < bulkUploadCsvs.Count; i++) {
                                    var category = bulkUploadCsvs[i].Category;
                                    var secondaryCategory = bulkUploadCsvs[i].SecondaryCategory;
                                    // IsCategoryValid returns the value to store, or null when the
                                    // category is rejected, and null becomes an empty string. A
                                    // secondary category is kept only when the primary one
                                    // survived and the secondary is also accepted. For example, a
                                    // rejected primary with an accepted secondary leaves both
                                    // empty.
                                    bulkUploadCsvs[i].Category =
                                        _bulkUploadCatalogueService.IsCategoryValid(category) ?? string.Empty;
                                    bulkUploadCsvs[i].SecondaryCategory = 
                                        bulkUploadCsvs[i].Category != string.Empty 
                                        && _bulkUploadCatalogueService.IsCategoryValid(secondaryCategory) != null 
                                            ? _bulkUploadCatalogueService.IsCategoryValid(secondaryCategory) 
                                            : string.Empty;
                                }
                                _logger.LogInformation("Processing csv done");
                            }
                        }
                    } catch (IOException) {
                        _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                        _bulkUploadCatalogueService.ShowErrorMessage("There was an error accessing the CSV. Please close other programs accessing it.");
                        _fileSyncService.EnableUploadButton();
                        return;
                    } catch (Exception ex) {
                        _logger.LogError(ex, "Unexpected error while parsing csv for bulk uploading");
                        _bulkUploadCatalogueService.ShowLogMessage(string.Empty);
                        _bulkUploadCatalogueService.ShowErrorMessage("Unexpected error while parsing CSV for bulk uploading.");
                        _fileSyncAnalyticsService.RecordParseCsvFailedEvent(ex);
                        throw;
                    }

                    // The upload runs only after parsing succeeded; any exception it throws goes
                    // to the outer catch.
                    await _bulkUploadCatalogueService.UploadAndCreateModel(bulkUploadCsvs, user, userSettings);
                } catch (Exception ex) {
                    _logger.LogError(ex, "Unexpected error while bulk uploading");
                    _fileSyncService.EnableUploadButton();
                } finally {
                    _logger.LogInformation("Ending bulk upload");
                }
            });
        }
    }
}
