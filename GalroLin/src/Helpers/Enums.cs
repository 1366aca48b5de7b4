namespace GalroLin.Helpers
{
    #region Public Classes
    /// <summary>
    /// Holder for the option lists that the admissions tool shares. The class has no fields and an
    /// empty constructor, so an instance carries nothing. The enums are nested, so callers write
    /// them as Enums.SyncType, Enums.ImportType and so on. No member in this file has an explicit
    /// value. Each enum therefore numbers its members from 0 in the order they are declared.
    /// Inserting, removing or reordering a member shifts the numbers of every member after it. That
    /// matters wherever a value is kept or sent as a number. Newtonsoft.Json, for example, writes
    /// enums as integers unless a string converter is applied. Add new members at the end of an
    /// enum to keep existing numbers stable. Several enums make None their first member, so
    /// default(T) and an unset field both read as None rather than as a real choice.
    /// </summary>
    public class Enums
    {
        #region Public Constructors
        /// <summary>
        /// Enums
        /// </summary>
        public Enums()
        {
        }
        #endregion Public Constructors

        #region Public Enums
        /// <summary>
        /// Category for the work done on analytics
        /// </summary>
        public enum AnalyticCategories
        {
            /// <summary>
            /// None
            /// </summary>
            None,
            /// <summary>
            /// School Histories
            /// </summary>
            SchoolHistories,
            /// <summary>
            /// Gender
            /// </summary>
            Gender,
            /// <summary>
            /// Admission Group
            /// </summary>
            AdmissionGroup,
            /// <summary>
            /// Intake Group
            /// </summary>
            IntakeGroup,
            /// <summary>
            /// Year Taught In
            /// </summary>
            YearTaughtIn,
            /// <summary>
            /// Unique Pupil Number
            /// </summary>
            UniquePupilNumber,
            /// <summary>
            /// Telephones
            /// </summary>
            Telephones,
            /// <summary>
            /// Address
            /// </summary>
            Address,
            /// <summary>
            /// Dietary Needs
            /// </summary>
            DietaryNeeds,
            /// <summary>
            /// Proficiency In English
            /// </summary>
            ProficiencyInEnglish,
            /// <summary>
            /// Nationality and Passport
            /// </summary>
            NationalityAndPassport,
            /// <summary>
            /// Paramedical - Supports
            /// </summary>
            ParamedicalSupports,
            /// <summary>
            /// NHS Number
            /// </summary>
            NhsNumber,
            /// <summary>
            /// Ethnicity
            /// </summary>
            Ethnicity,
            /// <summary>
            /// Meals
            /// </summary>
            Meals,
            /// <summary>
            /// First Language
            /// </summary>
            FirstLanguage,
            /// <summary>
            /// Home Language
            /// </summary>
            HomeLanguage,
            /// <summary>
            /// English Additional Language
            /// </summary>
            EnglishAdditionalLanguage,
            /// <summary>
            /// Traveller Status
            /// </summary>
            TravellerStatus,
            /// <summary>
            /// Religion
            /// </summary>
            Religion,
            /// <summary>
            /// Country of Birth
            /// </summary>
            CountryOfBirth,
            /// <summary>
            /// Nationality
            /// </summary>
            Nationality,
            /// <summary>
            /// National Identity
            /// </summary>
            NationalIdentity,
            /// <summary>
            /// Welsh Fields
            /// </summary>
            WelshFields,
            /// <summary>
            /// Application Reference Number
            /// </summary>
            ApplicationReferenceNumber,
            /// <summary>
            /// Mode of Travel
            /// </summary>
            ModeOfTravel,
            /// <summary>
            /// Disabilities
            /// </summary>
            Disabilities,
            /// <summary>
            /// Medical Events
            /// </summary>
            MedicalEvents,
            /// <summary>
            /// Route
            /// </summary>
            Route,
            /// <summary>
            /// Boarder Status
            /// </summary>
            BoarderStatus,
            /// <summary>
            /// House Group
            /// </summary>
            HouseGroup,
            /// <summary>
            /// Medical Conditions
            /// </summary>
            MedicalConditions,
            /// <summary>
            /// Parental Consent
            /// </summary>
            ParentalConsent,
            /// <summary>
            /// Free Meals
            /// </summary>
            FreeMeals,
            /// <summary>
            /// Meal Patterns
            /// </summary>
            MealPatterns,
            /// <summary>
            /// In Care
            /// </summary>
            InCare,
            /// <summary>
            /// Service Children Education
            /// </summary>
            ServiceChildrenEducation,
            /// <summary>
            /// Documents
            /// </summary>
            Documents,
            /// <summary>
            /// Udfs
            /// </summary>
            Udfs,
            /// <summary>
            /// Create Application
            /// </summary>
            CreateApplication,
            /// <summary>
            /// Update Application
            /// </summary>
            UpdateApplication,
            /// <summary>
            /// Update Student
            /// </summary>
            UpdateStudent,
            /// <summary>
            /// Import Class
            /// </summary>
            ImportClass,
            /// <summary>
            /// SEN Need
            /// </summary>
            SENNeed,
            /// <summary>
            /// Photo
            /// </summary>
            Photo,
            /// <summary>
            /// Medical Practice 
            /// </summary>
            MedicalPractice,
            /// <summary>
            /// Medical Agency 
            /// </summary>
            MedicalAgency,
            /// <summary>
            /// Title
            /// </summary>
            Title,
            /// <summary>
            /// Relationship
            /// </summary>
            Relationship,
            /// <summary>
            /// Communication Priority
            /// </summary>
            Priority,
            /// <summary>
            /// Ocupation
            /// </summary>
            Occupation,
            /// <summary>
            /// NINumber
            /// </summary>
            NiNumber,
            /// <summary>
            /// CreateContact
            /// </summary>
            CreateContact,
            /// <summary>
            /// UpdateContact
            /// </summary>
            UpdateContact,
            /// <summary>
            /// CreateAspect
            /// </summary>
            CreateAspect,
            /// <summary>
            /// UpdateAspect
            /// </summary>
            UpdateAspect,
            /// <summary>
            /// StudentAspect
            /// </summary>
            StudentAspect,
            /// <summary>
            /// AddStudentsToGroups
            /// </summary>
            AddStudentsToGroups,
        }
        /// <summary>
        /// Kinds of error the tool reports, used alongside AnalyticCategories, which records the
        /// area of work the error came from. None is 0, so an analytic whose type was never set
        /// reads as None. The numbers run from None = 0 to SimsError = 6, with ValidationError = 1,
        /// LookupError = 2, ObjectNotFoundOrDeleted = 3, ProgrammingError = 4 and ServerError = 5.
        /// Any code that maps these numbers to text or stores them relies on that order.
        /// </summary>
        public enum AnalyticTypes
        {
            /// <summary>
            /// None
            /// </summary>
            None,
            /// <summary>
            /// Validation Error
            /// </summary>
            ValidationError,
            /// <summary>
            /// Lookup Error
            /// </summary>
            LookupError,
            /// <summary>
            /// Object Not Found or Deleted
            /// </summary>
            ObjectNotFoundOrDeleted,
            /// <summary>
            /// Programming Error
            /// </summary>
            ProgrammingError,
            /// <summary>
            /// Server Error
            /// </summary>
            ServerError,
            /// <summary>
            /// Sims Error
            /// </summary>
            SimsError
        }
        /// <summary>
        /// ApplicationBrowserMode
        /// </summary>
        public enum ApplicationBrowserMode
        {
            /// <summary>
            /// All (Including Admitted)
            /// </summary>
            AnyIncludeAdmitted,
            /// <summary>
            /// Current Application
            /// </summary>
            Current,
            /// <summary>
            /// All (Excluding Admitted)
            /// </summary>
            AnyNoAdmitted,
        }
        /// <summary>
        /// A+ - SIMS API Category Type
        /// </summary>
        public enum CategorySyncType
        {
            /// <summary>
            /// Application
            /// </summary>
            Application,
            /// <summary>
            /// Class
            /// </summary>
            Class,
        }
        /// <summary>
        /// A+ - SIMS API Contact Sync Type
        /// </summary>
        public enum ContactSyncType
        {
            /// <summary>
            /// Import New Contact
            /// </summary>
            ImportNewContact,
            /// <summary>
            /// Update Existing Contact
            /// </summary>
            UpdateExistingContact,
            /// <summary>
            /// Skip Contact
            /// </summary>
            SkipContact
        }
        /// <summary>
        /// SIMS Contacts Matching Configuration Matching Options
        /// </summary>
        public enum ContactsMatchingOptions
        {
            /// <summary>
            /// None
            /// </summary>
            None,
            /// <summary>
            /// Best Match
            /// </summary>
            BestMatch,
            /// <summary>
            /// Second Potential Match
            /// </summary>
            SecondPotentialMatch,
            /// <summary>
            /// Third Potential Match
            /// </summary>
            ThirdPotentialMatch,
            /// <summary>
            /// Manual Match
            /// </summary>
            ManualMatch,
            /// <summary>
            /// New Contact
            /// </summary>
            NewContact,
            /// <summary>
            /// Skip Contact
            /// </summary>
            SkipContact,
            /// <summary>
            /// Unlink Contact
            /// </summary>
            Unlink
        }
        /// <summary>
        /// A+ - SIMS API Export Type
        /// </summary>
        public enum ExportType
        {
            /// <summary>
            /// Student
            /// </summary>
            Student,
            /// <summary>
            /// Application
            /// </summary>
            Application,
        }
        /// <summary>
        /// A+ - SIMS API Import Type
        /// </summary>
        public enum ImportType
        {
            /// <summary>
            /// New Applications
            /// </summary>
            NewApplications,
            /// <summary>
            /// Existing Applications
            /// </summary>
            ExistingApplications,
            /// <summary>
            /// Existing Students
            /// </summary>
            ExistingStudents,
            /// <summary>
            /// Contacts Matching
            /// </summary>
            ContactsMatching,
            /// <summary>
            /// Import Class
            /// </summary>
            ImportClass,
            /// <summary>
            /// ImportStudentClass takes the value 5 because it follows ImportClass = 4. It has no
            /// summary of its own. Because it sits last, the numbers of NewApplications (0) through
            /// ImportClass (4) stay the same. Any further import type should also go after it, so
            /// that values already in use keep their meaning.
            /// </summary>
            ImportStudentClass
        }
        /// <summary>
        /// NoDataType
        /// </summary>
        public enum NoDataType
        {
            /// <summary>
            /// Student
            /// </summary>
            Student,
            /// <summary>
            /// Application
            /// </summary>
            Application,
            /// <summary>
            /// Contact
            /// </summary>
            Contact,
            /// <summary>
            /// Address
            /// </summary>
            Address,
            /// <summary>
            /// Class
            /// </summary>
            Class,
            /// <summary>
            /// RegistrationGroup
            /// </summary>
            RegistrationGroup,
        }
        /// <summary>
        /// SIMS Contacts Matching Configuration Matching Options
        /// </summary>
        public enum NotFoundContactOptions
        {
            /// <summary>
            /// None
            /// </summary>
            None,
            /// <summary>
            /// New Contact
            /// </summary>
            NewContact,
            /// <summary>
            /// Skip Contact
            /// </summary>
            SkipContact,
            /// <summary>
            /// Manual Select
            /// </summary>
            ManualSelect
        }
        /// <summary>
        /// A+ - SIMS API Student Api Category
        /// </summary>
        public enum StudentApiCategory
        {
            /// <summary>
            /// Import Applications
            /// </summary>
            ImportApplications,
            /// <summary>
            /// Export Applications
            /// </summary>
            ExportApplications,
            /// <summary>
            /// Import Classes
            /// </summary>
            ImportClasses,
            /// <summary>
            /// Import Transition Data
            /// </summary>
            ImportTransitionData,
            /// <summary>
            /// Add Students To Groups
            /// </summary>
            AddStudentsToGroups,
            /// <summary>
            /// All Students
            /// </summary>
            AllStudents
        }
        /// <summary>
        /// A+ - SIMS API Students Matching Options
        /// </summary>
        public enum StudentsMatchingOptions
        {
            /// <summary>
            /// None
            /// </summary>
            None,
            /// <summary>
            /// Best Match
            /// </summary>
            BestMatch,
            /// <summary>
            /// Manual Match
            /// </summary>
            ManualMatch,
            /// <summary>
            /// New Applications
            /// </summary>
            NewApplication,
            /// <summary>
            /// Skip
            /// </summary>
            Skip,
            /// <summary>
            /// Unlink
            /// </summary>
            Unlink,
        }
        /// <summary>
        /// A+ - SIMS API Synchronisation Mesage Type
        /// Error - Error
        /// Warning - Warning
        /// Success - Success
        /// </summary>
        public enum SyncMessageType
        {
            /// <summary>
            /// Error
            /// </summary>
            Error,
            /// <summary>
            /// Warning
            /// </summary>
            Warning,
            /// <summary>
            /// Success
            /// </summary>
            Success
        }
        /// <summary>
        /// A+ - SIMS API Synchronisation Type
        /// Type
        /// ImportApplications - Import Applications
        /// ExportApplications - Export Applications
        /// ImportClasses - Import Classes
        /// ImportTransitionData - Import Transition Data
        /// AddStudentsToGroups - Add Students To Groups
        /// </summary>
        public enum SyncType
        {
            /// <summary>
            /// Import Applications
            /// </summary>
            ImportApplications,
            /// <summary>
            /// Export Applications
            /// </summary>
            ExportApplications,
            /// <summary>
            /// Import Classes
            /// </summary>
            ImportClasses,
            /// <summary>
            /// Import Transition Data
            /// </summary>
            ImportTransitionData,
            /// <summary>
            /// Add Students To Groups
            /// </summary>
            AddStudentsToGroups,
        }
        /// <summary>
        /// A+ - SIMS API Update Mode
        /// </summary>
        public enum UpdateMode
        {
            /// <summary>
            /// Critical
            /// </summary>
            Critical,
            /// <summary>
            /// All
            /// </summary>
            All,
        }
        /// <summary>
        /// UpdateSimsIdType
        /// </summary>
        public enum UpdateSimsIdType
        {
            /// <summary>
            /// Application
            /// </summary>
            Application,
            /// <summary>
            /// Application Address
            /// </summary>
            ApplicationAddress,
            /// <summary>
            /// Parent 
            /// </summary>
            Parent,
            /// <summary>
            /// Parent Address 
            /// </summary>
            ParentAddress,
            /// <summary>
            /// Student
            /// </summary>
            Student,
            /// <summary>
            /// Document
            /// </summary>
            Document,
            /// <summary>
            /// Class
            /// </summary>
            Clazz,
            /// <summary>
            /// Agency
            /// </summary>
            Agency,
            /// <summary>
            /// MultipleDocument
            /// </summary>
            MultipleDocument,
            /// <summary>
            /// ReferenceDocument
            /// </summary>
            ReferenceDocument,
            /// <summary>
            /// BirthCertificateDocument
            /// </summary>
            BirthCertificateDocument,
            /// <summary>
            /// ExamDocument
            /// </summary>
            ExamDocument,
            /// <summary>
            /// MealPattern
            /// </summary>
            MealPattern,
            /// <summary>
            /// MedicalEvent
            /// </summary>
            MedicalEvent,
            /// <summary>
            /// Visa
            /// </summary>
            Visa,
            /// <summary>
            /// StudentClass
            /// </summary>
            StudentClass,
            /// <summary>
            /// SimsAspect
            /// </summary>
            SimsAspect,
            /// <summary>
            /// StudentAspect
            /// </summary>
            StudentAspect,
            /// <summary>
            /// SimsNextyearGroup
            /// </summary>
            SimsNextYearGroup,
            /// <summary>
            /// StudentSimsNextyearGroup
            /// </summary>
            StudentSimsNextYearGroup,
        }

        /// <summary>
        /// The kinds of run report, named as the report files and the log upload give them
        /// </summary>
        public enum ReportType
        {
            /// <summary>
            /// Import Transition Data
            /// </summary>
            Import_Transition_Data,
        }
        #endregion Public Enums
    }
    #endregion Public Classes
}
