using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Import.Application;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using static Common.Helpers.SyncFieldsHelpers;
using static GalroLin.Models.App.MatchingAddress;
using static GalroLin.Models.App.MatchingAddress.SimsAddress;
using Student = GalroLin.Models.App.Student;
using SimsAddress = GalroLin.Models.App.MatchingAddress.SimsAddress;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// The import wizard's data: the applicants chosen on the form, how they match SIMS (through
    /// MatchingProcess), the fields to import for each kind of record, the contacts and the people
    /// who share an address with them, and the summaries of each step.
    /// </summary>
    public class ImportApplicationsViewModel : ApplicationFormViewModel
    {
        #region - Properties 

        private ObservableCollection<SyncGroup> _newApplicationSyncGroups;
        public ObservableCollection<SyncGroup> NewApplicationSyncGroups
        {
            get { return _newApplicationSyncGroups; }
            set { SetProperty(ref _newApplicationSyncGroups, value); }
        }

        private ObservableCollection<SyncGroup> _existingApplicationSyncGroups;
        public ObservableCollection<SyncGroup> ExistingApplicationSyncGroups
        {
            get { return _existingApplicationSyncGroups; }
            set { SetProperty(ref _existingApplicationSyncGroups, value); }
        }

        private ObservableCollection<SyncGroup> _existingStudentSyncGroups;
        public ObservableCollection<SyncGroup> ExistingStudentSyncGroups
        {
            get { return _existingStudentSyncGroups; }
            set { SetProperty(ref _existingStudentSyncGroups, value); }
        }

        private ObservableCollection<IntakeGroup> _intakeGroups;
        public ObservableCollection<IntakeGroup> IntakeGroups
        {
            get { return _intakeGroups; }
            set { SetProperty(ref _intakeGroups, value); }
        }

        private ObservableCollection<AdmissionGroup> _admissionGroups;
        public ObservableCollection<AdmissionGroup> AdmissionGroups
        {
            get { return _admissionGroups; }
            set { SetProperty(ref _admissionGroups, value); }
        }

        private ObservableCollection<NationalCurriculumYear> _yearTaughtIns;
        public ObservableCollection<NationalCurriculumYear> YearTaughtIns
        {
            get { return _yearTaughtIns; }
            set { SetProperty(ref _yearTaughtIns, value); }
        }

        private ObservableCollection<YearGroup> _yearGroups;
        public ObservableCollection<YearGroup> YearGroups
        {
            get { return _yearGroups; }
            set { SetProperty(ref _yearGroups, value); }
        }

        private List<SimsMatchingPerson> _simsApplications;
        public List<SimsMatchingPerson> SimsApplications
        {
            get { return _simsApplications; }
            set { SetProperty(ref _simsApplications, value); }
        }

        private List<SimsMatchingPerson> _simsStudents;
        public List<SimsMatchingPerson> SimsStudents
        {
            get { return _simsStudents; }
            set { SetProperty(ref _simsStudents, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _autoMatchingStudents;
        public ObservableCollection<SimsMatchingPerson> AutoMatchingStudents
        {
            get { return _autoMatchingStudents; }
            set { SetProperty(ref _autoMatchingStudents, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _manualMatchingStudents;
        public ObservableCollection<SimsMatchingPerson> ManualMatchingStudents
        {
            get { return _manualMatchingStudents; }
            set { SetProperty(ref _manualMatchingStudents, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _mismatchingStudents;
        public ObservableCollection<SimsMatchingPerson> MismatchingStudents
        {
            get { return _mismatchingStudents; }
            set { SetProperty(ref _mismatchingStudents, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _invalidLinkedStudents;
        /// <summary>
        /// SIMS people that more than one chosen applicant is linked to, each holding those
        /// applicants in its own InvalidLinkedStudents.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> InvalidLinkedStudents
        {
            get { return _invalidLinkedStudents; }
            set { SetProperty(ref _invalidLinkedStudents, value); }
        }

        private ObservableCollection<Student> _newApplications;
        public ObservableCollection<Student> NewApplications
        {
            get { return _newApplications; }
            set { SetProperty(ref _newApplications, value); }
        }

        private ObservableCollection<Student> _existingApplications;
        public ObservableCollection<Student> ExistingApplications
        {
            get { return _existingApplications; }
            set { SetProperty(ref _existingApplications, value); }
        }

        private ObservableCollection<Student> _existingStudents;
        public ObservableCollection<Student> ExistingStudents
        {
            get { return _existingStudents; }
            set { SetProperty(ref _existingStudents, value); }
        }

        private ObservableCollection<Student> _invalidSimsApplicants;
        public ObservableCollection<Student> InvalidSimsApplicants
        {
            get { return _invalidSimsApplicants; }
            set { SetProperty(ref _invalidSimsApplicants, value); }
        }

        private List<SimsMatchingPerson> _allSimsPeople;
        public List<SimsMatchingPerson> AllSimsPeople
        {
            get { return _allSimsPeople; }
            set { SetProperty(ref _allSimsPeople, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _matchingContacts;
        public ObservableCollection<SimsMatchingPerson> MatchingContacts
        {
            get { return _matchingContacts; }
            set { SetProperty(ref _matchingContacts, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _mismatchingContacts;
        public ObservableCollection<SimsMatchingPerson> MismatchingContacts
        {
            get { return _mismatchingContacts; }
            set { SetProperty(ref _mismatchingContacts, value); }
        }

        private ObservableCollection<SimsMatchingPerson> _mainProfileContacts;
        /// <summary>
        /// The SIMS contacts chosen in the contacts matching, each holding in LinkedContacts the
        /// A+ contacts that stand for it: those matched to it now and those linked to it before.
        /// One of them is its main profile.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> MainProfileContacts
        {
            get { return _mainProfileContacts; }
            set { SetProperty(ref _mainProfileContacts, value); }
        }

        private List<CohabitPerson> _cohabitPeople;
        public List<CohabitPerson> CohabitPeople
        {
            get { return _cohabitPeople; }
            set { SetProperty(ref _cohabitPeople, value); }
        }

        private ObservableCollection<MatchingAddress> _matchingAddresses;
        public ObservableCollection<MatchingAddress> MatchingAddresses
        {
            get { return _matchingAddresses; }
            set { SetProperty(ref _matchingAddresses, value); }
        }

        private ObservableCollection<ChartItem> _newApplicationsSummary;
        public ObservableCollection<ChartItem> NewApplicationsSummary
        {
            get { return _newApplicationsSummary; }
            set { SetProperty(ref _newApplicationsSummary, value); }
        }

        private ObservableCollection<ChartItem> _existingApplicationsSummary;
        public ObservableCollection<ChartItem> ExistingApplicationsSummary
        {
            get { return _existingApplicationsSummary; }
            set { SetProperty(ref _existingApplicationsSummary, value); }
        }

        private ObservableCollection<ChartItem> _existingStudentsSummary;
        public ObservableCollection<ChartItem> ExistingStudentsSummary
        {
            get { return _existingStudentsSummary; }
            set { SetProperty(ref _existingStudentsSummary, value); }
        }

        private ObservableCollection<ChartItem> _contactsMatchingSummary;
        public ObservableCollection<ChartItem> ContactsMatchingSummary
        {
            get { return _contactsMatchingSummary; }
            set { SetProperty(ref _contactsMatchingSummary, value); }
        }

        private ObservableCollection<ChartItem> _addressesSummary;
        public ObservableCollection<ChartItem> AddressesSummary
        {
            get { return _addressesSummary; }
            set { SetProperty(ref _addressesSummary, value); }
        }

        /// <summary>
        /// The applicants chosen on the form, in the order the page checked them.
        /// </summary>
        private ObservableCollection<Student> _checkedStudents;

        /// <summary>
        /// Holds the SIMS data read for the chosen applicants, and the contacts read later, for
        /// the whole wizard run.
        /// </summary>
        private MatchingProcess _matchingProcess;
        #endregion - Properties 

        #region - Constructor - 

        /// <summary>
        /// Loads the school's forms (base); the SIMS registration details come later, from
        /// GetRegistrationDetails, which the page uses as its database check.
        /// </summary>
        public ImportApplicationsViewModel() : base(false)
        {
            IntakeGroups = new ObservableCollection<IntakeGroup>();
            AdmissionGroups = new ObservableCollection<AdmissionGroup>();
            YearTaughtIns = new ObservableCollection<NationalCurriculumYear>();
            YearGroups = new ObservableCollection<YearGroup>();
            ReloadSyncGroups();
            ClearDataSource(false);
            ResetSummaryStatus();
        }
        #endregion - Constructor - 

        #region - Methods - 

        /// <summary>
        /// Reads SIMS's intake groups, years taught in and year groups. False, with the reason in
        /// ErrorMessage, when the database does not answer.
        /// </summary>
        public bool GetRegistrationDetails()
        {
            try
            {
                var maintainApplication = new MaintainApplication();
                IntakeGroups = maintainApplication.IntakeGroups.Cast<IntakeGroup>().ToObservableCollection();
                YearTaughtIns = maintainApplication.NCYears.Cast<NationalCurriculumYear>().ToObservableCollection();
                YearGroups = maintainApplication.YearGroups.Cast<YearGroup>().ToObservableCollection();
                AdmissionGroups = new ObservableCollection<AdmissionGroup>();
                return true;
            }
            catch (Exception e)
            {
                Log.Event("Cannot load the registration details from SIMS", e, SharedEnums.LogLevel.Error);
                ErrorMessage = e.Message;
                return false;
            }
        }

        public void ReloadAdmissionGroups(IntakeGroup intakeGroup)
        {
            AdmissionGroups = intakeGroup?.AdmissionGroups.Cast<AdmissionGroup>().ToObservableCollection() ?? new ObservableCollection<AdmissionGroup>();
        }

        public void ReloadSyncGroups()
        {
            NewApplicationSyncGroups = GetImportSyncGroups(true);
            ExistingApplicationSyncGroups = GetImportSyncGroups(true);
            ExistingStudentSyncGroups = GetImportSyncGroups(false);
        }

        private ObservableCollection<SyncGroup> GetSyncGroups(ImportType importType)
        {
            return importType switch
            {
                ImportType.NewApplications => NewApplicationSyncGroups,
                ImportType.ExistingApplications => ExistingApplicationSyncGroups,
                ImportType.ExistingStudents => ExistingStudentSyncGroups,
                _ => new ObservableCollection<SyncGroup>()
            };
        }

        /// <summary>
        /// Switches every optional field of the group on or off; required fields keep their
        /// state. False for a group the import type does not have.
        /// </summary>
        public bool UpdateSyncGroup(int syncGroupId, ImportType importType, bool isGroupActive)
        {
            var selectedSyncGroup = GetSyncGroups(importType).FirstOrDefault(g => g.Id == syncGroupId);
            if (selectedSyncGroup == null)
                return false;

            foreach (var syncField in selectedSyncGroup.SyncFields)
            {
                syncField.IsActive = syncField.IsRequired ? syncField.IsActive : isGroupActive;
            }

            return true;
        }

        public void FilterSyncFields(string filterText, ImportType importType)
        {
            foreach (var syncField in GetSyncGroups(importType).SelectMany(g => g.SyncFields))
            {
                syncField.IsHidden = !syncField.Description.ToLowerTrim().Contains(filterText.ToLowerTrim());
                syncField.IsFiltering = filterText.IsNotNullOrWhiteSpace();
            }
        }

        /// <summary>
        /// Empties what the steps after the students matching hold. isKeepingStudentsMatching
        /// keeps the matching itself, for the categories to be built again from it; otherwise
        /// everything read from SIMS goes too.
        /// </summary>
        public void ClearDataSource(bool isKeepingStudentsMatching)
        {
            if (!isKeepingStudentsMatching)
            {
                _matchingProcess = null;
                SimsApplications = new List<SimsMatchingPerson>();
                SimsStudents = new List<SimsMatchingPerson>();
                AutoMatchingStudents = new ObservableCollection<SimsMatchingPerson>();
                ManualMatchingStudents = new ObservableCollection<SimsMatchingPerson>();
                MismatchingStudents = new ObservableCollection<SimsMatchingPerson>();
                InvalidLinkedStudents = new ObservableCollection<SimsMatchingPerson>();
            }

            NewApplications = new ObservableCollection<Student>();
            ExistingApplications = new ObservableCollection<Student>();
            ExistingStudents = new ObservableCollection<Student>();
            InvalidSimsApplicants = new ObservableCollection<Student>();
            AllSimsPeople = new List<SimsMatchingPerson>();
            MatchingContacts = new ObservableCollection<SimsMatchingPerson>();
            MismatchingContacts = new ObservableCollection<SimsMatchingPerson>();
            MainProfileContacts = new ObservableCollection<SimsMatchingPerson>();
            CohabitPeople = new List<CohabitPerson>();
            MatchingAddresses = new ObservableCollection<MatchingAddress>();
        }

        public void ResetSummaryStatus()
        {
            NewApplicationsSummary = new ObservableCollection<ChartItem>();
            ExistingApplicationsSummary = new ObservableCollection<ChartItem>();
            ExistingStudentsSummary = new ObservableCollection<ChartItem>();
            ContactsMatchingSummary = new ObservableCollection<ChartItem>();
            AddressesSummary = new ObservableCollection<ChartItem>();
        }

        #region Students matching

        /// <summary>
        /// Flags the chosen applicants whose name, date of birth or gender is missing and returns
        /// those not yet put right. The chosen applicants are the ones the matching then works on.
        /// </summary>
        public ObservableCollection<Student> CheckInvalidStudentData(ObservableCollection<Student> applications)
        {
            _checkedStudents = applications;
            foreach (var student in applications)
            {
                student.IsInvalidForename = student.LegalForename.IsNullOrWhiteSpace();
                student.IsInvalidSurname = student.LegalSurname.IsNullOrWhiteSpace();
                student.IsInvalidBirthday = student.Birthday == null;
                student.IsInvalidGender = student.Gender.IsNullOrWhiteSpace();
            }

            return applications.Where(s => !s.IsInvalidDataConfirmed && (s.IsInvalidForename || s.IsInvalidSurname || s.IsInvalidBirthday || s.IsInvalidGender))
                .ToObservableCollection();
        }

        /// <summary>
        /// Reads SIMS's applications and students and sorts the chosen applicants (all of them,
        /// or those of applicationIds) into new applications, existing applications and existing
        /// students, SIMS people to match them with automatically or by hand, and links that
        /// look wrong. Every applicant is looked up, with or without a UPN, as CategorizeData
        /// falls back from the UPN to the other keys and to the names.
        /// </summary>
        public bool StudentSearchingMatching(bool includeNoUpnStudents, List<string> applicationIds)
        {
            ErrorMessage = string.Empty;
            try
            {
                var students = _checkedStudents ?? Students;
                var selectedStudents = applicationIds == null
                    ? students
                    : students.Where(s => applicationIds.Contains(s.GalroLinId)).ToObservableCollection();

                // The form's applicants themselves are matched, so each carries the import type
                // that the matching gives it.
                _matchingProcess = new MatchingProcess(selectedStudents);
                if (!_matchingProcess.CategorizeData())
                {
                    ErrorMessage = $"Cannot match the applicants with the SIMS database.{Environment.NewLine}Please try again.";
                    return false;
                }

                _matchingProcess.CheckStudentMatching();
                SimsApplications = _matchingProcess.GetAllSimsApplications();
                SimsStudents = _matchingProcess.GetAllSimsStudents();
                LoadStudentsMatching();
                InvalidLinkedStudents = ExistingApplications.GroupBy(a => SimsApplications.FirstOrDefault(p => p.SimsApplicationId == a.SimsApplicationId))
                    .Concat(ExistingStudents.GroupBy(s => SimsStudents.FirstOrDefault(p => p.SimsPersonId == s.SimsStudentId)))
                    .Where(g => g.Key != null && g.Count() > 1)
                    .Select(g =>
                    {
                        var simsPerson = g.Key.Clone();
                        simsPerson.InvalidLinkedStudents = g.ToList();
                        return simsPerson;
                    }).ToObservableCollection();
                return true;
            }
            catch (Exception e)
            {
                Log.Event("Cannot search SIMS for the applicants", e, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Unexpected error while matching the applicants with SIMS.{Environment.NewLine}Please try again.";
                return false;
            }
        }

        /// <summary>
        /// Several applicants on one SIMS person come from links made in another SIMS database
        /// (a copy restored or kept for tests), where the same ids are other people. The database
        /// is taken as the one the applicants were imported into when at least one of those SIMS
        /// people carries the name of an applicant linked to it.
        /// </summary>
        public bool ValidateSimsDatabase()
        {
            if (InvalidLinkedStudents.Any(p => p.InvalidLinkedStudents.Any(s => p.HasNameMatching(s.LegalForename, s.LegalSurname) || p.HasNameMatching(s.PreferredForename, s.LegalSurname))))
            {
                return true;
            }

            ErrorMessage = "The SIMS people linked to the applicants have other names: this SIMS database may not be the one the applications were imported into.";
            Log.Event(ErrorMessage, SharedEnums.LogLevel.Warning);
            return false;
        }

        /// <summary>
        /// Settles the applicants that share a SIMS person. isLinkKept leaves the links as they
        /// are; otherwise each of those applicants is unlinked and matched again by name, so the
        /// students matching step decides who the SIMS person is.
        /// </summary>
        public bool ViewInvalidLinkedStudent(bool isLinkKept)
        {
            try
            {
                var invalidLinkedStudents = InvalidLinkedStudents.SelectMany(p => p.InvalidLinkedStudents).ToList();
                foreach (var student in invalidLinkedStudents)
                {
                    student.IsInvalidLinkResolved = !isLinkKept;
                }

                if (!isLinkKept && invalidLinkedStudents.Any())
                {
                    _matchingProcess.UpdateUnlinkedStudentData(invalidLinkedStudents);
                    LoadStudentsMatching();
                    InvalidLinkedStudents = new ObservableCollection<SimsMatchingPerson>();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Event("Cannot unlink the applicants that share a SIMS person", e, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Unexpected error while unlinking the applicants that share a SIMS person.{Environment.NewLine}Please try again.";
                return false;
            }
        }

        /// <summary>
        /// Unlinks the potential mismatches marked Unlink, adding their applicants to
        /// unlinkedStudents, and matches those again by name. When more than half of the linked
        /// applicants (two at least) have other names than their SIMS record, isExceededLimit is
        /// set and nothing is unlinked: so many mean the links, or the database, need a look first.
        /// </summary>
        public bool ViewUnlinkedStudents(out bool isExceededLimit, List<Student> unlinkedStudents)
        {
            var linkedCount = ExistingApplications.Count + ExistingStudents.Count;
            var nameMismatches = MismatchingStudents.Count(s => s.IsNameMismatched);
            isExceededLimit = nameMismatches > 1 && nameMismatches * 2 > linkedCount;
            if (isExceededLimit)
            {
                return true;
            }

            try
            {
                unlinkedStudents.AddRange(MismatchingStudents.Where(s => s.StudentsMatchingOption == StudentsMatchingOptions.Unlink).Select(s => s.GalroLinStudent));
                if (unlinkedStudents.Any())
                {
                    _matchingProcess.UpdateUnlinkedStudentData(unlinkedStudents);
                    LoadStudentsMatching();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Event("Cannot unlink the potentially mismatched applicants", e, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Unexpected error while unlinking applicants.{Environment.NewLine}Please try again.";
                return false;
            }
        }

        /// <summary>
        /// Links the existing applications and students to their SIMS records and gives those
        /// records, each holding its applicant.
        /// </summary>
        public bool LinkingExistingStudents(out List<SimsMatchingPerson> linkedStudents)
        {
            linkedStudents = new List<SimsMatchingPerson>();
            try
            {
                LoadStudentsMatching();
                linkedStudents = SimsApplications.Concat(SimsStudents).Where(p => p.GalroLinStudent != null).ToList();
                return true;
            }
            catch (Exception e)
            {
                Log.Event("Cannot link the existing applications and students", e, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Unexpected error while linking the existing applications and students.{Environment.NewLine}Please try again.";
                return false;
            }
        }

        private void LoadStudentsMatching()
        {
            AutoMatchingStudents = _matchingProcess.GetAutoMatchingStudents();
            ManualMatchingStudents = _matchingProcess.GetManualMatchingStudents();
            MismatchingStudents = _matchingProcess.GetMismatchingStudents();
            NewApplications = _matchingProcess.GetNewApplications();
            ExistingApplications = _matchingProcess.GetExistingApplications();
            ExistingStudents = _matchingProcess.GetExistingStudents();
        }

        /// <summary>
        /// Builds the three categories again from the matching: an auto match, or a manual row
        /// confirmed as the best or a chosen match, makes its applicant an existing student or
        /// application of that SIMS person; a row made a new application joins the new ones; a
        /// skipped row is left out.
        /// </summary>
        public void UpdateStudentCategories()
        {
            NewApplications = _matchingProcess.GetNewApplications();
            ExistingApplications = _matchingProcess.GetExistingApplications();
            ExistingStudents = _matchingProcess.GetExistingStudents();

            foreach (var autoMatchingStudent in AutoMatchingStudents.Where(s => !s.IsManualMatch))
            {
                LinkStudent(autoMatchingStudent.GalroLinStudent, autoMatchingStudent);
            }

            foreach (var manualMatchingStudent in ManualMatchingStudents)
            {
                switch (manualMatchingStudent.StudentsMatchingOption)
                {
                    case StudentsMatchingOptions.BestMatch:
                        LinkStudent(manualMatchingStudent.GalroLinStudent, manualMatchingStudent);
                        break;
                    case StudentsMatchingOptions.ManualMatch:
                        LinkStudent(manualMatchingStudent.GalroLinStudent, manualMatchingStudent.ManualMatchSimsPerson);
                        break;
                    case StudentsMatchingOptions.NewApplication:
                        var newApplication = manualMatchingStudent.GalroLinStudent.Clone();
                        newApplication.ImportType = ImportType.NewApplications;
                        NewApplications.Add(newApplication);
                        break;
                }
            }
        }

        private void LinkStudent(Student galroLinStudent, SimsMatchingPerson simsPerson)
        {
            if (galroLinStudent == null || simsPerson == null)
            {
                return;
            }

            var student = galroLinStudent.Clone();
            if (simsPerson.IsInternalStudent)
            {
                student.ImportType = ImportType.ExistingStudents;
                student.SimsStudentId = simsPerson.SimsPersonId;
                ExistingStudents.Add(student);
            }
            else
            {
                student.ImportType = ImportType.ExistingApplications;
                student.SimsApplicationId = simsPerson.SimsApplicationId;
                ExistingApplications.Add(student);
            }
        }

        #endregion Students matching

        #region SIMS registration data

        /// <summary>
        /// Gives each chosen existing student the year group and year taught in to import (those
        /// assigned already, or else those SIMS holds), and each existing application its intake
        /// group, admission group and year taught in, and lists in InvalidSimsApplicants those
        /// whose values SIMS does not offer and that nobody has confirmed.
        /// </summary>
        public void CheckSimsInvalidData(List<Student> existingStudents, List<Student> existingApplications)
        {
            // SIMS's views give groups by code, the import finds them by description: a value is
            // valid when SIMS offers a group with it as code or description, and becomes that
            // group's description.
            static bool Same(string value, string name) => value.IsNotNullOrWhiteSpace() && value.ToLowerTrim() == (name ?? "").ToLowerTrim();
            static string Resolve(IEnumerable<(string Code, string Description)> groups, string value) =>
                groups.FirstOrDefault(g => Same(value, g.Code) || Same(value, g.Description)).Description;

            var yearGroups = YearGroups.Select(y => (y.Code, y.Description)).ToList();
            var yearTaughtIns = YearTaughtIns.Select(y => (y.Code, y.Description)).ToList();
            foreach (var student in existingStudents)
            {
                var simsStudent = SimsStudents.FirstOrDefault(s => s.SimsPersonId == student.SimsStudentId);
                var yearGroup = Resolve(yearGroups, student.AssignedYearGroup ?? simsStudent?.YearGroup);
                var yearTaughtIn = Resolve(yearTaughtIns, student.AssignedYearTaughtIn ?? simsStudent?.YearTaughtIn);
                student.AssignedYearGroup = yearGroup ?? student.AssignedYearGroup;
                student.AssignedYearTaughtIn = yearTaughtIn ?? student.AssignedYearTaughtIn;
                student.IsInvalidYearGroup = yearGroup == null;
                student.IsInvalidYearTaughtIn = yearTaughtIn == null;
            }

            foreach (var application in existingApplications)
            {
                var simsApplication = SimsApplications.FirstOrDefault(a => a.SimsApplicationId == application.SimsApplicationId);
                var intakeGroup = IntakeGroups.FirstOrDefault(i => Same(application.AssignedIntakeGroup ?? simsApplication?.IntakeGroup, i.Name));
                var admissionGroup = intakeGroup?.AdmissionGroups.Cast<AdmissionGroup>().FirstOrDefault(g => Same(application.AssignedAdmissionGroup ?? simsApplication?.AdmissionGroup, g.Name));
                var yearTaughtIn = Resolve(yearTaughtIns, application.AssignedYearTaughtIn ?? simsApplication?.YearTaughtIn);
                application.AssignedIntakeGroup = intakeGroup?.Name ?? application.AssignedIntakeGroup ?? simsApplication?.IntakeGroup;
                application.AssignedAdmissionGroup = admissionGroup?.Name ?? application.AssignedAdmissionGroup ?? simsApplication?.AdmissionGroup;
                application.AssignedYearTaughtIn = yearTaughtIn ?? application.AssignedYearTaughtIn;
                application.IsInvalidIntakeGroup = intakeGroup == null;
                application.IsInvalidAdmissionGroup = admissionGroup == null;
                application.IsInvalidYearTaughtIn = yearTaughtIn == null;
            }

            InvalidSimsApplicants = existingStudents.Concat(existingApplications)
                .Where(s => !s.IsInvalidDataConfirmed && (s.IsInvalidYearGroup || s.IsInvalidYearTaughtIn || s.IsInvalidIntakeGroup || s.IsInvalidAdmissionGroup))
                .ToObservableCollection();
        }

        /// <summary>
        /// Takes the values chosen in the review of InvalidSimsApplicants onto the existing
        /// students and applications with the same A+ id.
        /// </summary>
        public void UpdateSimsApplicantData(ObservableCollection<Student> invalidSimsStudents, ObservableCollection<Student> invalidSimsApplications)
        {
            foreach (var invalidSimsStudent in invalidSimsStudents)
            {
                foreach (var student in ExistingStudents.Where(s => s.GalroLinId == invalidSimsStudent.GalroLinId))
                {
                    student.AssignedYearGroup = invalidSimsStudent.AssignedYearGroup;
                    student.AssignedYearTaughtIn = invalidSimsStudent.AssignedYearTaughtIn;
                    student.IsInvalidYearGroup = invalidSimsStudent.IsInvalidYearGroup;
                    student.IsInvalidYearTaughtIn = invalidSimsStudent.IsInvalidYearTaughtIn;
                    student.IsInvalidDataConfirmed = invalidSimsStudent.IsInvalidDataConfirmed;
                }
            }

            foreach (var invalidSimsApplication in invalidSimsApplications)
            {
                foreach (var application in ExistingApplications.Where(a => a.GalroLinId == invalidSimsApplication.GalroLinId))
                {
                    application.AssignedIntakeGroup = invalidSimsApplication.AssignedIntakeGroup;
                    application.AssignedAdmissionGroup = invalidSimsApplication.AssignedAdmissionGroup;
                    application.AssignedYearTaughtIn = invalidSimsApplication.AssignedYearTaughtIn;
                    application.IsInvalidIntakeGroup = invalidSimsApplication.IsInvalidIntakeGroup;
                    application.IsInvalidAdmissionGroup = invalidSimsApplication.IsInvalidAdmissionGroup;
                    application.IsInvalidYearTaughtIn = invalidSimsApplication.IsInvalidYearTaughtIn;
                    application.IsInvalidDataConfirmed = invalidSimsApplication.IsInvalidDataConfirmed;
                }
            }
        }

        #endregion SIMS registration data

        #region Contacts matching

        /// <summary>
        /// Reads every person SIMS holds, for the contacts matching. An empty list tells the page
        /// that the read failed.
        /// </summary>
        public void GetAllSimsPersonData()
        {
            try
            {
                AllSimsPeople = _matchingProcess.GetAllSimsPeople();
            }
            catch (Exception e)
            {
                Log.Event("Cannot load SIMS person data", e, SharedEnums.LogLevel.Error);
                AllSimsPeople = new List<SimsMatchingPerson>();
            }
        }

        /// <summary>
        /// Checks the contacts already linked to SIMS (those whose SIMS name differs go to
        /// MismatchingContacts) and matches the others with SIMS's contacts.
        /// </summary>
        public void CategorizeContacts(List<Student> selectedStudentsWithContactData)
        {
            _matchingProcess.CategorizeContacts(selectedStudentsWithContactData);
            MismatchingContacts = _matchingProcess.GetMismatchingContacts();
            FindMatchingContacts();
        }

        public void FindMatchingContacts()
        {
            _matchingProcess.FindMatchingContacts();
            MatchingContacts = _matchingProcess.GetMatchingContacts();
            UpdateMatchingContactsSummary();
        }

        /// <summary>
        /// Drops the links of the contacts unlinked in the review and matches them again, with
        /// the other contacts.
        /// </summary>
        public void UnlinkContactData(List<Parent> unlinkedContacts)
        {
            _matchingProcess.UpdateUnlinkedContactData(unlinkedContacts);
            _matchingProcess.FindMatchingContacts(unlinkedContacts);
            MatchingContacts = _matchingProcess.GetMatchingContacts();
            UpdateMatchingContactsSummary();
        }

        /// <summary>
        /// Gathers the SIMS contact chosen for each matched contact, with the A+ contacts matched
        /// to it, and reads from A+ the contacts linked to it already.
        /// </summary>
        public bool CreateNewMainProfileContacts()
        {
            var mainProfileContacts = new ObservableCollection<SimsMatchingPerson>();
            foreach (var matchingContact in MatchingContacts.Where(c => c.GalroLinParent != null))
            {
                var simsContact = matchingContact.ContactsMatchingOption switch
                {
                    ContactsMatchingOptions.BestMatch => matchingContact.BestMatchSimsPerson,
                    ContactsMatchingOptions.SecondPotentialMatch => matchingContact.SecondPotentialSimsPerson,
                    ContactsMatchingOptions.ThirdPotentialMatch => matchingContact.ThirdPotentialSimsPerson,
                    ContactsMatchingOptions.ManualMatch => matchingContact.ManualMatchSimsPerson,
                    _ => null
                };
                if (simsContact == null)
                {
                    continue;
                }

                var mainProfileContact = mainProfileContacts.FirstOrDefault(c => c.SimsPersonId == simsContact.SimsPersonId);
                if (mainProfileContact == null)
                {
                    mainProfileContact = simsContact.Clone();
                    mainProfileContact.UniqueId = Guid.NewGuid().ToString();
                    mainProfileContact.LinkedContacts = new List<Parent>();
                    mainProfileContacts.Add(mainProfileContact);
                }

                var contact = matchingContact.GalroLinParent.Clone();
                contact.GalroLinStudentId ??= matchingContact.GalroLinStudent?.GalroLinId;
                contact.SimsContactId = simsContact.SimsPersonId;
                contact.IsUpdatedToGalroLin = false;
                mainProfileContact.LinkedContacts.Add(contact);
            }

            MainProfileContacts = mainProfileContacts;
            return GetMainProfileContacts();
        }

        /// <summary>
        /// Adds to each main profile contact the A+ contacts that A+ links to its SIMS contact
        /// and it does not hold yet. False, with the reason in ErrorMessage, when A+ does not
        /// answer.
        /// </summary>
        public bool GetMainProfileContacts()
        {
            ErrorMessage = string.Empty;
            if (MainProfileContacts.IsEmpty())
            {
                return true;
            }

            var bodyData = new
            {
                records = MainProfileContacts.Select(c => new SimsLinkedContactRequest { UniqueId = c.UniqueId, SimsContactId = c.SimsPersonId }).ToList()
            };
            var (linkedContacts, _, message, exception) = Task.Run(() => ApiExtensions.Post<List<SimsLinkedContactResponse>>(Session.SchoolApiUrl, "check_linked_contacts", bodyData)).GetAwaiter().GetResult();
            if (linkedContacts == null)
            {
                Log.Event($"Cannot get the linked contacts from A+ server: {message}", exception, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Cannot get contact data from A+ server.{Environment.NewLine}Please try again.";
                return false;
            }

            foreach (var linkedContact in linkedContacts)
            {
                var mainProfileContact = MainProfileContacts.FirstOrDefault(c => c.UniqueId == linkedContact.UniqueId);
                foreach (var contact in linkedContact.LinkedContacts ?? new List<Parent>())
                {
                    if (mainProfileContact != null && mainProfileContact.LinkedContacts.All(c => c.GalroLinId != contact.GalroLinId))
                    {
                        contact.Telephone = contact.Telephones.ToTelephone();
                        mainProfileContact.LinkedContacts.Add(contact);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sends A+ the SIMS contact and the main profile choice of every linked contact not sent
        /// yet.
        /// </summary>
        public bool UpdateMainProfileContacts()
        {
            ErrorMessage = string.Empty;
            var linkedContacts = MainProfileContacts.SelectMany(c => c.LinkedContacts.Where(l => !l.IsUpdatedToGalroLin.ToBoolean()).Select(l => (Contact: l, c.SimsPersonId))).ToList();
            if (linkedContacts.IsEmpty())
            {
                return true;
            }

            var bodyData = new SimsIds
            {
                Records = linkedContacts.Select(l => new SimsIds.Record
                {
                    GalroLinId = l.Contact.GalroLinId,
                    SimsId = l.SimsPersonId.ToString(),
                    Type = UpdateSimsIdType.Parent.ToString(),
                    IsMainProfile = l.Contact.IsMainProfile
                }).ToList()
            };
            var (_, status, message, exception) = Task.Run(() => ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", bodyData)).GetAwaiter().GetResult();
            if (status != SharedEnums.ApiStatus.Success)
            {
                Log.Event($"Cannot update the main contact profiles on A+ server: {message}", exception, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Cannot sync the main contact profiles to A+ server.{Environment.NewLine}Please try again.";
                return false;
            }

            foreach (var (contact, _) in linkedContacts)
            {
                contact.IsUpdatedToGalroLin = true;
            }

            return true;
        }

        /// <summary>
        /// Keeps as contacts to create only those the contacts matching did not match to SIMS.
        /// </summary>
        public void UpdateNotMatchedContacts()
        {
            _matchingProcess.UpdateNotMatchedContacts(MatchingContacts);
        }

        public void UpdateMatchingContactsSummary()
        {
            var newContacts = MatchingContacts.Count(c => c.ContactsMatchingOption == ContactsMatchingOptions.NewContact);
            var skipContacts = MatchingContacts.Count(c => c.ContactsMatchingOption == ContactsMatchingOptions.SkipContact);
            ContactsMatchingSummary = ToChart(
                ("Create new contact", newContacts, SharedConstants.COLOR_CHART_GREEN),
                ("Matched contact", MatchingContacts.Count - newContacts - skipContacts, SharedConstants.COLOR_CHART_BLUE),
                ("Skip Contact", skipContacts, SharedConstants.COLOR_CHART_GRAY));
        }

        #endregion Contacts matching

        #region Addresses

        /// <summary>
        /// Finds the SIMS people who live with the applicants or their contacts (AddressProcess)
        /// and groups them by the SIMS address they share. Each person gets their current SIMS
        /// address, chosen at first, and the new addresses they could move to.
        /// </summary>
        public void GetMatchingAddresses(List<Student> importStudents, List<SyncField> selectedNewApplicationSyncFields,
            List<SyncField> selectedExistingApplicationSyncFields, List<SyncField> selectedExistingStudentSyncFields)
        {
            var addressProcess = new AddressProcess(importStudents, selectedNewApplicationSyncFields, selectedExistingApplicationSyncFields, selectedExistingStudentSyncFields);
            CohabitPeople = addressProcess.GetCohabitPeople();

            var matchingAddresses = new ObservableCollection<MatchingAddress>();
            foreach (var batch in CohabitPeople.GroupBy(p => p.Batch))
            {
                var matchingAddress = new MatchingAddress
                {
                    Batch = batch.Key,
                    Number = matchingAddresses.Count + 1,
                    CurrentSimsAddress = batch.First().CurrentSimsAddress,
                    SimsAddresses = new ObservableCollection<SimsAddress>(),
                    GalroLinAddresses = new ObservableCollection<GalroLinAddress>()
                };

                var galroLinIds = new HashSet<string>();
                foreach (var cohabitPerson in batch)
                {
                    var cohabitee = cohabitPerson.Cohabitee;
                    matchingAddress.SimsAddresses.Add(new SimsAddress
                    {
                        Batch = batch.Key,
                        Number = matchingAddress.SimsAddresses.Count + 1,
                        CohabiteeId = cohabitee.ID,
                        Forename = cohabitee.Forename,
                        Surname = cohabitee.Surname,
                        Fullname = $"{cohabitee.Forename} {cohabitee.Surname}",
                        Role = cohabitee.RoleText,
                        EnrolmentStatus = cohabitPerson.EnrolmentStatus,
                        LinkedPeople = (cohabitPerson.LinkedPeople ?? new List<LinkedPerson>()).ToObservableCollection(),
                        Addresses = cohabitPerson.Addresses.Select(a => new SimsMatchingAddress
                        {
                            CohabiteeId = cohabitee.ID,
                            GalroLinId = a.GalroLinId,
                            Address = a.CombineAddress(),
                            IsMoving = a.SimsAddressId == null,
                            Match = a.SimsAddressId != null
                        }).ToObservableCollection()
                    });

                    // Each A+ person who leads to the address is shown once.
                    foreach (var generatedFromPerson in cohabitPerson.GeneratedFromPeople ?? new List<GeneratedFromPerson>())
                    {
                        if (!galroLinIds.Add(generatedFromPerson.GalroLinId))
                        {
                            continue;
                        }

                        matchingAddress.GalroLinAddresses.Add(new GalroLinAddress
                        {
                            Batch = batch.Key,
                            Number = matchingAddress.GalroLinAddresses.Count + 1,
                            Forename = generatedFromPerson.Forename,
                            Surname = generatedFromPerson.Surname,
                            Fullname = $"{generatedFromPerson.Forename} {generatedFromPerson.Surname}",
                            Role = generatedFromPerson.Role,
                            Address = generatedFromPerson.Address,
                            Student = generatedFromPerson.Student,
                            RelativePeople = batch.Where(p => p.GeneratedFromPeople?.Any(g => g.GalroLinId == generatedFromPerson.GalroLinId) == true)
                                .Select(p => new RelativePerson { Cohabitee = p, Relationship = p.Cohabitee.RoleText }).ToList()
                        });
                    }
                }

                matchingAddresses.Add(matchingAddress);
            }

            MatchingAddresses = matchingAddresses;
            UpdateAddressesSummary();
        }

        /// <summary>
        /// Makes the chosen address the only one chosen for its person.
        /// </summary>
        public void UpdateSimsAddressMatches(SimsMatchingAddress currentAddress)
        {
            var addresses = MatchingAddresses.SelectMany(a => a.SimsAddresses).FirstOrDefault(a => a.Addresses.Contains(currentAddress))?.Addresses;
            foreach (var address in addresses ?? new ObservableCollection<SimsMatchingAddress>())
            {
                address.Match = address == currentAddress;
            }
        }

        public void UpdateAddressesSummary()
        {
            var selectedAddresses = MatchingAddresses.SelectMany(a => a.SimsAddresses).SelectMany(a => a.Addresses).Where(a => a.Match).ToList();
            AddressesSummary = ToChart(
                ("Move to new address", selectedAddresses.Count(a => a.IsMoving), SharedConstants.COLOR_CHART_ORANGE),
                ("Stay at same address", selectedAddresses.Count(a => !a.IsMoving), SharedConstants.COLOR_CHART_GRAY));
        }

        #endregion Addresses

        /// <summary>
        /// One chart slice a value, with its share of the total in percent (0 when all are 0).
        /// </summary>
        private static ObservableCollection<ChartItem> ToChart(params (string Label, int Value, Brush Color)[] slices)
        {
            var total = slices.Sum(s => s.Value);
            return slices.Select(s => new ChartItem
            {
                Label = s.Label.Pluralize(true),
                Value = s.Value,
                Percentage = total == 0 ? 0 : s.Value * 100d / total,
                Color = s.Color
            }).ToObservableCollection();
        }
        #endregion - Methods - 
    }
}
