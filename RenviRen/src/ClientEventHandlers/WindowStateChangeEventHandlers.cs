/*
 * Registers Electron IPC and app event handlers that resize, move, hide and close the main window,
 * and that pass re-upload requests and window focus on to the sync status handlers. The two resize
 * handlers set the shared _isCompactView flag, and the blur handler reads it to decide whether to
 * hide the window. Every handler treats the first browser window as the main window. Nothing is
 * registered unless Electron is active.
 */
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RenviRen.Helpers;

namespace RenviRen.ClientEventHandlers;

public class WindowStateChangeEventHandlers 
{
    private readonly ILogger<WindowStateChangeEventHandlers> _logger;
    private readonly SyncStatusEventHandlers _syncStatusEventHandlers;
    /// <summary>
    /// Starts false, so blur never hides the window until a use-compact-window message arrives;
    /// use-full-window clears it again.
    /// </summary>
    private bool _isCompactView;

    public WindowStateChangeEventHandlers(ILogger<WindowStateChangeEventHandlers> logger, SyncStatusEventHandlers syncStatusEventHandlers)
    {
        _logger = logger;
        _syncStatusEventHandlers = syncStatusEventHandlers;
    }

    public void CreateHandlers()
    {
        _logger.LogTrace("Creating WindowStateChangeEventHandlers");
        
        if (HybridSupport.IsElectronActive)
        {
            _logger.LogTrace("Creating use-compact-window event handler");
            
            // The lambda is async, so any exception thrown after the await cannot reach the
            // caller; the try/catch is the only place such errors are handled, and here they are
            // only logged.
            Electron.IpcMain.On("use-compact-window", async (args) => 
            {
                try
                {
                    // The flag is set before any window call, so the blur handler treats the view
                    // as compact even if the resize below throws.
                    _isCompactView = true;
                    
                    _logger.LogTrace("Beginning use-compact-window event handler");
                            
                    // First() throws when there is no window; the catch below logs that exception.
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    
                    const int windowWidth = 323;
                    const int windowHeight = 498;
                            
                    var bounds = new ElectronNET.API.Entities.Rectangle
                    {
                        Width = windowWidth,
                        Height = windowHeight,
                    };
                    
                    mainWindow.SetBounds(bounds);
                    
                    var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
                    
                    // Puts the window in the bottom-right corner, 48 pixels above the bottom edge;
                    // on a 1920x1080 display it lands at x 1597, y 534.
                    mainWindow.SetPosition(primaryDisplay.Bounds.Width - windowWidth, primaryDisplay.Bounds.Height - windowHeight - 48);
                    
                    // A compact window leaves the taskbar; use-full-window restores it.
                    mainWindow.SetSkipTaskbar(true);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling use-compact-window event");
                }
            });
            
            _logger.LogTrace("Creating use-full-window event handler");
            
            Electron.IpcMain.On("use-full-window", async (args) => 
            {
                try
                {
                    _isCompactView = false;
                    
                    _logger.LogTrace("Beginning use-full-window event handler");
                            
                    const int fullWindowWidth = 800;
                    // macOS gets a 675-pixel height and other systems get 645.
                    var fullWindowHeight = OperatingSystem.IsMacOS() ? 675 : 645;
                    
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    var bounds = new ElectronNET.API.Entities.Rectangle
                    {
                        Width = fullWindowWidth,
                        Height = fullWindowHeight
                    };
                    
                    mainWindow.SetBounds(bounds);
                    
                    var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
                    // Centres the window using integer division; on a 1920x1080 display with
                    // height 645 this gives x 560 and y 217, because 217.5 is truncated.
                    mainWindow.SetPosition((primaryDisplay.Bounds.Width - fullWindowWidth) / 2, (primaryDisplay.Bounds.Height - fullWindowHeight) / 2);
                    
                    mainWindow.SetSkipTaskbar(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling use-full-window event");
                }
            });
            
            _logger.LogTrace("Creating hide-window event handler");
            
            // Hides the window without closing it, so the process keeps running.
            Electron.IpcMain.On("hide-window", (args) => 
            {
                _logger.LogTrace("Beginning hide-window event handler");
                
                try
                {
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    mainWindow.Hide();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling hide-window event");
                }
            });
            
            _logger.LogTrace("Creating app-is-ready-to-close event handler");
            
            Electron.IpcMain.On("app-is-ready-to-close", (args) => 
            {
                _logger.LogTrace("Beginning app-is-ready-to-close event handler");
                
                try
                {
                    // Ends the application with exit code 0.
                    Electron.App.Exit(0);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling app-is-ready-to-close event");
                }
            });
            
            Electron.App.BrowserWindowBlur += () =>
            {
                // A compact window hides when it loses focus, so it acts like a pop-up; macOS is
                // left out of this.
                if (_isCompactView && !OperatingSystem.IsMacOS())
                {
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    mainWindow.Hide();
                }
            };
            
            Electron.App.BrowserWindowFocus += () =>
            {
                _logger.LogInformation("BrowserWindowFocus");
                // Each time the window gains focus, deleted models are checked again.
                _syncStatusEventHandlers.CheckIfModelsDeleted();
            };
            
            _logger.LogTrace("Creating reupload-button-pressed event handler");
            
            Electron.IpcMain.On("reupload-button-pressed", async (args) => 
            {
                _logger.LogTrace("Beginning reupload-button-pressed event handler");
                
                try
                {
                    // A payload that is not a JSON object leaves json null, and the following call
                    // throws, which the catch logs; a missing string key gives null rather than an
                    // error.
                    var json = args as JObject;
                    var modelId = (long)json.GetValue("modelId");
                    var name = (string)json.GetValue("name");
                    var path = (string)json.GetValue("path");
                    var folder = (string)json.GetValue("folder");
                    await _syncStatusEventHandlers.ReuploadModel(modelId, name, path, folder);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling reupload-button-pressed event");
                }
            });
            
            // The Electron app activate event brings the application back into focus.
            Electron.App.On("activate", _ =>
            {
                ElectronUtils.SetFocusToApp();
            });
            
            _logger.LogTrace("Electron activate event set");
        }
    }
}
