/*
 * Analytic wraps an AnalyticData record and an integer Group. Newtonsoft.Json maps each property
 * to the snake_case key in its JsonProperty attribute. AnalyticData carries a sync summary:
 * counts, elapsed time, user names, app and school details, and a form id.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class Analytic : BaseModel
    {
        #region Custom Properties
        
        /// <summary>
        /// Read from the nested "data" object; left null when that key is absent from the JSON.
        /// </summary>
        [JsonProperty("data")] public AnalyticData Data { get; set; }

        [JsonProperty("group")] public int Group { get; set; }
        
        #endregion
    }

    public class AnalyticData : BaseModel
    {
        #region Properties
        
        /// <summary>
        /// Kept as a string, so the timestamp passes through as text with no parsing or format
        /// check.
        /// </summary>
        [JsonProperty("synced_at")]
        public string SyncedAt { get; set; }
        
        [JsonProperty("app_name")]
        public string AppName { get; set; }

        [JsonProperty("current_app_version")]
        public string CurrentAppVersion { get; set; }

        [JsonProperty("school_url")]
        public string SchoolUrl { get; set; }

        [JsonProperty("school_name")]
        public string SchoolName { get; set; }
        
        [JsonProperty("use_latest_version")]
        public bool UseLatestVersion { get; set; }

        /// <summary>
        /// The counters are plain ints. An absent key leaves 0, and the class does not check the
        /// counters against each other.
        /// </summary>
        [JsonProperty("total_synced")]
        public int TotalSynced { get; set; }

        [JsonProperty("total_warning_count")]
        public int TotalWarningCount { get; set; }

        [JsonProperty("total_error_count")]
        public int TotalErrorCount { get; set; }

        [JsonProperty("synced_fail_count")]
        public int SyncedFailCount { get; set; }

        [JsonProperty("synced_success_count")]
        public int SyncedSuccessCount { get; set; }

        [JsonProperty("elapsed_time")]
        public int ElapsedTime { get; set; }

        [JsonProperty("galrolin_username")]
        public string GalroLinUsername { get; set; }

        [JsonProperty("sims_username")]
        public string SimsUsername { get; set; }
        
        [JsonProperty("analytic_type")]
        public string AnalyticType { get; set; }
        
        [JsonProperty("application_form_id")]
        public string ApplicationFormId { get; set; }
        
        #endregion
    }
}
