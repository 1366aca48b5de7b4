/*
 * JSON model for one medical event, with its SIMS id, type, description and two dates. It derives
 * from BaseModelWithId rather than BaseModel.
 */
using System;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class MedicalEvent : BaseModelWithId
    {
        [JsonProperty("sims_id")]
        public int? SimsMedicalEventId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("description")]
        public string Description { get; set; }
        
        /// <summary>
        /// Both dates are nullable, so absent dates stay null.
        /// </summary>
        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }
        
        [JsonProperty("follow_up_date")]
        public DateTime? FollowUpDate { get; set; }
    }
}
