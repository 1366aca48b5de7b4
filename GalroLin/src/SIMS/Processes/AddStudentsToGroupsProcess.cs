/*
 * Loads SIMS students, applications and academic years, builds SIMS's pastoral structure matched
 * against GalroLin form groups, and writes registration-group placements back to SIMS applications
 * or student records. The constructor does all the loading; on failure it leaves ErrorMessage set,
 * and sometimes NeedRestartApp, so callers check those before using anything else.
 * LoadGalroLinGroups must be called before LoadSimsYearGroupData, which fills SimsYearGroups and
 * SimsRegistrationGroups and marks each SIMS group that a GalroLin group points at.
 * UpdateApplicationGroup and UpdateStudentGroup then look up a student's match in
 * SimsRegistrationGroups, check dates against the chosen academic year and save through the SIMS
 * editors, recording problems in the student's SyncResult instead of returning a result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Export;
using Common.Extensions;
using static Common.Shared.SharedEnums;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;
using SIMS.Processes.Pastoral;
using Person = SIMS.Entities.Person;
using Student = GalroLin.Models.App.Student;

namespace SIMS.Processes
{
    /// <summary>
    /// Holds the state shared across one run. The constructor supplies the loaded SIMS students,
    /// applications and academic years, LoadSimsYearGroupData supplies the pastoral structure, and
    /// LoadGalroLinGroups supplies the GalroLin groups that the update methods match against. Both
    /// update methods read SimsRegistrationGroups, so they depend on LoadSimsYearGroupData having
    /// run first.
    /// </summary>
    public sealed class AddStudentsToGroupsProcess : ProcessBase
    {
        #region Public Properties

        #region Properties

        /// <summary>
        /// Gets the description of the loaded pastoral structure.
        /// </summary>
        public string AcademicYearDescription { get; set; }

        /// <summary>
        /// Error Message to Display in process that should be query for Restart.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Tells if main App need to jump to warning Screens.
        /// </summary>
        public bool NeedRestartApp { get; set; }

        #endregion

        #region Academic Years Collections
        /// <summary>
        /// Current Academic year
        /// </summary>
        public SimsAcademicYear CurrentAcademicYear { get; set; }

        /// <summary>
        /// Next Academic year
        /// </summary>
        public SimsAcademicYear NextAcademicYear { get; set; }

        #endregion

        #region Pastoral Setups

        /// <summary>
        /// SIMS Pastoral setup composed by Tiers, pastoral years, registration groups.
        /// </summary>
        public ObservableCollection<SimsYearGroup> SimsYearGroups { get; set; }

        /// <summary>
        /// SIMS Registration Groups in the selected academic year
        /// </summary>
        public ObservableCollection<SimsRegistrationGroup> SimsRegistrationGroups { get; set; }

        /// <summary>
        /// GalroLin form Groups to be matched to sims Matching Groups
        /// </summary>
        public List<GalroLinRegistrationGroup> GalroLinRegistrationGroups { get; set; }

        #endregion

        #region Students
        /// <summary>
        /// SIMS Student data
        /// </summary>
        public List<ExportableStudent> SimsStudents { get; set; }

        /// <summary>
        /// SIMS Application Data
        /// </summary>
        public List<ExportableApplication> SimsApplications { get; set; }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Public constructor, which loads SIMS students, applications and academic years
        /// </summary>
        public AddStudentsToGroupsProcess()
        {

            // Each load stage returns early on failure, which skips every later stage, including
            // the academic-year setup, and leaves CurrentAcademicYear and NextAcademicYear null.
            // Callers should therefore check ErrorMessage and NeedRestartApp before using any
            // property.
            try
            {
                NeedRestartApp = false;
                // Both lists start empty so that they are non-null even when a later step returns
                // before filling them.
                SimsStudents = new List<ExportableStudent>();
                SimsApplications = new List<ExportableApplication>();
                #region SIMS Students
                

                ObservableCollection<StudentSummary> studentSummaries;
                try
                {
                    #region Current Students
                    
                    // The same SimsStudentProcess instance serves both the current and the leaver
                    // queries. Its NeedRestartApp flag is read after each query to tell a failed
                    // load apart from a school that simply has no rows.
                    var process = new SimsStudentProcess();
                    studentSummaries = process.GetSimsStudents();
                    // An empty result alone is not an error. Construction stops only when the
                    // result is empty and the SIMS process also asks for a restart, and then this
                    // process's own restart flag is set.
                    if (studentSummaries.IsEmpty() && process.NeedRestartApp)
                    {
                        NeedRestartApp = true;
                        ErrorMessage = "We cannot load SIMS student data in your SIMS database, please try again.";
                        return;
                    }
                    #endregion

                    #region Leaver Students
                    var leaverSummaries = process.GetSimsLeaverStudents();
                    // As with current students, an empty leaver list only aborts when the SIMS
                    // process also asks for a restart; a school with no leavers carries on.
                    if (leaverSummaries.IsEmpty() && process.NeedRestartApp)
                    {
                        NeedRestartApp = true;
                        ErrorMessage = "We cannot load SIMS student data in your SIMS database, please try again.";
                        return;
                    }
                    #endregion

                    #region Mapping Current + Leaver students

                    // Leavers are added first, tagged "Leaver". Current students are appended
                    // after them, tagged "Any", skipping any whose PersonID already appears among
                    // the leavers, so each person appears once. For example, leavers {A} and
                    // current {A, B} give A as Leaver and B as Any.
                    SimsStudents = leaverSummaries.Select(s => new ExportableStudent(s,"Leaver")).ToList();
                    // The All check scans the whole leaver list for each current student, so the
                    // work grows with the product of the two list sizes.
                    SimsStudents.AddRange(studentSummaries.Where(s => leaverSummaries.All(cs => cs.PersonID != s.PersonID)).Select(s => new ExportableStudent(s,"Any")));

                    #endregion

                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
                catch (System.Exception exception)
                {
                    // Any exception while loading students is treated as a restart condition. This
                    // differs from the academic-year failure in the outer catch, which only sets
                    // ErrorMessage.
                    NeedRestartApp = true;
                    Common.Log.Event("Cannot load SIMS student data", exception, LogLevel.Error);
                    ErrorMessage = "We cannot load SIMS student data in your SIMS database, please try again.";
                    return;
                }


                #endregion SIMS Students

                #region SIMS Applications


                
                ObservableCollection<Application> applications;
                try
                {
                    var exportApplicationProcess = new ExportApplicationProcess();
                    applications = exportApplicationProcess.GetSimsApplications(ApplicationBrowserMode.AnyIncludeAdmitted);
                    // The mapping runs before the emptiness check, so an empty load replaces
                    // SimsApplications with an empty list whether or not construction then stops.
                    SimsApplications = applications.Select(a => new ExportableApplication(a)).ToList();
                    // The rule is the same as for students: an empty application list aborts only
                    // when the export process also asks for a restart.
                    if (applications.IsEmpty() && exportApplicationProcess.NeedRestartApp)
                    {
                        NeedRestartApp = true;
                        ErrorMessage = "We cannot load SIMS application data in your SIMS database, please try again.";
                        return;
                    }
                }
                catch (System.Exception excception)
                {
                    // Application load failures also ask for a restart and skip the academic-year
                    // setup.
                    NeedRestartApp = true;
                    Common.Log.Event("Cannot load SIMS application data", excception, LogLevel.Error);
                    ErrorMessage = "We cannot load SIMS application data in your SIMS database, please try again.";
                    return;
                }


                #endregion

                // Reaching this point means both loads succeeded, so any earlier message is
                // cleared; the academic-year checks below may set a new one.
                ErrorMessage = string.Empty;

                // The date used to pick the current year comes from the session's server time when
                // present and otherwise from the local machine clock, which is why the error below
                // mentions the machine's date settings.
                var today = (Session.ServerTime ?? System.DateTime.Now).GetDay();
                var currAcademicYears = new SelectCurrAcademicYear();
                // Each SIMS year is copied into a SimsAcademicYear. IsSelectedAcademicYear takes
                // the SIMS Current flag, which is kept apart from the date-based current year
                // worked out next.
                var academicYears = currAcademicYears.AcademicYears.Cast<CurrAcademicYear>()
                                                     .Select(ac => new SimsAcademicYear
                                                                   {
                                                                       SimsId = ac.EventInstanceID,
                                                                       Description = ac.Description,
                                                                       StartDate = ac.Start,
                                                                       EndDate = ac.End,
                                                                       IsSelectedAcademicYear = ac.Current
                                                                   })
                                                     .ToObservableCollection();

                // set current and next Academic Years if found in SIMS
                CurrentAcademicYear = academicYears.FirstOrDefault(ay => ay.StartDate <= today && today <= ay.EndDate);
                // The current year is the first whose inclusive start-to-end range contains today.
                // The next year is the first, in the order SIMS returned them, whose start falls
                // after the current year's end. With no current year, the lifted comparison
                // against a null end date is false for every year, so NextAcademicYear is null
                // too.
                NextAcademicYear = academicYears.FirstOrDefault(ay => ay.StartDate > CurrentAcademicYear?.EndDate);

                // Without a current year the constructor stops with an error message, and the year
                // flags and notes below are never set.
                if (CurrentAcademicYear is null)
                {
                    this.ErrorMessage =
                        "Unable to determine the current Academic Year from SIMS." + System.Environment.NewLine +
                        $"Today is {today:dd-MM-yyyy}. " +
                        "Check that your SIMS academic year setup includes the correct date ranges, and verify your machine’s date/time settings. Then retry.";

                    return;
                }

                // Labels each year for display. CurrentAcademicYear and NextAcademicYear were
                // taken from this same collection, so matching by SimsId flags the same objects. A
                // year flagged as selected in SIMS gets a note even when it is neither current nor
                // next; an unselected year that is neither gets no note.
                foreach (var ay in academicYears)
                {
                    if (ay.IsSelectedAcademicYear)
                    {
                        if (ay.SimsId == CurrentAcademicYear.SimsId)
                        {
                            CurrentAcademicYear.IsCurrentAcademicYear = true;
                            ay.IsCurrentAcademicYear = true;
                            ay.Note = "Current selected Academic Year";
                        }
                        else if (NextAcademicYear is not null && ay.SimsId == NextAcademicYear.SimsId)
                        {
                            NextAcademicYear.IsNextAcademicYear = true;
                            ay.IsNextAcademicYear = true;
                            ay.Note = "Next Academic Year";
                        }
                        else
                        {
                            ay.Note = "Selected Academic Year";
                        }
                    }
                    else
                    {
                        if (ay.SimsId == CurrentAcademicYear.SimsId)
                        {
                            CurrentAcademicYear.IsCurrentAcademicYear = true;
                            ay.IsCurrentAcademicYear = true;
                            ay.Note = "Current Academic Year";
                        }
                        else if (NextAcademicYear is not null && ay.SimsId == NextAcademicYear.SimsId)
                        {
                            NextAcademicYear.IsNextAcademicYear = true;
                            ay.IsNextAcademicYear = true;
                            ay.Note = "Next Academic Year";
                        }
                    }
                }

                // The SIMS year list is released once its data has been copied into the
                // SimsAcademicYear objects.
                currAcademicYears.Dispose();
                #region Validation for having proper Current and Next Academic Year

                // If current Academic Year is not yet Current the remove reference from CurrentAcademicYear
                if (!CurrentAcademicYear.IsCurrentAcademicYear)
                {
                    // CurrentAcademicYear and NextAcademicYear stay set only when the loop above
                    // flagged them, so code downstream can rely on the flags agreeing with the
                    // references.
                    CurrentAcademicYear = null;
                }

                // If next Academic Year is not yet Next the remove reference from NextAcademicYear
                if (NextAcademicYear is not null && !NextAcademicYear.IsNextAcademicYear)
                {
                    NextAcademicYear = null;
                }

                #endregion
            }
            catch (System.Exception exception)
            {
                // Failures in the academic-year stage set only ErrorMessage, not NeedRestartApp,
                // so the flag tells them apart from student and application load failures.
                this.ErrorMessage = "We cannot load Academic year data in the SIMS database, please try again.";
                Common.Log.All(ErrorMessage, exception, LogLevel.Error);
            }

        }

        /// <summary>
        /// This stores the caller's list by reference and must run before LoadSimsYearGroupData.
        /// Matching there reads GalroLinRegistrationGroups, and a null list makes the LINQ
        /// lookup throw, which that method reports as a load failure.
        /// </summary>
        public void LoadGalroLinGroups(List<GalroLinRegistrationGroup> galroLinRegistrationGroups)
        {
            GalroLinRegistrationGroups = galroLinRegistrationGroups;
        }

        /// <summary>
        /// Builds the pastoral structure for the given academic year and matches it to
        /// GalroLinRegistrationGroups. It returns true on success; on false, ErrorMessage holds the
        /// reason. Once the tier check passes, SimsYearGroups and SimsRegistrationGroups are
        /// replaced with new collections, so a second call drops earlier matches and selections.
        /// </summary>
        public bool LoadSimsYearGroupData(SimsAcademicYear simsAcademicYear)
        {
            try
            {
                #region Pastoral Structure

                var yearGroupsSetUp = new YearGroupsSetup();
                // The setup is loaded for the academic year's start date. AcademicYearDescription
                // takes the loaded description even when the tier check below then fails.
                yearGroupsSetUp.Load(simsAcademicYear.StartDate);
                this.AcademicYearDescription = yearGroupsSetUp.Description;
                // A structure with no tiers is reported as a failure rather than as an empty
                // result.
                if (yearGroupsSetUp.Tiers.Count == 0)
                {
                    ErrorMessage = "We cannot find any SIMS school Tier in the SIMS database, please try again.";
                    return false;
                }

                // Fresh collections are created only after the tier check, so a failed tier check
                // leaves any earlier SimsYearGroups and SimsRegistrationGroups in place.
                SimsYearGroups = new ObservableCollection<SimsYearGroup>();
                SimsRegistrationGroups = new ObservableCollection<SimsRegistrationGroup>();

                foreach (PastoralTier tier in yearGroupsSetUp.Tiers)
                {
                    foreach (PastoralYear year in tier.PastoralYears)
                    {
                        var simYearRegistrationGroups = new List<SimsRegistrationGroup>();
                        // ActiveYearGroup is cast directly to SupervisedGroup, so a year group of
                        // another type throws and the whole load ends in the catch. The
                        // null-conditional only covers a null group or a missing supervisor.
                        var yearGroup = new SimsYearGroup
                        {
                            SimsId = year.ActiveYearGroup.BaseGroupID,
                            Description = year.ActiveYearGroup.Description,
                            Code = year.ActiveYearGroup.Code,
                            MainSupervisor = ((SupervisedGroup) year.ActiveYearGroup)?.MainSupervisor?.LegalFullName,
                            RegistrationGroups = simYearRegistrationGroups,
                            RegistrationGroupCollection = year.RegistrationGroups
                        };

                        // Each registration group gets its own selection collection but shares the
                        // GalroLinRegistrationGroups list by reference, so every group offers the
                        // same GalroLin choices.
                        foreach (RegistrationGroup rg in year.RegistrationGroups)
                        {
                            var simsRegistrationGroup = new SimsRegistrationGroup
                            {
                                SimsId = rg.BaseGroupID,
                                Code = rg.Code,
                                FullName = rg.Description,
                                ShortName = rg.ShortName,
                                Room = ((Room) rg.CurrentRoom)?.Name,
                                MainSupervisor =  rg.MainSupervisor?.LegalFullName,
                                YearGroupName = yearGroup.Description,
                                SimYearGroupId = yearGroup.SimsId,
                                SelectedGalroLinRegistrationGroups = new ObservableCollection<GalroLinRegistrationGroup>(),
                                GalroLinRegistrationGroups = GalroLinRegistrationGroups,
                                RegistrationGroupCollection = year.RegistrationGroups,
                                RegistrationGroup = rg
                            };

                            // Match full Registration Group 
                            GalroLinRegistrationGroup matchedGalroLinRegistrationGroup = GalroLinRegistrationGroups.FirstOrDefault(g => g.SimsRegistrationGroupId == rg.BaseGroupID);

                            // A GalroLin group matches when its SimsRegistrationGroupId equals
                            // this group's BaseGroupID, and only the first such group is taken. A
                            // SIMS group with no match stays unmatched with an empty selection.
                            if (matchedGalroLinRegistrationGroup is not null)
                            {
                                // A match replaces the empty selection with a one-item collection
                                // and sets IsMatched, which both update methods require before
                                // they use the group.
                                simsRegistrationGroup.SelectedGalroLinRegistrationGroups = new ObservableCollection<GalroLinRegistrationGroup> { matchedGalroLinRegistrationGroup };
                                simsRegistrationGroup.IsMatched = true;
                            }


                            // The same object goes into its year's list and into the flat
                            // SimsRegistrationGroups, so a change made through either list is seen
                            // by both. The update methods search the flat list.
                            simYearRegistrationGroups.Add(simsRegistrationGroup);
                            SimsRegistrationGroups.Add(simsRegistrationGroup);
                        }

                        SimsYearGroups.Add(yearGroup);
                    }
                }

                // RegistrationGroupCollection and RegistrationGroup still refer to objects
                // obtained from this setup after it is disposed.
                yearGroupsSetUp.Dispose();
                return true;

                #endregion
            }
            catch (System.Exception exception)
            {
                // Any exception ends here and returns false. This includes a null
                // GalroLinRegistrationGroups list or a group of an unexpected type.
                ErrorMessage = "Cannot load the next pastoral structure data, please try again";
                Common.Log.All(ErrorMessage, exception, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Sets the SIMS registration group on a student's admission application, using the match
        /// built by LoadSimsYearGroupData. Each failure adds an Error to student.SyncResult.Errors
        /// and returns, while the success path adds nothing. An unchanged error list therefore
        /// means the save went through.
        /// </summary>
        public void UpdateApplicationGroup(Student student, SimsAcademicYear academicYear)
        {
            // Without a SIMS application id there is nothing to retrieve, so the student is
            // reported before any SIMS call is made.
            if (student.SimsApplicationId is null)
            {
                string errorMessage = $"Application not found in SIMS for {student.FullName}. Create the application in SIMS or re-run Admissions+ → SIMS import.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                return;
            }

            // The caches are filled before retrieval because the group lookup below reads
            // GroupCache.RegistrationGroups.
            SimsHelpers.PopulateCaches();
            #region Retrieving Application
            var maintainApplication = new MaintainApplication();

            try
            {
                maintainApplication.RetrieveApplication(student.SimsApplicationId.Value);
            }
            catch (System.Exception exception)
            {
                // A failed retrieval is logged and reported on the student, and the method stops
                // before any validation runs.
                string errorMessage = $"Couldn't load the SIMS application data for {student.FullName}. Check SIMS connectivity/permissions and retry.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                Common.Log.Debug(errorMessage, exception, LogLevel.Error);
                return;
            }
            #endregion
            try
            {


                #region Validations

                #region Status Already Admitted
                // Validation for applications that have already been admitted
                if (maintainApplication.DetailedApplication.Status.Description.ToLowerTrim() == "Admitted".ToLowerTrim())
                {
                    // An application that is already admitted is left unchanged. Both sides of the
                    // status test pass through the same ToLowerTrim, so the literal is normalised
                    // the same way as the SIMS description.
                    string errorMessage = $"The application for {student.FullName} has already been admitted.\r\nPlease re-import the student from Admissions+ → SIMS, then try again.";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                    Common.Log.Debug(errorMessage);
                    return;
                }
                #endregion
                #region Registration Groups Matching Validation
                // Getting SIMS Registration Groups
                var registrationGroups = GroupCache.RegistrationGroups.Cast<RegistrationGroup>().ToList();

                // Getting Matched Registration Group
                var matchedRegistrationGroup = SimsRegistrationGroups.FirstOrDefault(g => g.IsMatched && g.SelectedGalroLinRegistrationGroups.Any(ag => ag.GalroLinId == student.RegistrationGroupId));
                
                // Validating SIMS Registration Group
                RegistrationGroup registrationGroup = registrationGroups.FirstOrDefault(g => g.BaseGroupID == matchedRegistrationGroup?.SimsId);
                // When the student's GalroLin group has no matched SIMS group,
                // matchedRegistrationGroup is null and the lifted comparison with its null SimsId
                // is false for every cached group. That leaves registrationGroup null, so this one
                // check covers both an unmatched group and a matched group missing from the cache.
                if (registrationGroup is null)
                {
                    string errorMessage = $"Skipped updating the application because the Admissions+ form group “{student.RegistrationGroupName}” is not matched to a SIMS Registration Group. Go to Admissions+ → Add Students to Groups → Groups Matching, complete the match, then re-import.";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return;
                }
                #endregion
                #region Admission Date the same as NCY (Next Year Admission) Start Date
                // Getting Admission Date for passing validation
                if (academicYear.IsNextAcademicYear && maintainApplication.DetailedApplication.AdmissionDate != academicYear.StartDate)
                {
                    // For a next-year target, the admission date must equal the year's start date
                    // exactly; any other day inside that year is rejected.
                    string errorMessage =
                        "Application  Admission Date must equal the start of the Next Academic Year to allocate in NYA.\r\n" +
                        $"Expected: {academicYear.StartDate:dd-MM-yyyy}, Found: {maintainApplication.DetailedApplication.AdmissionDate:dd-MM-yyyy}.\r\n" +
                        "Update the Admission Date on the application or change the target year.";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ValidationError));
                    return;
                }
                #endregion
                #region Admission Date within Current Academic Year
                // For the current year, the admission date only has to fall within the inclusive
                // start-to-end range. A year flagged neither current nor next is not date-checked
                // on this path.
                if (academicYear.IsCurrentAcademicYear)
                {
                    if (maintainApplication.DetailedApplication.AdmissionDate < academicYear.StartDate ||
                        maintainApplication.DetailedApplication.AdmissionDate > academicYear.EndDate)
                    {
                        string errorMessage =
                            $"Application Admission Date must be within the current academic year ({academicYear.StartDate:dd-MM-yyyy} to {academicYear.EndDate:dd-MM-yyyy}).\r\n" +
                            $"Found: {maintainApplication.DetailedApplication.AdmissionDate:dd-MM-yyyy}.\r\n" +
                            "Please update the Admission Date to a valid date within this range.";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ValidationError));
                        return;
                    }
                }

                #endregion
                #endregion

                // Updating Application Group
                maintainApplication.DetailedApplication.RegistrationGroup = registrationGroup;
                // The group is assigned before Valid() runs, so validation covers the new group.
                if (maintainApplication.Valid())
                {
                    // The date-of-birth comparison runs only after the application passes SIMS
                    // validation, and it uses the attribute values directly.
                    var admissionDate = maintainApplication.DetailedApplication.AdmissionDateAttribute.Value;
                    var dob = maintainApplication.DetailedApplication.DateOfBirthAttribute.Value;
                    if (admissionDate < dob)
                    {
                        string errorMessage =
                            $"Application Admission Date {admissionDate:dd-MM-yyyy} must be after Date of Birth {dob:dd-MM-yyyy}. " +
                            "Correct the dates on the application.";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ValidationError));
                        return;
                    }


                    // Save reports failure through its return value. The DataTable, when present,
                    // carries SIMS validation rows whose message column is added after the general
                    // save-failure error.
                    if (!maintainApplication.Save(true, out DataTable validationError))
                    {
                        string errorMessage = "Couldn't save the application to SIMS. See SIMS validation messages below.";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                        // Retrieving Error messages
                        if (validationError is null)
                        {
                            return;
                        }

                        // Each row's message column becomes its own Error, so a single failed save
                        // can add several entries after the summary entry.
                        foreach (DataRow row in validationError.Rows)
                        {
                            foreach (DataColumn column in validationError.Columns)
                            {
                                if (column is not null && column.ColumnName == "message")
                                {
                                    student.SyncResult.Errors.Add(new Error($"{row[column]} ", AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An invalid application adds a heading error, then the messages from the
                    // application's own validation, then those from validating the applicant. Each
                    // set is collected in a fresh ValidationErrors so that no message is added
                    // twice.
                    student.SyncResult.Errors.Add(new Error("Couldn't save the application due to SIMS validation failures:", AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                    var validationErrors = new ValidationErrors();
                    maintainApplication.DetailedApplication.ValidationErrors(validationErrors);
                    student.SyncResult.Errors.AddRange(validationErrors.GetErrorMessages());

                    validationErrors = new ValidationErrors();
                    AbstractAttribute.Valid(maintainApplication.DetailedApplication.Applicant, validationErrors);
                    student.SyncResult.Errors.AddRange(validationErrors.GetErrorMessages());
                }
            }
            catch (System.Exception exception)
            {
                // Exceptions after retrieval land here as a generic SIMS error. This includes a
                // null SimsRegistrationGroups when LoadSimsYearGroupData has not run.
                string errorMessage = $"Unexpected error while saving application {student.FullName} into SIMS Database";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                Common.Log.Debug(errorMessage, exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// Moves an existing SIMS student into the matched registration group, year group and
        /// National Curriculum year for the chosen academic year. As in UpdateApplicationGroup,
        /// problems are written to student.SyncResult and nothing is returned. Rebuilding missing
        /// registration details also adds a warning.
        /// </summary>
        public void UpdateStudentGroup(Student student, string status, SimsAcademicYear academicYear)
        {
            if (student.SimsStudentId is null)
            {
                string errorMessage = $"Student {student.FullName} does not exist or has been deleted in SIMS.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                return;
            }

            // Validation for Editing Leavers Groups
            if (status == "Leaver")
            {
                // The status string is compared with the same "Leaver" label the constructor gives
                // to leaver records. Such students are refused before any SIMS editor is opened.
                string errorMessage = $"Cannot update Registration Group for leaver student {student.FullName}.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                return;
            }

            // Populating Caches before Editing student
            SimsHelpers.PopulateCaches();

            var studentEditor = new EditStudentInformation(); 

            // The student is loaded as of the local clock, not the session server time the
            // constructor uses, and any result other than OK stops the update.
            var editResult = studentEditor.Load(new Person(student.SimsStudentId.Value),System.DateTime.Now);
            if (editResult != StudentEditResult.OK)
            {
                string errorMessage = $"Couldn't load SIMS student for {student.FullName}. Check SIMS connectivity/permissions and retry.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                return;
            }

            #region Initializing Student Registration Details
            try
            {
                // Missing registration details are rebuilt rather than treated as fatal, and the
                // student gets a warning. The null test after this block catches the case where
                // rebuilding still did not produce them.
                if (studentEditor.Student.RegDetails is null)
                {
                    string errorMessage = "Student registration details were missing; attempting to re-initialise.";
                    Common.Log.Debug(errorMessage, LogLevel.Error);
                    student.SyncResult.Warnings.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                    studentEditor.Student.initialiseRegistrationDetails();
                }
            }
            catch (System.Exception exception)
            {
                string errorMessage = "Failed to initialise student registration details (RegDetails).";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                Common.Log.Debug(errorMessage, exception, LogLevel.Error);
                return;
            }

            if (studentEditor.Student.RegDetails is null)
            {
                string errorMessage = "Student registration details are unavailable after re-initialisation. Cannot proceed.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                Common.Log.Debug(errorMessage, LogLevel.Error);
                return;
            }
            #endregion


            #region Caches Validations
            // The caches are checked up to two more times before giving up. The first reload runs
            // when registration groups are missing, the second when any of the three caches is
            // still missing, and only then is an error reported.
            if (GroupCache.RegistrationGroups is null)
            {
                Common.Log.Debug("SIMS student entities are empty, re-initialize them", LogLevel.Warning);
                SimsHelpers.PopulateCaches();
            }

            if (GroupCache.RegistrationGroups is null || GroupCache.YearGroups is null || GroupCache.NationalCurriculumYears is null)
            {
                Common.Log.Debug("SIMS student group caches are empty; reloading.", LogLevel.Warning);
                SimsHelpers.PopulateCaches();
            }

            if (GroupCache.RegistrationGroups is null || GroupCache.YearGroups is null || GroupCache.NationalCurriculumYears is null)
            {
                string errorMessage = "Unable to load SIMS student group caches (Registration/Year/NC Years).";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                Common.Log.Debug(errorMessage, LogLevel.Error);
                return;
            }
            #endregion

            #region Admission Date
            // Check On Student Admission date vs Current Academic Year date range
            if (academicYear.StartDate > studentEditor.Student.DateOfAdmission || academicYear.EndDate < studentEditor.Student.DateOfAdmission)
            {
                // Unlike the application path, the student's admission date must fall inside the
                // selected year's inclusive range whatever the year type: current, next or
                // otherwise.
                string errorMessage =
                    $"Student Admission Date must be within the selected academic year ({academicYear.StartDate:dd-MM-yyyy} to {academicYear.EndDate:dd-MM-yyyy}).\r\n" +
                    $"Found: Admission Date {studentEditor.Student.DateOfAdmission:dd-MM-yyyy}.\r\n" +
                    "Please update the Admission Date to a valid date within this range.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ValidationError));
                Common.Log.Debug(errorMessage, LogLevel.Error);
                return;
            }
            #endregion
            try
            {

                #region Getting Dropdownlist Options

                #region Validating Existence of Pastoral Groups

                // Getting Year Group, Registration Group and Studen Information Details Information Details
                var ncYears = GroupCache
                              .NationalCurriculumYears.Cast<NationalCurriculumYear>().ToList();
                // The three caches are copied into lists once and searched below.
                var yearGroups = GroupCache.YearGroups.Cast<YearGroup>().ToList();
                var registrationGroups = GroupCache.RegistrationGroups.Cast<RegistrationGroup>().ToList();

                // Getting Matched Registration Group
                var matchedRegistrationGroup = SimsRegistrationGroups.FirstOrDefault(g => g.IsMatched && g.SelectedGalroLinRegistrationGroups.Any(ag => ag.GalroLinId == student.RegistrationGroupId));
                // Only groups marked IsMatched are searched. The first one whose selected GalroLin
                // groups include the student's RegistrationGroupId wins.
                if (matchedRegistrationGroup is null)
                {
                    string errorMessage =
                        $"Student Registration Group could not be matched in SIMS for Admissions+ group “{student.RegistrationGroupName}”.\r\n" +
                        "Go to Admissions+ → Add Students to Groups → Groups Matching, complete the match, then re-import.";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                    return;
                }

                var registrationGroup =
                    registrationGroups.FirstOrDefault(g => g.BaseGroupID == matchedRegistrationGroup.SimsId);


                // The NC year is found by mapping the matched group's SIMS year group id through
                // StudentCache, and the year group is found by the same id. Either lookup can come
                // back null and is passed on as it is.
                var ncYear = ncYears.FirstOrDefault(y => y.ID == StudentCache.GetNCYearMappings.GetNCYear(matchedRegistrationGroup.SimYearGroupId));


                var yearGroup = yearGroups.FirstOrDefault(yg => yg.BaseGroupID == matchedRegistrationGroup.SimYearGroupId);


                // Activation Date
                var effectiveDate = new DateTimeAttribute { Value = academicYear.StartDate };

                // Deactivation Date
                var expireDate = new DateTimeAttribute { Value = academicYear.EndDate };

                // Validation of existence of Pastoral Details, invalid file or input data
                if (registrationGroup is null)
                {
                    // Only the registration group must be present. This check runs after the date
                    // attributes are built but before anything on the student changes.
                    string errorMessage =
                        "Student Registration Group was matched, but the corresponding SIMS Registration Group was not found in the cache.\r\n" +
                        "Refresh SIMS caches and try again.";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));

                    return;
                }

                // Only a current-year update also replaces the student's direct NC year and year
                // group. Other years change just the dated memberships below.
                if (academicYear.IsCurrentAcademicYear)
                {
                    // Setting NCY and Year Group in the student for the current academic year
                    studentEditor.Student.NationalCurriculumYear = ncYear;
                    studentEditor.Student.YearGroup = yearGroup;
                }

                // Each membership runs from the academic year's start to its end, taken from the
                // effective and expiry attributes above. A next-year update is therefore stored
                // with next year's dates.
                studentEditor.Student.RegDetails.SetNCYearGroup(ncYear, effectiveDate, expireDate);
                studentEditor.Student.RegDetails.SetYearGroup(yearGroup, effectiveDate, expireDate);
                studentEditor.Student.RegDetails.SetRegGroup(registrationGroup, effectiveDate, expireDate);

                #endregion

                #endregion

                // Saving student to SIMS
                if (studentEditor.Student.Valid())
                {
                    // Save is attempted only on a valid student, and a save result other than OK
                    // adds a single generic error without detail.
                    if (studentEditor.Save() != StudentEditResult.OK)
                    {
                        string errorMessage = "Couldn't save the student to SIMS. Review the validation messages above, then retry.";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                    }
                }
                else
                {
                    // Validation failures add a heading error followed by each message from the
                    // student's ValidationErrors.
                    student.SyncResult.Errors.Add(new Error("Save Student: Could not save student data to the database due to following validation(s):", AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));
                    student.SyncResult.Errors.AddRange(studentEditor.Student.ValidationErrors.GetErrorMessages());
                }





            }
            catch (System.Exception exception)
            {

                // Any exception from the cache copies through to the save is reported on the
                // student and logged rather than rethrown.
                string errorMessage = $"Unexpected error while saving student {student.FullName} into SIMS Database.";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.SimsError));

                Common.Log.Debug(errorMessage, exception, LogLevel.Error);

            }

        }





        #endregion
    }
}
