using Newtonsoft.Json;

namespace Common.Settings
{
    /// <summary>
    /// The settings file of the versions before schools were kept apart: one SIMS connection,
    /// one Admissions+ connection and the dialog flags at the top level. SimsAppSettings reads a
    /// file this way first and moves what it finds into one school.
    /// </summary>
    public class OldSimsAppSettings
    {
        [JsonProperty("sims_directory")]
        public string SimsDirectory { get; set; }

        [JsonProperty("sims_connection")]
        public SimsAppSettings.SimsSetting SimsConnection { get; set; }

        [JsonProperty("ap_connection")]
        public ApConnectionSetting ApConnection { get; set; }

        [JsonProperty("hide_class_confirmation")]
        public bool HideClassConfirmation { get; set; }

        [JsonProperty("hide_receive_parental_email_confirmation")]
        public bool HideReceiveParentalEmailConfirmation { get; set; }

        [JsonProperty("hide_has_login_enable_confirmation")]
        public bool HideHasLoginEnableConfirmation { get; set; }

        [JsonProperty("is_skipped_export_survey")]
        public bool IsSkippedExportSurvey { get; set; }

        public class ApConnectionSetting
        {
            [JsonProperty("api_url")]
            public string ApiUrl { get; set; }

            [JsonProperty("username")]
            public string Username { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }
        }
    }
}
