/*
 * JSON models for a staff member's full name, job title, avatar and email, plus a wrapper that
 * reads them from a "staffs" array.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class PelvaniaStaff : BaseModel
    {
        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("job_title")]
        public string JobTitle { get; set; }

        /// <summary>
        /// Kept as a plain string; nothing here loads it.
        /// </summary>
        [JsonProperty("avatar")]
        public string Avatar { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }

    public class PelvaniaStaffs : BaseModel
    {
        [JsonProperty("staffs")]
        public List<PelvaniaStaff> Staffs { get; set; }
    }
}
