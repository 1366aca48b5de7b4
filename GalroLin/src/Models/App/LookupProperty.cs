/*
 * Models for lookup properties. LookupProperties is a paged result with totals and an observable
 * list, and LookupPropertiesRequest sends a plain list. Each LookupProperty names a field and
 * gives its title and its options under "lookups".
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class LookupProperties : BaseModel
    {
        [JsonProperty("total_number")]
        public int TotalNumber { get; set; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }

        /// <summary>
        /// An ObservableCollection here, while the request uses a List, so the same collection
        /// object cannot be used for both.
        /// </summary>
        [JsonProperty("properties")]
        public ObservableCollection<LookupProperty> Properties { get; set; }
    }

    public class LookupPropertiesRequest : BaseModel
    {
        [JsonProperty("properties")]
        public List<LookupProperty> Properties { get; set; }
    }

    public class LookupProperty: BaseModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Ignored by Json.NET in both directions.
        /// </summary>
        [JsonIgnore]
        public bool IsLastItem { get; set; }

        [JsonProperty("lookups")]
        public List<LookupOption> Options { get; set; }
    }
}
