/*
 * Holds dated pupil records read from JSON: free meal periods, young carer periods and previous
 * schools. Each has nullable start and end dates, so a null or absent date stays null.
 */
using Common.Models;
using Newtonsoft.Json;
using System;

namespace GalroLin.Models.Sims
{
    public class SimsFreeMeal : BaseModel
    {
        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }
    }

    public class SimsYoungCarer : BaseModel
    {
        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }

    public class SimsSchoolHistory : BaseModel
    {
        /// <summary>
        /// School / Institute Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }
        
        /// <summary>
        /// Current is a non-nullable bool, unlike the dates, so a missing key reads as false;
        /// nothing here checks it against EndDate.
        /// </summary>
        [JsonProperty("current")]
        public bool Current { get; set; }

        [JsonProperty("postcode")]
        public string Postcode { get; set; }

        /// <summary>
        /// LA code and establishment number are strings, so any leading zeros in the JSON values
        /// are kept.
        /// </summary>
        [JsonProperty("la_code")]
        public string LaCode { get; set; }

        [JsonProperty("establishment_number")]
        public string EstablishmentNumber { get; set; }

        [JsonProperty("reason_for_leaving")]
        public string ReasonForLeaving { get; set; }
    }
}
