/*
 * Builds versioned catalogue CSVs that list each non-hidden entry under the user's bulk upload
 * directory, carrying names, descriptions, tags and categories over from the newest earlier CSV.
 * It also turns the filled-in rows into upload jobs for the file sync service. GenerateCsv reads
 * the highest numbered CSV and writes the next number. UploadAndCreateModel keeps the rows that
 * name an existing, visible geometry file or folder, records each one in the resume repository and
 * then queues it. As a hosted service it arms a one-shot timer whose tick rereads the newest CSV
 * and requeues the paths still held in the resume repository, while progress, errors and CSV paths
 * reach the Electron window over IPC channels.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Dynamic;
using System.Globalization;
using Microsoft.AspNetCore.StaticFiles;
using System.Web;
using TortaRia.FileUpload;
using EvvoVex.Models;
using EvvoVex.Repositories;
using RenviRen.Helpers;
using System.IO.Abstractions;
using RenviRen.Wrappers;

namespace RenviRen.Services;

/// <summary>
/// Being a hosted service, the host's StartAsync and StopAsync calls arm and disarm the resume
/// timer, and Dispose releases that timer.
/// </summary>
public class BulkUploadCatalogueService : IHostedService, IBulkUploadCatalogueService, IDisposable
{
    // ! Valid category values
    private readonly ImmutableHashSet<string> _validCategories = new HashSet<string>() { "3D Printers/All", "3D Printers/Anker", "3D Printers/Anycubic", "3D Printers/Bambu Lab", "3D Printers/Cocoa Press", "3D Printers/Creality", "3D Printers/Elegoo", "3D Printers/Flashforge", "3D Printers/Generic", "3D Printers/Prusa", "3D Printers/Snapmaker", "3D Printers/Sovol", "3D Printers/Voron & Build Your Own", "Articulated", "Art/All", "Art/Hueforge", "Art/Low Poly", "Art/Shadow Box", "Art/Sculptures & Statues", "Art/Topographical", "Art/Other", "Costumes & Cosplay/All", "Costumes & Cosplay/Masks", "Costumes & Cosplay/Outfits", "Costumes & Cosplay/Props", "Costumes & Cosplay/Other", "Education/All", "Education/Astronomy", "Education/Biology", "Education/Chemistry", "Education/Math", "Education/Physics", "Education/Other", "Fashion/All", "Fashion/Accessories", "Fashion/Bags & Purses", "Fashion/Clothing", "Fashion/Jewelry", "Fashion/Other", "Functional/All", "Functional/Business & Industrial", "Functional/Gridfinity", "Functional/Organizers", "Functional/Repairs", "Functional/Tools", "Functional/Other", "Gridfinity/All", "Gridfinity/Base", "Gridfinity/Bins", "Gridfinity/Other", "Health & Fitness/All", "Health & Fitness/Accessibility", "Health & Fitness/Sports", "Health & Fitness/Wellness", "Health & Fitness/Other", "Hobbies/All", "Hobbies/Automotive", "Hobbies/Electronics & Gadgets", "Hobbies/Music", "Hobbies/Outdoors", "Hobbies/RC", "Hobbies/Robotics", "Hobbies/Sports", "Hobbies/Other", "Home/All", "Home/Architecture", "Home/Gardening", "Home/Interior Design", "Home/Home Improvement", "Home/Pets", "Home/Other", "Miniatures/All", "Miniatures/Fantasy", "Miniatures/Sci-Fi", "Miniatures/War & Tactics", "Miniatures/Other", "Multiboard", "Pop Culture/All", "Pop Culture/Characters", "Pop Culture/Media", "Pop Culture/Memes & Trends", "Pop Culture/People", "Pop Culture/Other", "Print In Place", "Seasonal/All", "Seasonal/Christmas", "Seasonal/Diwali", "Seasonal/Easter", "Seasonal/New Years", "Seasonal/Independence Day", "Seasonal/Halloween", "Seasonal/Hanukkah", "Seasonal/Ramadan", "Seasonal/Thanksgiving", "Seasonal/Other", "Toys & Games/All", "Toys & Games/Action Figures", "Toys & Games/Board Games", "Toys & Games/Building Toys", "Toys & Games/Outdoor Toys", "Toys & Games/Puzzles", "Toys & Games/Vehicles", "Toys & Games/Other" }.ToImmutableHashSet();

    private readonly ILogger<BulkUploadCatalogueService> _logger;

    private readonly IUserRepository _userRepository;
    private readonly IFileUploadClient _fileUploadClient;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly IFileSyncAnalyticsService _fileSyncAnalyticsService;
    private readonly IFileSystem _fileSystem;
    private readonly FileHelpers _fileHelpers;
    private readonly SupportedFileTypeHelpers _supportedFileTypeHelpers;
    private readonly IFileSyncService _fileSyncService;
    /// <summary>
    /// Holds the paths queued for upload for each user. CheckForResumeOnStart reads these entries
    /// back so that work can be queued again after the app restarts.
    /// </summary>
    private readonly IBulkUploadResumeRepository _bulkUploadResumeRepository;
    /// <summary>
    /// One-shot timer whose single tick runs CheckForResumeOnStart; StopAsync disables it.
    /// </summary>
    private readonly ITimerWrapper _timer;
    private readonly ISyncedFilesRepository _syncedFilesRepository;

    public BulkUploadCatalogueService(
        ILogger<BulkUploadCatalogueService> logger,
        IFileUploadClient fileUploadClient,
        IUserRepository userRepository,
        IFileSyncAnalyticsService fileSyncAnalyticsService,
        IFileSystem fileSystem,
        FileHelpers fileHelpers,
        IUserSettingsRepository userSettingsRepository,
        SupportedFileTypeHelpers supportedFileTypeHelpers,
        IFileSyncService fileSyncService,
        IBulkUploadResumeRepository bulkUploadResumeRepository,
        ITimerWrapper timer,
        ISyncedFilesRepository syncedFilesRepository
    )
    {
        _logger = logger;
        _fileUploadClient = fileUploadClient;
        _userRepository = userRepository;
        _fileSyncAnalyticsService = fileSyncAnalyticsService;
        _fileSystem = fileSystem;
        _fileHelpers = fileHelpers;
        _userSettingsRepository = userSettingsRepository;
        _supportedFileTypeHelpers = supportedFileTypeHelpers;
        _fileSyncService = fileSyncService;
        _bulkUploadResumeRepository = bulkUploadResumeRepository;
        _timer = timer;
        _syncedFilesRepository = syncedFilesRepository;
    }

    /// <summary>
    /// Only arms the timer and returns a completed task, so host startup never waits on the resume
    /// check; the token is not used.
    /// </summary>
    public Task StartAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogTrace("Check if the bulk uploader needs to resume");
            // The timer fires once, 10 seconds after start, which gives the Electron window time to
            // exist before IPC messages are sent.
            _timer.Interval = 10000; // 10 seconds
            _timer.AutoReset = false;
            // CheckForResumeOnStart catches the exceptions from its resume work itself, so those
            // failures are shown in the window and logged rather than leaving this timer callback.
            _timer.Elapsed += async (_, _) => { await CheckForResumeOnStart(); };
            _timer.Enabled = true;
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, $"Error starting the bulk uploader service");
            throw;
        }
    }

    /// <summary>
    /// Only disables the timer; a tick that is already running is neither awaited nor cancelled.
    /// CheckForResumeOnStart also calls this at its end.
    /// </summary>
    public Task StopAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogTrace("Stopping bulk uploader resume loop");
            if (_timer != null) _timer.Enabled = false;
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, $"Error stopping the bulk uploader loop");
            throw;
        }
    }

    public void Dispose()
    {
        _logger.LogTrace("Disposing of {service}", nameof(BulkUploadCatalogueService));
        _timer?.Dispose();
    }

    public void ShowLogMessage(string logMessage)
    {
        try
        {
            // First() throws when no browser window exists yet; the catch turns that into a log
            // entry, so callers never see the failure. The same holds for the other two senders
            // below.
            BrowserWindow window = Electron.WindowManager.BrowserWindows.First();
            Electron.IpcMain.Send(window, "bulk-upload-update-log-message", logMessage);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error handling bulk-upload-update-log-message event");
        }
    }

    public void ShowErrorMessage(string errorMessage)
    {
        try
        {
            BrowserWindow window = Electron.WindowManager.BrowserWindows.First();
            Electron.IpcMain.Send(window, "bulk-upload-update-error-message", errorMessage);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error handling bulk-upload-update-error-message event");
        }
    }

    public void SendNewestCsv(string csv)
    {
        try
        {
            BrowserWindow window = Electron.WindowManager.BrowserWindows.First();
            Electron.IpcMain.Send(window, "bulk-upload-send-newest-csv", csv);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error handling bulk-upload-send-newest-csv event");
        }

    }

    /// <summary>
    /// Marks which CSV rows become models and queues them; the upload itself is started by the file
    /// sync service. For each row the path is rebuilt from the settings directory, and rows that
    /// are missing on disk, unnamed, hidden, or neither geometry nor a folder are skipped.
    /// </summary>
    public async Task UploadAndCreateModel(List<BulkUploadCatalogueCsv> records, User user, UserSettings userSettings)
    {
        _fileSyncService.SetCurrentCsv(records);
        List<string> validFilePaths = new();

        // Handle a single file
        for (int i = 0; i < records.Count; i++)
        {
            // Example: directory "C:\Models" with relative path "Dragons" gives
            // "C:\Models\Dragons". FilePath is set on every record, including the rows skipped
            // below.
            string currentPath = Path.Join(userSettings.BulkUploadDirectory, records[i].RelativeFilePath);
            records[i].FilePath = currentPath;

            // A filler row from the category column has an empty RelativeFilePath, so its path is
            // the directory itself, which exists; such a row is dropped by the empty name check
            // that follows.
            if (!_fileSystem.Directory.Exists(currentPath) && !_fileSystem.File.Exists(currentPath))
            {
                continue;
            }
            // GenerateCsv gives a default name only to top-level entries. Files inside a model's
            // folder are therefore left out here unless the user names them.
            if (records[i].ModelName == null || records[i].ModelName == string.Empty)
            {
                continue;
            }

            FileAttributes attributes = File.GetAttributes(currentPath);
            if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                continue;
            }

            // Folders and files classed as geometry are the only entries that become models; a
            // named file of any other type is skipped without a message.
            if (_supportedFileTypeHelpers.GetFileType(currentPath) == FileType.Geo || attributes.HasFlag(FileAttributes.Directory))
            {
                validFilePaths.Add(currentPath);
                // The resume entry is written before anything is queued, so a restart during the
                // upload can still find the path.
                await _bulkUploadResumeRepository.Add(new BulkUploadResume()
                {
                    UserId = user.Id,
                    FilePath = currentPath
                });
                continue;
            }
        }

        // The model count is set before any model is queued.
        _fileSyncService.SetBulkUploadModelCount(validFilePaths.Count);

        foreach (string filePath in validFilePaths)
        {
            _fileSyncService.AddModelToBeSynced(filePath, false);
        }

        // When nothing was queued the button is enabled again here; when models were queued this
        // method leaves the button as it is.
        if (!validFilePaths.Any())
        {
            _fileSyncService.EnableUploadButton();
        }

        // Let the FileSyncService handle uploading the files
        // "If the queue does not have any jobs, this service will allow the queue to resume uploading if the user has not specified any individual files to add"
        return;
    }

    /// <summary>
    /// Matches ignoring case under the current culture and returns the set's own spelling, for
    /// example "home/pets" gives "Home/Pets". Null or unknown input returns null.
    /// </summary>
    public string? IsCategoryValid(string? category)
    {
        IEnumerable<string> result = from f in _validCategories
                                     where f.Equals(category, StringComparison.CurrentCultureIgnoreCase)
                                     select f;
        return result.FirstOrDefault();
    }

    /// <summary>
    /// A CSV counts as a catalogue version only when a whole number follows the
    /// "GarrinexBulkUpload-v" prefix; a renamed copy such as "GarrinexBulkUpload-v3 - Copy.csv" does not.
    /// </summary>
    public static bool IsVersionedCsv(string path) =>
        int.TryParse(Path.GetFileNameWithoutExtension(path)["GarrinexBulkUpload-v".Length..], out _);

    /// <summary>
    /// Merges the newest earlier CSV with a fresh listing of the directory and writes it out as the
    /// next version. It returns the separator followed by the new file name, which is a path
    /// relative to the bulk upload directory.
    /// </summary>
    public string GenerateCsv(UserSettings userSettings)
    {
        ShowLogMessage("Generating CSV...");

        // Only top-level CSVs whose suffix parses as an int are counted. The same filter
        // guarantees that int.Parse in the loop below succeeds.
        List<string> files = _fileSystem.Directory.EnumerateFileSystemEntries(userSettings.BulkUploadDirectory, "GarrinexBulkUpload-v*.csv", SearchOption.TopDirectoryOnly).Where(IsVersionedCsv).ToList();

        bool noPreviousCsv = !files.Any();

        List<BulkUploadCatalogueCsv> attributePerRelativeFilePath = new();
        // Start the version at 1 if there's no previous csv
        int version = noPreviousCsv ? 1 : 0;

        // Versions are compared as numbers: with v2, v9 and v12 present, v12 is read and v13 is
        // written, whereas text order would have picked v9.
        if (!noPreviousCsv)
        {
            foreach (string file in files)
            {
                // The version is the text between the first "GarrinexBulkUpload-v" prefix match and
                // the last ".csv". "GarrinexBulkUpload-v12.csv" gives 12. A name such as
                // "GarrinexBulkUpload-vX.csv" was left out of the list above, as it is no version.
                int startStringIndex = file.IndexOf("GarrinexBulkUpload-v") + "GarrinexBulkUpload-v".Length;
                int endStringIndex = file.LastIndexOf(".csv");
                string versionText = file[startStringIndex..endStringIndex];

                int current = int.Parse(versionText);
                if (current > version)
                {
                    version = current;
                }
            }

            using StreamReader reader = new(Path.Join(userSettings.BulkUploadDirectory, $"GarrinexBulkUpload-v{version}.csv"));
            // Setting these handlers to null stops CsvHelper from throwing when a property has no
            // column in the header or a row is short, so hand-edited CSVs still load and their
            // missing fields keep defaults.
            CsvConfiguration config = new(CultureInfo.InvariantCulture)
            {
                HeaderValidated = null,
                MissingFieldFound = null
            };
            using CsvReader csvRead = new(reader, config, false);
            // ToList reads every row while the reader is still open; the using declarations close
            // the file when the method ends.
            attributePerRelativeFilePath = csvRead.GetRecords<BulkUploadCatalogueCsv>().ToList();
            _logger.LogInformation("Processing csv done");

            // Increment version number
            version++;
        }

        // Get all the files that are in the BulkUploadDirectory
        List<string> filesInDirectory = _fileSystem.Directory.EnumerateFileSystemEntries(userSettings.BulkUploadDirectory, "*", SearchOption.AllDirectories).ToList();
        // Sort the list of files
        filesInDirectory.Sort();

        // The listing is sorted with the default string comparer, so a folder's row comes ahead of
        // the rows for its contents, since a prefix sorts first. Folders and the catalogue CSVs in
        // the root are listed too, and each one becomes a row.
        List<BulkUploadCatalogueCsv> results = new();
        // Set the column count starting at 0
        int columnCount = 0;
        foreach (string file in filesInDirectory)
        {
            try
            {
                // An entry whose attributes cannot be read is skipped in the same way as a hidden
                // one.
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden) continue;
            }
            catch { continue; }

            string relativeFilePath = Path.GetRelativePath(userSettings.BulkUploadDirectory, file);
            Dictionary<string, string> segments = new();
            // Example: "Dragons\red.stl" on Windows gives FilePath0 "Dragons" and FilePath1
            // "red.stl".
            string[] splitPath = relativeFilePath.Split(Path.DirectorySeparatorChar);

            for (int i = 0; i < splitPath.Length; i++)
            {
                segments.Add("FilePath" + i, splitPath[i]);
            }

            // Update the column count if the current result number is greater than itself
            if (columnCount < splitPath.Length)
            {
                // columnCount ends as the part count of the deepest path, and every output row
                // gets that many FilePath columns, with blanks where a path is shorter.
                columnCount = splitPath.Length;
            }

            string? modelName = string.Empty;
            // Only a top-level entry gets its own name as the default model name; deeper entries
            // default to empty, which keeps them from being queued as separate models.
            string? defaultModelName = segments.Count == 1 ? segments["FilePath0"] : string.Empty;
            if (!noPreviousCsv)
            {
                // Rows are matched on the exact relative path string, so a renamed or moved entry
                // finds no row and starts from defaults. FirstOrDefault gives null when nothing
                // matches, and only that case falls back to the default.
                modelName = (from p in attributePerRelativeFilePath where p.RelativeFilePath == relativeFilePath select p.ModelName).FirstOrDefault();
                if (modelName == null)
                {
                    modelName = defaultModelName;
                }
            }
            else
            {
                modelName = defaultModelName;
            }

            // With an earlier CSV, each field is taken from the first row with the same relative
            // path, or is null when none matches. Without an earlier CSV, each field is an empty
            // string.
            results.Add(new BulkUploadCatalogueCsv()
            {
                RelativeFilePath = relativeFilePath,
                FilePathSegments = segments,
                ModelName = modelName,
                Description = !noPreviousCsv ? (from p in attributePerRelativeFilePath where p.RelativeFilePath == relativeFilePath select p.Description).FirstOrDefault() : string.Empty,
                Tags = !noPreviousCsv ? (from p in attributePerRelativeFilePath where p.RelativeFilePath == relativeFilePath select p.Tags).FirstOrDefault() : string.Empty,
                Category = !noPreviousCsv ? (from p in attributePerRelativeFilePath where p.RelativeFilePath == relativeFilePath select p.Category).FirstOrDefault() : string.Empty,
                SecondaryCategory = !noPreviousCsv ? (from p in attributePerRelativeFilePath where p.RelativeFilePath == relativeFilePath select p.SecondaryCategory).FirstOrDefault() : string.Empty
            });
        }

        // ExpandoObject rows let the number of FilePath columns follow the depth found above.
        List<dynamic> bulkUploadCsv = new();
        List<string> sortedCategories = _validCategories.ToList();
        sortedCategories.Sort();
        // Example: 5 entries and a longer category list give one row per category, and rows past
        // the fifth have empty file columns.
        int maxRows = results.Count > sortedCategories.Count ? results.Count : sortedCategories.Count;
        for (int i = 0; i < maxRows; i++)
        {
            // Every row gets the same keys in the same order. CsvHelper takes the header of
            // dynamic records from the first one, so a differing row would fall out of line with
            // it.
            IDictionary<string, object?> row = new ExpandoObject();
            row.Add("RelativeFilePath", results.ElementAtOrDefault(i) != null ? results[i].RelativeFilePath : string.Empty);
            for (int column = 0; column < columnCount; column++)
            {
                row.Add("FilePath" + column, results.ElementAtOrDefault(i) != null ? results[i].FilePathSegments.GetValueOrDefault("FilePath" + column, string.Empty) : string.Empty);
            }
            row.Add("ModelName", results.ElementAtOrDefault(i) != null ? results[i].ModelName : string.Empty);
            row.Add("Description", results.ElementAtOrDefault(i) != null ? results[i].Description : string.Empty);
            row.Add("Tags", results.ElementAtOrDefault(i) != null ? results[i].Tags : string.Empty);
            row.Add("Category", results.ElementAtOrDefault(i) != null ? results[i].Category : string.Empty);
            row.Add("SecondaryCategory", results.ElementAtOrDefault(i) != null ? results[i].SecondaryCategory : string.Empty);

            // Leave a column between the csv and category choices for searching in CSVs
            row.Add(string.Empty, string.Empty);
            // This column lists the sorted categories one per row, independent of the file in that
            // row, as a reference while editing.
            row.Add("Category Options", sortedCategories.ElementAtOrDefault(i) != null ? sortedCategories[i] : string.Empty);

            bulkUploadCsv.Add(row);
        }

        using StreamWriter writer = new(Path.Join(userSettings.BulkUploadDirectory, $"GarrinexBulkUpload-v{version}.csv"));
        using CsvWriter csv = new(writer, CultureInfo.InvariantCulture, false);
        // StreamWriter replaces any existing file of that name. The writers are flushed and closed
        // when the method returns.
        csv.WriteRecords(bulkUploadCsv);

        // The same version number read or computed above names both the file written and the value
        // returned.
        return $"{Path.DirectorySeparatorChar}GarrinexBulkUpload-v{version}.csv";
    }

    /// <summary>
    /// Runs once from the timer tick. It finds the newest versioned CSV, cleans its categories,
    /// then compares the user's resume entries with the CSV. Entries with no matching row are
    /// deleted, and entries that still qualify are counted and queued again.
    /// </summary>
    private async Task CheckForResumeOnStart()
    {
        try
        {
            _logger.LogTrace("Beginning CheckForResumeOnStart for bulk uploader");
            // The upload button is disabled for the check and enabled again in the finally block,
            // which leaves it disabled while models are queued or being uploaded.
            _fileSyncService.DisableUploadButton();
            User? user = _userRepository.GetCurrentUser();

            if (user == null)
            {
                _logger.LogTrace("No user is logged in to bulk upload, skipping");
                return;
            }

            UserSettings? userSettings = _userSettingsRepository.GetUserSettings(user);

            if (userSettings == null || string.IsNullOrEmpty(userSettings.BulkUploadDirectory))
            {
                _logger.LogTrace("User does not have a bulk upload directory configured, skipping");
                return;
            }



            // This uses the same filter as GenerateCsv, so the int.Parse calls below cannot fail.
            List<string> files = _fileSystem.Directory.EnumerateFileSystemEntries(userSettings.BulkUploadDirectory, "GarrinexBulkUpload-v*.csv", SearchOption.TopDirectoryOnly).Where(IsVersionedCsv).ToList();

            if (!files.Any())
            {
                _logger.LogTrace("No csv found to resume, skipping");
                return;
            }

            int version = 0;
            foreach (string file in files)
            {
                int startStringIndex = file.IndexOf("GarrinexBulkUpload-v") + "GarrinexBulkUpload-v".Length;
                int endStringIndex = file.LastIndexOf(".csv");
                string versionText = file[startStringIndex..endStringIndex];

                int current = int.Parse(versionText);
                if (current > version)
                {
                    version = current;
                }
            }

            List<BulkUploadCatalogueCsv> newestCsvRecords = new();
            // A CSV that is locked open in another program surfaces as an IOException, which is
            // handled by the first catch below.
            using (StreamReader reader = new(Path.Join(userSettings.BulkUploadDirectory, $"GarrinexBulkUpload-v{version}.csv")))
            {
                CsvConfiguration config = new(CultureInfo.InvariantCulture)
                {
                    HeaderValidated = null,
                    MissingFieldFound = null
                };
                using (CsvReader csvRead = new(reader, config, false))
                {
                    newestCsvRecords = csvRead.GetRecords<BulkUploadCatalogueCsv>().ToList();

                    // Check if the categories in the csv are valid, if not set them empty. If we had a custom bulk upload csv, we need to fix it
                    for (int i = 0; i < newestCsvRecords.Count; i++)
                    {
                        // Unknown categories are cleared. A secondary category is kept only when
                        // both it and the primary are valid: primary "Art/Other" with secondary
                        // "bogus" keeps only the primary, and primary "bogus" with secondary
                        // "Home/Pets" clears both.
                        newestCsvRecords[i].Category = IsCategoryValid(newestCsvRecords[i].Category) ?? string.Empty;
                        // Also set secondary category empty if category is empty
                        newestCsvRecords[i].SecondaryCategory = newestCsvRecords[i].Category != string.Empty && IsCategoryValid(newestCsvRecords[i].SecondaryCategory) != null ? IsCategoryValid(newestCsvRecords[i].SecondaryCategory) : string.Empty;
                        // Paths are rebuilt with the same Path.Join form used when the resume
                        // entries were stored, so the string comparisons below can match.
                        newestCsvRecords[i].FilePath = Path.Join(userSettings.BulkUploadDirectory, newestCsvRecords[i].RelativeFilePath);
                    }
                    _logger.LogInformation("Processing csv done");

                    // Load up the resume list
                    List<BulkUploadResume> resumeList = await _bulkUploadResumeRepository.GetBulkUploadResume(user.Id);

                    // If resume list has models
                    if (resumeList.Any())
                    {
                        // The CSV is handed to the file sync service only when there is something
                        // to resume.
                        _fileSyncService.SetCurrentCsv(newestCsvRecords);
                        List<string> resumeFilePaths = new();
                        resumeList.ForEach(f =>
                        {
                            resumeFilePaths.Add(f.FilePath);
                        });
                        // A HashSet means a path listed more than once in the resume entries is
                        // queued and counted only once.
                        HashSet<string> validFilePaths = new();

                        for (int i = 0; i < resumeFilePaths.Count; i++)
                        {
                            // Remove any resume models that do not match in the csv
                            if ((from f in newestCsvRecords where Path.Join(userSettings.BulkUploadDirectory, f.RelativeFilePath) == resumeFilePaths[i] select f).FirstOrDefault() == null)
                            {
                                // The entry is dropped when no CSV row has this path, for example
                                // after the bulk upload directory setting changed. The checks
                                // below still run, but the name lookup then finds nothing and the
                                // path is skipped.
                                await _bulkUploadResumeRepository.Delete(new BulkUploadResume()
                                {
                                    UserId = user.Id,
                                    FilePath = resumeFilePaths[i]
                                });
                            }

                            // A path that is in the CSV but missing on disk is neither queued nor
                            // deleted here.
                            if (_fileSystem.Directory.Exists(resumeFilePaths[i]) || _fileSystem.File.Exists(resumeFilePaths[i]))
                            {

                                // The name comes from the current CSV, so a row the user has since
                                // cleared is skipped while its resume entry is kept.
                                string? modelName = (from f in newestCsvRecords where Path.Join(userSettings.BulkUploadDirectory, f.RelativeFilePath) == resumeFilePaths[i] select f.ModelName).FirstOrDefault();
                                // Check if model name is valid
                                if (modelName == null || modelName == string.Empty)
                                {
                                    continue;
                                }

                                FileAttributes attributes = File.GetAttributes(resumeFilePaths[i]);
                                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                                {
                                    continue;
                                }

                                if (_supportedFileTypeHelpers.GetFileType(resumeFilePaths[i]) == FileType.Geo || attributes.HasFlag(FileAttributes.Directory))
                                {
                                    validFilePaths.Add(resumeFilePaths[i]);
                                    await _bulkUploadResumeRepository.Add(new BulkUploadResume()
                                    {
                                        UserId = user.Id,
                                        FilePath = resumeFilePaths[i]
                                    });
                                    continue;
                                }
                            }
                        }

                        // The count and queueing follow the same order as in UploadAndCreateModel:
                        // the count is set first, then each path is queued.
                        _fileSyncService.SetBulkUploadModelCount(validFilePaths.Count);
                        foreach (string filePath in validFilePaths)
                        {
                            _fileSyncService.AddModelToBeSynced(filePath, false);
                        }
                        if (!validFilePaths.Any())
                        {
                            _fileSyncService.EnableUploadButton();
                        }

                        // Let the FileSyncService handle uploading the files since it may be in the middle of uploading a different models files
                        // "If the queue does not have any jobs, this service will allow the queue to resume uploading if the user has not specified any individual files to add"
                    }
                    else
                    {
                        _logger.LogTrace("No files to resume, skipping");
                    }
                }
            }
        }
        catch (IOException)
        {
            // Any IOException during the resume ends up here, not only a locked file. It is shown
            // to the user but is neither logged nor recorded in analytics.
            ShowErrorMessage("There was an error accessing the CSV. Please close other programs accessing it.");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error while resuming bulk upload.");
            ShowErrorMessage("Unexpected error while resuming bulk upload.");
            _fileSyncAnalyticsService.RecordBulkUploadResumeFailedEvent(e);
        }
        finally
        {
            // This runs on every path out of the try block, early returns included, so the button
            // is enabled again after each check.
            _fileSyncService.EnableUploadButton();
            // The resume check is a one-shot: the first tick, successful or failed, is the only
            // one. This also holds on the early returns for no user, no directory or no CSV, so a
            // user who logs in or sets a directory later gets no resume check until the service
            // is started again.
            await StopAsync(new CancellationToken(true));
        }

        // This trace is reached only when the try block finishes or an exception is caught; the
        // early returns skip it.
        _logger.LogTrace("Ending CheckForResumeOnStart for bulk uploader");
        return;
    }
}
