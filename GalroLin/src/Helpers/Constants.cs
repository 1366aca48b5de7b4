/*
 * Keeps the application's fixed text, resource paths, keys and a few numeric limits as public
 * members of one class, grouped by section comments: names, category keys, WPF resource paths,
 * dialog messages, search placeholders, button captions, column keys, menu labels, status values,
 * matching choices, analytics tokens and counters. Every member is a const except the two DateTime
 * bounds, which are static fields because C# has no const DateTime. Const values are copied into
 * each assembly that reads them when it is compiled, so a changed value reaches only assemblies
 * that are rebuilt. The class has no methods; callers read its members directly.
 */
namespace GalroLin.Helpers
{
    /// <summary>
    /// Sections exist only as comments. Members in different sections can hold the same string, as
    /// the notes below show, and a value equality check cannot tell such members apart.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The short name uses the 'A+' form. CONTENT_CLOSE_APP and the VIEW_* labels also use
        /// 'A+', but they write it out as literal text rather than referring to this member, so a
        /// rename has to be edited in each of those members too.
        /// </summary>
        public const string APP_FULL_NAME = "Admissions+ SIMS App";
        public const string APP_SHORT_NAME = "A+ SIMS App";
        public const string UPDATER_FULL_NAME = "Admissions+ SIMS Updater";
        /// <summary>
        /// The scheme name uses only lowercase letters and hyphens, which URI scheme syntax allows.
        /// Any link built on it begins with this text followed by a colon, so changing the value
        /// changes every such link.
        /// </summary>
        public const string APP_URI_SCHEME = "galrolin-sims-app";

        /// <summary>
        /// Category keys use Title_Case words joined by underscores, so each key is one token with
        /// no spaces. The last four are single words. Exact comparisons are case-sensitive, so
        /// changing the case of a value changes the key.
        /// </summary>
        public const string CATEGORY_IMPORT_APPLICATIONS = "Import_Applications";
        public const string CATEGORY_EXPORT_APPLICATIONS = "Export_Applications";
        public const string CATEGORY_IMPORT_CLASSES = "Import_Class_Options";
        public const string CATEGORY_IMPORT_TRANSITION_DATA = "Import_Transition_Data";
        public const string CATEGORY_IMPORT_SIMS_NEXT_YEAR_GROUPS = "Import_Sims_Next_Year_Groups";
        public const string CATEGORY_ADD_STUDENTS_TO_GROUPS = "Add_Students_To_Groups";
        public const string CATEGORY_ALL_STUDENTS = "All_Students";
        public const string CATEGORY_LOG = "Log";
        public const string CATEGORY_LOOKUP = "Lookup";
        public const string CATEGORY_UDF = "UDF";
        public const string CATEGORY_AGENCY = "Agency";

        /// <summary>
        /// Plain int threshold; neither the name nor the value states a unit.
        /// </summary>
        public const int APP_MINIMUM_AVAILABLE_RAM = 512;

        //Resource file
        public const string RESOURCE_BASE = "pack://application:,,,/";
        /// <summary>
        /// Each path here is built by joining const strings, which C# folds at compile time, so
        /// every result is still a const. The base is the WPF pack URI prefix for files built into
        /// the application assembly. Each folder constant ends with a slash, so a file name can be
        /// appended directly.
        /// </summary>
        public const string RESOURCE_ASSETS = RESOURCE_BASE + "Assets/";
        /// <summary>
        /// RESOURCE_IMAGES and RESOURCE_LOGOS repeat the 'Assets/' segment instead of extending
        /// RESOURCE_ASSETS, so editing RESOURCE_ASSETS alone does not move images or logos.
        /// </summary>
        public const string RESOURCE_IMAGES = RESOURCE_BASE + "Assets/Images/";
        public const string RESOURCE_LOGOS = RESOURCE_BASE + "Assets/Logos/";
        /// <summary>
        /// Worked example: RESOURCE_IMAGES adds 'Assets/Images/' to the pack prefix, and this
        /// member adds 'DefaultUser.png' to that, giving the prefix followed by
        /// Assets/Images/DefaultUser.png.
        /// </summary>
        public const string RESOURCE_IMAGE_DEFAULT_USER = RESOURCE_IMAGES + "DefaultUser.png";
        public const string RESOURCE_IMAGE_DEFAULT_SCHOOL = RESOURCE_IMAGES + "DefaultSchool.png";
        public const string RESOURCE_IMAGE_SIMS_LOGO = RESOURCE_IMAGES + "SIMS-Logo.jpg";
        /// <summary>
        /// The Feedback, NoData, Team and AppFeatures sub-folder prefixes end with a slash, like
        /// the folder constants above, so file names below are appended without a separator.
        /// </summary>
        public const string RESOURCE_FEEDBACK = RESOURCE_IMAGES + "Feedback/";
        public const string RESOURCE_NO_DATA = RESOURCE_IMAGES + "NoData/";
        public const string RESOURCE_TEAM = RESOURCE_IMAGES + "Team/";
        public const string RESOURCE_APP_FEATURES = RESOURCE_IMAGES + "AppFeatures/";
        public const string RESOURCE_IMAGE_SHARE = RESOURCE_IMAGES + "Share.png";
        public const string RESOURCE_IMAGE_SUPPORT = RESOURCE_IMAGES + "Support.png";
        public const string RESOURCE_IMAGE_CELEBRATION = RESOURCE_IMAGES + "Celebration.png";
        public const string RESOURCE_IMAGE_SYSTEM_ERROR = RESOURCE_IMAGES + "SystemError.png";
        public const string RESOURCE_IMAGE_IDEA = RESOURCE_IMAGES + "Idea.png";
        /// <summary>
        /// The two export-type images write their ExportType sub-folder into the file path itself
        /// instead of using a folder constant, so moving that folder means editing both members.
        /// </summary>
        public const string RESOURCE_IMAGE_EXPORT_TYPE_STUDENT = RESOURCE_IMAGES + "ExportType/EnrolledStudent.png";
        public const string RESOURCE_IMAGE_EXPORT_TYPE_APPLICATION = RESOURCE_IMAGES + "ExportType/ExistingApplication.png";
        /// <summary>
        /// These three feedback images resolve under Images/Feedback/. For example,
        /// RESOURCE_FEEDBACK plus 'Promoter.png' gives Assets/Images/Feedback/Promoter.png after
        /// the pack prefix.
        /// </summary>
        public const string RESOURCE_IMAGE_DETRACTOR = RESOURCE_FEEDBACK + "Detractor.png";
        public const string RESOURCE_IMAGE_PASSIVE = RESOURCE_FEEDBACK + "Passive.png";
        public const string RESOURCE_IMAGE_PROMOTER = RESOURCE_FEEDBACK + "Promoter.png";
        /// <summary>
        /// One empty-state image per kind of list (student, application, contact, address, class
        /// and registration group), each resolving under Images/NoData/.
        /// </summary>
        public const string RESOURCE_IMAGE_NO_STUDENT_DATA = RESOURCE_NO_DATA + "NoStudentData.png";
        public const string RESOURCE_IMAGE_NO_APPLICATION_DATA = RESOURCE_NO_DATA + "NoApplicationData.png";
        public const string RESOURCE_IMAGE_NO_CONTACT_DATA = RESOURCE_NO_DATA + "NoContactData.png";
        public const string RESOURCE_IMAGE_NO_ADDRESS_DATA = RESOURCE_NO_DATA + "NoAddressData.png";
        public const string RESOURCE_IMAGE_NO_CLASS_DATA = RESOURCE_NO_DATA + "NoClassData.png";
        public const string RESOURCE_IMAGE_NO_REGISTRATION_GROUP_DATA = RESOURCE_NO_DATA + "NoRegistrationGroupData.png";
        /// <summary>
        /// The only member built on RESOURCE_LOGOS.
        /// </summary>
        public const string RESOURCE_IMAGE_LOGO_SMALL = RESOURCE_LOGOS + "Logo-Small.png";
        public const string RESOURCE_IMAGE_TEAM_GALROLIN = RESOURCE_TEAM + "GalroLin.png";

        //Message box content
        public const string MESSAGE_SIGN_IN_CHECK_PROXY_SETTINGS = "Cannot connect to A+ server, please check your Proxy settings";
        /// <summary>
        /// The 'select ...' messages repeat the ending 'in order to continue to next step' as
        /// literal text, so a wording change must be made in each member separately.
        /// </summary>
        public const string MESSAGE_SELECT_STUDENTS = "Please select at least one Student in order to continue to next step";
        public const string MESSAGE_SELECT_APPLICATIONS = "Please select at least one Application in order to continue to next step";
        public const string MESSAGE_SELECT_ACADEMIC_YEAR = "Please select a SIMS Academic Year in order to continue to next step";
        public const string MESSAGE_SELECT_YEAR_GROUP = "Please select a SIMS Year Group in order to continue to next step";
        public const string MESSAGE_IMPORT_APPLICATIONS_SELECT_FORMS = "Please select an Application form before importing applications";
        /// <summary>
        /// \r\n is a Windows line break, so this message shows its error sentence on one line and
        /// 'Please try again!' on the next.
        /// </summary>
        public const string MESSAGE_INVALID_SIMS_ACADEMIC_YEARS = "There is an unknown error when fetching SIMS Academic Years.\r\nPlease try again!";
        public const string MESSAGE_IMPORT_APPLICATIONS_COMPLETE_STUDENTS_MATCHING = "You need to finish the matching process for all students before you can move on to the next step";
        public const string MESSAGE_IMPORT_APPLICATIONS_SELECT_REGISTRATION_DETAILS = "Please select the registration details in order to continue to next step";
        /// <summary>
        /// Composite format string with two placeholders: {0} takes a row number and {1} a contact
        /// name, so it must go through string.Format with two arguments. For example, arguments 3
        /// and 'Name' give 'Row number 3. Name to the same contact'. With fewer than two arguments,
        /// string.Format throws a FormatException. It is the only message here that has
        /// placeholders.
        /// </summary>
        public const string MESSAGE_IMPORT_APPLICATIONS_SAME_CONTACTS = "You have matched Admissions+ contact: Row number {0}. {1} to the same contact in SIMS! Please update your selection";
        public const string MESSAGE_EXPORT_APPLICATIONS_SELECT_FORMS = "Please select an Application form before exporting applications";
        public const string MESSAGE_EXPORT_APPLICATIONS_SELECT_TYPES = "Please select a Type in order to continue to next step";
        public const string MESSAGE_EXPORT_APPLICATIONS_SELECT_YEAR_GROUPS = "Please select at least one Year group to continue!";
        public const string MESSAGE_IMPORT_CLASSES_SELECT_ACADEMIC_YEARS = "Please select an Academic year";
        public const string MESSAGE_IMPORT_CLASSES_MATCH_CLASS = "Please match at least one Class in order to continue to next step";
        public const string MESSAGE_ADD_STUDENTS_MATCH_GROUP = "Please match at least one Group in order to continue to next step";
        public const string MESSAGE_NEXT_STEP_SYNC_FIELDS = "Please select the Synchronisation fields in order to continue to next step";
        public const string MESSAGE_NO_IMPORT_ITEMS = "There is no item for importing";
        public const string MESSAGE_NO_EXPORT_ITEMS = "There is no item for exporting";
        public const string MESSAGE_IMPORT_APPLICATIONS_WARNING = "Application that have not been added onto SIMS yet";
        public const string MESSAGE_INCORRECT_REGISTRATION_DETAILS = "Cannot find registration details. Please check again";
        public const string MESSAGE_REFRESH_SUCCESSFULLY = "Refresh successfully";
        public const string MESSAGE_REFRESH_FAILED = "Refresh failed";
        public const string MESSAGE_REFRESHING_DATA = "Refreshing data";
        public const string MESSAGE_NO_ACTIVE_APPLICATION_FORMS = "We cannot find any active application forms";
        public const string MESSAGE_LOADING_APPLICATION_FORM_DATA = "Loading application form data";
        /// <summary>
        /// Of the four multi-line error texts, the timeout and invalid-ID messages ask the user to
        /// contact support, while the two unexpected-error messages only ask for a retry.
        /// </summary>
        public const string MESSAGE_SIMS_DATABASE_TIMEOUT = "SIMS database query timed out.\r\nPlease contact the support team and try again!";
        public const string MESSAGE_SIMS_UNEXPECTED_ERROR = "Cannot load data from the SIMS database.\r\nPlease try again!";
        public const string MESSAGE_GALROLIN_UNEXPECTED_ERROR = "Cannot validate student data on A+ server.\r\nPlease try again!";
        public const string MESSAGE_INVALID_APPLICATION_FORM_ID = "The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!";
        /// <summary>
        /// Worded as a link caption ('click here'); the string holds no target of its own.
        /// </summary>
        public const string MESSAGE_HOW_TO_ACTIVATE_APPLICATION_FORM = "Please click here to see how to activate your application form.";
        /// <summary>
        /// The one message that suggests two ways forward in a single sentence; it has no line
        /// breaks, so how it wraps depends on the space it is shown in.
        /// </summary>
        public const string MESSAGE_NO_APPLICANT_DATA = "You do not currently have any applicants to import for this form. Please either import them from your SIMS database to A+ or alternatively select another active form.";

        //Check box search placeholder content
        public const string SEARCH_APPLICANTS = "Search applicants";
        /// <summary>
        /// Each placeholder is 'Search' followed by the lower-case name of the list it filters.
        /// </summary>
        public const string SEARCH_STUDENTS = "Search students";
        public const string SEARCH_APPLICATIONS = "Search applications";
        public const string SEARCH_NEW_APPLICATIONS = "Search new applications";
        public const string SEARCH_EXISTING_APPLICATIONS = "Search existing applications";
        public const string SEARCH_EXISTING_STUDENTS = "Search existing students";
        public const string SEARCH_CONTACTS = "Search contacts";
        public const string SEARCH_REPORTS = "Search reports";

        //Button content
        public const string CONTENT_BACK = "BACK";
        /// <summary>
        /// Button captions are stored already in upper case, so new captions must be written in
        /// capitals to match the rest.
        /// </summary>
        public const string CONTENT_NEXT = "NEXT";
        public const string CONTENT_REFRESH = "REFRESH";
        public const string CONTENT_IMPORT = "IMPORT";
        public const string CONTENT_RESET = "RESET";
        public const string CONTENT_EXPORT = "EXPORT";
        public const string CONTENT_CLOSE = "CLOSE";
        public const string CONTENT_CLOSE_APP = "CLOSE A+ SIMS APP";
        public const string CONTENT_ERROR = "ERROR";
        public const string CONTENT_SAVE = "SAVE";
        public const string CONTENT_APPLY = "APPLY";
        public const string CONTENT_EXPORT_LOOKUPS = "EXPORT SIMS LOOKUPS";
        public const string CONTENT_OPEN_LOG_FOLDER = "OPEN LOG FOLDER";
        public const string CONTENT_EXPORT_TO_EXCEL_FILE = "EXPORT TO EXCEL FILE";
        public const string CONTENT_ADD_A_NEW_SCHOOL = "ADD A NEW SCHOOL";
        public const string CONTENT_UPDATE = "UPDATE";
        public const string CONTENT_DELETE = "DELETE";
        public const string CONTENT_CANCEL = "CANCEL";
        public const string CONTENT_CLICK_HERE_TO_CONTINUE = "CLICK HERE TO CONTINUE";
        public const string CONTENT_IGNORE_THIS_VERSION_AND_CONTINUE = "IGNORE THIS VERSION AND CONTINUE";
        public const string CONTENT_CONFIRM = "CONFIRM";
        public const string CONTENT_CONFIRM_AND_NEXT = "CONFIRM AND NEXT";
        public const string CONTENT_TRY_AGAIN = "TRY AGAIN";
        public const string CONTENT_SUBMIT = "SUBMIT";
        public const string CONTENT_SKIP_AND_DO_NOT_SHOW_THIS_AGAIN = "SKIP & DO NOT SHOW THIS AGAIN";
        /// <summary>
        /// The spaces around '&amp;' are part of the value and are shown as written.
        /// </summary>
        public const string CONTENT_VIEW_LOG = "VIEW LOG ON A+  &  SEND WELCOME EMAILS";
        public const string CONTENT_RESET_A_PLUS_APPLICATION = "FIX APPLICATIONS NOT FOUND IN SIMS";
        public const string CONTENT_RESET_FILTERS = "RESET FILTERS";
        public const string CONTENT_ASK_SUPPORT_ABOUT_THIS = "ASK SUPPORT ABOUT THIS";
        public const string CONTENT_RAISE_A_SUPPORT_TICKET = "RAISE A SUPPORT TICKET";
        public const string CONTENT_UNLINK_ALL = "UNLINK ALL";
        public const string CONTENT_DOWNLOAD = "DOWNLOAD NEW VERSION HERE";
        public const string CONTENT_CONTINUE = "CONTINUE";
        public const string CONTENT_IGNORE_AND_CONTINUE = "IGNORE AND CONTINUE";
        public const string CONTENT_RESET_CONNECTION_SETTINGS = "RESET CONNECTION SETTINGS";
        /// <summary>
        /// This member lacks the CONTENT_ prefix used by the rest of the section, so a search by
        /// that prefix will not find it.
        /// </summary>
        public const string SEND_THE_DATA_ONLY_TO_STUDENTS_WITH_VALID_INFORMATION = "SEND THE DATA ONLY TO STUDENTS WITH VALID INFORMATION";
        public const string CONTENT_SEND_THE_DATA_JUST_FOR_THE_STUDENTS_ALREADY_IN_SIMS = "SEND THE DATA JUST FOR THE STUDENTS ALREADY IN SIMS";
        public const string CONTENT_GO_TO_THE_IMPORT_APPLICATIONS_PAGE = "GO TO THE IMPORT APPLICATIONS PAGE (AND COME BACK HERE WHEN YOU'VE DONE THIS)";
        public const string CONTENT_FIX_ASPECTS_NOT_FOUND = "FIX ASPECTS NOT FOUND IN SIMS";

        //Column
        public const string COLUMN_IS_SELECTED = "IsSelected";
        /// <summary>
        /// Column keys are mostly PascalCase words, such as 'LegalForename', that could also serve
        /// as C# property names.
        /// </summary>
        public const string COLUMN_PHOTO = "Photo";
        public const string COLUMN_LEGAL_FORENAME = "LegalForename";
        public const string COLUMN_LEGAL_SURNAME = "LegalSurname";
        public const string COLUMN_FORENAME = "Forename";
        public const string COLUMN_SURNAME = "Surname";
        public const string COLUMN_CHOSEN_NAME = "ChosenName";
        public const string COLUMN_MIDDLE_NAME = "MiddleName";
        public const string COLUMN_BIRTHDAY = "Birthday";
        public const string COLUMN_IMPORTED_ON = "ImportedOn";
        public const string COLUMN_TRANSITION_DATA_IMPORTED_ON = "TransitionDataImportedOn";
        public const string COLUMN_CLASS_DATA_IMPORTED_ON = "ClassDataImportedOn";
        public const string COLUMN_REGISTRATION_GROUP_IMPORTED_ON = "RegistrationGroupImportedOn";
        public const string COLUMN_REGISTRATION_GROUP_NAME = "RegistrationGroupName";
        public const string COLUMN_DATE_OF_ADMISSION = "DateOfAdmission";
        public const string COLUMN_GENDER = "Gender";
        public const string COLUMN_ADMISSION_NUMBER = "AdmissionNumber";
        public const string COLUMN_POST_CODE = "Postcode";
        public const string COLUMN_UNIQUE_PUPIL_NUMBER = "UniquePupilNumber";
        public const string COLUMN_APPLICATION_REFERENCE_NUMBER = "ApplicationReferenceNumber";
        public const string COLUMN_EMAIL = "Email";
        public const string COLUMN_TELEPHONE = "Telephone";
        public const string COLUMN_ADMISSIONS_STATUS = "AdmissionsStatus";
        public const string COLUMN_APPLICATION_STATUS = "ApplicationStatus";
        public const string COLUMN_STUDENT_STATUS = "StudentStatus";
        /// <summary>
        /// The exception among column keys: 'A+ Groups' contains a space and a plus sign, so it
        /// cannot match a C# property name.
        /// </summary>
        public const string COLUMN_GROUPS = "A+ Groups";
        public const string COLUMN_HOUSE = "House";
        public const string COLUMN_TYPE = "Type";
        public const string COLUMN_IS_RESOLVED = "IsResolved";
        public const string COLUMN_STATUS = "Status";
        public const string COLUMN_OFFER_STATUS = "OfferStatus";
        public const string COLUMN_ENROLLMENT_STATUS = "EnrollmentStatus";
        public const string COLUMN_CURRENT_SCHOOL = "CurrentSchool";
        public const string COLUMN_ROLE = "Role";
        public const string COLUMN_INTERNAL = "Internal";
        public const string COLUMN_MATCH_TO = "MatchTo";
        public const string COLUMN_MATCHING_SCORE = "MatchingScore";
        /// <summary>
        /// 'Fullname' has a lower-case n, unlike 'ContactFullName'. An ordinal comparison treats
        /// 'FullName' and 'Fullname' as different; COLUMN_MATCH_FULL_NAME follows the same
        /// lower-case spelling.
        /// </summary>
        public const string COLUMN_FULL_NAME = "Fullname";
        public const string COLUMN_IS_VALID_RECEIVE_PARENTAL_EMAIL = "IsValidReceiveParentalEmail";
        public const string COLUMN_IS_VALID_HAS_PARENTAL_LOGIN = "IsValidHasParentalLogin";
        public const string COLUMN_CONTACT_FULL_NAME = "ContactFullName";
        public const string COLUMN_CONTACT_TITLE = "ContactTitle";
        public const string COLUMN_RELATIONSHIP = "Relationship";
        public const string COLUMN_PRIORITY = "Priority";
        public const string COLUMN_PARENTAL_RESPONSIBILITY = "ParentalResponsibility";
        public const string COLUMN_LIVE_WITH_STUDENT = "LiveWithStudent";
        public const string COLUMN_CORRESPONDENCE = "Correspondence";
        public const string COLUMN_COURT_ORDER = "CourtOrder";
        public const string COLUMN_IN_TOUCH_COMMUNICATION = "InTouchCommunication";
        public const string COLUMN_CAN_RECEIVE_PARENTAL_EMAIL = "CanReceiveParentalEmail";
        public const string COLUMN_HAS_PARENTAL_LOGIN = "HasParentalLogin";
        public const string COLUMN_NUMBER = "Number";
        public const string COLUMN_BATCH = "Batch";
        public const string COLUMN_MATCH_FULL_NAME = "MatchFullname";
        public const string COLUMN_LINKED_PEOPLE = "LinkedPeople";
        public const string COLUMN_APPLICANT = "Applicant";
        public const string COLUMN_GROUP = "Group";
        public const string COLUMN_CURRENT_SIMS_ADDRESS = "CurrentSimsAddress";
        public const string COLUMN_ADDRESS = "Address";
        public const string COLUMN_GALROLIN_ADDRESSES = "GalroLinAddresses";
        public const string COLUMN_SIMS_ADDRESSES = "SimsAddresses";
        public const string COLUMN_ADDRESSES = "Addresses";
        public const string COLUMN_DATE_OF_BIRTH = "DateOfBirth";
        public const string COLUMN_MATCH_ADDRESS = "MatchAddress";
        /// <summary>
        /// The field name says REGISTRATION_GROUP, but the value is the shorter 'RegGroup'.
        /// 'RegistrationGroupName' and 'RegistrationGroups' are separate members.
        /// </summary>
        public const string COLUMN_REGISTRATION_GROUP = "RegGroup";
        public const string COLUMN_REGISTRATION_GROUPS = "RegistrationGroups";
        public const string COLUMN_YEAR_GROUP = "YearGroup";
        public const string COLUMN_ADMISSION_GROUP = "AdmissionGroup";
        public const string COLUMN_YEAR_TAUGHT_IN = "YearTaughtIn";
        public const string COLUMN_YTI = "YTI";
        public const string COLUMN_APPLIED_ADMISSION_GROUP = "AppliedAdmissionGroup";
        public const string COLUMN_APPLIED_INTAKE_GROUP = "AppliedIntakeGroup";
        public const string COLUMN_INTAKE_GROUP = "IntakeGroup";
        public const string COLUMN_IS_EXPORTED = "IsExported";
        public const string COLUMN_STAFF_NAME = "StaffName";
        public const string COLUMN_SIMS_USERNAME = "SimsUsername";
        public const string COLUMN_SYNCED_AT = "SyncedAt";
        public const string COLUMN_SUCCESS = "Success";
        public const string COLUMN_ERROR = "Error";
        public const string COLUMN_WARNING = "Warning";
        public const string COLUMN_EXPORT_TYPE = "ExportType";
        public const string COLUMN_NEW_APPLICATION = "NewApplication";
        public const string COLUMN_EXISTING_APPLICATION = "ExistingApplication";
        public const string COLUMN_EXISTING_STUDENT = "ExistingStudent";
        public const string COLUMN_STUDENT = "Student";
        public const string COLUMN_DOWNLOAD = "Download";
        public const string COLUMN_SIMS_CLASS = "SimsClass";
        public const string COLUMN_SIMS_SUPERVISOR = "SimsSupervisor";
        public const string COLUMN_SIMS_MAIN_SUPERVISOR = "SimsMainSupervisor";
        public const string COLUMN_SIMS_REGISTRATION_GROUP_FULL_NAME = "SimsRegistrationGroupFullName";
        public const string COLUMN_SIMS_REGISTRATION_GROUP_SHORT_NAME = "SimsRegistrationGroupShortName";
        public const string COLUMN_GALROLIN_GROUP = "GalroLinGroup";
        public const string COLUMN_SIMS_SUBJECT = "SimsSubject";
        public const string COLUMN_SCHEMA_NAME = "SchemaName";
        public const string COLUMN_SCHEMA_TYPE = "SchemaType";
        public const string COLUMN_START_DATE = "StartDate";
        public const string COLUMN_END_DATE = "EndDate";
        public const string COLUMN_NOTE = "Note";
        public const string COLUMN_GALROLIN_CLASSES = "GalroLinClasses";
        public const string COLUMN_MATCHED = "Matched";
        public const string COLUMN_DESCRIPTION = "Description";
        public const string COLUMN_MAIN_SUPERVISOR = "MainSupervisor";
        public const string COLUMN_IS_CURRENT = "IsCurrent";
        public const string COLUMN_IS_SELECTED_ACADEMIC_YEAR = "IsSelectedAcademicYear";

        public const string COLUMN_SUBJECT = "Subject";
        public const string COLUMN_QUESTION = "Question";
        public const string COLUMN_COLUMN_HEADING = "ColumnHeading";
        public const string COLUMN_ASPECT_NAME = "AspectName";
        public const string COLUMN_CLASS_CODE = "ClassCode";
        public const string COLUMN_CLASS_TITLE = "ClassTitle";
        public const string COLUMN_BLOCKS = "Blocks";

        public const string COLUMN_GROUP_NAME = "GroupName";
        /// <summary>
        /// Holds 'YearGroup', the same value as COLUMN_YEAR_GROUP, so the two are equal as strings
        /// and cannot both be case labels in one switch.
        /// </summary>
        public const string COLUMN_GROUP_YEAR_GROUP = "YearGroup";
        public const string COLUMN_GROUP_ENROLLED_STUDENTS = "EnrolledStudents";
        public const string COLUMN_GROUP_ACTIONS = "Actions";
        public const string COLUMN_GROUP_OTHERS = "Others";
        public const string COLUMN_GROUP_VIEW_PROFILE = "ViewProfile";
        public const string COLUMN_INDEX = "Index";

        //Menu items
        public const string MENU_WELCOME = "Welcome";
        public const string MENU_DASHBOARD = "Dashboard";
        public const string MENU_IMPORT_APPLICATIONS = "Import Applications";
        public const string MENU_IMPORT_APPLICATIONS_TOOLTIP = "Import Applications/Students from Admissions+ to SIMS.net";
        public const string MENU_EXPORT_APPLICATIONS = "Export Applications";
        public const string MENU_EXPORT_APPLICATIONS_TOOLTIP = "Export Applications/Students from SIMS.net to Admissions+";
        public const string MENU_IMPORT_CLASS_OPTIONS = "Import Class Options";
        public const string MENU_IMPORT_CLASS_OPTIONS_TOOLTIP = "Import Class Options from Admissions+ to SIMS.net";
        public const string MENU_IMPORT_TRANSITION_DATA = "Import Transition Data";
        public const string MENU_IMPORT_TRANSITION_DATA_TOOLTIP = "Import Transition Data from Admissions+ to SIMS.net";
        public const string MENU_ADD_STUDENTS_TO_GROUPS = "Add Students to Groups";
        public const string MENU_ADD_STUDENTS_TO_GROUPS_TOOLTIP = "Add Students to Groups";
        public const string MENU_REPORTS = "Reports";
        public const string MENU_SETTINGS = "Settings";
        public const string MENU_USER_GUIDE = "User Guide";

        //Admissions status of Applicant
        public const string ADMISSIONS_STATUS_COMPLETED = "Completed";
        public const string ADMISSIONS_STATUS_INCOMPLETE = "Incomplete";
        public const string ADMISSIONS_STATUS_AWAITING_REFERENCE = "Awaiting Reference";
        public const string ADMISSIONS_STATUS_WITHDRAWN = "Withdrawn";
        public const string ADMISSIONS_STATUS_DECLINED = "Declined";

        //Common word
        public const string IMPORT = "Import";
        public const string EXPORT = "Export";
        public const string STUDENTS = "Students";
        public const string APPLICATIONS = "Applications";
        /// <summary>
        /// Same value as MATCHING_TRANSITION_DATA.
        /// </summary>
        public const string TRANSITION_DATA = "Transition data";
        public const string APPLICANTS = "Applicants";
        public const string PARENTS = "Parents";
        public const string CONTACT = "Contact";
        public const string STAFF = "Staff";
        public const string STUDENT = "Student";
        public const string CLASSES = "Classes";
        public const string SUCCESS = "Success";
        public const string FAILED = "Failed";
        public const string APPLICATION = "Application";

        /// <summary>
        /// Lower-case forms kept apart from STUDENT and APPLICATION; under ordinal comparison
        /// 'student' and 'Student' are different.
        /// </summary>
        public const string EXPORT_STUDENT = "student";
        public const string EXPORT_APPLICATION = "application";

        /// <summary>
        /// The single-letter codes here and below ('X', 'H', 'W', 'A') are case-sensitive under
        /// ordinal comparison, so 'x' or 'h' would not match them.
        /// </summary>
        public const string ATTENDANCE_MODE_ALL_DAY = "X";
        /// <summary>
        /// Any equality or Contains check against this text depends on exact casing and
        /// punctuation, including the trailing full stop.
        /// </summary>
        public const string ATTENDANCE_MODE_VALIDATION_MSG = "attendanceMode is not a valid item.";
        /// <summary>
        /// Begins in lower case with no subject, so it reads as a sentence only after the name of a
        /// value, for example a lookup value plus a space plus this text.
        /// </summary>
        public const string LOOK_UP_NOT_FOUND_MSG = "not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.";

        public const string HOME_LOCATION_CODE = "H";
        public const string WORK_LOCATION_CODE = "W";
        /// <summary>
        /// DEFAULT_* values here are full description texts, so they equal a source value only when
        /// the wording and casing are the same.
        /// </summary>
        public const string DEFAULT_COUNTRY_DESCRIPTION = "United Kingdom";
        public const string DEFAULT_ETHNICITY_SOURCE_DESCRIPTION = "Provided by the child (ie:pupil)";
        public const string ACTIVE_CODE = "A";
        public const string DEFAULT_APPLICATION_STATUS = "Applied";
        public const string DEFAULT_ENROLLMENT_MODE = "Single Registration";
        public const string DEFAULT_CONTACT_RELATIONSHIP = "Other Contact";
        public const string DEFAULT_CONTACT_PRIORITY_SOURCE = "Provided by the parent";
        /// <summary>
        /// DEFAULT_APPLICATION_TYPE and DEFAULT_STUDENT_TYPE are upper-case codes, unlike the
        /// descriptive defaults above.
        /// </summary>
        public const string DEFAULT_APPLICATION_TYPE = "APPLN";

        public const string DEFAULT_STUDENT_TYPE = "PERSON";

        //Templates defaults
        public const string SCHOOL_HISTORY_DEFAULT_REASON_FOR_LEAVING = "End of phase transfer - Maintained school";
        public const string FREE_MEAL_CODE = "FreeMeal";
        public const string SCHOOL_OTHER_CODE = "SCH:OTHR";
        public const string MEDICAL_CENTRE = "Medical Centre";
        public const string DEFAULT_AGENCY_TYPE = "Medical";
        public const string DOCUMENT_TYPE_GENERAL = "GENERAL";
        public const string PHONE_WORK_LOCATION = "Work";
        /// <summary>
        /// Same value as COLUMN_TELEPHONE.
        /// </summary>
        public const string PHONE_TELEPHONE_DEVICE = "Telephone";

        //SEN Defaults
        public const string SEN_STATUS_NEVER_ASSIGNED = "<Never assigned>";

        /// <summary>
        /// Upper-case code, like DOCUMENT_TYPE_GENERAL above.
        /// </summary>
        public const string DEFAULT_DOCUMENT_STATUS = "PUBLIC";

        /// <summary>
        /// DateTime cannot be a const in C#, hence static fields. The two bounds match the range of
        /// the smalldatetime SQL type, so DateTime.MinValue lies below the lower bound and any date
        /// after the upper one is out of range.
        /// </summary>
        public static System.DateTime SMALL_DATETIME_MIN_DATE = new System.DateTime(1900, 1, 1);
        public static System.DateTime SMALL_DATETIME_MAX_DATE = new System.DateTime(2079, 6, 6);

        /// <summary>
        /// As with the attendance-mode text, a match against this message needs the exact wording,
        /// including the final full stop.
        /// </summary>
        public const string SIMS_ERROR_CORE_APPLICANT_IS_INVALID = "Core applicant is invalid.";

        /// <summary>
        /// Matching choices come in 'Create new ...', 'Skip ...', 'Update ...' and 'Matched ...'
        /// forms for each kind of record. 'Skip Contact' below has a capital C, unlike 'Skip
        /// application' and the others.
        /// </summary>
        public const string MATCHING_CREATE_NEW_APPLICATION = "Create new application";
        public const string MATCHING_SKIP_APPLICATION = "Skip application";
        public const string MATCHING_UPDATE_APPLICATION = "Update application";
        public const string MATCHING_CREATE_NEW_PERSON = "Create new person";
        public const string MATCHING_CREATE_NEW_CONTACT = "Create new contact";
        public const string MATCHING_SKIP_CONTACT = "Skip Contact";
        public const string MATCHING_MOVE_TO_NEW_ADDRESS = "Move to new address";
        public const string MATCHING_STAY_AT_SAME_ADDRESS = "Stay at same address";
        public const string MATCHING_MATCHED_CONTACT = "Matched contact";
        public const string MATCHING_UPDATE_STUDENT = "Update student";
        public const string MATCHING_SKIP_STUDENT = "Skip student";
        public const string MATCHING_EXPORT_APPLICATION = "Export application";
        public const string MATCHING_EXPORT_STUDENT = "Export student";
        public const string MATCHING_SELECTED_STUDENT = "Selected student";
        public const string MATCHING_MATCHED_CLASS = "Matched class";
        public const string MATCHING_SKIP_CLASS = "Skip class";
        public const string MATCHING_MATCHED_GROUP = "Matched group";
        public const string MATCHING_SKIP_GROUP = "Skip group";
        public const string MATCHING_TRANSITION_DATA = "Transition data";
        public const string MATCHING_RELATIONSHIP_SIBLING = "Sibling";
        /// <summary>
        /// The role texts equal earlier members: 'Applicant' equals COLUMN_APPLICANT, 'Contact'
        /// equals CONTACT, and 'Student' equals STUDENT and COLUMN_STUDENT.
        /// </summary>
        public const string MATCHING_ROLE_TEXT_APPLICANT = "Applicant";
        public const string MATCHING_ROLE_TEXT_CONTACT = "Contact";
        public const string MATCHING_ROLE_TEXT_STUDENT = "Student";
        /// <summary>
        /// Same value as STUDENT_FILTER_LEAVER.
        /// </summary>
        public const string MATCHING_ROLL_MODE_LEAVER = "Leaver";
        /// <summary>
        /// The student filters are the words Current, Leaver and Any; 'Any' here is text, not the
        /// '%' held by FILTER_ANY.
        /// </summary>
        public const string STUDENT_FILTER_CURRENT = "Current";
        public const string STUDENT_FILTER_LEAVER = "Leaver";
        public const string STUDENT_FILTER_ANY = "Any";

        /// <summary>
        /// '%' is the SQL LIKE wildcard for any run of characters, including none. Compared as a
        /// plain string, it equals only a literal percent sign.
        /// </summary>
        public const string FILTER_ANY = "%";

        /// <summary>
        /// Snake_case tokens, unlike the display labels above. Renaming a field is safe, but
        /// changing a value changes the token itself. 'manually' is the only one-word value. The
        /// names-gender-birthday value is a prefix of the one ending in _and_postcode, so
        /// StartsWith or Contains matches both, and only equality tells them apart.
        /// </summary>
        public const string MATCHED_BY_APPLICATION_REFERENCE_NUMBER = "application_reference_number";
        public const string MATCHED_BY_UNIQUE_PUPIL_NUMBER = "unique_pupil_number";
        public const string MATCHED_BY_SIMS_APPLICATION_ID = "sims_application_id";
        public const string MATCHED_BY_SIMS_STUDENT_ID = "sims_student_id";
        public const string MATCHED_BY_SIMS_STUDENT_ID_OR_ADMISSION_NUMBER = "sims_student_id_or_admission_number";
        public const string MATCHED_BY_SIMS_ADMISSION_NUMBER = "sims_admission_number";
        public const string MATCHED_BY_NAMES_AND_GENDER_AND_BIRTHDAY = "names_and_gender_and_birthday";
        public const string MATCHED_BY_NAMES_AND_GENDER_AND_BIRTHDAY_AND_POSTCODE = "names_and_gender_and_birthday_and_postcode";
        public const string MATCHED_BY_MANUAL_SELECTION = "manually";

        /// <summary>
        /// Feature-level tokens. The ANALYTIC_NAME_* values below also begin with 'import_' but
        /// insert new_ or existing_, so none of them starts with 'import_application'.
        /// </summary>
        public const string ANALYTIC_TYPE_IMPORT_APPLICATION = "import_application";
        public const string ANALYTIC_TYPE_EXPORT_APPLICATION = "export_application";
        public const string ANALYTIC_TYPE_IMPORT_CLASS = "import_class";
        public const string ANALYTIC_TYPE_IMPORT_TRANSITION_DATA = "import_transition_data";
        public const string ANALYTIC_TYPE_ADD_STUDENTS_TO_GROUPS = "add_students_to_groups";

        public const string ANALYTIC_NAME_IMPORT_NEW_APPLICATION = "import_new_application";
        public const string ANALYTIC_NAME_IMPORT_EXISTING_APPLICATION = "import_existing_application";
        public const string ANALYTIC_NAME_IMPORT_EXISTING_STUDENT = "import_existing_student";

        /// <summary>
        /// Plain ints; neither name nor value states a unit. The invalid-student estimate of 60 is
        /// twice the applicant estimate of 30 and four times the contacts-matching estimate of 15.
        /// </summary>
        public const int INVALID_STUDENT_DATA_ESTIMATED_TIME = 60;
        public const int INVALID_SIMS_APPLICANT_DATA_ESTIMATED_TIME = 30;
        public const int CONTACTS_MATCHING_ESTIMATED_TIME = 15;

        /// <summary>
        /// Separate line limits for the two matching views: 4 for students and 3 for contacts.
        /// </summary>
        public const int STUDENTS_MATCHING_MAX_ASSOCIATED_PEOPLE_LINE = 4;
        public const int CONTACTS_MATCHING_MAX_ASSOCIATED_PEOPLE_LINE = 3;
        public const string CONTACTS_MATCHING_CREATE_NEW_CONTACT_ID = "New contact";
        /// <summary>
        /// Equal to MATCHING_SKIP_CONTACT except for the lower-case c, so an ordinal comparison
        /// treats the two as different values.
        /// </summary>
        public const string CONTACTS_MATCHING_SKIP_CONTACT_ID = "Skip contact";

        public const string PELVANIA_EMAILS_SYSTEM = "system@vendor-mail.example";

        /// <summary>
        /// A marker token. With string.Replace the dollar signs are literal, but in a Regex pattern
        /// '$' is an end anchor and would need escaping.
        /// </summary>
        public const string HTML_DATA_REPLACE_STRING = "$$$data$$$";

        /// <summary>
        /// Count labels end in ': ' so a number can follow directly; for example, TOTAL_ITEMS + 12
        /// gives 'Total: 12'.
        /// </summary>
        public const string TOTAL_ITEMS = "Total: ";
        public const string SELECTED_ITEMS = "Selected: ";
        public const string MATCHED_ITEMS = "Matched: ";
        public const string PROGRESS = "Progress: ";
        /// <summary>
        /// CRITERIA_WARNING, SYNC_GROUPS_CONTAINER, MENU_ITEM and the two members after the
        /// category codes hold identifier-style values without spaces, unlike the labels around
        /// them.
        /// </summary>
        public const string CRITERIA_WARNING = "CriteriaWarning";
        /// <summary>
        /// Three VIEW_* labels use the short 'A+' form and the two profile labels use the long
        /// form, each written out literally.
        /// </summary>
        public const string VIEW_ON_GALROLIN = "View on A+";
        public const string VIEW_CONTACT_ON_GALROLIN = "View Contact on A+";
        public const string VIEW_STUDENT_ON_GALROLIN = "View Student on A+";
        public const string VIEW_APPLICANT_PROFILE_ON_GALROLIN = "View this applicant profile on Admissions+";
        public const string VIEW_CONTACT_PROFILE_ON_GALROLIN = "View this contact profile on Admissions+";
        public const string VIEW_SIMS_DATA = "View SIMS data";
        public const string PROGRESS_COMPLETED = "Completed";
        public const string REVIEW_CONTACTS_CHECKBOX = "Review contacts checkbox";
        public const string SYNC_GROUPS_CONTAINER = "WpnSyncGroups";
        public const string MENU_ITEM = "MenuItem";

        /// <summary>
        /// Upper-case snake_case category codes; PRODUCT_ISSUE and FEATURE_REQUEST are the only two
        /// defined here.
        /// </summary>
        public const string HUBSPOT_CATEGORY_PRODUCT_ISSUE = "PRODUCT_ISSUE";
        public const string HUBSPOT_CATEGORY_FEATURE_REQUEST = "FEATURE_REQUEST";

        public const string INVALID_LINKED_STUDENT_SELECTION_GRID = "InvalidLinkedStudentSelectionGrid";
        public const string RESOLVE_CONTACT_MATCHING_TEXT_BLOCK = "ResolveContactMatchingTextBlock";

        /// <summary>
        /// Both suffixes begin with two spaces that separate them from the text they follow. They
        /// use a superscript plus and arrow characters outside ASCII, so a search for the ASCII '+'
        /// used elsewhere will not find them, and the source file's encoding must keep these
        /// characters.
        /// </summary>
        public const string SYNC_DIRECTION_IMPORT = "  (Admissions⁺  →  SIMS)";
        public const string SYNC_DIRECTION_EXPORT = "  (SIMS  →  Admissions⁺)";

        /// <summary>
        /// A count of files. With a &lt;= check it allows up to 100 files, and with a &lt; check up
        /// to 99.
        /// </summary>
        public const int MAX_REPORT_FILES = 100;
    }
}
