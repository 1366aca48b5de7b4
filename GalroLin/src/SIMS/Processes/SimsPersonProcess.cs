/*
 * Reads pupils, applicants and other people from SIMS database views and browse calls, and turns
 * each row into a matching model with names, groups, contact details and linked people. The
 * student and application lists are kept on the instance. GetSimsDetailedData then pulls every
 * email, telephone, address, contact, relation and sibling row with one query per kind, and
 * attaches them to each entry by person or application id in memory. GetAllSimsPeople reuses those
 * cached lists to build the remaining people, such as contacts, with the students and unadmitted
 * applications they are linked to. A shared HasErrors flag makes the loaders that check it return
 * empty lists once an earlier load has failed. GetSimsPeople, GetSimsPersonPhotos and
 * LoadPastoralData each run their own query and read none of the cached lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using Common.Extensions;
using SIMS.Entities;

namespace SIMS.Processes
{
    /// <summary>
    /// Loads pupils, applications and their contact details from SIMS .NET into matching models.
    /// Call GetAllSimsStudents and GetAllSimsApplications first, then GetSimsDetailedData, then
    /// GetAllSimsPeople, because each step reads lists the earlier ones fill.
    /// </summary>
    public sealed class SimsPersonProcess : ProcessBase
    {
        /// <summary>
        /// Once set, every loader that checks this flag returns an empty list, so a single failed
        /// load stops all later loads on this instance.
        /// </summary>
        public bool HasErrors;
        /// <summary>
        /// Holds a message only after GetAllSimsPeople or GetSimsPersonPhotos fails as a whole. The
        /// other failures in this class set HasErrors or only log, and leave ErrorMessage
        /// untouched.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// Read by GetAllSimsApplications. Each column named here is read by name with
        /// Field&lt;T&gt;, so renaming one in this text without changing the reader makes every row
        /// throw, and the application list stays empty.
        /// </summary>
        private const string GET_ALL_SIMS_APPLICATIONS_QUERY = "SELECT application_id, person_id, reference, unique_pupil_no, application_status, legal_surname, legal_forename, preferred_surname, preferred_forename, date_of_birth, gender, registration_group, year_taught_in, year_group, intake_group_description, admission_group_description, admission_season, date_of_admission, admission_year FROM sims.rpt_vix_adm_Application";

        /// <summary>
        /// Used by GetAllSimsStudents only as a lookup keyed on person_id. Rows for people who are
        /// missing from the "Any" browse are loaded but never used.
        /// </summary>
        private const string GET_ALL_STUDENT_DATA_QUERY = "SELECT person_id, surname, forename, legal_surname, chosen_forename, admission_number, unique_pupil_no, dob, gender,  reg_group, start_date, year_group, nc_year, house_name FROM sims.stud_via_student_browse";

        /// <summary>
        /// Read only by GetSimsPeople. Its Title and Gender columns are later matched against the
        /// lookup cache to fill TitleCode and Gender.
        /// </summary>
        private const string GET_ALL_SIMS_PERSON_QUERY = "SELECT Person_id, pupil_reference, MiddleName, Surname, Forename, ChosenName, LegalSurname, addressee, salutation, DateOfBirth, Title, Gender FROM sims.rpt_vix_Person_710";

        /// <summary>
        /// Person emails are keyed on person_id and applicant emails on application_id, so the two
        /// lists are filtered by different ids. The person view's main flag is text converted with
        /// ToSimsBoolean, while the applicant view's main is read directly as a bool.
        /// </summary>
        private const string GET_ALL_PERSON_EMAILS_QUERY = "SELECT person_id, location, email_address, main, is_primary, notes FROM sims.rpt_vix_Email_710";
        private const string GET_ALL_APPLICANT_EMAILS_QUERY = "SELECT application_id, location, email_address, main, is_primary, notes  FROM sims.rpt_vix_adm_Email";

        /// <summary>
        /// As with emails, person telephones join on person_id and applicant telephones on
        /// application_id. The applicant view names its main flag main_telephone and returns it as
        /// a bool.
        /// </summary>
        private const string GET_ALL_PERSON_TELEPHONES_QUERY = "SELECT person_id, Location, Device, Number, Main, is_primary, notes FROM sims.rpt_vix_Telephone_710";
        private const string GET_ALL_APPLICANT_TELEPHONES_QUERY = "SELECT application_id, location, device, number, main_telephone, is_primary, notes FROM sims.rpt_vix_adm_Telephone";

        /// <summary>
        /// Both address views fill the same SimsAddress fields, but the person view names the
        /// street column street_description and the applicant view calls it street. address_type
        /// feeds the home-first choice in GetPersonAddress and GetApplicationAddress.
        /// </summary>
        private const string GET_ALL_PERSON_ADDRESSES_QUERY = "SELECT person_id, apartment, house_name, house_number, street_description, district, town, county, postcode, country, address_type FROM sims.rpt_vix_AddressCurrent_710";
        private const string GET_ALL_APPLICANT_ADDRESSES_QUERY = "SELECT application_id, apartment, house_name, house_number, street, district, town, county, postcode, country, address_type FROM sims.rpt_vix_adm_ApplicationAddress";

        /// <summary>
        /// Student relations and applicant contacts both become SimsRelatedPerson contacts.
        /// legal_order and court_order both fill CourtOrder, and relation_desc and contact_type
        /// both fill Relationship.
        /// </summary>
        private const string GET_ALL_STUDENT_RELATIONS_QUERY = "SELECT student_id, contact_id, forename, surname, title, gender, priority, parental_responsibility, legal_order, relation_desc FROM sims.stud_via_relations";
        private const string GET_ALL_APPLICANT_CONTACT_QUERY = "SELECT application_id, person_id, forename, surname, title, gender, priority, parental_responsibility, court_order, contact_type FROM sims.rpt_vix_adm_Contact";

        /// <summary>
        /// Only the student sibling view returns a registration group, which GetSimsStudentSiblings
        /// uses to strip the group from the sibling name. The applicant view below is keyed on
        /// Person_Id.
        /// </summary>
        private const string GET_ALL_STUDENT_SIBLINGS_QUERY = "SELECT student_id, sibling_id, sibling_name, sibling_date_of_birth, sibling_reg_group FROM sims.rpt_vix_StudentSibling_710";
        private const string GET_ALL_APPLICANT_SIBLINGS_QUERY = "SELECT Person_Id, sibling_id, sibling_name, sibling_date_of_birth FROM sims.rpt_vix_adm_Siblings";

        /// <summary>
        /// Read by GetAllSimsPeople. role_text decides both which rows are dropped as students or
        /// applicants and whether IsContact is set.
        /// </summary>
        private const string GET_ALL_SIMS_PEOPLE_QUERY = "SELECT person_id, title, legal_surname, forename, surname, chosen_forename, dob, gender, photo_id, role_text FROM sims.stvw_vix_people";

        /// <summary>
        /// GetSimsPersonPhotos appends an optional WHERE clause straight after this text, so the
        /// query must not end with a WHERE or ORDER BY of its own.
        /// </summary>
        private const string GET_PERSON_PHOTOS_QUERY = "SELECT person_id, photo FROM sims.stvw_vix_photos";

        /// <summary>
        /// Cleared to an empty list at the start of each GetAllSimsPeople call and then replaced by
        /// its result, so it holds only the latest load.
        /// </summary>
        public List<SimsMatchingPerson> AllSimsPeople { get; set; }
        /// <summary>
        /// Null until GetAllSimsStudents runs. GetSimsDetailedData, GetSimsStudentRelations and
        /// GetAllSimsPeople all read it to match ids and names.
        /// </summary>
        private List<SimsMatchingPerson> _simsStudents;
        /// <summary>
        /// Null until GetAllSimsApplications runs. GetSimsApplicantContacts, GetSimsDetailedData
        /// and GetAllSimsPeople look applications up in it by application id.
        /// </summary>
        private List<SimsMatchingPerson> _simsApplications;

        /// <summary>
        /// Each detail kind has one list for person rows and one for applicant rows.
        /// GetSimsDetailedData replaces all of them, and GetAllSimsPeople reads the person and
        /// relation lists again for non-pupils.
        /// </summary>
        private List<SimsEmail> _simsPersonEmails;
        private List<SimsEmail> _simsApplicantEmails;

        private List<SimsTelephone> _simsPersonTelephones;
        private List<SimsTelephone> _simsApplicantTelephones;

        private List<SimsAddress> _simsPersonAddresses;
        private List<SimsAddress> _simsApplicantAddresses;

        /// <summary>
        /// Searched in two directions: by PersonId to find a student's contacts, and by
        /// AssociatedPersonId in GetAllSimsPeople to find the students a contact belongs to.
        /// </summary>
        private List<SimsRelatedPerson> _simsStudentRelations;
        private List<SimsRelatedPerson> _simsApplicantContacts;

        /// <summary>
        /// Sibling lists carry IsContact false, and GetSimsRelatedPeople appends them after the
        /// contacts.
        /// </summary>
        private List<SimsRelatedPerson> _simsPersonSiblings;
        private List<SimsRelatedPerson> _simsApplicantSiblings;

        /// <summary>
        /// All detail lists start out empty, so lookups against them before GetSimsDetailedData
        /// find nothing rather than throwing.
        /// </summary>
        public SimsPersonProcess()
        {
            // Within this class, only this constructor sets HasErrors to false, so nothing here
            // clears a failure once it is recorded.
            HasErrors = false;
            // The same flag is set again before every query in this class.
            Cache.EnhancedSecurityChecking = false;

            _simsPersonEmails = new List<SimsEmail>();
            _simsApplicantEmails = new List<SimsEmail>();

            _simsPersonTelephones = new List<SimsTelephone>();
            _simsApplicantTelephones = new List<SimsTelephone>();

            _simsPersonAddresses = new List<SimsAddress>();
            _simsApplicantAddresses = new List<SimsAddress>();

            _simsStudentRelations = new List<SimsRelatedPerson>();
            _simsApplicantContacts = new List<SimsRelatedPerson>();

            _simsPersonSiblings = new List<SimsRelatedPerson>();
            _simsApplicantSiblings = new List<SimsRelatedPerson>();
        }

        /// <summary>
        /// Builds one entry for each current student. The "Any" browse decides who is included and
        /// supplies names and groups. The view query only adds the UPN, preferred names, date of
        /// birth and start date.
        /// </summary>
        public List<SimsMatchingPerson> GetAllSimsStudents()
        {
            // Reset on every call, so repeated calls replace the list rather than add to it. The
            // reset comes before the HasErrors check, so a blocked call also leaves _simsStudents
            // empty.
            _simsStudents = new List<SimsMatchingPerson>();
            // Holds the view rows only as a lookup by person id. It is never returned.
            var simsStudents = new List<SimsMatchingPerson>();

            try
            {
                // A failure in an earlier load on this instance skips all database work here.
                if (HasErrors)
                {
                    // The caller gets a fresh empty list rather than _simsStudents, though both
                    // are empty at this point.
                    return new List<SimsMatchingPerson>();
                }

                // Declared outside the inner try so that both browse lists stay in scope for the
                // merge loop further down.
                List<StudentSummary> currentStudents;
                List<StudentSummary> leaverStudents;
                try
                {
                    // Both browse calls use the same process object and today's date, and pass "%"
                    // for all six text arguments.
                    var studentBrowseProcess = new StudentBrowseProcess();
                    // The "Any" list decides which students are returned. The "Leaver" list is
                    // used only to set StudentStatus to "Leaver".
                    currentStudents = studentBrowseProcess.GetStudents("Any", "%", "%", "%", "%", "%", "%", DateTime.Today, false).Cast<StudentSummary>().ToList();
                    // Each view row and each merged student runs an Any over this list, so its
                    // size multiplies the cost of both loops.
                    leaverStudents = studentBrowseProcess.GetStudents("Leaver", "%", "%", "%", "%", "%", "%", DateTime.Today, false).Cast<StudentSummary>().ToList();
                }
                catch (Exception ex)
                {
                    // This catch covers a failure of either browse call, not only the leaver one.
                    Common.Log.All("Cannot find leaver students", ex);
                    // Without both browse lists the merge below cannot run, so this returns empty
                    // and blocks later loads.
                    HasErrors = true;
                    return new List<SimsMatchingPerson>();
                }

                try
                {
                    Cache.EnhancedSecurityChecking = false;
                    var getSimsStudentsCommand = createDatabaseCommandDynamicSQL(GET_ALL_STUDENT_DATA_QUERY);
                    getSimsStudentsCommand.CommandType = CommandType.Text;
                    // CommandTimeout counts seconds, so 360 lets each bulk query run for up to six
                    // minutes. Every query in this class uses the same value.
                    getSimsStudentsCommand.CommandTimeout = 360;

                    // The whole view is read into memory in one call with no filter, so every
                    // student row it holds comes back.
                    var simsStudentDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsStudentsCommand, false);

                    // With no rows, simsStudents stays empty and every student below gets null for
                    // the view-only fields.
                    if (simsStudentDataTable.Rows.Count != 0)
                    {
                        // Field<int> on a null person_id throws, which sends the whole table load
                        // to the catch below.
                        simsStudents = simsStudentDataTable.AsEnumerable().Select(row => new SimsMatchingPerson
                        {
                            SimsPersonId = row.Field<int>("person_id"),
                            SimsAdmissionNumber = row.Field<string>("admission_number"),
                            StudentStatus = (leaverStudents.Any(ls => ls.PersonID == row.Field<int>("person_id")) ? "Leaver" : string.Empty),
                            UniquePupilNumber = row.Field<string>("unique_pupil_no"),
                            LegalSurname = row.Field<string>("legal_surname"),
                            LegalForename = row.Field<string>("forename"),
                            PreferredSurname = row.Field<string>("surname"),
                            PreferredForename = row.Field<string>("chosen_forename"),
                            Birthday = row.Field<DateTime?>("dob"),
                            Gender = row.Field<string>("gender").ToSimsGender(),
                            House = row.Field<string>("house_name"),
                            RegistrationGroup = row.Field<string>("reg_group"),
                            YearTaughtIn = row.Field<string>("nc_year"),
                            YearGroup = row.Field<string>("year_group"),
                            AdmissionDate = row.Field<DateTime?>("start_date"),
                            IsInternalStudent = true
                        }).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Setting the flag here still lets the merge below run with an empty
                    // simsStudents. Only loads made after this call are blocked.
                    HasErrors = true;
                    // Only ex.Message goes into the text. The exception object is passed
                    // separately for the full details.
                    Common.Log.All($"Cannot get SIMS student data with error message: {ex.Message}", ex);
                }

                // A conversion failure on one student is logged and skipped, so the others still
                // load.
                foreach (var student in currentStudents)
                {
                    try
                    {
                        // When the view has no row for this student, the preferred names fall back
                        // to the legal surname and chosen name. The UPN, birthday and admission
                        // date stay null.
                        var studentData = simsStudents.FirstOrDefault(s => s.SimsPersonId == student.PersonID);

                        // UniqueId is a new Guid on every call, so the same student gets a
                        // different UniqueId each time the list is loaded. A null Gender on the
                        // summary throws on Description, and that student is skipped by the catch
                        // below.
                        _simsStudents.Add(new SimsMatchingPerson
                        {
                            UniqueId = Guid.NewGuid().ToString(),
                            SimsPersonId = student.PersonID,
                            SimsAdmissionNumber = student.AdmissionNumber,
                            StudentStatus = (leaverStudents.Any(ls => ls.PersonID == student.PersonID) ? "Leaver" : string.Empty),
                            UniquePupilNumber = studentData?.UniquePupilNumber,
                            LegalSurname = student.LegalSurname,
                            LegalForename = student.ChosenName,
                            PreferredSurname = studentData?.PreferredSurname ?? student.LegalSurname,
                            PreferredForename = studentData?.PreferredForename ?? student.ChosenName,
                            Birthday = studentData?.Birthday,
                            Gender = student.Gender.Description,
                            House = student.House,
                            RegistrationGroup = student.RegGroup,
                            YearTaughtIn = student.YTI,
                            YearGroup = student.YearGroup,
                            AdmissionDate = studentData?.AdmissionDate,
                            IsInternalStudent = true
                        });
                    }
                    catch (Exception ex)
                    {
                        // The student's ToString is logged first, so the failing record can be
                        // identified next to the exception.
                        Common.Log.Event(student.ToString());
                        Common.Log.All("Cannot convert to SIMS students", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch does not set HasErrors. It returns whatever students were added
                // before the failure.
                Common.Log.All("Cannot get SIMS students", ex);
            }

            return _simsStudents;
        }

        /// <summary>
        /// Returns applications from the admissions view. These are marked as not internal students
        /// so they stay apart from pupils.
        /// </summary>
        public List<SimsMatchingPerson> GetAllSimsApplications()
        {
            // Reset before the HasErrors check, so after a blocked call _simsApplications is an
            // empty list rather than null or the earlier result.
            _simsApplications = new List<SimsMatchingPerson>();
            if (HasErrors)
            {
                // Returns a separate empty list, while _simsApplications stays the empty list set
                // above.
                return new List<SimsMatchingPerson>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicationsCommand = createDatabaseCommandDynamicSQL(GET_ALL_SIMS_APPLICATIONS_QUERY);
                getSimsApplicationsCommand.CommandType = CommandType.Text;
                getSimsApplicationsCommand.CommandTimeout = 360;

                // Reads the whole admissions view at once, with no filter on application status.
                var simsApplicationDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicationsCommand, false);

                // With an empty table, _simsApplications remains the empty list made at the start,
                // never null.
                if (simsApplicationDataTable.Rows.Count != 0)
                {
                    // Every row gets a fresh Guid as UniqueId. A null application_id or person_id
                    // makes Field<int> throw, so ToList never completes and _simsApplications
                    // keeps its empty value.
                    _simsApplications = simsApplicationDataTable.AsEnumerable().Select(row => new SimsMatchingPerson
                    {
                        UniqueId = Guid.NewGuid().ToString(),
                        SimsApplicationId = row.Field<int>("application_id"),
                        SimsPersonId = row.Field<int>("person_id"),
                        ApplicationReferenceNumber = row.Field<string>("reference"),
                        UniquePupilNumber = row.Field<string>("unique_pupil_no"),
                        ApplicationStatus = row.Field<string>("application_status"),
                        LegalSurname = row.Field<string>("legal_surname"),
                        LegalForename = row.Field<string>("legal_forename"),
                        PreferredSurname = row.Field<string>("preferred_surname"),
                        PreferredForename = row.Field<string>("preferred_forename"),
                        Birthday = row.Field<DateTime?>("date_of_birth"),
                        Gender = row.Field<string>("gender").ToSimsGender(),
                        RegistrationGroup = row.Field<string>("registration_group"),
                        YearTaughtIn = row.Field<string>("year_taught_in"),
                        YearGroup = row.Field<string>("year_group"),
                        IntakeGroup = row.Field<string>("intake_group_description"),
                        AdmissionGroup = row.Field<string>("admission_group_description"),
                        AdmissionSeason = row.Field<string>("admission_season"),
                        AdmissionYear = row.Field<string>("admission_year"),
                        AdmissionDate = row.Field<DateTime?>("date_of_admission"),
                        IsInternalStudent = false,
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                // Unlike the email, telephone, address and relation loaders, a failure here sets
                // HasErrors. GetSimsDetailedData and GetAllSimsPeople then load nothing when they
                // follow.
                HasErrors = true;
                Common.Log.All("Cannot get SIMS application list from SIMS.net", ex);
            }

            return _simsApplications;
        }

        /// <summary>
        /// Must run after GetAllSimsStudents and GetAllSimsApplications. It walks _simsStudents and
        /// _simsApplications, and the relation loaders take names from them. Every detail list is
        /// loaded in full once here and then filtered per person in memory.
        /// </summary>
        public void GetSimsDetailedData()
        {
            // Shows a progress message before the ten bulk queries below run one after another.
            Common.Helpers.LoadingHelpers.UpdateMessage("Loading detailed data from SIMS database");
            // Each loader returns an empty list when HasErrors is already set. None of these ten
            // sets HasErrors on failure, so a failed query leaves only its own list empty.
            _simsPersonEmails = GetSimsPersonEmails();
            _simsApplicantEmails = GetSimsApplicantEmails();
            _simsPersonTelephones = GetSimsPersonTelephones();
            _simsApplicantTelephones = GetSimsApplicantTelephones();
            _simsPersonAddresses = GetSimsPersonAddresses();
            _simsApplicantAddresses = GetSimsApplicantAddresses();
            _simsStudentRelations = GetSimsStudentRelations();
            _simsApplicantContacts = GetSimsApplicantContacts();
            _simsPersonSiblings = GetSimsStudentSiblings();
            _simsApplicantSiblings = GetSimsApplicantSiblings();

            // This method has no catch. If GetAllSimsStudents has never run, _simsStudents is null
            // and this foreach throws NullReferenceException to the caller.
            foreach (var simsStudent in _simsStudents)
            {
                // Emails and telephones are found by scanning the whole loaded list for each
                // student, so the work grows with the number of students times the number of rows.
                var simsStudentEmails = _simsPersonEmails.Where(e => e.PersonId == simsStudent.SimsPersonId).ToList();
                var simsStudentTelephones = _simsPersonTelephones.Where(e => e.PersonId == simsStudent.SimsPersonId).ToList();
                // Null when the person has no current address, so Postcode falls back to an empty
                // string.
                var address = GetPersonAddress(simsStudent.SimsPersonId);

                simsStudent.Emails = simsStudentEmails;
                simsStudent.Telephones = simsStudentTelephones;
                // The full lists stay in Emails and Telephones, while Email and Telephone hold the
                // single values that ToEmail and ToTelephone derive from them.
                simsStudent.Email = simsStudentEmails.ToEmail();
                simsStudent.Telephone = simsStudentTelephones.ToTelephone();
                simsStudent.Address = address.ToAddress();
                simsStudent.Postcode = address?.Postcode ?? string.Empty;
                // No application id is passed, so the default of -1 selects the student relation
                // and sibling lists.
                simsStudent.SimsAssociatedPeople = GetSimsRelatedPeople(simsStudent.SimsPersonId);
            }

            // Same steps as the student loop, but emails, telephones and addresses are matched on
            // the application id. Details stored against the applicant's person id are not
            // attached here.
            foreach (var simsApplication in _simsApplications)
            {
                var simsApplicationEmails = _simsApplicantEmails.Where(e => e.ApplicationId == simsApplication.SimsApplicationId).ToList();
                var simsApplicationTelephones = _simsApplicantTelephones.Where(e => e.ApplicationId == simsApplication.SimsApplicationId).ToList();
                // Picks the home address first, as GetPersonAddress does for people.
                var address = GetApplicationAddress(simsApplication.SimsApplicationId);

                simsApplication.Emails = simsApplicationEmails;
                simsApplication.Telephones = simsApplicationTelephones;
                simsApplication.Email = simsApplicationEmails.ToEmail();
                simsApplication.Telephone = simsApplicationTelephones.ToTelephone();
                simsApplication.Address = address.ToAddress();
                simsApplication.Postcode = address?.Postcode ?? string.Empty;
                // Applicant siblings are looked up by person id, while applicant contacts are
                // looked up by application id.
                simsApplication.SimsAssociatedPeople = GetSimsRelatedPeople(simsApplication.SimsPersonId, simsApplication.SimsApplicationId);
            }
        }

        /// <summary>
        /// Failures here are logged but do not set HasErrors, so later loads still run and this
        /// list stays empty.
        /// </summary>
        public List<SimsEmail> GetSimsPersonEmails()
        {
            // Starts empty, so an empty table and a failed query both return an empty list, never
            // null.
            var simsPersonEmails = new List<SimsEmail>();
            if (HasErrors)
            {
                return new List<SimsEmail>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsPersonEmailsCommand = createDatabaseCommandDynamicSQL(GET_ALL_PERSON_EMAILS_QUERY);
                getSimsPersonEmailsCommand.CommandType = CommandType.Text;
                getSimsPersonEmailsCommand.CommandTimeout = 360;

                var simsEmailDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsPersonEmailsCommand, false);

                if (simsEmailDataTable.Rows.Count != 0)
                {
                    // A null person_id makes Field<int> throw, and the whole list stays empty.
                    // main and is_primary are text flags turned into booleans by ToSimsBoolean.
                    simsPersonEmails = simsEmailDataTable
                        .AsEnumerable().Select(row => new SimsEmail
                        {
                            PersonId = row.Field<int>("person_id"),
                            Location = row.Field<string>("location"),
                            Address = row.Field<string>("email_address"),
                            Main = row.Field<string>("main").ToSimsBoolean(),
                            Primary = row.Field<string>("is_primary").ToSimsBoolean(),
                            Notes = row.Field<string>("notes")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student email data with error message: {ex.Message}", ex);
            }

            return simsPersonEmails;
        }

        /// <summary>
        /// Same flow as GetSimsPersonEmails, but rows are keyed by application id and PersonId is
        /// left unset.
        /// </summary>
        public List<SimsEmail> GetSimsApplicantEmails()
        {
            var simsApplicantEmails = new List<SimsEmail>();
            if (HasErrors)
            {
                return new List<SimsEmail>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicationEmailsCommand = createDatabaseCommandDynamicSQL(GET_ALL_APPLICANT_EMAILS_QUERY);
                getSimsApplicationEmailsCommand.CommandType = CommandType.Text;
                getSimsApplicationEmailsCommand.CommandTimeout = 360;

                var simsEmailDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicationEmailsCommand, false);

                if (simsEmailDataTable.Rows.Count != 0)
                {
                    // Field<bool> reads main as a real bool, so a null main throws. Like any other
                    // row error, that leaves the whole list empty.
                    simsApplicantEmails = simsEmailDataTable
                        .AsEnumerable().Select(row => new SimsEmail
                        {
                            ApplicationId = row.Field<int>("application_id"),
                            Location = row.Field<string>("location"),
                            Address = row.Field<string>("email_address"),
                            Main = row.Field<bool>("main"),
                            Primary = row.Field<string>("is_primary").ToSimsBoolean(),
                            Notes = row.Field<string>("notes")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student email data with error message: {ex.Message}", ex);
            }

            return simsApplicantEmails;
        }

        /// <summary>
        /// Same pattern as the email loaders: one query and one SimsTelephone per row. A blocked
        /// call, an empty table or a failure all give an empty list.
        /// </summary>
        public List<SimsTelephone> GetSimsPersonTelephones()
        {
            var simsPersonTelephones = new List<SimsTelephone>();
            if (HasErrors)
            {
                return new List<SimsTelephone>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsPersonTelephonesCommand = createDatabaseCommandDynamicSQL(GET_ALL_PERSON_TELEPHONES_QUERY);
                getSimsPersonTelephonesCommand.CommandType = CommandType.Text;
                getSimsPersonTelephonesCommand.CommandTimeout = 360;

                var simsTelephoneDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsPersonTelephonesCommand, false);

                if (simsTelephoneDataTable.Rows.Count != 0)
                {
                    // Main and is_primary are both text flags converted by ToSimsBoolean. Number
                    // is kept as stored and is only normalised later, in GetAllSimsPeople.
                    simsPersonTelephones = simsTelephoneDataTable
                        .AsEnumerable().Select(row => new SimsTelephone
                        {
                            PersonId = row.Field<int>("person_id"),
                            Location = row.Field<string>("Location"),
                            Device = row.Field<string>("Device"),
                            Number = row.Field<string>("Number"),
                            Main = row.Field<string>("Main").ToSimsBoolean(),
                            Primary = row.Field<string>("is_primary").ToSimsBoolean(),
                            Notes = row.Field<string>("notes")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student telephone data with error message: {ex.Message}", ex);
            }

            return simsPersonTelephones;
        }

        /// <summary>
        /// Applicant telephones are keyed by application id and leave PersonId unset, so they are
        /// never attached to non-pupils in GetAllSimsPeople.
        /// </summary>
        public List<SimsTelephone> GetSimsApplicantTelephones()
        {
            var simsApplicantTelephones = new List<SimsTelephone>();
            if (HasErrors)
            {
                return new List<SimsTelephone>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicationTelephonesCommand = createDatabaseCommandDynamicSQL(GET_ALL_APPLICANT_TELEPHONES_QUERY);
                getSimsApplicationTelephonesCommand.CommandType = CommandType.Text;
                getSimsApplicationTelephonesCommand.CommandTimeout = 360;

                var simsTelephoneDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicationTelephonesCommand, false);

                if (simsTelephoneDataTable.Rows.Count != 0)
                {
                    // main_telephone is read as a bool, so a null value throws and the whole list
                    // stays empty.
                    simsApplicantTelephones = simsTelephoneDataTable
                        .AsEnumerable().Select(row => new SimsTelephone
                        {
                            ApplicationId = row.Field<int>("application_id"),
                            Location = row.Field<string>("location"),
                            Device = row.Field<string>("device"),
                            Number = row.Field<string>("number"),
                            Main = row.Field<bool>("main_telephone"),
                            Primary = row.Field<string>("is_primary").ToSimsBoolean(),
                            Notes = row.Field<string>("notes")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS applicant telephone data with error message: {ex.Message}", ex);
            }

            return simsApplicantTelephones;
        }

        /// <summary>
        /// Loads every current address row for all people. A person can have several, and
        /// GetPersonAddress picks one of them.
        /// </summary>
        public List<SimsAddress> GetSimsPersonAddresses()
        {
            var simsPersonAddresses = new List<SimsAddress>();
            if (HasErrors)
            {
                return new List<SimsAddress>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsPersonAddressesCommand = createDatabaseCommandDynamicSQL(GET_ALL_PERSON_ADDRESSES_QUERY);
                getSimsPersonAddressesCommand.CommandType = CommandType.Text;
                getSimsPersonAddressesCommand.CommandTimeout = 360;

                var simsAddressDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsPersonAddressesCommand, false);

                if (simsAddressDataTable.Rows.Count != 0)
                {
                    // Type keeps address_type as text. GetPersonAddress compares it to "Home" with
                    // ToLowerTrim applied to both sides.
                    simsPersonAddresses = simsAddressDataTable
                        .AsEnumerable().Select(row => new SimsAddress
                        {
                            PersonId = row.Field<int>("person_id"),
                            Apartment = row.Field<string>("apartment"),
                            HouseName = row.Field<string>("house_name"),
                            HouseNumber = row.Field<string>("house_number"),
                            Street = row.Field<string>("street_description"),
                            District = row.Field<string>("district"),
                            Town = row.Field<string>("town"),
                            County = row.Field<string>("county"),
                            Postcode = row.Field<string>("postcode"),
                            Country = row.Field<string>("country"),
                            Type = row.Field<string>("address_type")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student address data with error message: {ex.Message}", ex);
            }

            return simsPersonAddresses;
        }

        /// <summary>
        /// Same as GetSimsPersonAddresses, but keyed by application id and read by
        /// GetApplicationAddress.
        /// </summary>
        public List<SimsAddress> GetSimsApplicantAddresses()
        {
            var simsApplicantAddresses = new List<SimsAddress>();
            if (HasErrors)
            {
                return new List<SimsAddress>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicationAddressCommand = createDatabaseCommandDynamicSQL(GET_ALL_APPLICANT_ADDRESSES_QUERY);
                getSimsApplicationAddressCommand.CommandType = CommandType.Text;
                getSimsApplicationAddressCommand.CommandTimeout = 360;

                var simsAddressDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicationAddressCommand, false);

                if (simsAddressDataTable.Rows.Count != 0)
                {
                    simsApplicantAddresses = simsAddressDataTable
                        .AsEnumerable().Select(row => new SimsAddress
                        {
                            ApplicationId = row.Field<int>("application_id"),
                            Apartment = row.Field<string>("apartment"),
                            HouseName = row.Field<string>("house_name"),
                            HouseNumber = row.Field<string>("house_number"),
                            Street = row.Field<string>("street"),
                            District = row.Field<string>("district"),
                            Town = row.Field<string>("town"),
                            County = row.Field<string>("county"),
                            Postcode = row.Field<string>("postcode"),
                            Country = row.Field<string>("country"),
                            Type = row.Field<string>("address_type")
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS applicant address data with error message: {ex.Message}", ex);
            }

            return simsApplicantAddresses;
        }

        /// <summary>
        /// Each row links a student (PersonId) to a contact (AssociatedPersonId). The student's own
        /// names come from _simsStudents, so GetAllSimsStudents must have run. If _simsStudents is
        /// still null, FirstOrDefault throws and the catch leaves this list empty.
        /// </summary>
        public List<SimsRelatedPerson> GetSimsStudentRelations()
        {
            // Starts empty and is returned empty when HasErrors is set, when the view has no rows,
            // or when any row fails.
            var simsStudentRelations = new List<SimsRelatedPerson>();
            if (HasErrors)
            {
                return new List<SimsRelatedPerson>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsStudentRelationsCommand = createDatabaseCommandDynamicSQL(GET_ALL_STUDENT_RELATIONS_QUERY);
                getSimsStudentRelationsCommand.CommandType = CommandType.Text;
                getSimsStudentRelationsCommand.CommandTimeout = 360;

                var simsRelationDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsStudentRelationsCommand, false);

                if (simsRelationDataTable.Rows.Count != 0)
                {
                    // The student lookup is a linear search of _simsStudents for every relation
                    // row.
                    simsStudentRelations = simsRelationDataTable
                        .AsEnumerable().Select(row =>
                        {
                            // student_id is the pupil and becomes PersonId. contact_id is the
                            // contact and becomes AssociatedPersonId, the id that GetAllSimsPeople
                            // later searches on.
                            var studentId = row.Field<int>("student_id");
                            // When the student is not in _simsStudents, Forename and Surname stay
                            // null, but the relation row is still kept.
                            var associatedStudent = _simsStudents.FirstOrDefault(s => s.SimsPersonId == studentId);

                            // DateOfBirth and Address get fixed empty values because the relations
                            // view carries neither. The parental responsibility and legal order
                            // text flags go through ToSimsBoolean and then ToBoolean.
                            return new SimsRelatedPerson
                            {
                                PersonId = studentId,
                                AssociatedPersonId = row.Field<int>("contact_id"),
                                AssociatedPersonForename = row.Field<string>("forename"),
                                AssociatedPersonSurname = row.Field<string>("surname"),
                                Forename = associatedStudent?.PreferredForename,
                                Surname = associatedStudent?.PreferredSurname,
                                IsInternalStudent = true,
                                IsContact = true,
                                Title = row.Field<string>("title"),
                                Gender = row.Field<string>("gender").ToSimsGender(),
                                Priority = row.Field<byte?>("priority"),
                                ParentalResponsibility = row.Field<string>("parental_responsibility").ToSimsBoolean().ToBoolean(),
                                CourtOrder = row.Field<string>("legal_order").ToSimsBoolean().ToBoolean(),
                                DateOfBirth = null,
                                Address = string.Empty,
                                Relationship = row.Field<string>("relation_desc")
                            };
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student relation data with error message: {ex.Message}", ex);
            }

            return simsStudentRelations;
        }

        /// <summary>
        /// Contacts are keyed by application id. Applicant names come from _simsApplications, so
        /// GetAllSimsApplications must run first.
        /// </summary>
        public List<SimsRelatedPerson> GetSimsApplicantContacts()
        {
            // Same flow as GetSimsStudentRelations, but looked up against _simsApplications
            // instead of _simsStudents.
            var simsApplicantContacts = new List<SimsRelatedPerson>();
            if (HasErrors)
            {
                return new List<SimsRelatedPerson>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicantContactsCommand = createDatabaseCommandDynamicSQL(GET_ALL_APPLICANT_CONTACT_QUERY);
                getSimsApplicantContactsCommand.CommandType = CommandType.Text;
                getSimsApplicantContactsCommand.CommandTimeout = 360;

                var simsContactsDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicantContactsCommand, false);

                if (simsContactsDataTable.Rows.Count != 0)
                {
                    simsApplicantContacts = simsContactsDataTable
                        .AsEnumerable().Select(row =>
                        {
                            // The application id is the key that GetSimsRelatedPeople filters
                            // these rows on. PersonId is not set on them.
                            var applicationId = row.Field<int>("application_id");
                            // An application id missing from _simsApplications leaves Forename and
                            // Surname null, but the contact row is still kept.
                            var associatedApplicant = _simsApplications.FirstOrDefault(a => a.SimsApplicationId == applicationId);

                            // person_id in this view is the contact, so it fills
                            // AssociatedPersonId. This is the same role that contact_id plays for
                            // student relations.
                            return new SimsRelatedPerson
                            {
                                AssociatedPersonId = row.Field<int>("person_id"),
                                ApplicationId = applicationId,
                                AssociatedPersonForename = row.Field<string>("forename"),
                                AssociatedPersonSurname = row.Field<string>("surname"),
                                Forename = associatedApplicant?.PreferredForename,
                                Surname = associatedApplicant?.PreferredSurname,
                                IsInternalStudent = false,
                                IsContact = true,
                                Title = row.Field<string>("title"),
                                Gender = row.Field<string>("gender").ToSimsGender(),
                                Priority = row.Field<byte?>("priority"),
                                ParentalResponsibility = row.Field<string>("parental_responsibility").ToSimsBoolean().ToBoolean(),
                                CourtOrder = row.Field<string>("court_order").ToSimsBoolean().ToBoolean(),
                                DateOfBirth = null,
                                Address = string.Empty,
                                Relationship = row.Field<string>("contact_type")
                            };
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS applicant contact data with error message: {ex.Message}", ex);
            }

            return simsApplicantContacts;
        }

        /// <summary>
        /// The sibling name may end with the sibling's registration group. That suffix is removed
        /// so the name can be matched on its own.
        /// </summary>
        public List<SimsRelatedPerson> GetSimsStudentSiblings()
        {
            // Starts empty and stays empty when HasErrors is set, when the table is empty, or when
            // any row throws.
            var simsStudentSiblings = new List<SimsRelatedPerson>();
            if (HasErrors)
            {
                return new List<SimsRelatedPerson>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsStudentSiblingsCommand = createDatabaseCommandDynamicSQL(GET_ALL_STUDENT_SIBLINGS_QUERY);
                getSimsStudentSiblingsCommand.CommandType = CommandType.Text;
                getSimsStudentSiblingsCommand.CommandTimeout = 360;

                var simsSiblingsDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsStudentSiblingsCommand, false);

                if (simsSiblingsDataTable.Rows.Count != 0)
                {
                    simsStudentSiblings = simsSiblingsDataTable
                        .AsEnumerable().Select(row =>
                        {
                            // Either value may be null. The check below handles null and blank
                            // values before any Trim call.
                            string siblingName = row.Field<string>("sibling_name");
                            string registrationGroup = row.Field<string>("sibling_reg_group");

                            // Example: name "Sam Smith 7B" with group "7B" becomes "Sam Smith".
                            // Both values must be non-blank and the trimmed name must end with the
                            // group, or the name is kept as it is.
                            if (siblingName.IsNotNullOrWhiteSpace() && registrationGroup.IsNotNullOrWhiteSpace() && siblingName.Trim().EndsWith(registrationGroup.Trim()))
                            {
                                // The trimmed group is also what is stored in RegistrationGroup.
                                // When the condition fails, the group is stored untrimmed, as the
                                // view returned it.
                                siblingName = siblingName.Trim();
                                registrationGroup = registrationGroup.Trim();
                                // IndexOf finds the first occurrence of the group text. So a group
                                // that also appears earlier in the name cuts at that earlier
                                // point.
                                int n = siblingName.IndexOf(registrationGroup, StringComparison.Ordinal);
                                // When n is 0, the name is only the group text and is left as it
                                // is rather than becoming empty.
                                if (n > 0)
                                {
                                    // Substring keeps everything before the group, and Trim drops
                                    // the separating space. For "Sam Smith 7B", n is 10, so the
                                    // name becomes "Sam Smith".
                                    siblingName = siblingName.Substring(0, n).Trim();
                                }
                            }

                            // Sibling rows carry only a single name, so it goes in the forename
                            // and the surname stays empty.
                            return new SimsRelatedPerson()
                            {
                                PersonId = row.Field<int>("student_id"),
                                AssociatedPersonId = row.Field<int>("sibling_id"),
                                AssociatedPersonForename = siblingName,
                                AssociatedPersonSurname = string.Empty,
                                RegistrationGroup = registrationGroup,
                                IsInternalStudent = true,
                                IsContact = false,
                                Title = string.Empty,
                                Gender = string.Empty,
                                Priority = 0,
                                ParentalResponsibility = false,
                                CourtOrder = false,
                                DateOfBirth = row.Field<DateTime?>("sibling_date_of_birth"),
                                Address = string.Empty,
                                Relationship = "Sibling"
                            };
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS student sibling data with error message: {ex.Message}", ex);
            }

            return simsStudentSiblings;
        }

        public List<SimsRelatedPerson> GetSimsApplicantSiblings()
        {
            // Sibling names here are kept as returned, because this view has no registration group
            // to strip.
            var simsApplicantSiblings = new List<SimsRelatedPerson>();
            if (HasErrors)
            {
                return new List<SimsRelatedPerson>();
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsApplicantSiblingsCommand = createDatabaseCommandDynamicSQL(GET_ALL_APPLICANT_SIBLINGS_QUERY);
                getSimsApplicantSiblingsCommand.CommandType = CommandType.Text;
                getSimsApplicantSiblingsCommand.CommandTimeout = 360;

                var simsSiblingsDataTable = Cache.CurrentDatabase.RetrieveDataTable(getSimsApplicantSiblingsCommand, false);

                if (simsSiblingsDataTable.Rows.Count != 0)
                {
                    // Keyed on the applicant's Person_Id rather than the application id, which is
                    // why GetSimsRelatedPeople filters this list by person.
                    simsApplicantSiblings = simsSiblingsDataTable
                        .AsEnumerable().Select(row => new SimsRelatedPerson()
                        {
                            PersonId = row.Field<int>("Person_Id"),
                            AssociatedPersonId = row.Field<int>("sibling_id"),
                            AssociatedPersonForename = row.Field<string>("sibling_name"),
                            AssociatedPersonSurname = string.Empty,
                            IsInternalStudent = false,
                            IsContact = false,
                            Title = string.Empty,
                            Gender = string.Empty,
                            Priority = 0,
                            ParentalResponsibility = false,
                            CourtOrder = false,
                            DateOfBirth = row.Field<DateTime?>("sibling_date_of_birth"),
                            Address = string.Empty,
                            Relationship = "Sibling"
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Common.Log.All($"Cannot get SIMS applicant sibling data with error message: {ex.Message}", ex);
            }

            return simsApplicantSiblings;
        }

        /// <summary>
        /// OrderByDescending on a bool puts true before false. So a home address is returned
        /// ahead of any other type, and another type is returned only when no home address
        /// exists. Null when the person has no address.
        /// </summary>
        private SimsAddress GetPersonAddress(int personId)
        {
            // OrderByDescending is a stable sort, so among several home addresses, or several
            // non-home ones, the first row in query order is returned. For example, rows
            // Correspondence then Home give the Home row.
            return _simsPersonAddresses.Where(a => a.PersonId == personId).OrderByDescending(a => a.Type.ToLowerTrim() == "Home".ToLowerTrim()).FirstOrDefault();
        }

        private SimsAddress GetApplicationAddress(int applicationId)
        {
            // Same choice as GetPersonAddress, over the applicant addresses keyed by application
            // id.
            return _simsApplicantAddresses.Where(a => a.ApplicationId == applicationId).OrderByDescending(a => a.Type.ToLowerTrim() == "Home".ToLowerTrim()).FirstOrDefault();
        }

        /// <summary>
        /// A simsApplicationId of 0 or more selects the applicant contact and sibling lists. The
        /// default of -1 selects the student lists. Contacts come first in the result, then
        /// siblings.
        /// </summary>
        private List<SimsRelatedPerson> GetSimsRelatedPeople(int simsPersonId, int simsApplicationId = -1)
        {
            var simsRelatedPeople = new List<SimsRelatedPerson>();

            // Zero counts as a real application id, so only a negative value selects the student
            // lists.
            var contactedAs = (simsApplicationId >= 0 ? _simsApplicantContacts.Where(p => p.ApplicationId == simsApplicationId).ToList() : _simsStudentRelations.Where(p => p.PersonId == simsPersonId).ToList());
            var siblingAs = (simsApplicationId >= 0 ? _simsApplicantSiblings.Where(p => p.PersonId == simsPersonId).ToList() : _simsPersonSiblings.Where(p => p.PersonId == simsPersonId).ToList());

            // Contacts are added before siblings, so callers see them in that order. No duplicates
            // are removed between the two.
            simsRelatedPeople.AddRange(contactedAs);
            simsRelatedPeople.AddRange(siblingAs);

            return simsRelatedPeople;
        }

        /// <summary>
        /// Builds every person in the people view except those whose role names them a student or
        /// applicant, unless they are in simsLeaverStudents. This keeps contacts, staff and former
        /// pupils. It depends on the detail lists from GetSimsDetailedData.
        /// </summary>
        public List<SimsMatchingPerson> GetAllSimsPeople(List<SimsMatchingPerson> simsLeaverStudents)
        {
            // Cleared before the HasErrors check, so a blocked call also leaves AllSimsPeople
            // empty.
            AllSimsPeople = [];
            if (HasErrors)
            {
                return [];
            }

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsPeopleCommand = createDatabaseCommandDynamicSQL(GET_ALL_SIMS_PEOPLE_QUERY);
                getSimsPeopleCommand.CommandType = CommandType.Text;
                getSimsPeopleCommand.CommandTimeout = 360;

                // The whole people view is read at once, and each row is converted inside its own
                // try below.
                var simsPeopleData = Cache.CurrentDatabase.RetrieveDataTable(getSimsPeopleCommand, false);

                if (simsPeopleData.Rows.Count != 0)
                {
                    // A row becomes null either when it is a current student or applicant or when
                    // its conversion throws. The Where at the end removes both kinds.
                    AllSimsPeople = simsPeopleData.AsEnumerable()
                        .Select(row =>
                        {
                            try
                            {
                                // Forename and Surname repeat the forename and surname columns
                                // already used for LegalForename and PreferredSurname. A null
                                // role_text is treated as empty before the Contact check, which
                                // matches any role containing that word.
                                var simsPerson = new SimsMatchingPerson
                                {
                                    UniqueId = Guid.NewGuid().ToString(),
                                    SimsPersonId = row.Field<int>("person_id"),
                                    Title = row.Field<string>("title"),
                                    LegalSurname = row.Field<string>("legal_surname"),
                                    LegalForename = row.Field<string>("forename"),
                                    PreferredSurname = row.Field<string>("surname"),
                                    PreferredForename = row.Field<string>("chosen_forename"),
                                    Forename = row.Field<string>("forename"),
                                    Surname = row.Field<string>("surname"),
                                    Birthday = row.Field<DateTime?>("dob"),
                                    Gender = row.Field<string>("gender").ToSimsGender(),
                                    PhotoId = row.Field<int?>("photo_id"),
                                    Role = row.Field<string>("role_text"),
                                    IsContact = (row.Field<string>("role_text") ?? string.Empty).ToLowerTrim().Contains("Contact".ToLowerTrim())
                                };

                                // Current students and applicants are returned as null and removed
                                // by the Where below. A person in simsLeaverStudents is kept
                                // whatever their role. A blank role is always kept.
                                if (simsLeaverStudents.All(ls => ls.SimsPersonId != simsPerson.SimsPersonId) && simsPerson.Role.IsNotNullOrWhiteSpace() && (simsPerson.Role.ToLowerTrim().Contains("Applicant".ToLowerTrim()) || simsPerson.Role.ToLowerTrim().Contains("Student".ToLowerTrim()))) return null;

                                // Only the person lists are used here. Applicant emails,
                                // telephones and addresses are keyed by application id and never
                                // match a person.
                                var simsPersonEmails = _simsPersonEmails.Where(e => e.PersonId == simsPerson.SimsPersonId).ToList();
                                var simsPersonTelephones = _simsPersonTelephones.Where(e => e.PersonId == simsPerson.SimsPersonId).ToList();
                                var address = GetPersonAddress(simsPerson.SimsPersonId);
                                // Matched on AssociatedPersonId against all relation rows,
                                // including rows for students that are later skipped because they
                                // are not in _simsStudents.
                                var associatedStudents = _simsStudentRelations.Where(r => r.AssociatedPersonId == simsPerson.SimsPersonId).ToList();
                                // Contact rows point at this person through AssociatedPersonId,
                                // which gives the students and applications they are a contact
                                // for.
                                var associatedApplications = _simsApplicantContacts.Where(r => r.AssociatedPersonId == simsPerson.SimsPersonId).ToList();

                                var associatedPeople = new List<SimsRelatedPerson>();
                                // Applications are added before students, and the duplicate check
                                // in the next loop relies on that order.
                                foreach (var associatedApplication in associatedApplications)
                                {
                                    var simsApplicant = _simsApplications.FirstOrDefault(a => a.SimsApplicationId == associatedApplication.ApplicationId);
                                    // Applications that are not loaded or are already "Admitted"
                                    // are left out. An admitted pupil is picked up through the
                                    // student relations instead.
                                    if (simsApplicant == null || simsApplicant.ApplicationStatus.ToLowerTrim() == "Admitted".ToLowerTrim()) continue;

                                    associatedPeople.Add(associatedApplication);
                                }

                                // Only relations whose student is in _simsStudents can be added.
                                foreach (var associatedStudent in associatedStudents)
                                {
                                    var simsStudent = _simsStudents.FirstOrDefault(a => a.SimsPersonId == associatedStudent.PersonId);
                                    // A student already added through an application with the same
                                    // person id is not added twice. Students not in _simsStudents,
                                    // such as leavers, are skipped.
                                    if (simsStudent != null && !associatedPeople.Any(p => p.PersonId == simsStudent.SimsPersonId)) associatedPeople.Add(associatedStudent);
                                }

                                simsPerson.Emails = simsPersonEmails;
                                simsPerson.Telephones = simsPersonTelephones;
                                simsPerson.Email = simsPersonEmails.ToEmail();
                                simsPerson.Telephone = simsPersonTelephones.ToTelephone();
                                simsPerson.Address = address.ToAddress();
                                simsPerson.Postcode = address?.Postcode ?? string.Empty;
                                simsPerson.SimsAssociatedPeople = associatedPeople.ToList();
                                // Numbers are normalised and blanks dropped before Distinct, so
                                // formats that differ only in case or spacing count once. For
                                // example "01234 567890" and "01234567890" give a single entry.
                                simsPerson.UniqueTelephoneNumbers = simsPersonTelephones.Select(t => t.Number.IsNullOrWhiteSpace() ? string.Empty : t.Number.ToLowerTrimSpaces()).Where(t => t.IsNotNullOrWhiteSpace()).Distinct().ToList();
                                // The unique numbers are joined with a comma and a space. Two
                                // numbers "111" and "222" give "111, 222", and no numbers give an
                                // empty string.
                                simsPerson.TelephoneNumbers = string.Join(", ", simsPerson.UniqueTelephoneNumbers).Trim();
                                // Email addresses are treated like numbers: blanks are dropped,
                                // the rest are normalised with ToLowerTrimSpaces, duplicates are
                                // removed, and the result is joined.
                                simsPerson.UniqueEmailAddresses = simsPersonEmails.Select(e => e.Address.IsNullOrWhiteSpace() ? string.Empty : e.Address.ToLowerTrimSpaces()).Where(e => e.IsNotNullOrWhiteSpace()).Distinct().ToList();
                                simsPerson.EmailAddresses = string.Join(", ", simsPerson.UniqueEmailAddresses).Trim();

                                return simsPerson;
                            }
                            catch (Exception ex)
                            {
                                // A row that fails conversion is logged and dropped as null, so
                                // one bad row does not stop the load.
                                Common.Log.Event("Cannot convert SIMS entities to App model", ex);
                                return null;
                            }
                        }).Where(p => p != null).ToList();
                }
            }
            catch (Exception ex)
            {
                // Only a failure of the whole query sets ErrorMessage and blocks later loads.
                // Per-row failures do not.
                HasErrors = true;
                ErrorMessage = "Cannot load SIMS data from database";
                Common.Log.All(ErrorMessage, ex);
            }

            // Returns the empty list set at the start when the table is empty or the query fails.
            return AllSimsPeople;
        }

        /// <summary>
        /// Unlike the other loaders, this ignores HasErrors and returns null rather than an empty
        /// list on failure.
        /// </summary>
        public List<SimsPeople> GetSimsPeople()
        {
            // Stays empty when the view has no rows. Only a failure returns null.
            var allSimsPeople = new List<SimsPeople>();

            try
            {
                Cache.EnhancedSecurityChecking = false;
                var getSimsPeopleCommand = createDatabaseCommandDynamicSQL(GET_ALL_SIMS_PERSON_QUERY);
                getSimsPeopleCommand.CommandType = CommandType.Text;
                getSimsPeopleCommand.CommandTimeout = 360;

                var simsPeopleData = Cache.CurrentDatabase.RetrieveDataTable(getSimsPeopleCommand, false);
                // The titles are read once before the loop so that each person's title lookup does
                // not touch the cache again.
                var titles = LookupCache.Titles.Cast<Title>().ToList();

                if (simsPeopleData.Rows.Count != 0)
                {
                    allSimsPeople = simsPeopleData.AsEnumerable()
                        .Select(row => new SimsPeople
                        {
                            PersonId = row.Field<int>("Person_id"),
                            PupilReference = row.Field<string>("pupil_reference"),
                            MiddleName = row.Field<string>("MiddleName"),
                            Surname = row.Field<string>("Surname"),
                            Forename = row.Field<string>("Forename"),
                            ChosenName = row.Field<string>("ChosenName"),
                            LegalSurname = row.Field<string>("LegalSurname"),
                            Addressee = row.Field<string>("addressee"),
                            Salutation = row.Field<string>("salutation"),
                            DateOfBirth = row.Field<DateTime?>("DateOfBirth"),
                            Title = row.Field<string>("Title"),
                            GenderCode = row.Field<string>("Gender"),
                        }).ToList();

                    // Gender, TitleCode and PayerName are filled in this second pass because they
                    // need lookups that the row alone cannot give.
                    foreach (var simsPerson in allSimsPeople)
                    {
                        // The code maps to a description through the lookup cache. Unknown codes
                        // leave Gender unset.
                        if (simsPerson.GenderCode.IsNotNullOrWhiteSpace())
                        {
                            var gender = LookupCache.Genders.ItemByCode(simsPerson.GenderCode);
                            if (gender != null) simsPerson.Gender = gender.Description;
                        }

                        if (simsPerson.Title.IsNotNullOrWhiteSpace())
                        {
                            // Titles are matched on their description, ignoring case and
                            // surrounding spaces, to fill TitleCode.
                            var titleResult = titles.FirstOrDefault(x => x.Description != null && x.Description.ToLowerTrim() == simsPerson.Title.ToLowerTrim());
                            // When no title description matches, TitleCode stays unset while Title
                            // keeps the view text.
                            if (titleResult != null) simsPerson.TitleCode = titleResult.Code;
                        }

                        // The parts are built in the order title, first name, middle name,
                        // surname.
                        var payerName = new List<string>
                        {
                            simsPerson.Title,
                            simsPerson.ChosenName.IsNullOrWhiteSpace() ? simsPerson.Forename : simsPerson.ChosenName,
                            simsPerson.MiddleName,
                            simsPerson.Surname.IsNullOrWhiteSpace() ? simsPerson.LegalSurname : simsPerson.Surname
                        };

                        // string.Join writes null or blank parts as empty, which leaves extra
                        // spaces. For example "Mr", "John", null, "Smith" gives "Mr John  Smith".
                        // Chosen name and surname win over forename and legal surname when they
                        // are present.
                        simsPerson.PayerName = string.Join(" ", payerName);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.All("Cannot get SIMS People list from SIMS.net", ex);
                // A failure while reading the lookup cache is also caught here and likewise gives
                // null.
                return null;
            }

            return allSimsPeople;
        }

        /// <summary>
        /// A null or empty id list loads every photo. Otherwise only the given ids are loaded, with
        /// duplicates removed.
        /// </summary>
        public List<SimsPersonPhoto> GetSimsPersonPhotos(List<int> simsPersonIds = null)
        {
            // Returned as it is when the table is empty or the query fails.
            var processData = new List<SimsPersonPhoto>();
            var whereFilter = string.Empty;

            try
            {
                // One id is enough to add a filter. For example, [7] gives " WHERE person_id IN
                // (7)".
                if (simsPersonIds != null && simsPersonIds.Any())
                {
                    // Sorting does not change which rows the SQL returns, but it gives the id list
                    // a fixed order in the query text.
                    simsPersonIds = simsPersonIds.Distinct().OrderBy(i => i).ToList();
                    // The ids are ints, so they are joined into the SQL text directly. For example
                    // [5, 3, 5] becomes " WHERE person_id IN (3, 5)".
                    whereFilter = " WHERE person_id IN (" + string.Join(", ", simsPersonIds) + ")";
                }

                Cache.EnhancedSecurityChecking = false;
                var getSimsPeoplePhotosCommand = createDatabaseCommandDynamicSQL(GET_PERSON_PHOTOS_QUERY + whereFilter);
                getSimsPeoplePhotosCommand.CommandType = CommandType.Text;
                getSimsPeoplePhotosCommand.CommandTimeout = 360;

                var simsPeopleData = Cache.CurrentDatabase.RetrieveDataTable(getSimsPeoplePhotosCommand, false);

                if (simsPeopleData.Rows.Count != 0)
                {
                    processData = simsPeopleData.AsEnumerable()
                        .Select(row =>
                        {
                            try
                            {
                                // Field<byte[]> gives null for a null photo column, and that null
                                // is passed on to ToImage.
                                return new SimsPersonPhoto
                                {
                                    SimsPersonId = row.Field<int>("person_id"),
                                    Photograph = row.Field<byte[]>("photo").ToImage()
                                };
                            }
                            catch (Exception ex)
                            {
                                Common.Log.Event("Cannot convert SIMS entities to App model", ex);
                                // This row becomes a null entry. There is no filter after the
                                // Select, so callers can receive nulls in the list.
                                return null;
                            }
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                // Unlike GetSimsPeople, a failure here sets HasErrors and ErrorMessage, which
                // blocks later loads that check the flag.
                HasErrors = true;
                ErrorMessage = "Cannot load SIMS person photo from database";
                Common.Log.All(ErrorMessage, ex);
            }

            return processData;
        }

        /// <summary>
        /// Execute the SIMS.net command
        /// </summary>
        /// <param name="effectiveDate">DateTime</param>
        /// <param name="baseGroupId">int</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DatabaseCommandCreator.DatabaseCommand("sims.sta_pix_Load_school_Pastoral_Memberships")]
        public ObservableCollection<SimsMatchingPerson> LoadPastoralData(DateTime effectiveDate, int baseGroupId)
        {
            // An ObservableCollection is returned here, unlike the Lists returned by the other
            // loaders.
            var processData = new ObservableCollection<SimsMatchingPerson>();
            try
            {
                Cache.EnhancedSecurityChecking = false;
                var cmd = createDatabaseCommandFromAttribute();
                // Runs a stored procedure rather than the dynamic SQL text used elsewhere in this
                // class.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 360;

                // The effective date is sent as formatted text rather than as a DateTime parameter
                // value.
                DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter(cmd, "@effective_date", string.Format("{0:yyyy-MM-dd hh:mm:ss}", effectiveDate));
                DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter(cmd, "@base_group_type_id", baseGroupId);

                // The data set is read as up to two tables. The first holds pupil rows, and an
                // optional second holds applicant rows.
                var ds = Cache.CurrentDatabase.RetrieveDataSet(cmd);
                if (ds?.Tables == null)
                {
                    Common.Log.Event("Cannot load pastoral data from SIMS DB");
                    // Returns null rather than an empty collection when no data set or no pupil
                    // rows come back. Callers must handle both cases.
                    return null;
                }

                // A missing or empty first table also returns null, even if a second table holds
                // applicant rows.
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    Common.Log.Event("Unexpected error occurred while fetching pastoral data from SIMS DB");
                    return null;
                }

                // Pupil rows set no application id, UPN or admission date, so those fields keep
                // their defaults.
                foreach (DataRow simsPastoralDataRow in ds.Tables[0].Rows)
                {
                    // Column names such as RegGroup, NCYear and Year differ from the view-based
                    // loaders and must match what the procedure returns.
                    var simsPastoralData = new SimsMatchingPerson
                    {
                        SimsPersonId = simsPastoralDataRow.Field<int>("person_id"),
                        SimsAdmissionNumber = simsPastoralDataRow.Field<string>("admission_number"),
                        LegalSurname = simsPastoralDataRow.Field<string>("legal_surname"),
                        LegalForename = simsPastoralDataRow.Field<string>("forename"),
                        PreferredSurname = simsPastoralDataRow.Field<string>("surname"),
                        PreferredForename = simsPastoralDataRow.Field<string>("chosen_forename"),
                        Birthday = simsPastoralDataRow.Field<DateTime?>("dob"),
                        Gender = simsPastoralDataRow.Field<string>("gender").ToSimsGender(),
                        RegistrationGroup = simsPastoralDataRow.Field<string>("RegGroup"),
                        YearTaughtIn = simsPastoralDataRow.Field<string>("NCYear"),
                        YearGroup = simsPastoralDataRow.Field<string>("Year"),
                        IsInternalStudent = true
                    };

                    processData.Add(simsPastoralData);
                }

                // The applicant table is optional. Without it, only pupils are returned.
                if (ds.Tables.Count <= 1 || ds.Tables[1].Rows.Count <= 0) return processData;

                // Applicant rows are appended after all pupils and carry no admission number.
                foreach (DataRow simsPastoralDataRow in ds.Tables[1].Rows)
                {
                    var simsPastoralData = new SimsMatchingPerson
                    {
                        SimsApplicationId = simsPastoralDataRow.Field<int>("application_id"),
                        SimsPersonId = simsPastoralDataRow.Field<int>("person_id"),
                        LegalSurname = simsPastoralDataRow.Field<string>("legal_surname"),
                        LegalForename = simsPastoralDataRow.Field<string>("forename"),
                        PreferredSurname = simsPastoralDataRow.Field<string>("surname"),
                        PreferredForename = simsPastoralDataRow.Field<string>("chosen_forename"),
                        Birthday = simsPastoralDataRow.Field<DateTime?>("dob"),
                        Gender = simsPastoralDataRow.Field<string>("gender").ToSimsGender(),
                        RegistrationGroup = simsPastoralDataRow.Field<string>("RegGroup"),
                        YearTaughtIn = simsPastoralDataRow.Field<string>("NCYear"),
                        YearGroup = simsPastoralDataRow.Field<string>("Year"),
                        IsInternalStudent = false,
                    };

                    processData.Add(simsPastoralData);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level only and do not set HasErrors. Any rows added
                // before the failure are still returned.
                Common.Log.Debug(ex.Message, ex);
            }

            return processData;
        }
    }
}
