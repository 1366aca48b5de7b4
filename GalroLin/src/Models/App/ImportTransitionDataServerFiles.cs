/*
 * Paged server listing for transition-data imports, whose files carry transition-import analytics
 * under the data key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class ImportTransitionDataServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<ImportTransitionDataServerFile> Files { get; set; }
}

public class ImportTransitionDataServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticImportTransitionData Data { get; set; }
}
