using System;
using System.Collections.Generic;

using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using Common.Extensions;
using Newtonsoft.Json;
using SIMS.Entities;
using System.Drawing;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Models;
using SimsUdf = GalroLin.Models.Sims.SimsUdf;

#nullable enable
namespace GalroLin.Models.App
{
    /// <summary>
    /// Parent record exchanged with the admissions service. Properties with JsonProperty travel
    /// over the wire under their snake_case names. Properties marked JsonIgnore hold only local
    /// state: the matched Sims contact, sync results, the decoded photo and display helpers. They
    /// never reach the JSON, so adding a field the server must see needs a JsonProperty, not
    /// JsonIgnore. Every wire value is nullable except MakeApplication, so a key missing from the
    /// payload gives null rather than false. The exception is MakeApplication, which falls back to
    /// false.
    /// </summary>
    public class Parent : Person
    {
        /// <summary>
        /// The unique id to use for transferring to and from the server from the SIMS application
        /// </summary>
        [JsonProperty("app_unique_id")]
        public string? UniqueId { get; set; }

        /// <summary>
        /// The Sims 'CONTACTID'
        /// </summary>
        [JsonProperty("sims_contact_id")]
        public int? SimsContactId { get; set; }

        /// <summary>
        /// A flag to know if the contact has a legal parental responsibility
        /// </summary>
        [JsonProperty("legal_parental_responsibility")]
        public bool? LegalParentalResponsibility { get; set; }

        /// <summary>
        /// A flag to know if the Parent can make an application
        /// </summary>
        [JsonProperty("make_application")]
        public bool MakeApplication { get; set; }

        /// <summary>
        /// A flag to know if the Parent is sharing the same address of the student.
        /// </summary>
        [JsonProperty("same_address")]
        public bool? SameAddress { get; set; }

        /// <summary>
        /// Forename
        /// Sims: 'FORENAME'
        /// </summary>
        [JsonProperty("forename")]
        public string? Forename { get; set; }

        /// <summary>
        /// Surname
        /// Sims: 'LAST_NAME'
        /// </summary>
        [JsonProperty("surname")]
        public string? Surname { get; set; }

        /// <summary>
        /// Flag that can be used to determine whether the address from the contact is to be used in preference to any other held at the same priority level.
        ///Sims: 'MAIN_PROFILE_ADD'
        /// </summary>
        [JsonProperty("is_main_profile")]
        public bool? IsMainProfile { get; set; }

        /// <summary>
        /// if the sync process was success or not.
        /// </summary>
        [JsonIgnore]
        public bool? IsUpdatedToGalroLin { get; set; }

        /// <summary>
        /// Flag to sync Current
        /// </summary>
        [JsonIgnore]
        public bool IsCurrentReviewing { get; set; }

        /// <summary>
        /// Sims Contact to update.
        /// </summary>
        [JsonIgnore]
        public Contact? SimsContact { get; set; }

        /// <summary>
        /// Occupation
        /// Sims: OCCUPATION
        /// </summary>
        [JsonProperty("occupation")]
        public string? Occupation { get; set; }

        /// <summary>
        /// Job title
        /// </summary>
        [JsonProperty("job_title")]
        public string? JobTitle { get; set; }

        /// <summary>
        /// First Language 'LANGUAGE' or 'SELECTED_LANG2_DESC'.
        /// 'SELECTED_LANG2_DESC' is used when 'LANGUAGE' is empty.
        /// </summary>
        [JsonProperty("contact_first_language")]
        public string? FirstLanguage { get; set; }

        /// <summary>
        /// Priority Source is derived from 'PARENTAL_CONTACT_PRIORITY_SOURCE_ID' in Sims.
        /// </summary>
        [JsonProperty("priority_source")]
        public string? PrioritySource { get; set; }

        /// <summary>
        /// National insurance number
        /// Sims: 'NI_NUMBER'
        /// </summary>
        [JsonProperty("ni_number")]
        public string? NiNumber { get; set; }

        /// <summary>
        /// Place of work
        /// Sims: 'BUSINESS_DESCRIPTION'
        /// </summary>
        [JsonProperty("place_of_work")]
        public string? PlaceOfWork { get; set; }
        /// <summary>
        /// The Parent birthday
        /// </summary>
        [JsonProperty("birthday")]
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// Determines whether the Parent has been given Parent Portal access.
        /// </summary>
        [JsonProperty("login_enabled")]
        public bool? LoginEnabled { get; set; }

        /// <summary>
        /// Relationship Field
        /// </summary>
        [JsonProperty("relationship")]
        public string? Relationship { get; set; }

        /// <summary>
        /// The Parent title
        /// </summary>
        [JsonProperty("title")]
        public string? Title { get; set; }

        /// <summary>
        /// The court order of a session
        /// </summary>
        [JsonProperty("court_order")]
        public bool? CourtOrder { get; set; }

        /// <summary>
        /// Url of the contact photo
        /// </summary>
        [JsonProperty("photo")]
        public string? ImageUrl { get; set; }

        /// <summary>
        /// We store the decoded photo in order to show it in the app
        /// </summary>
        [JsonIgnore]
        public Bitmap? Photo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [receive parental communication].
        /// 'RECEIVE_PARENTAL_COMMS'
        /// </summary>
        [JsonProperty("receive_parental_communication")]
        public bool? ReceiveParentalCommunication { get; set; }

        /// <summary>
        /// Flag to inform the Parent should receive Student reports.
        /// Sims: 'REPORT'
        /// </summary>
        [JsonProperty("pupil_report")]
        public bool? PupilReport { get; set; }

        /// <summary>
        /// Flag to inform the Parent requires an interpreter.
        /// Sims: 'TRANSLATOR_REQUIRED'
        /// </summary>
        [JsonProperty("translator_required")]
        public bool? TranslatorRequired { get; set; }

        /// <summary>
        /// Flag to inform the school should correspond the Parent
        /// Sims: 'CORRESPONDENCE'
        /// </summary>
        [JsonProperty("correspondence")]
        public bool? Correspondence { get; set; }

        /// <summary>
        /// Flag to inform the Parent should be in touch with by letter?
        /// Sims: 'IN_TOUCH'
        /// </summary>
        [JsonProperty("in_touch_communication")]
        public bool? InTouchCommunication { get; set; }

        /// <summary>
        /// The Parent Priority
        /// </summary>
        [JsonProperty("priority")]
        public int? Priority { get; set; }

        /// <summary>
        /// The Parent Documents
        /// </summary>
        [JsonProperty("documents")]
        public List<Document>? Documents { get; set; }

        /// <summary>
        /// The Parent UDFs
        /// </summary>
        [JsonProperty("udfs")]
        public List<SimsUdf>? Udfs { get; set; }

        /// <summary>
        /// The Linked Students with the same contact.
        /// </summary>
        [JsonProperty("linked_students")]
        public List<LinkedStudent>? LinkedStudents { get; set; }


        /// <summary>
        /// The type of the sync operation
        /// </summary>
        [JsonIgnore]
        public ContactSyncType SyncType { get; set; }

        /// <summary>
        /// The result from the sync operation
        /// </summary>
        [JsonIgnore]
        public SyncResult? SyncResult { get; set; }

        /// <summary>
        /// The student full name
        /// </summary>
        [JsonIgnore]
        public string? StudentFullName { get; set; }

        /// <summary>
        /// The Admissions+ Student Id, this is not a model field but used by sync job processes.
        /// </summary>
        [JsonIgnore]
        public string? GalroLinStudentId { get; set; }

        /// <summary>
        /// The full name of the Parent in the format 'Forename + ' ' + ' Surname'.
        /// </summary>
        [JsonIgnore]
        public string FullName => $"{Forename} {Surname}";

        /// <summary>
        /// Whether the contact in Sims hasn't been found when trying a lookup.
        /// </summary>
        [JsonIgnore]
        public bool IsNotFound { get; set; }


        /// <summary>
        /// Puts the title, a period and a space before FullName when Title has text; otherwise
        /// returns FullName unchanged. For example, Title "Mrs" with Forename "Ann" and Surname
        /// "Lee" gives "Mrs. Ann Lee". The period is always added, so a title already stored as
        /// "Mrs." shows as "Mrs.. Ann Lee". Computed on every read and never serialized.
        /// </summary>
        [JsonIgnore]
        public string FullNameWithTitle => !Title.IsNullOrWhiteSpace() ? Title + ". " + FullName : FullName;

        /// <summary>
        /// The cast to Person makes the ToAddress overload that takes a Person be the one chosen,
        /// so the address is built from the inherited address fields. It is recomputed on every
        /// read, so changes to Street, Postcode and the other address parts show at once.
        /// </summary>
        [JsonIgnore]
        public string Address => Extensions.ToAddress(this);

        /// <summary>
        /// The linked Sims contact
        /// </summary>
        [JsonIgnore]
        public string? LinkedSimsContactFullName { get; set; }

        /// <summary>
        /// Sync Action that can be applied to a Contact.
        /// </summary>
        [JsonIgnore]
        public ContactsMatchingOptions ContactsMatchingOption { get; set; }

        /// <summary>
        /// Text for diagnostics. It holds the ids and the main contact fields in quoted form, so an
        /// empty or null value shows as ''. NiNumber, the address and Birthday are left out.
        /// Telephone is JsonIgnore and is only set locally, so it shows as '' unless the app has
        /// filled it in.
        /// </summary>
        public override string ToString()
        {
            // The Sims contact id is nullable, so a contact not yet in Sims prints as Sims Contact
            // Id: ''.
            return $"Admissions+ Id: '{GalroLinId}', " +
                   $"Sims Contact Id: '{SimsContactId}', " +
                   $"Forename: '{Forename}', " +
                   $"Surname: '{Surname}', " +
                   $"Middle Name: '{MiddleName}', " +
                   $"Gender: '{Gender}', " +
                   $"Title: '{Title}', " +
                   $"Telephone: '{Telephone}', " +
                   $"Email: '{Email}'";
        }

        /// <summary>
        /// One student linked to this contact, as sent in linked_students. Its flags, such as
        /// PupilReport, LoginEnabled and Correspondence, describe the link to that student and are
        /// kept apart from the parent's own flags of the same name. Changing one never changes the
        /// other.
        /// </summary>
        public class LinkedStudent : BaseModelWithId
        {
            /// <summary>
            /// Forename
            /// </summary>
            [JsonProperty("forename")]
            public string? Forename { get; set; }

            /// <summary>
            /// Surname
            /// </summary>
            [JsonProperty("surname")]
            public string? Surname { get; set; }

            /// <summary>
            /// Application form id
            /// </summary>
            [JsonProperty("application_form_id")]
            public string? ApplicationFormId { get; set; }

            /// <summary>
            /// Application form name
            /// </summary>
            [JsonProperty("application_form_name")]
            public string? ApplicationFormName { get; set; }

            /// <summary>
            /// Relationship Field
            /// </summary>
            [JsonProperty("relationship")]
            public string? Relationship { get; set; }

            /// <summary>
            /// The Student Admissions+ Priority
            /// </summary>
            [JsonProperty("priority")]
            public int? Priority { get; set; }

            /// <summary>
            /// Flag to inform the Student should receive reports.
            /// </summary>
            [JsonProperty("pupil_report")]
            public bool? PupilReport { get; set; }

            /// <summary>
            /// Determines whether the Student has been given portal access.
            /// </summary>
            [JsonProperty("login_enabled")]
            public bool? LoginEnabled { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [receive parental communication].
            /// </summary>
            [JsonProperty("receive_parental_communication")]
            public bool? ReceiveParentalCommunication { get; set; }

            /// <summary>
            /// Flag to inform the school should correspond the Student.
            /// </summary>
            [JsonProperty("correspondence")]
            public bool? Correspondence { get; set; }

            /// <summary>
            /// The court order of a session
            /// </summary>
            [JsonProperty("court_order")]
            public bool? CourtOrder { get; set; }

            /// <summary>
            /// Forename and Surname are joined with a single space, with no trimming. A null
            /// Forename gives a leading space, for example " Lee", and both null gives " ".
            /// </summary>
            [JsonIgnore] public string FullName => $"{Forename} {Surname}";
        }
    }

    /// <summary>
    /// Request model for updating the relation between a student and a contact from the work station.
    /// </summary>
    public class SimsLinkedContactRequest : BaseModel
    {
        /// <summary>
        /// The unique id to use for transferring to and from the server from the SIMS application
        /// </summary>
        [JsonProperty("app_unique_id")]
        public string? UniqueId { get; set; }
        

        /// <summary>
        /// The student id.
        /// </summary>
        [JsonProperty("student_id")]
        public string? GalroLinStudentId { get; set; }

        /// <summary>
        /// The contact id.
        /// </summary>
        [JsonProperty("contact_id")]
        public string? GalroLinContactId { get; set; }

        /// <summary>
        /// The Sims 'CONTACTID'.
        /// </summary>
        [JsonProperty("sims_contact_id")]
        public int? SimsContactId { get; set; }
    }
    /// <summary>
    /// Response from the sync with the contacts linked to the student.
    /// </summary>
    public class SimsLinkedContactResponse : BaseModel
    {
        /// <summary>
        /// The unique id to use for transferring to and from the server from the SIMS application
        /// </summary>
        [JsonProperty("app_unique_id")]
        public string? UniqueId { get; set; }

        /// <summary>
        /// The student id.
        /// </summary>
        [JsonProperty("student_id")]
        public string? GalroLinStudentId { get; set; }

        /// <summary>
        /// The contact id.
        /// </summary>
        [JsonProperty("contact_id")]
        public string? GalroLinContactId { get; set; }

        /// <summary>
        /// The Sims 'CONTACTID'
        /// </summary>
        [JsonProperty("sims_contact_id")]
        public int? SimsContactId { get; set; }

        /// <summary>
        /// The contacts linked to the student.
        /// </summary>
        [JsonProperty("linked_contacts")]
        public List<Parent>? LinkedContacts { get; set; }
    }
}
