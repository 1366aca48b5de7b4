/*
 * JSON models for a tracking report and its reply. AppTracking gathers app and SIMS versions, the
 * user, machine and school details, counts of SIMS records, the current screen and flags for
 * running jobs, all under snake_case keys. AppTrackingResponse reads back a status and a time.
 */
using System;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class AppTracking : BaseModel
    {
        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("sims_version")]
        public string SimsVersion { get; set; }

        /// <summary>
        /// Serialised under the key "galrolin_email".
        /// </summary>
        [JsonProperty("galrolin_email")]
        public string GalroLinEmail { get; set; }

        [JsonProperty("sims_username")]
        public string SimsUsername { get; set; }

        [JsonProperty("machine_information")]
        public string MachineInformation { get; set; }

        [JsonProperty("school_url")]
        public string SchoolUrl { get; set; }

        [JsonProperty("school_name")]
        public string SchoolName { get; set; }

        [JsonProperty("school_number")]
        public string SchoolNumber { get; set; }

        [JsonProperty("school_lea_number")]
        public string SchoolLeaNumber { get; set; }

        [JsonProperty("school_lea_name")]
        public string SchoolLeaName { get; set; }

        [JsonProperty("school_postcode")]
        public string SchoolPostcode { get; set; }

        [JsonProperty("school_address")]
        public string SchoolAddress { get; set; }

        /// <summary>
        /// The key is "sims_dfe_number", while the property is named SchoolDfeNumber. The key is
        /// the name that appears in the JSON.
        /// </summary>
        [JsonProperty("sims_dfe_number")]
        public string SchoolDfeNumber { get; set; }

        [JsonProperty("is_use_proxy")]
        public bool IsUseProxy { get; set; }

        [JsonProperty("sims_academic_year")]
        public string SimsAcademicYear { get; set; }

        /// <summary>
        /// The counts are plain int, so an unset count holds 0 rather than null.
        /// </summary>
        [JsonProperty("sims_enrolled_students")]
        public int SimsEnrolledStudents { get; set; }

        [JsonProperty("sims_applications")]
        public int SimsApplications { get; set; }

        [JsonProperty("sims_classes")]
        public int SimsClasses { get; set; }

        [JsonProperty("sims_lookups")]
        public int SimsLookups { get; set; }

        [JsonProperty("sims_udfs")]
        public int SimsUdfs { get; set; }

        [JsonProperty("sims_medical_practices")]
        public int SimsMedicalPractices { get; set; }

        /// <summary>
        /// CurrentScreen and CurrentApplicationForm are free strings. This model has no set of
        /// allowed values for them.
        /// </summary>
        [JsonProperty("current_screen")]
        public string CurrentScreen { get; set; }

        [JsonProperty("current_application_form")]
        public string CurrentApplicationForm { get; set; }

        /// <summary>
        /// The is_* job flags are plain bool, so each unset flag holds false.
        /// </summary>
        [JsonProperty("is_importing_applications")]
        public bool IsImportingApplications { get; set; }

        [JsonProperty("is_exporting_applications")]
        public bool IsExportingApplications { get; set; }

        [JsonProperty("is_importing_classes")]
        public bool IsImportingClasses { get; set; }

        [JsonProperty("is_importing_transition_data")]
        public bool IsImportingTransitionData { get; set; }

        [JsonProperty("is_adding_students_to_groups")]
        public bool IsAddingStudentsToGroups { get; set; }

        [JsonProperty("can_use_updater")]
        public bool CanUseUpdater { get; set; }

        [JsonProperty("resolution")]
        public string Resolution { get; set; }

        [JsonProperty("is_testing")]
        public bool IsTesting { get; set; }
    }

    public class AppTrackingResponse : BaseModel
    {
        /// <summary>
        /// Kept as the raw string from the reply; its value is not checked here.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Non-nullable, so a reply with no "time" key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("time")]
        public DateTime Time { get; set; }
    }
}
