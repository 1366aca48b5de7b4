/*
 * Paging header and file entry shared by the server listings; each typed listing extends these
 * with its own files list whose entries hold a typed data field.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class BaseServerFiles
{
    [JsonProperty("total_number")]
    public int TotalNumber { get; set; }

    /// <summary>
    /// Page numbers arrive as strings while TotalNumber is an int, so callers must parse TotalPage
    /// and CurrentPage before any paging arithmetic.
    /// </summary>
    [JsonProperty("total_page")]
    public string TotalPage { get; set; }

    [JsonProperty("current_page")]
    public string CurrentPage { get; set; }
}

public class ServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<ServerFile> Files { get; set; }
}

public class ServerFile : BaseModel
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("created_at")]
    public System.DateTime CreatedAt { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    [JsonProperty("staff_name")]
    public string StaffName { get; set; }

    [JsonProperty("group")]
    public string Group { get; set; }
}
