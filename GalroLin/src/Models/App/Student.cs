/*
 * Defines the student record that is read from and written to JSON, and adds state used locally to
 * match and sync students against SIMS. Most properties map to one JSON key through JsonProperty.
 * JsonIgnore marks values that exist only in the process, such as assigned groups, validation
 * flags, the matching score and the sync result. Several setters call the inherited
 * OnPropertyChanged, so listeners see changes to the names, the birthday, the import date and the
 * invalid flags. Four computed timestamps work out an import date from the SIMS ids, the classes
 * and the last-synced times, and cache it in a field that becomes permanent once it holds
 * DateTime.MinValue. Nested types describe groups, email conflicts and family links, and two
 * methods render the record as a single line of text.
 */
using static GalroLin.Helpers.Enums;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GalroLin.Models.App
{
    /// <summary>
    /// Extends Person. The members used below but not declared here come from that base:
    /// GalroLinId, MiddleName, Gender, Postcode, Telephone, LastSimsSyncedAt and OnPropertyChanged.
    /// </summary>
    public class Student : Person
    {
        /// <summary>
        /// Both SIMS ids are nullable, and ImportedOn relies on that. When SimsApplicationId and
        /// SimsStudentId are both null, the student counts as never imported.
        /// </summary>
        [JsonProperty("sims_application_id")]
        public int? SimsApplicationId { get; set; }

        [JsonProperty("sims_student_id")]
        public int? SimsStudentId { get; set; }

        [JsonProperty("application_form_id")]
        public string ApplicationFormId { get; set; }

        [JsonProperty("application_form_name")]
        public string ApplicationFormName { get; set; }

        [JsonProperty("sims_admission_number")]
        public string SimsAdmissionNumber { get; set; }

        [JsonProperty("admissions_status")]
        public string AdmissionsStatus { get; set; }

        [JsonProperty("enrollment_status")]
        public string EnrollmentStatus { get; set; }

        [JsonProperty("offer_status")]
        public string OfferStatus { get; set; }

        [JsonProperty("unique_learner_number")]
        public string UniqueLearnerNumber { get; set; }

        [JsonProperty("unique_pupil_number")]
        public string UniquePupilNumber { get; set; }

        [JsonProperty("application_reference_number")]
        public string ApplicationReferenceNumber { get; set; }

        [JsonProperty("speak_welsh_at_home")]
        public string SpeakWelshAtHome { get; set; }

        [JsonProperty("speak_welsh_with_parents")]
        public string SpeakWelshWithParents { get; set; }

        [JsonProperty("speak_welsh_with_siblings")]
        public string SpeakWelshWithSiblings { get; set; }

        [JsonProperty("taught_welsh_at_school")]
        public string TaughtWelshAtSchool { get; set; }

        [JsonProperty("welsh_data_source")]
        public string WelshDataSource { get; set; }

        [JsonProperty("speak_welsh")]
        public string SpeakWelsh { get; set; }

        [JsonProperty("national_identity")]
        public string NationalIdentity { get; set; }

        /// <summary>
        /// Nullable, so a key that is missing or null in the JSON stays null instead of collapsing
        /// to false. The same holds for MailingPoint and Internal.
        /// </summary>
        [JsonProperty("emergency_consent")]
        public bool? EmergencyConsent { get; set; }

        [JsonProperty("mailing_point")]
        public bool? MailingPoint { get; set; }

        /// <summary>
        /// Backing field for a setter that calls OnPropertyChanged on every assignment, even when
        /// the value is the same. FullName, ToString and ToStudentInfo all read this name.
        /// </summary>
        private string _legalForename;
        [JsonProperty("legal_forename")]
        public string LegalForename
        {
            get { return _legalForename; }
            set
            {
                _legalForename = value;
                OnPropertyChanged("LegalForename");
            }
        }

        private string _legalSurname;
        [JsonProperty("legal_surname")]
        public string LegalSurname
        {
            get { return _legalSurname; }
            set
            {
                _legalSurname = value;
                OnPropertyChanged("LegalSurname");
            }
        }

        [JsonProperty("preferred_forename")]
        public string PreferredForename { get; set; }

        [JsonProperty("preferred_surname")]
        public string PreferredSurname { get; set; }

        /// <summary>
        /// The setter notifies under the name "Birthday". ToString and ToStudentInfo both print the
        /// value in dd-MM-yyyy form.
        /// </summary>
        private DateTime? _birthday;
        [JsonProperty("birthday")]
        public DateTime? Birthday
        {
            get
            {
                return _birthday;
            }
            set
            {
                _birthday = value;
                OnPropertyChanged("Birthday");
            }
        }

        /// <summary>
        /// The JSON key "photo" holds a string, kept as ImageUrl. The decoded image lives in Photo
        /// below and is never serialized.
        /// </summary>
        [JsonProperty("photo")]
        public string ImageUrl { get; set; }

        [JsonIgnore]
        public Bitmap Photo { get; set; }

        [JsonProperty("internal")]
        public bool? Internal { get; set; }

        [JsonProperty("religion")]
        public string Religion { get; set; }

        [JsonProperty("mode_of_travel")]
        public string ModeOfTravel { get; set; }

        [JsonProperty("home_language")]
        public string HomeLanguage { get; set; }

        [JsonProperty("nationality")]
        public string Nationality { get; set; }

        [JsonProperty("first_language")]
        public string FirstLanguage { get; set; }

        [JsonProperty("first_language_source")]
        public string FirstLanguageSource { get; set; }

        [JsonProperty("english_additional_language")]
        public string EnglishAdditionalLanguage { get; set; }

        [JsonProperty("traveller_gypsy")]
        public string TravellerStatus { get; set; }

        [JsonProperty("traveller_gypsy_source")]
        public string TravellerStatusSource { get; set; }

        [JsonProperty("country_of_birth")]
        public string CountryOfBirth { get; set; }

        /// <summary>
        /// The JSON keys with the gp_ prefix map onto the Agency* properties. Serialization uses
        /// the quoted key strings, so a property can be renamed safely, but changing a string
        /// breaks the mapping.
        /// </summary>
        [JsonProperty("gp_name")]
        public string AgencyName { get; set; }

        [JsonProperty("gp_contact")]
        public string AgencyPhoneNumber { get; set; }

        [JsonProperty("gp_postcode")]
        public string AgencyPostcode { get; set; }

        [JsonProperty("gp_street")]
        public string AgencyStreet { get; set; }

        [JsonProperty("gp_apartment")]
        public string AgencyApartment { get; set; }

        [JsonProperty("gp_house_name")]
        public string AgencyHouseName { get; set; }

        [JsonProperty("gp_post_town")]
        public string AgencyTown { get; set; }

        [JsonProperty("gp_county")]
        public string AgencyCounty { get; set; }

        [JsonProperty("agencies")]
        public List<SimsAgency> Agencies { get; set; }

        [JsonProperty("ethnicity")]
        public string Ethnicity { get; set; }

        [JsonProperty("meals")]
        public string Meals { get; set; }

        [JsonProperty("ethnicity_source")]
        public string EthnicitySource { get; set; }

        [JsonProperty("parental_consents")]
        public List<string> ParentalConsents { get; set; }

        [JsonProperty("medical_notes")]
        public string MedicalNotes { get; set; }

        [JsonProperty("service_children_education")]
        public string ServiceChildrenEducation { get; set; }

        [JsonProperty("specific_dietary_needs")]
        public List<string> SpecificDietaryNeeds { get; set; }

        [JsonProperty("proficiency_in_english")]
        public List<ProficiencyInEnglish> ProficiencyInEnglish { get; set; }

        /// <summary>
        /// The JSON key "visas" fills NationalityAndPassports. Code and payload use different names
        /// here, so search by the key when you trace the data.
        /// </summary>
        [JsonProperty("visas")]
        public List<NationalityAndPassport> NationalityAndPassports { get; set; }

        [JsonProperty("paramedical_supports")]
        public List<string> ParamedicalSupports { get; set; }

        [JsonProperty("local_authority")]
        public string LocalAuthority { get; set; }

        /// <summary>
        /// The JSON keys "new_medical_conditions" and "new_disabilities" fill these lists. The
        /// property names drop the "new_" prefix.
        /// </summary>
        [JsonProperty("new_medical_conditions")]
        public List<MedicalCondition> MedicalConditions { get; set; }

        [JsonProperty("new_disabilities")]
        public List<Disability> Disabilities { get; set; }

        [JsonProperty("medical_events")]
        public List<MedicalEvent> MedicalEvents { get; set; }

        [JsonProperty("route")]
        public string Route { get; set; }

        [JsonProperty("boarder_status")]
        public string BoarderStatus { get; set; }

        [JsonProperty("house_group")]
        public string HouseGroup { get; set; }

        [JsonProperty("sen_status")]
        public string SenStatus { get; set; }

        [JsonProperty("sen_need_types")]
        public List<string> SenNeedTypes { get; set; }

        [JsonProperty("sen_status_start_date")]
        public DateTime? SenStatusStartDate { get; set; }

        [JsonProperty("school_histories")]
        public List<SimsSchoolHistory> SchoolHistories { get; set; }

        [JsonProperty("current_school")]
        public SimsSchoolHistory CurrentSchool { get; set; }

        [JsonProperty("multiple_documents")]
        public List<MultipleDocument> MultipleDocuments { get; set; }

        [JsonProperty("reference_document")]
        public ReferenceDocument ReferenceDocument { get; set; }

        [JsonProperty("birth_certificates")]
        public BirthCertificateDocument BirthCertificateDocument { get; set; }

        [JsonProperty("education_documents")]
        public List<ExamDocument> ExamDocuments { get; set; }

        [JsonProperty("documents")]
        public List<Document> Documents { get; set; }

        [JsonProperty("udfs")]
        public List<SimsUdf> Udfs { get; set; }

        [JsonProperty("free_meals")]
        public List<SimsFreeMeal> FreeMeals { get; set; }

        [JsonProperty("meal_patterns")]
        public List<SimsMealPattern> MealPatterns { get; set; }

        [JsonProperty("nhs_number")]
        public string NhsNumber { get; set; }

        [JsonProperty("young_carers")]
        public List<SimsYoungCarer> YoungCarers { get; set; }

        [JsonProperty("parents")]
        public List<Parent> Parents { get; set; }

        /// <summary>
        /// The JSON key is spelled "clazzs", and it must stay that way to bind. ClassesImportedOn
        /// reads this list to decide whether any classes were imported.
        /// </summary>
        [JsonProperty("clazzs")]
        public List<StudentClass> Classes { get; set; }

        /// <summary>
        /// GroupData reads this list and joins the trimmed, sorted group names.
        /// </summary>
        [JsonProperty("groups")]
        public List<Group> Groups { get; set; }

        [JsonProperty("taken_email_errors")]
        public List<TakenEmailError> TakenEmailErrors { get; set; }

        [JsonProperty("imported_email_warnings")]
        public List<ImportedEmailWarning> ImportedEmailWarnings { get; set; }

        /// <summary>
        /// Plain concatenation with one space, and a null part adds nothing. For example,
        /// LegalForename "Ann" with a null LegalSurname gives "Ann ".
        /// </summary>
        [JsonIgnore]
        public string FullName
        {
            get
            {
                return LegalForename + " " + LegalSurname;
            }
        }

        /// <summary>
        /// The keys "success", "type", "url" and "errors" carry export results on the same model.
        /// They are filled only when a payload includes them.
        /// </summary>
        [JsonProperty("success")]
        public bool? IsExportSuccess { get; set; }

        [JsonProperty("type")]
        public string ExportType { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("errors")]
        public string[] ExportErrors { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Source value for TransitionDataImportedOn. When it is null, that property resolves to
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("last_aspect_synced_at")]
        public DateTime? LastAspectSyncedAt { get; set; }

        /// <summary>
        /// Source value for ClassesImportedOn. It is used only when Classes is not empty.
        /// </summary>
        [JsonProperty("last_sims_class_synced_at")]
        public DateTime? LastClassSyncedAt { get; set; }

        /// <summary>
        /// Bound to the key "last_sims_synced_next_year_group_at", and it feeds
        /// RegistrationGroupImportedOn.
        /// </summary>
        [JsonProperty("last_sims_synced_next_year_group_at")]
        public DateTime? LastRegistrationGroupSyncedAt { get; set; }

        /// <summary>
        /// RegistrationGroup and the Assigned* values below are never serialized. They are set in
        /// process, and ToStudentInfo prints the Assigned* values.
        /// </summary>
        [JsonIgnore]
        public string RegistrationGroup { get; set; }

        [JsonIgnore]
        public string AssignedYearGroup { get; set; }

        [JsonIgnore]
        public string AssignedIntakeGroup { get; set; }

        [JsonIgnore]
        public string AssignedAdmissionGroup { get; set; }

        [JsonIgnore]
        public string AssignedYearTaughtIn { get; set; }

        [JsonIgnore]
        public string AssignedRegistrationGroup { get; set; }

        [JsonProperty("transition_tool_infos")]
        public List<TransitionDataItem> TransitionData { get; set; }

        [JsonProperty("sims_registration_group_id")]
        public string SimsRegistrationGroupId { get; set; }

        [JsonProperty("registration_group_id")]
        public string RegistrationGroupId { get; set; }

        [JsonProperty("registration_group_name")]
        public string RegistrationGroupName { get; set; }

        /// <summary>
        /// The JSON key "registration_year_group" fills YearGroup.
        /// </summary>
        [JsonProperty("registration_year_group")]
        public string YearGroup { get; set; }

        /// <summary>
        /// A minimal id and name pair. GroupData trims and prints the Name of each entry.
        /// </summary>
        public class Group
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// One conflict entry. A student or contact, identified by SIMS ids and names, whose email
        /// is already used by the records listed in TakenEmails.
        /// </summary>
        public class TakenEmailError: BaseModelWithId
        {
            [JsonProperty("sims_application_id")]
            public int? SimsApplicationId { get; set; }

            [JsonProperty("sims_student_id")]
            public int? SimsStudentId { get; set; }

            [JsonProperty("sims_contact_id")]
            public int? SimsContactId { get; set; }

            [JsonProperty("forename")]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("taken_emails")]
            public List<TakenEmail> TakenEmails { get; set; }

            /// <summary>
            /// Inherits every AssociatedPerson field and adds telephones and its own list of
            /// associated people. Each taken email can therefore carry a nested set of people.
            /// </summary>
            public class TakenEmail: AssociatedPerson
            {
                [JsonProperty("telephones")]
                public List<SimsTelephone> Telephones { get; set; }

                [JsonProperty("associated_people")]
                public List<AssociatedPerson> AssociatedPeople { get; set; }
            }

            /// <summary>
            /// The flat person shape shared by TakenEmail and the AssociatedPeople lists. It holds
            /// email, type, names, postcode and the application form.
            /// </summary>
            public class AssociatedPerson : BaseModelWithId
            {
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

                [JsonProperty("application_form")]
                public string ApplicationForm { get; set; }
            }
        }

        /// <summary>
        /// Derives from BaseModel, not BaseModelWithId. It pairs the email that was imported with
        /// the existing SIMS emails it collides with.
        /// </summary>
        public class ImportedEmailWarning : BaseModel
        {
            [JsonProperty("forename")]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("imported_email")]
            public SimsEmail ImportedEmail { get; set; }

            [JsonProperty("taken_emails")]
            public List<SimsEmail> TakenEmails { get; set; }
        }

        /// <summary>
        /// Only Surname is bound to JSON. Every other field is marked JsonIgnore, so it must be
        /// filled in code after deserialization.
        /// </summary>
        public class FamilyLink
        {
            [JsonIgnore]
            public string Name { get; set; }

            [JsonIgnore]
            public string Forename { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            /// <summary>
            /// The same concatenation rule as the outer FullName, but built from Forename and
            /// Surname. A null part adds nothing.
            /// </summary>
            [JsonIgnore]
            public string FullName
            {
                get
                {
                    return Forename + " " + Surname;
                }
            }

            [JsonIgnore]
            public DateTime? Birthday { get; set; }

            [JsonIgnore]
            public string YearGroup { get; set; }

            [JsonIgnore]
            public string RegistrationGroup { get; set; }

            [JsonIgnore]
            public string Gender { get; set; }

            [JsonIgnore]
            public DateTime? DateOfAdmission { get; set; }

            [JsonIgnore]
            public DateTime? DateOfLeaving { get; set; }

            [JsonIgnore]
            public string Status { get; set; }
        }

        /// <summary>
        /// This value and the strings below are never serialized. They hold working values for the
        /// current process only.
        /// </summary>
        [JsonIgnore]
        public int MatchingScore { get; set; }

        [JsonIgnore]
        public string ApplicationStatus { get; set; }

        [JsonIgnore]
        public string Address { get; set; }

        [JsonIgnore]
        public string AssociatedPersonFullNames { get; set; }

        [JsonIgnore]
        public string AssociatedPersonRelationships { get; set; }

        [JsonIgnore]
        public string UniqueId { get; set; }

        /// <summary>
        /// Each IsInvalid* flag starts false and calls OnPropertyChanged with its own name on every
        /// set. A listener sees the change even when the value does not change.
        /// </summary>
        private bool _isInvalidForename = false;
        [JsonIgnore]
        public bool IsInvalidForename
        {
            get
            {
                return _isInvalidForename;
            }
            set
            {
                _isInvalidForename = value;
                OnPropertyChanged("IsInvalidForename");
            }
        }

        private bool _isInvalidSurname = false;
        [JsonIgnore]
        public bool IsInvalidSurname
        {
            get
            {
                return _isInvalidSurname;
            }
            set
            {
                _isInvalidSurname = value;
                OnPropertyChanged("IsInvalidSurname");
            }
        }

        private bool _isInvalidGender = false;
        [JsonIgnore]
        public bool IsInvalidGender
        {
            get
            {
                return _isInvalidGender;
            }
            set
            {
                _isInvalidGender = value;
                OnPropertyChanged("IsInvalidGender");
            }
        }

        private bool _isInvalidYearGroup = false;
        [JsonIgnore]
        public bool IsInvalidYearGroup
        {
            get
            {
                return _isInvalidYearGroup;
            }
            set
            {
                _isInvalidYearGroup = value;
                OnPropertyChanged("IsInvalidYearGroup");
            }
        }

        private bool _isInvalidYearTaughtIn = false;
        [JsonIgnore]
        public bool IsInvalidYearTaughtIn
        {
            get
            {
                return _isInvalidYearTaughtIn;
            }
            set
            {
                _isInvalidYearTaughtIn = value;
                OnPropertyChanged("IsInvalidYearTaughtIn");
            }
        }

        private bool _isInvalidIntakeGroup = false;
        [JsonIgnore]
        public bool IsInvalidIntakeGroup
        {
            get
            {
                return _isInvalidIntakeGroup;
            }
            set
            {
                _isInvalidIntakeGroup = value;
                OnPropertyChanged("IsInvalidIntakeGroup");
            }
        }

        private bool _isInvalidAdmissionGroup = false;
        [JsonIgnore]
        public bool IsInvalidAdmissionGroup
        {
            get
            {
                return _isInvalidAdmissionGroup;
            }
            set
            {
                _isInvalidAdmissionGroup = value;
                OnPropertyChanged("IsInvalidAdmissionGroup");
            }
        }

        /// <summary>
        /// Cache for ImportedOn. It starts null, which is not DateTime.MinValue, so the first read
        /// always computes a value.
        /// </summary>
        private DateTime? _importedOn;
        [JsonIgnore]
        public DateTime? ImportedOn
        {
            get
            {
                // DateTime.MinValue is permanent. Once cached, it is returned even if a SIMS id or
                // sync time is assigned later.
                if (_importedOn == DateTime.MinValue)
                {
                    return _importedOn;
                }

                // With no SIMS id at all, the student counts as not imported and the cache fixes
                // at DateTime.MinValue.
                if (!SimsStudentId.HasValue && !SimsApplicationId.HasValue)
                {
                    _importedOn = DateTime.MinValue;
                }
                else
                {
                    // When an id exists, the inherited LastSimsSyncedAt is used if present. For
                    // example, SimsStudentId 5 with LastSimsSyncedAt set returns that time.
                    if (LastSimsSyncedAt != null)
                    {
                        _importedOn = LastSimsSyncedAt.Value;
                    }
                    else
                    {
                        // An id with no sync time resolves to DateTime.MaxValue. A sort on this
                        // property therefore places such a student after every student with a real
                        // date.
                        _importedOn = DateTime.MaxValue;
                    }
                }

                return _importedOn;
            }
            // A value assigned here other than DateTime.MinValue is recomputed and overwritten by
            // the getter on the next read. An assigned DateTime.MinValue stays.
            set
            {
                _importedOn = value;
                OnPropertyChanged("ImportedOn");
            }
        }

        /// <summary>
        /// Tri-state flag. Null means nothing has been set yet, which is different from an explicit
        /// true or false.
        /// </summary>
        private bool? _isInvalidLinkResolved;
        [JsonIgnore]
        public bool? IsInvalidLinkResolved
        {
            get
            {
                return _isInvalidLinkResolved;
            }
            set
            {
                _isInvalidLinkResolved = value;
                OnPropertyChanged("IsInvalidLinkResolved");
            }
        }

        private bool _isInvalidBirthday = false;
        [JsonIgnore]
        public bool IsInvalidBirthday
        {
            get
            {
                return _isInvalidBirthday;
            }
            set
            {
                _isInvalidBirthday = value;
                OnPropertyChanged("IsInvalidBirthday");
            }
        }

        /// <summary>
        /// Read-only computed value with the same permanent DateTime.MinValue cache as ImportedOn,
        /// but it ignores the SIMS ids.
        /// </summary>
        private DateTime? _transitionDataImportedOn;
        [JsonIgnore]
        public DateTime? TransitionDataImportedOn
        {
            get
            {
                if (_transitionDataImportedOn == DateTime.MinValue)
                {
                    return _transitionDataImportedOn;
                }

                // A null LastAspectSyncedAt gives DateTime.MinValue, which then sticks for this
                // instance. A non-null value is taken again from the property on each read.
                _transitionDataImportedOn = LastAspectSyncedAt ?? DateTime.MinValue;

                return _transitionDataImportedOn;
            }
        }

        /// <summary>
        /// Read-only computed value based on the Classes list and LastClassSyncedAt, with
        /// DateTime.MinValue as the permanent cached case.
        /// </summary>
        private DateTime? _classesImportedOn;
        [JsonIgnore]
        public DateTime? ClassesImportedOn
        {
            get
            {
                if (_classesImportedOn == DateTime.MinValue)
                {
                    return _classesImportedOn;
                }

                // Uses the IsEmpty extension on Classes. When it reports empty, the result fixes
                // at DateTime.MinValue whatever LastClassSyncedAt holds.
                if (Classes.IsEmpty())
                {
                    _classesImportedOn = DateTime.MinValue;
                }
                else
                {
                    if (LastClassSyncedAt != null)
                    {
                        _classesImportedOn = LastClassSyncedAt.Value;
                    }
                    else
                    {
                        // Classes exist but no sync time is recorded, so the result is
                        // DateTime.MaxValue, matching the ImportedOn rule for ids without a sync
                        // time.
                        _classesImportedOn = DateTime.MaxValue;
                    }
                }

                return _classesImportedOn;                
            }
        }

        /// <summary>
        /// Read-only computed value. LastRegistrationGroupSyncedAt, or DateTime.MinValue when that
        /// is null, and DateTime.MinValue is never recomputed once cached.
        /// </summary>
        private DateTime? _registrationGroupImportedOn;
        [JsonIgnore]
        public DateTime? RegistrationGroupImportedOn
        {
            get
            {
                if (_registrationGroupImportedOn == DateTime.MinValue)
                {
                    return _registrationGroupImportedOn;
                }

                _registrationGroupImportedOn = LastRegistrationGroupSyncedAt ?? DateTime.MinValue;

                return _registrationGroupImportedOn;
            }
        }

        /// <summary>
        /// Builds a multi-line text of group names, recomputed on every read.
        /// </summary>
        [JsonIgnore]
        public string GroupData
        {
            get
            {
                // When Groups is empty according to the IsEmpty extension, the result is an empty
                // string and no lines are built.
                if (Groups.IsEmpty()) return string.Empty;

                // Names are trimmed first, then sorted with the default string comparer, then
                // joined with Environment.NewLine. For example, " Maths" and "Art " become "Art",
                // a newline, then "Maths".
                return string.Join(Environment.NewLine, Groups.Select(g => { return g.Name.Trim(); }).OrderBy(g => g));
            }
        }


        [JsonIgnore]
        public List<FamilyLink> FamilyLinks { get; set; }

        /// <summary>
        /// New instances default to the NewApplications import type unless the caller assigns
        /// another.
        /// </summary>
        [JsonIgnore]
        public ImportType ImportType { get; set; } = ImportType.NewApplications;

        [JsonProperty("matched_to_sims_by")]
        public string MatchedToSimsBy { get; set; }

        /// <summary>
        /// One-line summary used for identification. It prints the ids, the legal and preferred
        /// names, the middle name, the birthday and the gender, each wrapped in quotes.
        /// </summary>
        public override string ToString()
        {
            // Formats the birthday as day-month-year, so 7 March 2010 becomes "07-03-2010". A null
            // birthday stays null and prints as ''.
            string birthday = Birthday != null ? ((DateTime)Birthday).ToString("dd-MM-yyyy") : null;

            return
                "Admissions+ Id: '" + GalroLinId + "', " +

                string.Format("SIMS Student Id: '{0}', ", SimsStudentId) +

                string.Format("SIMS Application Id: '{0}', ", SimsApplicationId) +


                "Legal Surname: '" + LegalSurname + "', " +

                "Legal Forename: '" + LegalForename + "', " +

                "Preferred Surname: '" + PreferredSurname + "', " +

                "Preferred Forename: '" + PreferredForename + "', " +

                "Middle Name: '" + MiddleName + "', " +

                "Birthday: '" + birthday + "', " +

                "Gender: '" + Gender + "'";
        }

        public string ToStudentInfo()
        {
            // A longer summary than ToString. It also prints the address, contact details,
            // reference numbers and the Assigned* group values. The birthday goes through a
            // dd-MM-yyyy format string, and a null birthday prints as ''.
            return
                 "A+ student data: Admissions+ Id: '" + GalroLinId + "', " +

                string.Format("SIMS Student Id: '{0}', ", SimsStudentId) +

                string.Format("SIMS Application Id: '{0}', ", SimsApplicationId) +


                "Legal Surname: '" + LegalSurname + "', " +

                "Legal Forename: '" + LegalForename + "', " +

                "Preferred Surname: '" + PreferredSurname + "', " +

                "Preferred Forename: '" + PreferredForename + "', " +

                string.Format("Birthday: '{0:dd-MM-yyyy}', ", Birthday) +

                "Gender: '" + Gender + "', " +

                "Address: '" + Address + "', " +


                "Postcode: '" + Postcode + "', " +

                "Telephone: '" + Telephone + "', " +

                "SimsAdmissionNumber: '" + SimsAdmissionNumber + "', " +

                "UniquePupilNumber: '" + UniquePupilNumber + "', " +

                "ApplicationReferenceNumber: '" + ApplicationReferenceNumber + "', " +

                "UniqueLearnerNumber: '" + UniqueLearnerNumber + "', " +

                "Intake Group: '" + AssignedIntakeGroup + "', " +

                "Admission Group: '" + AssignedAdmissionGroup + "', " +

                "Year Taught In: '" + AssignedYearTaughtIn + "', " +

                "Year Group: '" + AssignedYearGroup + "', " +

                "Registration Group: '" + AssignedRegistrationGroup + "'";
        }

        /// <summary>
        /// Never serialized. It holds this student's sync outcome, usually a value produced by
        /// InitSyncResult.
        /// </summary>
        [JsonIgnore]
        public SyncResult SyncResult { get; set; }

        /// <summary>
        /// Returns a new SyncResult each call, with IsSuccess false and every collection empty, so
        /// callers can add to the lists without null checks. It does not assign the SyncResult
        /// property.
        /// </summary>
        public SyncResult InitSyncResult()
        {
            return new SyncResult
            {
                IsSuccess = false,
                Errors = new List<Error>(),
                Debugs = new List<string>(),
                Warnings = new List<SyncMessage>(),
                Successes = new List<string>(),
                Info = new List<string>(),
                SimsIds = new List<SimsIds.Record>()
            };
        }

        /// <summary>
        /// Never serialized. This SIMS photo object is separate from the Photo bitmap and the
        /// ImageUrl string.
        /// </summary>
        [JsonIgnore]
        public SimsPersonPhoto SimsPhoto { get; set; }

        /// <summary>
        /// Never serialized. It holds the matching option applied to this student during
        /// processing.
        /// </summary>
        [JsonIgnore]
        public StudentsMatchingOptions StudentsMatchingOption { get; set; }
    }
}
