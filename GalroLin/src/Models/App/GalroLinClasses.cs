/*
 * GalroLinClasses reads one page of class results: the total count, the total pages and the
 * classes under the "clazzs" key. The attribute must keep that key exactly as written for the
 * classes to bind.
 */
using System.Collections.ObjectModel;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class GalroLinClasses : BaseModel
    {
        [JsonProperty("total_number")] public int TotalNumber { get; set; }

        [JsonProperty("total_page")] public int TotalPage { get; set; }

        [JsonProperty("clazzs")] public ObservableCollection<GalroLinClass> Classes { get; set; }
    }
}
