/*
 * JSON shape for import-application analytics: an API call count, three per-stage result items and
 * per-field error counters; any key missing from the JSON leaves its property null or zero.
 */
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class AnalyticImportApplicationData : AnalyticData
{
    [JsonProperty("total_api_count")]
    public int TotalApiCount { get; set; }

    [JsonProperty("import_application")]
    public AnalyticImportApplication ImportApplication { get; set; }

    [JsonProperty("message_category")]
    public AnalyticApplicationMessageCategory MessageCategory { get; set; }
}

public class AnalyticImportApplication
{
    [JsonProperty("new_application")]
    public AnalyticImportApplicationItem NewApplication { get; set; }

    [JsonProperty("existing_application")]
    public AnalyticImportApplicationItem ExistingApplication { get; set; }

    [JsonProperty("existing_student")]
    public AnalyticImportApplicationItem ExistingStudent { get; set; }
}
