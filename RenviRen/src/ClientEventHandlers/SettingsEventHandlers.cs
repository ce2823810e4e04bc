/*
 * Registers Electron IPC listeners for the settings screen: one validates and saves the folder
 * settings, and four open a native folder picker and send the chosen path back to the renderer.
 * Every handler replies to the first browser window on a matching "-successful" or "-failed"
 * channel. Each handler catches its own exceptions, logs them and tries to send the failure reply.
 * Saving rejects a root bulk upload folder and any folders that coincide or nest, stores the
 * settings under the current user, then echoes them back as JSON. Nothing is registered unless
 * CreateHandlers runs while Electron is active.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenviRen.Helpers;
using RenviRen.Models.Settings;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.ClientEventHandlers;

/// <summary>
/// Stateless apart from its injected dependencies, which the registered lambdas capture, so the
/// repositories stay in use for as long as the listeners exist.
/// </summary>
public class SettingsEventHandlers
{
    private readonly ILogger<SettingsEventHandlers> _logger;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly IUserRepository _userRepository;

    /// <summary>
    /// Only stores the dependencies; no listener exists until CreateHandlers is called.
    /// </summary>
    public SettingsEventHandlers(
        ILogger<SettingsEventHandlers> logger,
        IUserSettingsRepository userSettingsRepository,
        IUserRepository userRepository
    )
    {
        _logger = logger;
        _userSettingsRepository = userSettingsRepository;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Outside an Electron host this returns without registering anything, so renderer requests on
    /// these channels get no reply. The four picker handlers differ only in their channel names and
    /// local variable names.
    /// </summary>
    public void CreateHandlers()
    {
        if (HybridSupport.IsElectronActive)
        {
            Electron.IpcMain.On(
                "settings-save",
                (args) =>
                {
                    try
                    {
                        // If the payload is not a JSON object the cast yields null and the next
                        // line throws; the catch block then answers with a settings-save-failed
                        // that carries no message.
                        var argsAsJObject = args as JObject;
                        var settingsModel = argsAsJObject.ToObject<SaveSettingsRequest>();
                        // All replies go to the first window; if none is open, First() throws and
                        // the catch block handles it.
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();

                        // not letting them save "root" folders
                        if (!string.IsNullOrWhiteSpace(settingsModel.BulkUploadDirectory))
                        {
                            // A root path such as "C:\" or "/" has no parent, which is how a root
                            // folder is detected here. Only the bulk upload path gets this check,
                            // and an empty or whitespace path skips it. A path that DirectoryInfo
                            // cannot parse throws into the catch block.
                            var bulkUploadDirectoryInfo = new DirectoryInfo(
                                settingsModel.BulkUploadDirectory
                            );
                            if (bulkUploadDirectoryInfo.Parent == null)
                            {
                                Electron.IpcMain.Send(
                                    mainWindow,
                                    "settings-save-failed",
                                    "The bulk upload folder chosen cannot be a root directory. Please choose another folder."
                                );
                                // Returning here means nothing is saved and the overlap check
                                // never runs.
                                return;
                            }
                        }

                        // The identifiers are the words shown to the user. For example, a clash
                        // between the first two entries reads "The private folder cannot be the
                        // same as the public folder". All five paths are passed, including empty
                        // ones, and the helper decides how those count.
                        var directoriesToCalculateOverlapBetweenModel = new List<Helpers.Models.DirectoryToCalculateOverlap>()
                        {
                            new Helpers.Models.DirectoryToCalculateOverlap()
                            {
                                DirectoryIdentifier = "private",
                                DirectoryPath = settingsModel.PrivateDirectory
                            },
                            new Helpers.Models.DirectoryToCalculateOverlap()
                            {
                                DirectoryIdentifier = "public",
                                DirectoryPath = settingsModel.PublicDirectory
                            },
                            new Helpers.Models.DirectoryToCalculateOverlap()
                            {
                                DirectoryIdentifier = "downloads",
                                DirectoryPath = settingsModel.DownloadsDirectory
                            },
                            new Helpers.Models.DirectoryToCalculateOverlap()
                            {
                                DirectoryIdentifier = "bulkupload",
                                DirectoryPath = settingsModel.BulkUploadDirectory
                            },
                            new Helpers.Models.DirectoryToCalculateOverlap()
                            {
                                DirectoryIdentifier = "bulkUploadCSV",
                                DirectoryPath = settingsModel.BulkUploadCSV
                            }
                        };

                        // The result is a sequence of overlap records, each naming two of the
                        // entries above with flags that say how they relate. An empty sequence
                        // means no conflict.
                        var overlapInformation =
                            FileHelpers.CalculateOverlapBetweenFolders(
                                directoriesToCalculateOverlapBetweenModel
                            );
                        // Only the first record is examined. A user with several conflicts sees
                        // them one save at a time, and this check for identical folders takes
                        // precedence over the subfolder check below for that record.
                        if (
                            overlapInformation.Count() > 0
                            && overlapInformation.First().AreTheSame
                        )
                        {
                            var directoryOverlapModel = overlapInformation.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-save-failed",
                                $"The {directoryOverlapModel.Directory1.DirectoryIdentifier} folder cannot be the same as the {directoryOverlapModel.Directory2.DirectoryIdentifier} folder"
                            );
                            return;
                        }
                        // The message names Directory1 as the subfolder of Directory2, so the
                        // order of the pair in the helper's record decides the wording.
                        if (
                            overlapInformation.Count() > 0
                            && overlapInformation.First().OneIsSubdirectoryOfTwo
                        )
                        {
                            var directoryOverlapModel = overlapInformation.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-save-failed",
                                $"The {directoryOverlapModel.Directory1.DirectoryIdentifier} folder cannot be a subfolder of the {directoryOverlapModel.Directory2.DirectoryIdentifier} folder"
                            );
                            return;
                        }
                        // Reaching this point with a non-empty result means the first record is
                        // neither identical nor nested. It is treated as an error: the throw lands
                        // in the catch block, which logs it and sends a settings-save-failed with
                        // no message.
                        if (overlapInformation.Count() > 0)
                        {
                            throw new InvalidOperationException(
                                "Something went wrong calculating folder overlap."
                            );
                        }
                        // Saves only after every check above has passed. The user id comes from
                        // the current user at save time, and a failure there or in the repository
                        // goes to the catch block without sending a success reply.
                        _userSettingsRepository.SaveUserSettings(
                            new EvvoVex.Models.UserSettings()
                            {
                                UserId = _userRepository.GetCurrentUser().Id,
                                PrivateSyncDirectory = settingsModel.PrivateDirectory,
                                PublicSyncDirectory = settingsModel.PublicDirectory,
                                DownloadsDirectory = settingsModel.DownloadsDirectory,
                                BulkUploadDirectory = settingsModel.BulkUploadDirectory,
                                BulkUploadCSV = settingsModel.BulkUploadCSV,
                            },
                            false
                        );
                        // The reply is built from the values the renderer sent, not read back from
                        // the repository. It maps the repository's PrivateSyncDirectory and
                        // PublicSyncDirectory names back to the renderer-facing PrivateDirectory
                        // and PublicDirectory names.
                        Electron.IpcMain.Send(
                            mainWindow,
                            "settings-save-successful",
                            JsonConvert.SerializeObject(
                                new Models.Settings.UserSettings()
                                {
                                    PrivateDirectory = settingsModel.PrivateDirectory,
                                    PublicDirectory = settingsModel.PublicDirectory,
                                    DownloadsDirectory = settingsModel.DownloadsDirectory,
                                    BulkUploadDirectory = settingsModel.BulkUploadDirectory,
                                    BulkUploadCSV = settingsModel.BulkUploadCSV,
                                }
                            )
                        );
                    }
                    catch (Exception ex)
                    {
                        // The failure reply below sends no message, so the logged exception is the
                        // only record of the cause.
                        _logger.LogError(ex, $"Error handling settings-save event");
                        // Sending can fail too, for example when no window exists, which also
                        // makes First() throw. This inner try keeps that second failure from
                        // escaping the listener.
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "settings-save-failed");
                        }
                        catch (Exception sendException)
                        {
                            _logger.LogError(
                                sendException,
                                $"Error sending settings-save-failed event"
                            );
                        }
                    }
                }
            );

            // The lambda is async so it can await the dialog. Its own try/catch handles failures
            // that happen after the await.
            Electron.IpcMain.On(
                "settings-choose-private-sync-directory",
                async (args) =>
                {
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Restricting the dialog to openDirectory makes it pick folders only. The
                        // result is forwarded unchanged, so the renderer must cope with a
                        // cancelled dialog and take the path out of the result itself.
                        var privateFolderDirectory = await Electron.Dialog.ShowOpenDialogAsync(
                            mainWindow,
                            new OpenDialogOptions
                            {
                                Properties = [OpenDialogProperty.openDirectory]
                            }
                        );
                        // The picked folder is only sent back here and is not validated or stored.
                        // Root and overlap checks happen only when the renderer later sends
                        // settings-save.
                        Electron.IpcMain.Send(
                            mainWindow,
                            "settings-choose-private-sync-directory-successful",
                            privateFolderDirectory
                        );
                    }
                    catch (Exception ex)
                    {
                        // The failure reply carries no payload, so the renderer only learns that
                        // picking failed.
                        _logger.LogError(
                            ex,
                            $"Error handling settings-choose-private-sync-directory event"
                        );
                        // As in the save handler, this guards against the failure reply itself
                        // throwing.
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-choose-private-sync-directory-failed"
                            );
                        }
                        catch (Exception sendException)
                        {
                            _logger.LogError(
                                sendException,
                                $"Error sending settings-choose-private-sync-directory-failed event"
                            );
                        }
                    }
                }
            );

            // Identical to the private picker except for its channel names. The renderer tells the
            // pickers apart only by channel.
            Electron.IpcMain.On(
                "settings-choose-public-sync-directory",
                async (args) =>
                {
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Folder-only dialog, attached to the first window like every other reply
                        // here.
                        var publicFolderDirectory = await Electron.Dialog.ShowOpenDialogAsync(
                            mainWindow,
                            new OpenDialogOptions()
                            {
                                Properties = [OpenDialogProperty.openDirectory]
                            }
                        );
                        // Forwards the dialog result as-is; choosing a folder does not save it.
                        Electron.IpcMain.Send(
                            mainWindow,
                            "settings-choose-public-sync-directory-successful",
                            publicFolderDirectory
                        );
                    }
                    catch (Exception ex)
                    {
                        // The error is logged before the failure reply so it is recorded even if
                        // sending fails.
                        _logger.LogError(
                            ex,
                            $"Error handling settings-choose-public-sync-directory event"
                        );
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-choose-public-sync-directory-failed"
                            );
                        }
                        catch (Exception sendException)
                        {
                            _logger.LogError(
                                sendException,
                                $"Error sending settings-choose-public-sync-directory-failed event"
                            );
                        }
                    }
                }
            );

            // Same flow for the downloads folder: pick, then forward. Checking it against the
            // other folders waits until settings-save.
            Electron.IpcMain.On(
                "settings-choose-downloads-directory",
                async (args) =>
                {
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Folder-only dialog; files cannot be chosen here.
                        var downloadsFolderDirectory = await Electron.Dialog.ShowOpenDialogAsync(
                            mainWindow,
                            new OpenDialogOptions()
                            {
                                Properties = [OpenDialogProperty.openDirectory]
                            }
                        );
                        // Forwards the selection unchanged under the downloads channel.
                        Electron.IpcMain.Send(
                            mainWindow,
                            "settings-choose-downloads-directory-successful",
                            downloadsFolderDirectory
                        );
                    }
                    catch (Exception ex)
                    {
                        // The failure reply below carries no payload, like the other pickers.
                        _logger.LogError(
                            ex,
                            $"Error handling settings-choose-downloads-directory event"
                        );
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-choose-downloads-directory-failed"
                            );
                        }
                        catch (Exception sendException)
                        {
                            _logger.LogError(
                                sendException,
                                $"Error sending settings-choose-downloads-directory-failed event"
                            );
                        }
                    }
                }
            );

            // Same flow for the bulk upload folder. A root folder can still be picked here; it is
            // rejected only when settings-save runs its root check.
            Electron.IpcMain.On(
                "settings-choose-bulk-upload-directory",
                async (args) =>
                {
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        // Folder-only dialog attached to the first window.
                        var bulkUploadFolderDirectory = await Electron.Dialog.ShowOpenDialogAsync(
                            mainWindow,
                            new OpenDialogOptions()
                            {
                                Properties = [OpenDialogProperty.openDirectory]
                            }
                        );
                        // Forwards the selection unchanged, without the root check applied at save
                        // time.
                        Electron.IpcMain.Send(
                            mainWindow,
                            "settings-choose-bulk-upload-directory-successful",
                            bulkUploadFolderDirectory
                        );
                    }
                    catch (Exception ex)
                    {
                        // Logs the error and then attempts the failure reply, as in the other
                        // handlers.
                        _logger.LogError(
                            ex,
                            $"Error handling settings-choose-bulk-upload-directory event"
                        );
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(
                                mainWindow,
                                "settings-choose-bulk-upload-directory-failed"
                            );
                        }
                        catch (Exception sendException)
                        {
                            _logger.LogError(
                                sendException,
                                $"Error sending settings-choose-bulk-upload-directory-failed event"
                            );
                        }
                    }
                }
            );
        }
    }
}
