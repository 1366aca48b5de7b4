// ReSharper disable UnusedAutoPropertyAccessor.Global
using System.Runtime.CompilerServices;
using Humanizer;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class AnalyticExportApplicationData : AnalyticData
{
    [JsonProperty("total_sims_count")]
    public int TotalSimsCount { get; set; }

    [JsonIgnore]
    private string _exportType;

    [JsonProperty("export_type")]
    public string ExportType
    {
        // Returns the stored value passed through Humanizer in title case, so "add_students" reads
        // as "Add Students"; null stays null, and Newtonsoft serializes this transformed text, not
        // the raw value.
        get => _exportType?.Humanize(LetterCasing.Title);
        set
        {
            _exportType = value;
            OnPropertyChanged();
        }
    }

    [JsonProperty("export_url")]
    public string ExportUrl { get; set; }
}
