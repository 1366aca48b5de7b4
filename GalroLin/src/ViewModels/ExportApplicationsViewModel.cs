/*
 * Builds the state behind a wizard that exports current students and applications, loaded through
 * SimsStudentProcess and ExportApplicationProcess, along with their parents. The constructor fills
 * ExportableStudents and ExportableApplications, derives year groups and sync field groups from
 * them, and offers two export types. UpdateApplicantStatus then links each item to any matching
 * record in the inherited Students list, while UpdateSyncGroup and FilterSyncFields change the
 * sync fields the user sees. GetStudentParentDetails and GetApplicationParentDetails replace
 * SelectedStudents or SelectedApplications and return one CriteriaContact per parent; the parents'
 * ReceiveParentalCommunication and LoginEnabled flags start false and are cleared again by the two
 * Reset methods.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Export;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static Common.Helpers.SyncFieldsHelpers;
using ExportType = GalroLin.Models.App.ExportType;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Students, which UpdateApplicantStatus matches against, is inherited from
    /// ApplicationFormViewModel and is set to an empty collection by the constructor here.
    /// </summary>
    public class ExportApplicationsViewModel : ApplicationFormViewModel
    {
        #region - Properties 

        private ObservableCollection<ExportType> _exportTypes;
        public ObservableCollection<ExportType> ExportTypes
        {
            get { return _exportTypes; }
            set { SetProperty(ref _exportTypes, value); }
        }

        private ObservableCollection<ExportContactOption> _receiveParentalEmailChoices;
        public ObservableCollection<ExportContactOption> ReceiveParentalEmailChoices
        {
            get { return _receiveParentalEmailChoices; }
            set { SetProperty(ref _receiveParentalEmailChoices, value); }
        }

        private ObservableCollection<ExportContactOption> _hasParentalLoginChoices;
        public ObservableCollection<ExportContactOption> HasParentalLoginChoices
        {
            get { return _hasParentalLoginChoices; }
            set { SetProperty(ref _hasParentalLoginChoices, value); }
        }

        private ObservableCollection<ExportableStudent> _exportableStudents;
        public ObservableCollection<ExportableStudent> ExportableStudents
        {
            get { return _exportableStudents; }
            set { SetProperty(ref _exportableStudents, value); }
        }

        private ObservableCollection<ExportableApplication> _exportableApplications;
        public ObservableCollection<ExportableApplication> ExportableApplications
        {
            get { return _exportableApplications; }
            set { SetProperty(ref _exportableApplications, value); }
        }

        private ObservableCollection<Student> _selectedApplications;
        public ObservableCollection<Student> SelectedApplications
        {
            get { return _selectedApplications; }
            set { SetProperty(ref _selectedApplications, value); }
        }

        private ObservableCollection<Student> _selectedStudents;
        public ObservableCollection<Student> SelectedStudents
        {
            get { return _selectedStudents; }
            set { SetProperty(ref _selectedStudents, value); }
        }

        private ObservableCollection<CriteriaContact> _criteriaReceiveParentalEmails;
        public ObservableCollection<CriteriaContact> CriteriaReceiveParentalEmails
        {
            get { return _criteriaReceiveParentalEmails; }
            set { SetProperty(ref _criteriaReceiveParentalEmails, value); }
        }

        private ObservableCollection<CriteriaContact> _criteriaHasParentalLogins;
        public ObservableCollection<CriteriaContact> CriteriaHasParentalLogins
        {
            get { return _criteriaHasParentalLogins; }
            set { SetProperty(ref _criteriaHasParentalLogins, value); }
        }

        private ObservableCollection<CriteriaContact> _receiveParentalEmailDifferences;
        public ObservableCollection<CriteriaContact> ReceiveParentalEmailDifferences
        {
            get { return _receiveParentalEmailDifferences; }
            set { SetProperty(ref _receiveParentalEmailDifferences, value); }
        }

        private ObservableCollection<CriteriaContact> _hasParentalLoginDifferences;
        public ObservableCollection<CriteriaContact> HasParentalLoginDifferences
        {
            get { return _hasParentalLoginDifferences; }
            set { SetProperty(ref _hasParentalLoginDifferences, value); }
        }

        private ObservableCollection<CriteriaContact> _courtOrderDifferences;
        public ObservableCollection<CriteriaContact> CourtOrderDifferences
        {
            get { return _courtOrderDifferences; }
            set { SetProperty(ref _courtOrderDifferences, value); }
        }

        /// <summary>
        /// Unlike the other properties, this setter does not compare with the old value, so it
        /// raises the change notification on every assignment, including when the same instance is
        /// assigned again.
        /// </summary>
        private ObservableCollection<SimsYearGroup> _yearGroups;
        public ObservableCollection<SimsYearGroup> YearGroups
        {
            get => _yearGroups;
            set
            {
                _yearGroups = value;
                OnPropertyChanged(nameof(YearGroups));
            }
        }

        private ObservableCollection<SyncGroup> _syncGroups;
        public ObservableCollection<SyncGroup> SyncGroups
        {
            get { return _syncGroups; }
            set { SetProperty(ref _syncGroups, value); }
        }

        private ObservableCollection<ChartItem> _studentsSummary;
        public ObservableCollection<ChartItem> StudentsSummary
        {
            get { return _studentsSummary; }
            set { SetProperty(ref _studentsSummary, value); }
        }

        private ObservableCollection<ChartItem> _applicationsSummary;
        public ObservableCollection<ChartItem> ApplicationsSummary
        {
            get { return _applicationsSummary; }
            set { SetProperty(ref _applicationsSummary, value); }
        }

        /// <summary>
        /// Typed as object because the list mixes the integers 1 to 10 with a final text entry for
        /// contacts that have no priority; ApplicationPriorities has the same shape.
        /// </summary>
        private ObservableCollection<object> _studentPriorities;
        public ObservableCollection<object> StudentPriorities
        {
            get { return _studentPriorities; }
            set { SetProperty(ref _studentPriorities, value); }
        }

        private ObservableCollection<object> _applicationPriorities;
        public ObservableCollection<object> ApplicationPriorities
        {
            get { return _applicationPriorities; }
            set { SetProperty(ref _applicationPriorities, value); }
        }
        #endregion - Properties 

        #region - Constructor - 

        /// <summary>
        /// The order of these calls matters: the collections must exist before LoadExportableData
        /// adds to them, and LoadYearGroups reads ExportableStudents, so it must run after the
        /// load. ReloadSyncGroups starts with the application sync groups because its argument
        /// defaults to Application.
        /// </summary>
        public ExportApplicationsViewModel() : base(false)
        {
            Students = new ObservableCollection<Student>();
            ExportableStudents = new ObservableCollection<ExportableStudent>();
            ExportableApplications = new ObservableCollection<ExportableApplication>();
            SyncGroups = new ObservableCollection<SyncGroup>();
            StudentsSummary = new ObservableCollection<ChartItem>();
            ApplicationsSummary = new ObservableCollection<ChartItem>();
            StudentPriorities = new ObservableCollection<object>()
            {
                1,
                2,
                3,
                4,
                5,
                6,
                7,
                8,
                9,
                10,
                "Contacts without a priority"
            };
            ApplicationPriorities = new ObservableCollection<object>()
            {
                1,
                2,
                3,
                4,
                5,
                6,
                7,
                8,
                9,
                10,
                "Contacts without a priority"
            };
            ResetCriteriaStatus();
            ResetSummaryStatus();
            ReloadSyncGroups();
            LoadExportableData();
            LoadYearGroups();

            ExportTypes = new ObservableCollection<ExportType>
            {
                new ExportType()
                {
                    Type = Helpers.Enums.ExportType.Student,
                    Image = "pack://application:,,,/Assets/Images/ExportType/EnrolledStudent.png",
                    Title = "Existing Enrolled Students",
                    Description = "E.g. Internal year 11 students that would like to apply for your sixth form.\r\n\r\n" +
                    "You can export them into Admissions+ and send welcome emails for them to complete their applications."
                },
                new ExportType()
                {
                    Type = Helpers.Enums.ExportType.Application,
                    Image = "pack://application:,,,/Assets/Images/ExportType/ExistingApplication.png",
                    Title = "Existing Applications",
                    Description = "E.g. Applications that have already been added to SIMS but have not been fully completed.\r\n\r\n" +
                    "You can export them into Admissions+ and send welcome emails for applicants to complete their applications on Admissions+."
                }
            };
        }
        #endregion - Constructor - 

        #region - Methods - 

        /// <summary>
        /// Takes the distinct year group texts and sorts them by length, then alphabetically, so
        /// that numeric groups come out in numeric order: "10", "7", "9" become "7", "9", "10",
        /// whereas a plain string sort would put "10" first.
        /// </summary>
        public void LoadYearGroups()
        {
            YearGroups = ExportableStudents.Select(s => s.YearGroup).Distinct().OrderBy(y => y.Length).ThenBy(y => y).Select(y => new SimsYearGroup() { Description = y }).ToObservableCollection();
        }

        /// <summary>
        /// Passes true to GetExportSyncGroups only for the Application export type. A group is
        /// marked required only when every one of its fields is required; All returns true for an
        /// empty sequence, so a group with no fields also counts as required.
        /// </summary>
        public void ReloadSyncGroups(Helpers.Enums.ExportType exportType = Helpers.Enums.ExportType.Application)
        {
            SyncGroups = SyncFieldsHelpers.GetExportSyncGroups(exportType == Helpers.Enums.ExportType.Application);
            foreach (var syncGroup in SyncGroups)
            {
                syncGroup.IsRequired = syncGroup.SyncFields.All(f => f.IsRequired);
            }
        }

        /// <summary>
        /// Rebuilds both option lists on each call, so any earlier IsSelected state on the old
        /// options is discarded. isPlural only changes the wording of the email "No" option, for
        /// example "these children" versus "this child".
        /// </summary>
        public void UpdateUserChoices(bool isPlural)
        {
            string childText = isPlural ? "children" : "child";
            string thisText = isPlural ? "these" : "this";
            ReceiveParentalEmailChoices = new ObservableCollection<ExportContactOption>
            {
                new ExportContactOption()
                {
                    UserChoice = SharedEnums.UserChoice.Yes,
                    IsSelected = false,
                    Title = $"Yes, I want to be able to email their contacts."
                },
                new ExportContactOption()
                {
                    UserChoice = SharedEnums.UserChoice.No,
                    IsSelected = false,
                    Title = $"No, I will not need to email their contacts of {thisText} {childText} using Admissions+.",
                    Description = $"Please note, this will not change the settings for contacts that are already on A+"
                }
           };
            HasParentalLoginChoices = new ObservableCollection<ExportContactOption>
            {
                new ExportContactOption()
                {
                    UserChoice = SharedEnums.UserChoice.Yes,
                    Title = $"Yes, I want to select which contacts are able to log in."
                },
                new ExportContactOption()
                {
                    UserChoice = SharedEnums.UserChoice.No,
                    Title = $"No, please export SIMS contacts to A+ with logging in turned off.",
                    Description = $"Please note, this will not change the settings for contacts that are already on A+"
                }
           };
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so the constructor carries on. Items added before
        /// the failure stay in the collections, and year groups are then derived from that partial
        /// student list.
        /// </summary>
        private void LoadExportableData()
        {
            try
            {
                SharedObjects.LoadingMessage = "Loading student data from SIMS database.";
                var studentProcess = new SimsStudentProcess();
                var simsStudents = studentProcess.GetSimsCurrentStudents();
                var simsStudentsBirthday = studentProcess.GetStudentBirthday();
                
                Session.TotalSimsCount = simsStudents.Count;
                foreach (var simsStudent in simsStudents)
                {
                    // Birthdays come as a separate list and are matched by PersonId with a linear
                    // search for each student. A student with no matching record gets a null
                    // DateOfBirth.
                    var simsStudentBirthday = simsStudentsBirthday.FirstOrDefault(x => x.PersonId == simsStudent.PersonID);
                    var exportableStudent = new ExportableStudent(simsStudent, "") { DateOfBirth = simsStudentBirthday?.DateOfBirth };
                    ExportableStudents.Add(exportableStudent);
                }

                SharedObjects.LoadingMessage = "Loading application data from SIMS database.";
                var exportApplicationProcess = new ExportApplicationProcess();
                var simsApplications = exportApplicationProcess.GetSimsApplications(ApplicationBrowserMode.Current);
                // This overwrites the student count set earlier, so after a successful load
                // TotalSimsCount holds the number of applications.
                Session.TotalSimsCount = simsApplications.Count;
                foreach (var simsApplication in simsApplications)
                {
                    var exportableApplication = new ExportableApplication(simsApplication);
                    ExportableApplications.Add(exportableApplication);
                }
            }
            catch (Exception e)
            {
                Log.Event("Cannot get Exportable data", e);
            }
        }

        /// <summary>
        /// Returns false for a negative id or for an id that matches no group, and changes nothing
        /// in either case.
        /// </summary>
        public bool UpdateSyncGroup(int syncGroupId, bool isGroupActive)
        {
            if (syncGroupId < 0)
                return false;

            var selectedSyncGroup = SyncGroups.FirstOrDefault(g => g.Id == syncGroupId);
            if (selectedSyncGroup == null)
                return false;

            foreach (var syncField in selectedSyncGroup.SyncFields)
            {
                // Required fields keep their current IsActive, except LiterarySetName, which
                // follows the group switch like an optional field. For example, turning a group
                // off leaves a required active field on but sets both an optional field and a
                // required LiterarySetName field to inactive.
                syncField.IsActive = syncField.IsRequired && syncField.Code != Field.LiterarySetName ? syncField.IsActive : isGroupActive;
            }

            return true;
        }

        /// <summary>
        /// Must run after Students is filled. Students are linked on SimsStudentId equal to
        /// PersonID, and applications on SimsApplicationId equal to ID. The first match wins. When
        /// nothing matches, GalroLinStudent is set to null and IsExported to false, so earlier
        /// links are cleared.
        /// </summary>
        public void UpdateApplicantStatus()
        {
            foreach (var exportableStudent in ExportableStudents)
            {
                exportableStudent.GalroLinStudent = Students.FirstOrDefault(s => s.SimsStudentId == exportableStudent.PersonID);
                exportableStudent.IsExported = exportableStudent.GalroLinStudent != null;
            }
            foreach (var exportableApplication in ExportableApplications)
            {
                exportableApplication.GalroLinStudent = Students.FirstOrDefault(s => s.SimsApplicationId == exportableApplication.ID);
                exportableApplication.IsExported = exportableApplication.GalroLinStudent != null;
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test on trimmed text. An empty filter is
        /// contained in every description, so no field is hidden and IsFiltering becomes false.
        /// </summary>
        public void FilterSyncFields(string filterText)
        {
            foreach (var syncGroup in SyncGroups)
            {
                foreach (var syncField in syncGroup.SyncFields)
                {
                    syncField.IsHidden = !syncField.Description.ToLowerTrim().Contains(filterText.ToLowerTrim());
                    syncField.IsFiltering = filterText.IsNotNullOrWhiteSpace();
                }
            }
        }

        /// <summary>
        /// Assigning new collections goes through the property setters, which notify bindings;
        /// clearing the existing instances would not replace the references.
        /// </summary>
        public void ResetSummaryStatus()
        {
            StudentsSummary = new ObservableCollection<ChartItem>();
            ApplicationsSummary = new ObservableCollection<ChartItem>();
        }

        /// <summary>
        /// Clears every per-selection collection used by the criteria and comparison steps,
        /// including CourtOrderDifferences, which neither of the two Reset methods below touches.
        /// </summary>
        public void ResetCriteriaStatus()
        {
            SelectedStudents = new ObservableCollection<Student>();
            SelectedApplications = new ObservableCollection<Student>();
            CriteriaReceiveParentalEmails = new ObservableCollection<CriteriaContact>();
            CriteriaHasParentalLogins = new ObservableCollection<CriteriaContact>();
            ReceiveParentalEmailDifferences = new ObservableCollection<CriteriaContact>();
            HasParentalLoginDifferences = new ObservableCollection<CriteriaContact>();
            CourtOrderDifferences = new ObservableCollection<CriteriaContact>();
        }

        /// <summary>
        /// Replaces SelectedStudents with the students returned by ExportStudentProcess, filled
        /// according to the chosen sync fields, and returns one CriteriaContact for each of their
        /// parents. A student with no parents adds no contacts.
        /// </summary>
        public ObservableCollection<CriteriaContact> GetStudentParentDetails(List<ExportableStudent> selectedStudents, List<SyncField> selectedSyncFields)
        {
            SelectedStudents = new ObservableCollection<Student>();
            var criteriaContacts = new ObservableCollection<CriteriaContact>();

            // Order by the order in ExportableStudents due to what is SELECTED in 'STEP 1 / Select students to export' can be in different order to that of 'STEP 2 / Select criteria' and then again in 'STEP 3'
            // Because of that, those results of Students, Applications, etc should be reordered in respect to the order of 'STEP 1 / Select students to export'
            var studentIds = ExportableStudents.Select(s => s.PersonID).ToList();
            // OrderBy is stable and uses the position in ExportableStudents. With
            // ExportableStudents ids [5, 9, 3] and a selection of [3, 5], the result is [5, 3]. An
            // id missing from ExportableStudents has index -1 and sorts first.
            selectedStudents = selectedStudents.OrderBy(s => studentIds.IndexOf(s.PersonID)).ToList();

            var exportStudentProcess = new ExportStudentProcess(selectedStudents);
            // The ordered list is handed to the process, so the contacts returned below follow the
            // step-one order.
            SelectedStudents = exportStudentProcess.GetStudentsWithParentDetails(selectedSyncFields);

            foreach (var student in SelectedStudents)
            {
                foreach (var parent in student.Parents)
                {
                    // Both flags are forced off for every parent here, so the later criteria steps
                    // start from "no email, no login" whatever the loaded data held.
                    parent.ReceiveParentalCommunication = false;
                    parent.LoginEnabled = false;
                    // Priority becomes "None" when it is null. IsEnrolledStudent is true for this
                    // path, and the contact carries SimsStudentId and the registration group
                    // instead of an application id and status.
                    var criteriaContact = new CriteriaContact
                    {
                        SimsStudentId = student.SimsStudentId,
                        SimsContactId = parent.SimsContactId,
                        StudentFullName = student.LegalForename + " " + student.LegalSurname,
                        StudentDateOfBirth = student.Birthday,
                        StudentGender = student.Gender,
                        StudentPhoto = student.SimsPhoto?.ToImage(),
                        StudentRegistrationGroup = student.RegistrationGroup,
                        ContactFullName = parent.Forename + " " + parent.Surname,
                        ContactPhoto = parent.Photo,
                        ContactTitle = parent.Title,
                        Priority = parent.Priority == null ? "None" : parent.Priority.ToString(),
                        ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                        CourtOrder = parent.CourtOrder.ToBoolean(),
                        LiveWithStudent = parent.SameAddress.ToBoolean(),
                        IsEnrolledStudent = true,
                        Correspondence = parent.Correspondence.ToBoolean(),
                        InTouchCommunication = parent.InTouchCommunication.ToBoolean(),
                        Relationship = parent.Relationship
                    };
                    criteriaContacts.Add(criteriaContact);
                }
            }
            return criteriaContacts;
        }

        /// <summary>
        /// Mirrors GetStudentParentDetails for applications. It replaces SelectedApplications with
        /// the results of ExportApplicationProcess and returns one CriteriaContact per parent,
        /// which the criteria steps show.
        /// </summary>
        public ObservableCollection<CriteriaContact> GetApplicationParentDetails(List<ExportableApplication> selectedApplications, List<SyncField> selectedSyncFields)
        {
            SelectedApplications = new ObservableCollection<Student>();
            var criteriaContacts = new ObservableCollection<CriteriaContact>();

            // Order by the order in ExportableApplications due to what is SELECTED in 'STEP 1 / Select students to export' can be in different order to that of 'STEP 2 / Select criteria' and then again in 'STEP 3'
            // Because of that, those results of Students, Applications, etc should be reordered in respect to the order of 'STEP 1 / Select students to export'
            var applicationIds = ExportableApplications.Select(a => a.Applicant.ID).ToList();
            // Same reordering as for students, but keyed on Applicant.ID and its position in
            // ExportableApplications. An id that is absent gets index -1 and sorts first.
            selectedApplications = selectedApplications.OrderBy(a => applicationIds.IndexOf(a.Applicant.ID)).ToList();

            var exportApplicationProcess = new ExportApplicationProcess(selectedApplications);
            SelectedApplications = exportApplicationProcess.GetApplicationsWithParentDetails(selectedSyncFields);

            foreach (var student in SelectedApplications)
            {
                foreach (var parent in student.Parents)
                {
                    parent.ReceiveParentalCommunication = false;
                    parent.LoginEnabled = false;
                    // Differs from the student contact in carrying SimsApplicationId and
                    // ApplicationStatus, and in setting IsEnrolledStudent to false, which lets
                    // later steps tell the two sources apart in a shared contact list.
                    var criteriaContact = new CriteriaContact
                    {
                        SimsApplicationId = student.SimsApplicationId,
                        SimsContactId = parent.SimsContactId,
                        StudentFullName = student.LegalForename + " " + student.LegalSurname,
                        StudentDateOfBirth = student.Birthday,
                        StudentGender = student.Gender,
                        StudentPhoto = student.SimsPhoto?.ToImage(),
                        StudentApplicationStatus = student.ApplicationStatus,
                        ContactFullName = parent.Forename + " " + parent.Surname,
                        ContactPhoto = parent.Photo,
                        ContactTitle = parent.Title,
                        Priority = parent.Priority == null ? "None" : parent.Priority.ToString(),
                        ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                        CourtOrder = parent.CourtOrder.ToBoolean(),
                        LiveWithStudent = parent.SameAddress.ToBoolean(),
                        IsEnrolledStudent = false,
                        Correspondence = parent.Correspondence.ToBoolean(),
                        InTouchCommunication = parent.InTouchCommunication.ToBoolean(),
                        Relationship = parent.Relationship
                    };
                    criteriaContacts.Add(criteriaContact);
                }
            }
            return criteriaContacts;
        }

        /// <summary>
        /// Empties the email differences first, then clears ReceiveParentalCommunication on every
        /// parent in both selections, so it covers mixed student and application exports alike.
        /// </summary>
        public void ResetReceiveParentalEmail()
        {
            ReceiveParentalEmailDifferences = new ObservableCollection<CriteriaContact>();
            foreach (var student in SelectedStudents)
            {
                foreach (var parent in student.Parents)
                {
                    parent.ReceiveParentalCommunication = false;
                }
            }

            foreach (var student in SelectedApplications)
            {
                foreach (var parent in student.Parents)
                {
                    parent.ReceiveParentalCommunication = false;
                }
            }
        }

        /// <summary>
        /// Does the same for LoginEnabled across both selections, then replaces
        /// HasParentalLoginDifferences. The email flags and the court order differences are left as
        /// they are.
        /// </summary>
        public void ResetHasParentalLogin()
        {
            foreach (var student in SelectedStudents)
            {
                foreach (var parent in student.Parents)
                {
                    parent.LoginEnabled = false;
                }
            }

            foreach (var student in SelectedApplications)
            {
                foreach (var parent in student.Parents)
                {
                    parent.LoginEnabled = false;
                }
            }

            HasParentalLoginDifferences = new ObservableCollection<CriteriaContact>();
        }
        #endregion - Methods - 
    }
}
