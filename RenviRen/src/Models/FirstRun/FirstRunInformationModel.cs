/*
 * Maps the isFirstRun JSON flag onto a bool property.
 */
using Newtonsoft.Json;

namespace RenviRen.Models.FirstRun;

public class FirstRunInformationModel
{
    [JsonProperty("isFirstRun")]
    public bool IsFirstRun { get; set; }
}
