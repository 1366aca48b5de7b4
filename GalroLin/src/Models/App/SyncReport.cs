/*
 * Model of a sync report, bound to camelCase JSON keys unlike the snake_case analytics models. The
 * top level holds run metadata as plain strings and three result lists: per-student SyncResults,
 * TakenEmailErrors and TransitionSyncResults. Each result type nests its own DetailedGroup and
 * DetailedMessage classes, so the same names denote different types depending on the enclosing
 * class. Any list may be null when its key is absent from the JSON, and booleans then default to
 * false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class SyncReport
    {
        /// <summary>
        /// Result for one transition-data row, identified by Index and Url and described by
        /// question, column heading and aspect name. Its DetailedGroup and DetailedMessage are
        /// distinct from SyncResult's, carrying those same three descriptors instead of names and
        /// email data.
        /// </summary>
        public class TransitionSyncResult
        {
            [JsonProperty("index")]
            public int Index { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("question")]
            public string Question { get; set; }

            [JsonProperty("columnHeading")]
            public string ColumnHeading { get; set; }

            [JsonProperty("aspectName")]
            public string AspectName { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            /// <summary>
            /// Status and HasWarning are separate flags, so a row can report success and a warning
            /// at once; the code sets no rule between them.
            /// </summary>
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("hasWarning")]
            public bool HasWarning { get; set; }

            [JsonProperty("detailedGroups")]
            public List<DetailedGroup> DetailedGroups { get; set; }

            /// <summary>
            /// Groups messages under one category with its own status flag, independent of the
            /// row-level Status.
            /// </summary>
            public class DetailedGroup
            {
                [JsonProperty("category")]
                public string Category { get; set; }

                [JsonProperty("message")]
                public string Message { get; set; }

                [JsonProperty("status")]
                public bool Status { get; set; }

                [JsonProperty("detailedMessages")]
                public List<DetailedMessage> DetailedMessages { get; set; }

                public class DetailedMessage
                {
                    [JsonProperty("type")]
                    public string Type { get; set; }

                    [JsonProperty("message")]
                    public string Message { get; set; }

                    [JsonProperty("question")]
                    public string Question { get; set; }

                    [JsonProperty("columnHeading")]
                    public string ColumnHeading { get; set; }

                    [JsonProperty("aspectName")]
                    public string AspectName { get; set; }
                }
            }
        }

        /// <summary>
        /// Result for one student, keyed by Index and Url with the student's names. FilterData is a
        /// list of strings, while the report-level FilterResults is a single string.
        /// </summary>
        public class SyncResult
        {
            [JsonProperty("index")]
            public int Index { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("forename")]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("hasWarning")]
            public bool HasWarning { get; set; }

            [JsonProperty("detailedGroups")]
            public List<DetailedGroup> DetailedGroups { get; set; }

            [JsonProperty("filterData")]
            public List<string> FilterData { get; set; }

            public class DetailedGroup
            {
                [JsonProperty("category")]
                public string Category { get; set; }

                [JsonProperty("message")]
                public string Message { get; set; }

                [JsonProperty("status")]
                public bool Status { get; set; }

                [JsonProperty("detailedMessages")]
                public List<DetailedMessage> DetailedMessages { get; set; }

                /// <summary>
                /// Message about one student; IsMultipleTakenEmails and TakenEmails describe
                /// addresses already in use. TakenEmail here resolves to the sibling class in this
                /// DetailedGroup, not to TakenEmailError.TakenEmail.
                /// </summary>
                public class DetailedMessage
                {
                    [JsonProperty("type")]
                    public string Type { get; set; }

                    [JsonProperty("message")]
                    public string Message { get; set; }

                    [JsonProperty("forename")]
                    public string Forename { get; set; }

                    [JsonProperty("surname")]
                    public string Surname { get; set; }

                    [JsonProperty("importedEmailAddress")]
                    public string ImportedEmailAddress { get; set; }

                    [JsonProperty("importedEmailType")]
                    public string ImportedEmailType { get; set; }

                    [JsonProperty("isMultipleTakenEmails")]
                    public bool IsMultipleTakenEmails { get; set; }

                    [JsonProperty("takenEmails")]
                    public List<TakenEmail> TakenEmails { get; set; }
                }

                /// <summary>
                /// Address record with type and separator strings, unrelated by inheritance to the
                /// TakenEmail nested in TakenEmailError.
                /// </summary>
                public class TakenEmail
                {
                    [JsonProperty("address")]
                    public string Address { get; set; }

                    [JsonProperty("type")]
                    public string Type { get; set; }

                    [JsonProperty("separator")]
                    public string Separator { get; set; }
                }
            }
        }

        /// <summary>
        /// Error entry for one student whose email clashes, identified by Index, Url and names,
        /// with the current holders listed in TakenEmails.
        /// </summary>
        public class TakenEmailError
        {
            [JsonProperty("index")]
            public int Index { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("forename")]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            [JsonProperty("takenEmails")]
            public List<TakenEmail> TakenEmails { get; set; }

            /// <summary>
            /// Inherits every AssociatedPerson property, so its JSON carries url, email, type,
            /// names, postcode and applicationForm alongside index, telephones and
            /// associatedPeople; the AssociatedPeople entries are plain AssociatedPerson objects
            /// and nest no further.
            /// </summary>
            public class TakenEmail : AssociatedPerson
            {
                [JsonProperty("index")]
                public int Index { get; set; }

                [JsonProperty("telephones")]
                public List<Models.Sims.SimsTelephone> Telephones { get; set; }

                [JsonProperty("associatedPeople")]
                public List<AssociatedPerson> AssociatedPeople { get; set; }
            }

            public class AssociatedPerson
            {
                [JsonProperty("url")]
                public string Url { get; set; }

                [JsonProperty("email")]
                public string Email { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("forename")]
                public string Forename { get; set; }

                [JsonProperty("surname")]
                public string Surname { get; set; }

                [JsonProperty("postcode")]
                public string Postcode { get; set; }

                [JsonProperty("applicationForm")]
                public string ApplicationForm { get; set; }
            }
        }

        [JsonProperty("staffName")]
        public string StaffName { get; set; }

        /// <summary>
        /// Completion time is kept as the raw string, so sorting or comparing reports by time
        /// requires the caller to parse it.
        /// </summary>
        [JsonProperty("completedTime")]
        public string CompletedTime { get; set; }

        [JsonProperty("formName")]
        public string FormName { get; set; }

        [JsonProperty("academicYear")]
        public string AcademicYear { get; set; }

        [JsonProperty("baseUrl")]
        public string BaseUrl { get; set; }

        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty("simsVersion")]
        public string SimsVersion { get; set; }

        [JsonProperty("syncResults")]
        public List<SyncResult> SyncResults { get; set; }

        [JsonProperty("takenEmailErrors")]
        public List<TakenEmailError> TakenEmailErrors { get; set; }

        [JsonProperty("transitionSyncResults")]
        public List<TransitionSyncResult> TransitionSyncResults { get; set; }

        /// <summary>
        /// Report-level warning flag, read from its own key and not computed from the HasWarning
        /// flags of individual results.
        /// </summary>
        [JsonProperty("hasWarning")]
        public bool HasWarning { get; set; }

        [JsonProperty("filterResults")]
        public string FilterResults { get; set; }
    }
}
