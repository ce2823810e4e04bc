/*
 * App settings read from JSON with camelCase names; debug mode stays off unless set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenviRen.Models.AppOptions;

public class AppOptions
{


    [JsonProperty("isDebugModeEnabled")] public bool IsDebugModeEnabled { get; set; } = false;
    [JsonProperty("supportedFileTypes")] public List<string> SupportedFileTypes { get; set; }
}
