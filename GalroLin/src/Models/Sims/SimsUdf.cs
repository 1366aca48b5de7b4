/*
 * JSON model for one UDF value, with its id under "sims_id", a description, a value, a domain and
 * areas. It uses snake_case keys, unlike UdfData.Udf.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.Sims
{
    public class SimsUdf : BaseModel
    {
        [JsonProperty("sims_id")]
        public string SimsUdfId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
        
        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("areas")]
        public List<string> Areas { get; set; }
    }
}
