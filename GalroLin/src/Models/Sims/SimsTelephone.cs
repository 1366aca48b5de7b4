/*
 * JSON model for one SIMS telephone, with location, device, main and primary flags, number and
 * note.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.Sims
{
    public class SimsTelephone : BaseModel
    {
        /// <summary>
        /// PersonId and ApplicationId are ignored by Json.NET, so JSON never fills them and they
        /// never appear in the payload.
        /// </summary>
        [JsonIgnore]
        public int PersonId { get; set; }

        [JsonIgnore]
        public int ApplicationId { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; }

        [JsonProperty("main")]
        public bool? Main { get; set; }

        [JsonProperty("primary")]
        public bool? Primary { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// The key "note" maps to Notes.
        /// </summary>
        [JsonProperty("note")] 
        public string Notes { get; set; }
    }
}
