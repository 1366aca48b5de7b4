/*
 * JSON model for one nationality and passport record, with visa and passport numbers, the name on
 * the passport and three nullable dates.
 */
using System;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class NationalityAndPassport : BaseModelWithId
    {
        [JsonProperty("sims_id")]
        public int? SimsId { get; set; }
        
        [JsonProperty("visa_number")]
        public string VisaNumber { get; set; }
        
        /// <summary>
        /// Mapped to the key "nationality", although the property is named IssuingNation.
        /// </summary>
        [JsonProperty("nationality")]
        public string IssuingNation { get; set; }
        
        [JsonProperty("name_on_passport")]
        public string NameOnPassport { get; set; }

        [JsonProperty("passport_number")]
        public string PassportNumber { get; set; }

        [JsonProperty("visa_expiry_date")]
        public DateTime? VisaExpiryDate { get; set; }

        /// <summary>
        /// The key is "passport_issued_date", while the property is named PassportIssueDate.
        /// </summary>
        [JsonProperty("passport_issued_date")]
        public DateTime? PassportIssueDate { get; set; }
        
        [JsonProperty("passport_expiry_date")]
        public DateTime? PassportExpiryDate { get; set; }
    }
}
