/*
 * Models a changelog response: a total count plus a list of version entries mapped from snake_case
 * JSON names, with further properties that have no JSON name.
 */
using Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GalroLin.Models.App
{
    public class AppVersions : BaseModel
    {
        [JsonProperty("total_number")]
        public int TotalNumber { get; set; }

        [JsonProperty("sims_app_changelogs")]
        public List<AppVersion> Changelogs { get; set; }
    }

    public class AppVersion : BaseModelWithId
    {
        [JsonProperty("project_type")]
        public string ProjectType { get; set; }

        [JsonProperty("app_version")]
        public string Version { get; set; }

        [JsonProperty("is_major")]
        public bool IsMajor { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Changes, AssemblyVersion, IsLatest and IsCurrent have no JsonProperty attribute, so they
        /// take no snake_case name from the response.
        /// </summary>
        public List<Change> Changes { get; set; }

        public System.Version AssemblyVersion { get; set; }

        public bool IsLatest { get; set; }

        public bool IsCurrent { get; set; }

        public class Change
        {
            public string Description { get; set; }

            public bool HasBullet { get; set; }
        }
    }
}
