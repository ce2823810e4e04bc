/*
 * Pairs two strings, written to JSON under the names scan and overlay.
 */
using Newtonsoft.Json;
namespace TortaRia.FileUpload.RequestModels;
public class UpdateGarrinexComparisonOptions
{
[JsonProperty("scan")]
    public string Scan { get; set; }

    [JsonProperty("overlay")]
    public string Overlay { get; set; }


}
