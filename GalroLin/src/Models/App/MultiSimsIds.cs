/*
 * JSON shapes for a batch of records linking one id to a list of sims_id values, plus a status
 * reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class MultiSimsIds : Common.Models.BaseModel
{
    [JsonProperty("records")]
    public List<Record> Records { get; set; }
    
    public class Record : Common.Models.BaseModel
    {
        /// <summary>
        /// The JSON key is pelvania_id while the property is GalroLinId; serialization follows the
        /// attribute, so renaming the property leaves the wire format unchanged.
        /// </summary>
        [JsonProperty("pelvania_id")]
        public string GalroLinId { get; set; }

        [JsonProperty("sims_id")]
        public List<string> SimsId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class Response
    {
        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
