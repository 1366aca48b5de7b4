/*
 * Paged server listing for application exports, pairing the shared paging header with files whose
 * data holds export analytics.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class ExportApplicationServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<ExportApplicationServerFile> Files { get; set; }
}

public class ExportApplicationServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticExportApplicationData Data { get; set; }
}
