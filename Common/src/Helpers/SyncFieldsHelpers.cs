/*
 * Builds the lists of fields that an import or an export lets the user choose, and defines the
 * code strings those fields carry. GetExportSyncGroups and GetImportSyncGroups each build a fresh
 * list of named groups from NewField calls. Each drops the entries left null for the other kind of
 * record and numbers the groups in order. The import builder also uses a local Pick to choose
 * between an application code and a student code under one description. SyncField and SyncGroup
 * are models whose setters raise OnPropertyChanged, and Field holds the codes, several of which
 * are aliases sharing one value. Nothing is cached between calls: every call returns new objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Extensions;
using Common.Models;

namespace Common.Helpers
{
    /// <summary>
    /// The fields an import or export can carry over. A process copies a field only when a
    /// SyncField with that field's code is among the fields it was given.
    /// </summary>
    public static class SyncFieldsHelpers
    {
        /// <summary>
        /// One field that can be chosen for an import or export. A required field stays active
        /// whatever the user chooses.
        /// </summary>
        public class SyncField : BaseModel
        {
            /// <summary>
            /// Backing fields of the properties below. Each setter stores the value and then raises
            /// OnPropertyChanged without checking whether the value changed, so setting IsActive to
            /// true when it is already true still notifies.
            /// </summary>
            private string _code;
            private string _description;
            private bool _isActive;
            private bool _isRequired;
            private bool _isHidden;
            private bool _isFiltering;

            /// <summary>
            /// Set from a Field constant. Two aliases with one value give equal codes, e.g.
            /// Field.ChosenName and Field.PreferredForename are both "PreferredForename".
            /// </summary>
            public string Code
            {
                get => _code;
                set { _code = value; OnPropertyChanged(); }
            }

            public string Description
            {
                get => _description;
                set { _description = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Starts true for every field NewField makes, so a selection the user leaves untouched
            /// carries every offered field.
            /// </summary>
            public bool IsActive
            {
                get => _isActive;
                set { _isActive = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Set only through NewField's third argument. In both builders just Legal Forename,
            /// Legal Surname, Gender and Date of Birth pass true, and a field made by Pick is never
            /// required.
            /// </summary>
            public bool IsRequired
            {
                get => _isRequired;
                set { _isRequired = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// True while a filter text is typed that the description does not hold.
            /// </summary>
            public bool IsHidden
            {
                get => _isHidden;
                set { _isHidden = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// True while the fields are filtered by a text.
            /// </summary>
            public bool IsFiltering
            {
                get => _isFiltering;
                set { _isFiltering = value; OnPropertyChanged(); }
            }
        }

        /// <summary>
        /// The fields shown and switched together under one heading.
        /// </summary>
        public class SyncGroup : BaseModel
        {
            private bool _isRequired;

            /// <summary>
            /// The group's place in its builder's list, from 0 for Student Details to 5 for Meals
            /// and More. Both builders list the same six names in the same order, so one Id means
            /// one group name in either list; reordering a list renumbers its groups.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Filled by the builders only after the null slots are filtered out, so it holds just
            /// the fields offered for the record kind asked for.
            /// </summary>
            public ObservableCollection<SyncField> SyncFields { get; set; } = new ObservableCollection<SyncField>();

            /// <summary>
            /// Neither builder here sets this, so the groups they return start with false.
            /// </summary>
            public bool IsRequired
            {
                get => _isRequired;
                set { _isRequired = value; OnPropertyChanged(); }
            }
        }

        /// <summary>
        /// The field codes. Where the application and the student processes name one field
        /// differently, both names hold the same code, so a field chosen under one name is found
        /// under the other.
        /// </summary>
        public static class Field
        {
            /// <summary>
            /// A constant assigned a literal is a code of its own. A constant assigned another
            /// constant is an alias: it holds the same string and compares equal to it.
            /// </summary>
            public const string LegalForename = "LegalForename";
            public const string LegalSurname = "LegalSurname";
            public const string MiddleName = "MiddleName";
            public const string PreferredForename = "PreferredForename";
            public const string ChosenName = PreferredForename;
            public const string PreferredSurname = "PreferredSurname";
            /// <summary>
            /// CommonUsedName holds "PreferredSurname", so the Preferred Surname field of either
            /// builder is found under this name too.
            /// </summary>
            public const string CommonUsedName = PreferredSurname;
            public const string Gender = "Gender";
            public const string Birthday = "Birthday";
            /// <summary>
            /// DateOfBirth is the imports' Date of Birth code and Birthday the export's. They are
            /// two distinct strings, so a field chosen under one is not found under the other.
            /// </summary>
            public const string DateOfBirth = "DateOfBirth";
            public const string Photo = "Photo";
            /// <summary>
            /// ApplicationStudentPhoto is the Photo code of both imports; the export uses Photo.
            /// </summary>
            public const string ApplicationStudentPhoto = "ApplicationStudentPhoto";
            public const string UniquePupilNumber = "UniquePupilNumber";
            public const string UniqueLearnerNumber = "UniqueLearnerNumber";
            public const string NINumber = "NINumber";

            public const string Ethnicity = "Ethnicity";
            public const string Religion = "Religion";
            public const string Nationality = "Nationality";
            public const string NationalityAndPassport = "NationalityAndPassport";
            public const string StudentNationalityAndPassport = "StudentNationalityAndPassport";
            public const string StudentNationalityCountryOfIssue = StudentNationalityAndPassport;
            public const string CountryOfBirth = "CountryOfBirth";
            public const string FirstLanguage = "FirstLanguage";
            public const string HomeLanguage = "HomeLanguage";
            public const string EnglishAdditionalLanguage = "EnglishAdditionalLanguage";
            public const string ProficiencyInEnglish = "ProficiencyInEnglish";
            public const string StudentProficiencyInEnglish = "StudentProficiencyInEnglish";
            public const string NationalIdentity = "NationalIdentity";
            /// <summary>
            /// WelshFields is the Welsh Language code of the export and of the student import;
            /// SpeakWelsh below is the application import's.
            /// </summary>
            public const string WelshFields = "WelshFields";
            public const string SpeakWelsh = "SpeakWelsh";
            public const string ModeOfTravel = "ModeOfTravel";
            public const string Route = "Route";
            public const string BoarderStatus = "BoarderStatus";
            public const string BoardingStatus = BoarderStatus;
            public const string TravellerStatus = "TravellerStatus";
            public const string HouseGroup = "HouseGroup";
            /// <summary>
            /// Housegroup differs from HouseGroup only in letter case, so the two are different
            /// codes under an ordinal comparison and equal only under a case-insensitive one. The
            /// import gives Housegroup to applications and HouseGroup to students.
            /// </summary>
            public const string Housegroup = "Housegroup";
            /// <summary>
            /// Refers to Address, which is declared further down. C# lets a constant use a later
            /// constant of the same class, so this holds "Address".
            /// </summary>
            public const string ResidencyHouseName = Address;
            public const string LocalAuthority = "LocalAuthority";
            public const string InCare = "InCare";
            public const string CareRecord = "CareRecord";
            public const string MailingPoint = "MailingPoint";
            public const string ServiceChildrenEducation = "ServiceChildrenEducation";
            public const string ApplicationOtherSvcChildrenEdu = "ApplicationOtherSvcChildrenEdu";
            public const string YoungCarer = "YoungCarer";
            public const string ApplicationPMYoungCarer = "ApplicationPMYoungCarer";
            public const string LiterarySetName = "LiterarySetName";

            public const string Address = "Address";
            public const string ApplicantAddress = Address;
            public const string ApplicantParentAddress = "ApplicantParentAddress";
            public const string Telephone = "Telephone";
            /// <summary>
            /// Telephone is the export's code. The import picks Telephones for an application and
            /// Phone for a student, three distinct strings.
            /// </summary>
            public const string Telephones = "Telephones";
            public const string Phone = "Phone";
            public const string Email = "Email";
            public const string EmailAddress = Email;

            public const string Parents = "Parents";
            /// <summary>
            /// Parent, Contacts, ParentsFirstName and ContactSyncFields all hold "Parents", so any
            /// of them finds the Contacts field that both builders offer.
            /// </summary>
            public const string Parent = Parents;
            public const string Contacts = Parents;
            public const string ParentsFirstName = Parents;
            /// <summary>
            /// Holds "ApplicantParentAddress", the code of the import's Contacts' Addresses field.
            /// </summary>
            public const string StudentGuardian = ApplicantParentAddress;
            public const string ContactSyncFields = Parents;
            public const string CriteriaStudent = "CriteriaStudent";
            public const string FamilyLinks = "FamilyLinks";
            public const string FamilyLink = FamilyLinks;
            /// <summary>
            /// FamilyLink, FAMILYLINK and RelativeFamily all hold "FamilyLinks", a code neither
            /// builder here offers.
            /// </summary>
            public const string FAMILYLINK = FamilyLinks;
            public const string RelativeFamily = FamilyLinks;

            public const string NhsNumber = "NhsNumber";
            public const string NHS = "NHS";
            public const string MedicalConditions = "MedicalConditions";
            public const string MedicalCondition = MedicalConditions;
            public const string AD1_MAIN_MEDICAL_CONDITIONS = "AD1_MAIN_MEDICAL_CONDITIONS";
            public const string MedicalNotes = "MedicalNotes";
            public const string MedicalNote = MedicalNotes;
            public const string MedicalEvent = "MedicalEvent";
            /// <summary>
            /// MedicalEvents aliases the singular MedicalEvent, whose value is "MedicalEvent".
            /// StudentMedicalEvent is a separate code, which the student import uses.
            /// </summary>
            public const string MedicalEvents = MedicalEvent;
            public const string StudentMedicalEvent = "StudentMedicalEvent";
            public const string MedicalAgency = "MedicalAgency";
            public const string MedicalPractice = "MedicalPractice";
            public const string Agency = "Agency";
            public const string ApplicationParentMedicalAgency = "ApplicationParentMedicalAgency";
            public const string ApplicationParentMedicalAgencies = "ApplicationParentMedicalAgencies";
            public const string Disabilities = "Disabilities";
            public const string Disability = Disabilities;
            public const string SENDisability = "SENDisability";
            public const string Sen = "Sen";
            public const string SenStatus = "SenStatus";
            public const string ParamedicalSupport = "ParamedicalSupport";
            public const string DietaryNeeds = "DietaryNeeds";
            public const string DietaryNeed = DietaryNeeds;
            public const string EmergencyConsent = "EmergencyConsent";
            public const string ParentalConsents = "ParentalConsents";
            public const string ParentalConsent = ParentalConsents;

            public const string Meals = "Meals";
            public const string Meal = "Meal";
            public const string MealPattern = "MealPattern";
            public const string MealPatterns = "MealPatterns";
            /// <summary>
            /// StudentMealPattern aliases the plural MealPatterns, the student import's Meal
            /// Pattern code. MealPattern, without the s, is a separate code used by the export and
            /// the application import.
            /// </summary>
            public const string StudentMealPattern = MealPatterns;
            public const string FreeMeal = "FreeMeal";
            public const string StudentEligibleForFreeMeal = "StudentEligibleForFreeMeal";

            public const string SchoolHistory = "SchoolHistory";
            public const string SchoolHistories = "SchoolHistories";
            public const string SchoolHistoryS1 = "SchoolHistoryS1";
            public const string Document = "Document";
            public const string ApplicationDocDocument = "ApplicationDocDocument";
            public const string ExamDocument = "ExamDocument";
            public const string ApplicationDocExamDocs = "ApplicationDocExamDocs";
            public const string ApplicationParentDocuments = "ApplicationParentDocuments";
            public const string Udfs = "Udfs";
            /// <summary>
            /// ScreenInfosAdmissionsUDFs holds "Udfs", the code of the UDFs field in the export and
            /// in the student import.
            /// </summary>
            public const string ScreenInfosAdmissionsUDFs = Udfs;
            public const string Udf = "Udf";
            public const string ContactUDF = "ContactUDF";
            /// <summary>
            /// ContactsAdmissionsUDFs holds "ContactUDF", the export's Contacts' UDFs code. The
            /// import's contact UDF field uses the separate code "Udf".
            /// </summary>
            public const string ContactsAdmissionsUDFs = ContactUDF;

            /// <summary>
            /// Each AD1_MAIN_ code is used only by the application import, as the first argument of
            /// Pick.
            /// </summary>
            public const string AD1_MAIN_COUNTRY_OF_BIRTH = "AD1_MAIN_COUNTRY_OF_BIRTH";
            public const string AD1_MAIN_DISABILITY = "AD1_MAIN_DISABILITY";
            public const string AD1_MAIN_H_LANG_LEVEL = "AD1_MAIN_H_LANG_LEVEL";
            public const string AD1_MAIN_H_NATIONALITY = "AD1_MAIN_H_NATIONALITY";
            public const string AD1_MAIN_MODE_OF_TRAVEL = "AD1_MAIN_MODE_OF_TRAVEL";
            public const string AD1_MAIN_PARENTAL_CONSENTS = "AD1_MAIN_PARENTAL_CONSENTS";
            public const string AD1_MAIN_RELIGION = "AD1_MAIN_RELIGION";
            public const string AD1_MAIN_ROUTE = "AD1_MAIN_ROUTE";
        }

        /// <summary>
        /// The groups of fields an export to Admissions+ offers, all active at first. Names,
        /// gender and date of birth are required. Applications and students differ only in that an
        /// application has a medical agency and a student has young-carer details. Family links
        /// are left out: only the SIMS detail dialogs ask for them.
        /// </summary>
        public static ObservableCollection<SyncGroup> GetExportSyncGroups(bool isApplication)
        {
            // Each group is a name and an array. Where a record kind lacks a field, its slot holds
            // null, so one array literal serves both kinds. For an application, Additional Details
            // keeps 18 of its 19 entries (no Young Carer) and Medical all 12. For a student, these
            // are 19 and 11 (no Medical Practice).
            var groups = new List<(string Name, SyncField[] Fields)>
            {
                ("Student Details", new[]
                {
                    NewField(Field.LegalForename, "Legal Forename", true),
                    NewField(Field.LegalSurname, "Legal Surname", true),
                    NewField(Field.MiddleName, "Middle Name"),
                    NewField(Field.PreferredForename, "Preferred Forename"),
                    NewField(Field.PreferredSurname, "Preferred Surname"),
                    NewField(Field.Gender, "Gender", true),
                    NewField(Field.Birthday, "Date of Birth", true),
                    NewField(Field.Photo, "Photo"),
                    NewField(Field.UniquePupilNumber, "UPN"),
                    NewField(Field.UniqueLearnerNumber, "ULN")
                }),
                ("Additional Details", new[]
                {
                    NewField(Field.Ethnicity, "Ethnicity"),
                    NewField(Field.Religion, "Religion"),
                    NewField(Field.Nationality, "Nationality"),
                    NewField(Field.NationalityAndPassport, "Nationality and Passport"),
                    NewField(Field.NationalIdentity, "National Identity"),
                    NewField(Field.CountryOfBirth, "Country of Birth"),
                    NewField(Field.FirstLanguage, "First Language"),
                    NewField(Field.HomeLanguage, "Home Language"),
                    NewField(Field.EnglishAdditionalLanguage, "English as an Additional Language"),
                    NewField(Field.ProficiencyInEnglish, "Proficiency in English"),
                    NewField(Field.WelshFields, "Welsh Language"),
                    NewField(Field.ModeOfTravel, "Mode of Travel"),
                    NewField(Field.Route, "Route"),
                    NewField(Field.BoarderStatus, "Boarder Status"),
                    NewField(Field.HouseGroup, "House"),
                    NewField(Field.LocalAuthority, "In Care"),
                    NewField(Field.ServiceChildrenEducation, "Service Children in Education"),
                    isApplication ? null : NewField(Field.YoungCarer, "Young Carer"),
                    NewField(Field.MailingPoint, "Mailing Point")
                }),
                ("Contact Details", new[]
                {
                    NewField(Field.Address, "Address"),
                    NewField(Field.Telephone, "Telephone"),
                    NewField(Field.Email, "Email")
                }),
                ("Contacts", new[]
                {
                    NewField(Field.Parents, "Contacts"),
                    NewField(Field.CriteriaStudent, "Contacts' Email and Login"),
                    NewField(Field.ContactUDF, "Contacts' UDFs")
                }),
                ("Medical", new[]
                {
                    NewField(Field.NhsNumber, "NHS Number"),
                    NewField(Field.MedicalConditions, "Medical Conditions"),
                    NewField(Field.MedicalNotes, "Medical Notes"),
                    NewField(Field.MedicalEvent, "Medical Events"),
                    isApplication ? NewField(Field.MedicalAgency, "Medical Practice") : null,
                    NewField(Field.Agency, "Agencies"),
                    NewField(Field.Disabilities, "Disabilities"),
                    NewField(Field.Sen, "SEN"),
                    NewField(Field.ParamedicalSupport, "Paramedical Support"),
                    NewField(Field.DietaryNeeds, "Dietary Needs"),
                    NewField(Field.EmergencyConsent, "Emergency Consent"),
                    NewField(Field.ParentalConsents, "Parental Consents")
                }),
                ("Meals and More", new[]
                {
                    NewField(Field.Meals, "Meals"),
                    NewField(Field.MealPattern, "Meal Pattern"),
                    NewField(Field.FreeMeal, "Free School Meals"),
                    NewField(Field.SchoolHistory, "School History"),
                    NewField(Field.Udfs, "UDFs")
                })
            };

            // Select's index becomes the group Id. Where drops the null slots before the fields
            // are copied into a new ObservableCollection, so each returned group holds only the
            // fields offered for this kind of record.
            return groups.Select((group, index) => new SyncGroup
            {
                Id = index,
                Name = group.Name,
                SyncFields = new ObservableCollection<SyncField>(group.Fields.Where(f => f != null))
            }).ToObservableCollection();
        }

        /// <summary>
        /// The groups of fields an import into SIMS offers, all active at first. Each field
        /// carries the code that the application import (isApplication) or the student import
        /// reads, as the two name some fields differently. Names, gender and date of birth are
        /// required.
        /// </summary>
        public static ObservableCollection<SyncGroup> GetImportSyncGroups(bool isApplication)
        {
            // Takes the application code first and the student code second, and keeps the one for
            // this import under one description. For example, Pick(AD1_MAIN_RELIGION, Religion,
            // "Religion") gives the code "AD1_MAIN_RELIGION" for an application and "Religion" for
            // a student. It passes no required flag, so its fields are never required.
            SyncField Pick(string applicationCode, string studentCode, string description) =>
                NewField(isApplication ? applicationCode : studentCode, description);

            // Same group names and order as the export list, but several slots carry codes the
            // export never uses, such as DateOfBirth instead of Birthday. Contacts holds 3 fields
            // for an application and 4 for a student, who also gets Contacts' Documents. The Udf
            // field reads "UDFs" for an application, which has no UDFs entry in Meals and More,
            // and "Contacts' UDFs" for a student.
            var groups = new List<(string Name, SyncField[] Fields)>
            {
                ("Student Details", new[]
                {
                    NewField(Field.LegalForename, "Legal Forename", true),
                    NewField(Field.LegalSurname, "Legal Surname", true),
                    NewField(Field.MiddleName, "Middle Name"),
                    NewField(Field.PreferredForename, "Preferred Forename"),
                    NewField(Field.PreferredSurname, "Preferred Surname"),
                    NewField(Field.Gender, "Gender", true),
                    NewField(Field.DateOfBirth, "Date of Birth", true),
                    NewField(Field.ApplicationStudentPhoto, "Photo"),
                    NewField(Field.UniquePupilNumber, "UPN"),
                    NewField(Field.UniqueLearnerNumber, "ULN")
                }),
                ("Additional Details", new[]
                {
                    NewField(Field.Ethnicity, "Ethnicity"),
                    Pick(Field.AD1_MAIN_RELIGION, Field.Religion, "Religion"),
                    Pick(Field.AD1_MAIN_H_NATIONALITY, Field.Nationality, "Nationality"),
                    Pick(Field.NationalityAndPassport, Field.StudentNationalityAndPassport, "Nationality and Passport"),
                    NewField(Field.NationalIdentity, "National Identity"),
                    Pick(Field.AD1_MAIN_COUNTRY_OF_BIRTH, Field.CountryOfBirth, "Country of Birth"),
                    NewField(Field.FirstLanguage, "First Language"),
                    Pick(Field.AD1_MAIN_H_LANG_LEVEL, Field.HomeLanguage, "Home Language"),
                    NewField(Field.EnglishAdditionalLanguage, "English as an Additional Language"),
                    Pick(Field.ProficiencyInEnglish, Field.StudentProficiencyInEnglish, "Proficiency in English"),
                    Pick(Field.SpeakWelsh, Field.WelshFields, "Welsh Language"),
                    Pick(Field.AD1_MAIN_MODE_OF_TRAVEL, Field.ModeOfTravel, "Mode of Travel"),
                    Pick(Field.AD1_MAIN_ROUTE, Field.Route, "Route"),
                    NewField(Field.BoarderStatus, "Boarder Status"),
                    NewField(Field.TravellerStatus, "Traveller Status"),
                    Pick(Field.Housegroup, Field.HouseGroup, "House"),
                    Pick(Field.CareRecord, Field.InCare, "In Care"),
                    Pick(Field.ServiceChildrenEducation, Field.ApplicationOtherSvcChildrenEdu, "Service Children in Education"),
                    isApplication ? null : NewField(Field.ApplicationPMYoungCarer, "Young Carer"),
                    NewField(Field.MailingPoint, "Mailing Point")
                }),
                ("Contact Details", new[]
                {
                    NewField(Field.Address, "Address"),
                    Pick(Field.Telephones, Field.Phone, "Telephone"),
                    NewField(Field.Email, "Email")
                }),
                ("Contacts", new[]
                {
                    NewField(Field.Parents, "Contacts"),
                    NewField(Field.ApplicantParentAddress, "Contacts' Addresses"),
                    isApplication ? null : NewField(Field.ApplicationParentDocuments, "Contacts' Documents"),
                    NewField(Field.Udf, isApplication ? "UDFs" : "Contacts' UDFs")
                }),
                ("Medical", new[]
                {
                    Pick(Field.NhsNumber, Field.NHS, "NHS Number"),
                    Pick(Field.AD1_MAIN_MEDICAL_CONDITIONS, Field.MedicalConditions, "Medical Conditions"),
                    NewField(Field.MedicalNotes, "Medical Notes"),
                    Pick(Field.MedicalEvent, Field.StudentMedicalEvent, "Medical Events"),
                    Pick(Field.MedicalAgency, Field.ApplicationParentMedicalAgencies, "Agencies"),
                    Pick(Field.MedicalPractice, Field.ApplicationParentMedicalAgency, "Medical Practice"),
                    Pick(Field.AD1_MAIN_DISABILITY, Field.SENDisability, "Disabilities"),
                    NewField(Field.SenStatus, "SEN"),
                    NewField(Field.ParamedicalSupport, "Paramedical Support"),
                    NewField(Field.DietaryNeeds, "Dietary Needs"),
                    NewField(Field.EmergencyConsent, "Emergency Consent"),
                    Pick(Field.AD1_MAIN_PARENTAL_CONSENTS, Field.ParentalConsents, "Parental Consents")
                }),
                ("Meals and More", new[]
                {
                    Pick(Field.Meals, Field.Meal, "Meals"),
                    Pick(Field.MealPattern, Field.MealPatterns, "Meal Pattern"),
                    Pick(Field.FreeMeal, Field.StudentEligibleForFreeMeal, "Free School Meals"),
                    Pick(Field.SchoolHistoryS1, Field.SchoolHistories, "School History"),
                    Pick(Field.Document, Field.ApplicationDocDocument, "Documents"),
                    Pick(Field.ExamDocument, Field.ApplicationDocExamDocs, "Exam Documents"),
                    isApplication ? null : NewField(Field.Udfs, "UDFs")
                })
            };

            // Numbered and filtered as in GetExportSyncGroups. For an application, this drops
            // Young Carer, Contacts' Documents and the closing UDFs entry.
            return groups.Select((group, index) => new SyncGroup
            {
                Id = index,
                Name = group.Name,
                SyncFields = new ObservableCollection<SyncField>(group.Fields.Where(f => f != null))
            }).ToObservableCollection();
        }

        /// <summary>
        /// The only place fields are made: every field starts active, and only a true isRequired
        /// marks it required.
        /// </summary>
        private static SyncField NewField(string code, string description, bool isRequired = false)
        {
            // The object initialiser runs each setter, so PropertyChanged is raised four times
            // before any handler can be attached.
            return new SyncField { Code = code, Description = description, IsRequired = isRequired, IsActive = true };
        }
    }
}
