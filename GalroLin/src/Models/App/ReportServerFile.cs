/*
 * Server file carrying its data as the base AnalyticData type.
 */
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class ReportServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticData Data { get; set; }
}
