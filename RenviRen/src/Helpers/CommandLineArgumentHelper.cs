/*
 * Reads four boolean command-line switches through Electron, and each is false when its switch is
 * absent. The two delegate fields do the actual lookups; being public and static, they can be
 * reassigned to replace Electron for every getter.
 */
using System.Threading.Tasks;
using ElectronNET.API;

namespace RenviRen.Helpers;

public static class CommandLineArgumentHelper
{
    private const string DebugModeFlag = "debug-mode";
    private const string ShowMenuFlag = "show-menu";
    private const string HiddenFlag = "hidden";
    private const string DisableAutoHideFlag = "disable-auto-hide";
    
    
    public static Task<bool> GetDebugModeValueAsync() => GetSwitchValue(DebugModeFlag);
    public static Task<bool> GetShowMenuValueAsync() => GetSwitchValue(ShowMenuFlag);
    public static Task<bool> GetHiddenAsync() => GetSwitchValue(HiddenFlag);
    public static Task<bool> GetDisableAutoHideAsync() => GetSwitchValue(DisableAutoHideFlag);

    private static async Task<bool> GetSwitchValue(string switchName)
    {
        var hasSwitchValue = await HasSwitchValueInternalTestingOnly(switchName);
        if (hasSwitchValue)
        {
            var switchValue = await GetSwitchValueInternalTestingOnly(switchName);
            // bool.Parse accepts only "true" or "false" in any letter case, so any other value
            // throws FormatException.
            return bool.Parse(switchValue);
        }

        return false;
    }

    public static Func<string, Task<bool>> HasSwitchValueInternalTestingOnly = switchName => Electron.App.CommandLine.HasSwitchAsync(switchName);
    public static Func<string, Task<string>> GetSwitchValueInternalTestingOnly = switchName => Electron.App.CommandLine.GetSwitchValueAsync(switchName);
}
