/*
 * Brings the first app window to the front by pinning it on top, showing it, then unpinning it;
 * First() throws when no window exists.
 */
using System.Linq;
using ElectronNET.API;

namespace RenviRen.Helpers;

public static class ElectronUtils
{
    public static void SetFocusToApp()
    {
        Electron.WindowManager.BrowserWindows.First().SetAlwaysOnTop(true);
        Electron.WindowManager.BrowserWindows.First().Show();
        Electron.WindowManager.BrowserWindows.First().SetAlwaysOnTop(false);
    }
}
