/*
 * ExportLog describes one export run: the form id, time, type and teacher email as JSON strings,
 * plus a list of Student results that each hold nested Parent records. Student and Parent are
 * nested classes, so outside code names them ExportLog.Student and ExportLog.Parent. Nothing in
 * this file notifies on change.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ExportLog : BaseModel
    {
        #region Properties
        
        [JsonProperty("application_form_id")]
        public string ApplicationFormId { get; set; }
        
        [JsonProperty("time")]
        public string Time { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The JSON key is "teacher" while the property is TeacherEmail; the attribute decides the
        /// key.
        /// </summary>
        [JsonProperty("teacher")]
        public string TeacherEmail { get; set; }

        [JsonProperty("students")]
        public List<Student> Students { get; set; }
        
        #endregion

        /// <summary>
        /// Because this Student is nested, the Students list above resolves to this class rather
        /// than to any other type named Student in the namespace.
        /// </summary>
        public class Student : BaseModelWithId
        {
            #region Properties
            
            [JsonProperty("sims_application_id")]
            public int? SimsApplicationId { get; set; }

            [JsonProperty("sims_student_id")]
            public int? SimsStudentId { get; set; }

            /// <summary>
            /// Nullable, so it has three states: true, false, or null when the key is absent or
            /// null.
            /// </summary>
            [JsonProperty("success")]
            public bool? IsSuccess { get; set; }

            [JsonProperty("legal_forename")]
            public string LegalForename { get; set; }

            [JsonProperty("legal_surname")]
            public string LegalSurname { get; set; }

            [JsonProperty("parents")]
            public List<Parent> Parents { get; set; }

            /// <summary>
            /// Null when the key is absent, so readers should not assume an empty array.
            /// </summary>
            [JsonProperty("errors")]
            public string[] Errors { get; set; }
            
            #endregion
        }

        public class Parent : BaseModelWithId
        {
            #region Properties
            
            [JsonProperty("sims_contact_id")]
            public int? SimsContactId { get; set; }

            [JsonProperty("forename")]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }
            
            #endregion
        }
    }
}
