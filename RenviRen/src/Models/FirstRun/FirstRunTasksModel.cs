/*
 * Two first-run completion flags, auto configuration and setup dialog shown, mapped to JSON keys.
 */
using Newtonsoft.Json;

namespace RenviRen.Models.FirstRun;

public class FirstRunTasksModel
{
    [JsonProperty("isAutoConfigurationComplete")]
    public bool IsAutoConfigurationComplete { get; set; }

    [JsonProperty("isFirstTimeSetupDialogShownComplete")]
    public bool IsFirstTimeSetupDialogShownComplete { get; set; }
}
