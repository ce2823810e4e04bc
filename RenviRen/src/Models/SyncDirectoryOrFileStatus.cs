/*
 * Tree node for the sync status view: a directory or file with its name, path, visibility and
 * status text. A directory holds child nodes of the same type, so one root can describe a whole
 * folder tree. Children is not initialized here and stays null until it is set.
 */
using Newtonsoft.Json;

namespace RenviRen.Models;

public class SyncDirectoryOrFileStatus
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("path")]
    public string Path { get; set; }

    [JsonProperty("isPublic")]
    public bool IsPublic { get; set; }

    [JsonProperty("status")] 
    public string Status { get; set; }

    [JsonProperty("hasParent")]
    public bool HasParent { get; set; }

    [JsonProperty("children")] 
    public List<SyncDirectoryOrFileStatus> Children { get; set; }

    [JsonProperty("isFolder")]
    public bool IsFolder { get; set; }

}
