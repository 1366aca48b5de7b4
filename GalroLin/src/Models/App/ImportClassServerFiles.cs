/*
 * Paged server listing for class imports, whose files carry class-import analytics under the data
 * key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class ImportClassServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<ImportClassServerFile> Files { get; set; }
}

public class ImportClassServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticImportClassData Data { get; set; }
}
