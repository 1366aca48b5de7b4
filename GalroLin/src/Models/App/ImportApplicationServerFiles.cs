/*
 * Paged server listing for application imports; each file's data deserializes into
 * import-application analytics with per-field error counters.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class ImportApplicationServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<ImportApplicationServerFile> Files { get; set; }
}

public class ImportApplicationServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticImportApplicationData Data { get; set; }
}
