using System;
using Common.Models;
using Newtonsoft.Json;

#nullable enable
namespace GalroLin.Models.App
{
    /// <summary>
    /// Sign-in result returned by the admissions service. It carries the user token for later API
    /// calls, along with the user, school and app settings. Every field is nullable, so a key the
    /// server leaves out reads as null. Callers have to tell null apart from false or zero, for
    /// example for Timeout, PaginationSize and the survey flags. The version fields are plain
    /// strings and are not parsed here, so any comparison of them is done by the caller.
    /// </summary>
    public class Authentication : BaseModel
    {
        /// <summary>
        /// The authentication status
        /// </summary>
        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// The authentication message explaining the status.
        /// </summary>
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// To Determine whether the Dfe has been matched in IAM.
        /// </summary>
        [JsonProperty("is_dfe_matched")]
        public bool? IsDfeMatched { get; set; }

        /// <summary>
        /// The user token needed afterwards to perform api calls.
        /// </summary>
        [JsonProperty("user_token")]
        public string? UserToken { get; set; }

        /// <summary>
        /// The user email.
        /// </summary>
        [JsonProperty("user_email")]
        public string? UserEmail { get; set; }

        /// <summary>
        /// The user first name.
        /// </summary>
        [JsonProperty("first_name")]
        public string? FirstName { get; set; }

        /// <summary>
        /// The user last name.
        /// </summary>
        [JsonProperty("last_name")]
        public string? LastName { get; set; }

        /// <summary>
        /// The school name
        /// </summary>
        [JsonProperty("school_name")]
        public string? SchoolName { get; set; }

        /// <summary>
        /// Imported means that the work station end point was already called.
        /// </summary>
        [JsonProperty("sims_lookup_is_imported")]
        public bool? IsLookupImported { get; set; }

        /// <summary>
        /// To determine whether the work station is used for testing purposes and notify in the UI.
        /// </summary>
        [JsonProperty("is_sims_testing_school")]
        public bool? IsTestingSchool { get; set; }

        /// <summary>
        /// Whether the sims export has been submitted as feedback
        /// </summary>
        [JsonProperty("sims_app_submitted_export_contact_step_feedback")]
        public bool? IsExportSurveySubmitted { get; set; }

        /// <summary>
        /// Whether the students matching has been submitted as feedback.
        /// </summary>
        [JsonProperty("sims_app_submitted_student_matching_step_feedback")]
        public bool? IsStudentsMatchingSurveySubmitted { get; set; }

        /// <summary>
        /// Whether the contacts matching has been submitted as feedback.
        /// </summary>
        [JsonProperty("sims_app_submitted_contact_matching_step_feedback")]
        public bool? IsContactsMatchingSurveySubmitted { get; set; }

        /// <summary>
        /// To determine if the sims export survey is enabled.
        /// </summary>
        [JsonProperty("is_enabled_export_survey")]
        public bool? IsExportSurveyEnabled { get; set; }

        /// <summary>
        /// To determine if the students matching survey is enabled.
        /// </summary>
        [JsonProperty("is_enabled_student_matching_survey")]
        public bool? IsStudentsMatchingSurveyEnabled { get; set; }

        /// <summary>
        /// To determine if the contacts matching survey is enabled.
        /// </summary>
        [JsonProperty("is_enabled_contact_matching_survey")]
        public bool? IsContactsMatchingSurveyEnabled { get; set; }

        /// <summary>
        /// The user default application form id.
        /// </summary>
        [JsonProperty("default_application_form_id")]
        public string? DefaultApplicationFormId { get; set; }

        /// <summary>
        /// The user timeout
        /// </summary>
        [JsonProperty("timeout")]
        public int? Timeout { get; set; }

        /// <summary>
        /// The server time so it can be synchronized later with the terminal time and prompt a message in case there is a discrepancy.
        /// </summary>
        [JsonProperty("time")]
        public DateTime? ServerTime { get; set; }

        /// <summary>
        /// The user definition for pagination size.
        /// </summary>
        [JsonProperty("pagination_size")]
        public int? PaginationSize { get; set; }

        /// <summary>
        /// The new version message to be shown in the app, if any.
        /// </summary>
       [JsonProperty("sims_app_new_version_message")]
        public string? NewVersionMessage { get; set; }

        /// <summary>
        /// The knowledge base url.
        /// </summary>
        [JsonProperty("sims_app_knowledge_base_url")]
        public string? KnowledgeBaseUrl { get; set; }

        /// <summary>
        /// The minimum version supported of the app.
        /// </summary>
        [JsonProperty("sims_app_minimum_app_version_supported")]
        public string? MinimumSupportedVersion { get; set; }

        /// <summary>
        /// The latest version of the app.
        /// </summary>
        [JsonProperty("app_latest_version")]
        public string? LatestVersion { get; set; }

        /// <summary>
        /// The minimum version supported of the app description.
        /// </summary>
        [JsonProperty("sims_app_minimum_app_version_description")]
        public string? MinimumSupportedVersionDescription { get; set; }
    }
}
