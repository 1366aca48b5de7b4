/*
 * JSON model for an English proficiency level with an optional date.
 */
using System;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ProficiencyInEnglish : BaseModel
    {
        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }
    }
}
