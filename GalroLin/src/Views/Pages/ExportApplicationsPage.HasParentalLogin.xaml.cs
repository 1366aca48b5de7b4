#region Imports

using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Common.Shared;
using Humanizer;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Windows;
using Telerik.Windows.Controls.GridView;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using static Common.Log;
using static Common.Shared.SharedEnums;

#endregion

namespace GalroLin.Views.Pages
{
    /// <summary>
    ///     Export applications page
    /// </summary>
    public partial class ExportApplicationsPage : BasePage
    {
        #region View actions

        /// <summary>
        ///     View is has parental login criteria
        /// </summary>
        private async void FilterHasParentalLogin()
        {
            Event("Filter Has parental login");

            App.MainWindow.OvcLoading.ShowLoading("Filtering data for enabling parental login");

            await ThreadHelpers.Sleep(1.Seconds());

            // Should be select at least one priority
            if (!_isHasParentalLoginParentalResponsibility
                && !_isHasParentalLoginLiveWithStudent
                && LsbHasParentalLoginPriorities.SelectedIndex < 0)
            {
                GrdHasParentalLoginOverlay.Show();
                SpnHasParentalLoginInstruction.Show();
                SpnHasParentalLoginSuccess.Hide(false);

                await ThreadHelpers.Sleep(500.Milliseconds());

                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            // The collection is reset before building so that a run which finds nothing leaves it
            // empty and the "success" overlay appears further down.
            ExportApplicationsViewModel.CriteriaHasParentalLogins = new ObservableCollection<CriteriaContact>();

            var criteriaParentalLogins = new List<CriteriaContact>();

            switch (_exportType)
            {
                case ExportType.Student:
                    // Criteria for each student contact
                    foreach (var student in ExportApplicationsViewModel.SelectedStudents)
                    {
                        var criteriaStudentParentalLogins = new List<CriteriaContact>();
                        foreach (var parent in student.Parents)
                        {
                            bool isHasParentalLoginEnabled;

                            // Priority checking
                            if (!_hasParentalLoginPriorities.IsEmpty()
                                && !_hasParentalLoginPriorities.Contains(parent.Priority.GetValueOrDefault()))
                            {
                                isHasParentalLoginEnabled = false;
                            }
                            // Parent has Parental Responsibility
                            else if (_isHasParentalLoginParentalResponsibility && parent.LegalParentalResponsibility.ToBoolean()
                                || !_isHasParentalLoginParentalResponsibility)
                            {
                                isHasParentalLoginEnabled = (_isHasParentalLoginLiveWithStudent && parent.SameAddress.ToBoolean())
                                    || !_isHasParentalLoginLiveWithStudent;
                            }
                            else
                            {
                                isHasParentalLoginEnabled = false;
                            }

                            // LoginEnabled ignores the court order, unlike HasParentalLogin below.
                            // The removal pass after this loop reads LoginEnabled, so a pupil
                            // whose only matching contacts have a court order is first collected
                            // here and then removed there.
                            parent.LoginEnabled = isHasParentalLoginEnabled;

                            var criteriaParentalLogin = new CriteriaContact
                            {
                                SimsStudentId = student.SimsStudentId,
                                SimsContactId = parent.SimsContactId,

                                StudentFullName = $"{student.LegalForename} {student.LegalSurname}",
                                StudentDateOfBirth = student.Birthday,
                                StudentGender = student.Gender,
                                StudentPhoto = student.SimsPhoto?.ToImage(),
                                StudentRegistrationGroup = student.RegistrationGroup,
                                IsEnrolledStudent = true,

                                ContactFullName = $"{parent.Forename} {parent.Surname}",
                                ContactTitle = parent.Title,
                                Priority = parent.Priority is null ? "None" : $"{parent.Priority}",
                                ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                                LiveWithStudent = parent.SameAddress.ToBoolean(),
                                CourtOrder = parent.CourtOrder.ToBoolean(),
                                Relationship = parent.Relationship,

                                HasParentalLogin = isHasParentalLoginEnabled && !parent.CourtOrder.ToBoolean()
                            };

                            criteriaStudentParentalLogins.Add(criteriaParentalLogin);
                        }

                        // Criteria Invalid
                        if (criteriaStudentParentalLogins.All(c => !c.HasParentalLogin))
                        {
                            // Add all criteria parental logins for student which criteria is invalid
                            criteriaParentalLogins.AddRange(criteriaStudentParentalLogins);
                        }
                    }

                    // Student doesn't have any contact valid in search criteria, remove all criteria parental logins for that student
                    var invalidCriteriaParentalLogins = new List<CriteriaContact>();
                    // Pupils are matched on LoginEnabled rather than HasParentalLogin. A pupil who
                    // only failed through a court order is dropped from the list here.
                    foreach (var student in ExportApplicationsViewModel.SelectedStudents)
                    {
                        if (student.Parents.Any(parent => parent.LoginEnabled == true))
                        {
                            // The rows to remove are collected first and removed afterwards,
                            // because removing from criteriaParentalLogins while enumerating it
                            // would throw.
                            foreach (var invalidCriteriaParentalLogin in criteriaParentalLogins.Where(c => c.SimsStudentId == student.SimsStudentId))
                            {
                                if (criteriaParentalLogins.Contains(invalidCriteriaParentalLogin))
                                    invalidCriteriaParentalLogins.Add(invalidCriteriaParentalLogin);
                            }
                        }
                    }
                    foreach (var invalidCriteriaParentalLogin in invalidCriteriaParentalLogins)
                    {
                        criteriaParentalLogins.Remove(invalidCriteriaParentalLogin);
                    }
                    break;

                default:
                    // Criteria for each applicant's contact
                    foreach (var application in ExportApplicationsViewModel.SelectedApplications)
                    {
                        var criteriaApplicationParentalLogins = new List<CriteriaContact>();
                        foreach (var parent in application.Parents)
                        {
                            bool isHasParentalLoginEnabled;

                            // Priority checking
                            if (!_hasParentalLoginPriorities.IsEmpty()
                                && !_hasParentalLoginPriorities.Contains(parent.Priority.GetValueOrDefault()))
                            {
                                isHasParentalLoginEnabled = false;
                            }
                            // Parent has Parental Responsibility
                            else if (_isHasParentalLoginParentalResponsibility && parent.LegalParentalResponsibility.ToBoolean()
                                || !_isHasParentalLoginParentalResponsibility)
                            {
                                isHasParentalLoginEnabled = (_isHasParentalLoginLiveWithStudent && parent.SameAddress.ToBoolean())
                                    || !_isHasParentalLoginLiveWithStudent;
                            }
                            else
                            {
                                isHasParentalLoginEnabled = false;
                            }

                            parent.LoginEnabled = isHasParentalLoginEnabled;

                            var criteriaParentalLogin = new CriteriaContact
                            {
                                SimsApplicationId = application.SimsApplicationId,
                                SimsContactId = parent.SimsContactId,

                                StudentFullName = $"{application.LegalForename} {application.LegalSurname}",
                                StudentDateOfBirth = application.Birthday,
                                StudentGender = application.Gender,
                                StudentPhoto = application.SimsPhoto?.ToImage(),
                                StudentApplicationStatus = application.ApplicationStatus,
                                IsEnrolledStudent = false,

                                ContactFullName = $"{parent.Forename} {parent.Surname}",
                                ContactTitle = parent.Title,
                                Priority = parent.Priority is null ? "None" : $"{parent.Priority}",
                                ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                                LiveWithStudent = parent.SameAddress.ToBoolean(),
                                Relationship = parent.Relationship,
                                CourtOrder = parent.CourtOrder.ToBoolean(),

                                HasParentalLogin = isHasParentalLoginEnabled && !parent.CourtOrder.ToBoolean()
                            };

                            criteriaApplicationParentalLogins.Add(criteriaParentalLogin);
                        }

                        // Criteria Invalid
                        if (criteriaApplicationParentalLogins.All(c => !c.HasParentalLogin))
                        {
                            // Add all criteria parental logins for application which criteria is invalid
                            criteriaParentalLogins.AddRange(criteriaApplicationParentalLogins);
                        }
                    }

                    // Application doesn't have any contact valid in search criteria, remove all criteria parental logins for that application
                    var invalidCriteriaParentalLoginsOfApplications = new List<CriteriaContact>();
                    foreach (var application in ExportApplicationsViewModel.SelectedApplications)
                    {
                        // Applications are matched on LoginEnabled here too, so an application
                        // that failed only through a court order is dropped.
                        if (application.Parents.Any(parent => parent.LoginEnabled == true))
                        {
                            foreach (var invalidCriteriaParentalLogin in criteriaParentalLogins.Where(c => c.SimsApplicationId == application.SimsApplicationId))
                            {
                                if (criteriaParentalLogins.Contains(invalidCriteriaParentalLogin))
                                    invalidCriteriaParentalLoginsOfApplications.Add(invalidCriteriaParentalLogin);
                            }
                        }
                    }
                    foreach (var invalidCriteriaParentalLogin in invalidCriteriaParentalLoginsOfApplications)
                    {
                        criteriaParentalLogins.Remove(invalidCriteriaParentalLogin);
                    }
                    break;
            }

            // Has criteria has parental login
            if (criteriaParentalLogins.Any())
            {
                // Set batch for criteria has parental login
                var iteration = 0;

                // The latest batch
                int? lastBatch = _exportType == ExportType.Student
                    ? criteriaParentalLogins.First().SimsStudentId
                    : criteriaParentalLogins.First().SimsApplicationId;

                // The batch number counts changes of pupil or application id. This relies on each
                // id's rows being contiguous, which holds because they were added with one
                // AddRange per pupil or application. For ids 7, 7, 9, 9, 4 the batches are 0, 0,
                // 1, 1, 2.
                foreach (var criteriaParentalLogin in criteriaParentalLogins)
                {
                    // Batch
                    int? batch = _exportType == ExportType.Student
                        ? criteriaParentalLogin.SimsStudentId
                        : criteriaParentalLogin.SimsApplicationId;

                    // It is new batch (next iteration)
                    if (lastBatch != batch)
                    {
                        iteration++;

                        // Save new batch
                        lastBatch = batch;
                    }

                    // Classify criteria each iteration
                    criteriaParentalLogin.Batch = iteration;
                }

                // Last item of each batch for GridView Footer
                for (var index = 0; index < criteriaParentalLogins.Count; index++)
                {
                    // The final row always ends a batch. For the batches 0, 0, 1 the flags are
                    // false, true, true, and the grid footer is drawn under each true row.
                    if (criteriaParentalLogins.Count <= index + 1)
                    {
                        criteriaParentalLogins[index].IsLastBatchItem = true;
                    }
                    else
                    {
                        criteriaParentalLogins[index].IsLastBatchItem =
                            criteriaParentalLogins[index + 1].Batch != criteriaParentalLogins[index].Batch;
                    }
                }

                // The view model receives these rows, while _selectedCriteriaHasParentalLogins holds
                // a separate clone. The user's ticks on the grid therefore stay apart from the
                // remembered selection until it is copied over elsewhere.
                ExportApplicationsViewModel.CriteriaHasParentalLogins =
                    criteriaParentalLogins.ToObservableCollection();

                // Init when export first time
                if (_selectedCriteriaHasParentalLogins.IsEmpty())
                {
                    _selectedCriteriaHasParentalLogins = criteriaParentalLogins.ToList().Clone();
                }
                else // Check selected criteria parental login to keep status
                {
                    foreach (var criteriaHasParentalLogin in criteriaParentalLogins)
                    {
                        if (_exportType == ExportType.Student)
                        {
                            // The key is the pair of pupil id and contact id, because the same
                            // contact can appear under several pupils.
                            var selectedCriteriaHasParentalLogin = _selectedCriteriaHasParentalLogins
                                .FirstOrDefault(c => c.SimsStudentId == criteriaHasParentalLogin.SimsStudentId
                                    && c.SimsContactId == criteriaHasParentalLogin.SimsContactId);

                            // Criteria Student Parental Login is invalid
                            if (selectedCriteriaHasParentalLogin is null
                                || !selectedCriteriaHasParentalLogin.HasParentalLogin)
                            {
                                // A contact that was not ticked before keeps the value the rules
                                // computed.
                                continue;
                            }

                            criteriaHasParentalLogin.HasParentalLogin = true;

                            // Validity is reset for the whole batch once any of its contacts is
                            // ticked, so the grid can mark a pupil as covered.
                            var criteriaParentalLoginsOfStudent = ExportApplicationsViewModel.CriteriaHasParentalLogins
                                .Where(c => c.SimsStudentId == criteriaHasParentalLogin.SimsStudentId).ToList();

                            foreach (var criteriaParentalLoginOfStudent in criteriaParentalLoginsOfStudent)
                            {
                                criteriaParentalLoginOfStudent.IsValidHasParentalLogin = criteriaParentalLoginsOfStudent.Any(c => c.HasParentalLogin);
                            }
                        }
                        else
                        {
                            // The key is the pair of application id and contact id, because one
                            // contact may belong to several applications.
                            var selectedCriteriaHasParentalLogin = _selectedCriteriaHasParentalLogins
                                .FirstOrDefault(c => c.SimsApplicationId == criteriaHasParentalLogin.SimsApplicationId
                                    && c.SimsContactId == criteriaHasParentalLogin.SimsContactId);

                            // Criteria Application Parental Login is invalid
                            if (selectedCriteriaHasParentalLogin is null
                                || !selectedCriteriaHasParentalLogin.HasParentalLogin)
                            {
                                continue;
                            }

                            criteriaHasParentalLogin.HasParentalLogin = true;

                            // Validity is reset for the whole batch once any of the application's
                            // contacts is ticked.
                            var criteriaParentalLoginsOfApplication = ExportApplicationsViewModel.CriteriaHasParentalLogins
                                .Where(c => c.SimsApplicationId == criteriaHasParentalLogin.SimsApplicationId).ToList();

                            foreach (var criteriaParentalLoginOfApplication in criteriaParentalLoginsOfApplication)
                            {
                                criteriaParentalLoginOfApplication.IsValidHasParentalLogin = criteriaParentalLoginsOfApplication.Any(c => c.HasParentalLogin);
                            }
                        }
                    }
                }
            }

            // The loading overlay is hidden before the grid overlays change, so both are never
            // visible together.
            await ThreadHelpers.Sleep(1.Seconds());

            App.MainWindow.OvcLoading.HideLoading();

            // Criteria parental logins are empty
            if (ExportApplicationsViewModel.CriteriaHasParentalLogins.IsEmpty())
            {
                GrdHasParentalLoginOverlay.Show();
                SpnHasParentalLoginInstruction.Hide(false);
                SpnHasParentalLoginSuccess.Show();
                return;
            }

            GrdHasParentalLoginOverlay.Hide(false);
            SpnHasParentalLoginInstruction.Hide(false);
            SpnHasParentalLoginSuccess.Hide(false);

            int totalContacts;
            int totalSelectedContacts;
            switch (_exportType)
            {
                case ExportType.Student:
                    // Both totals count distinct pupils, not contact rows. A pupil with three
                    // contacts counts once, and counts as selected if any one of them is ticked.
                    totalContacts = ExportApplicationsViewModel.CriteriaHasParentalLogins
                        .Where(c => c.IsEnrolledStudent)
                        .Select(c => c.SimsStudentId)
                        .Distinct()
                        .Count();
                    totalSelectedContacts = ExportApplicationsViewModel.CriteriaHasParentalLogins
                        .Where(c => c.IsEnrolledStudent && c.HasParentalLogin)
                        .Select(c => c.SimsStudentId)
                        .Distinct()
                        .Count();
                    break;

                default:
                    // The applications totals count distinct applications in the same way.
                    totalContacts = ExportApplicationsViewModel.CriteriaHasParentalLogins
                        .Where(c => !c.IsEnrolledStudent)
                        .Select(c => c.SimsApplicationId)
                        .Distinct()
                        .Count();
                    totalSelectedContacts = ExportApplicationsViewModel.CriteriaHasParentalLogins
                        .Where(c => !c.IsEnrolledStudent && c.HasParentalLogin)
                        .Select(c => c.SimsApplicationId)
                        .Distinct()
                        .Count();
                    break;
            }

            // Update content for total contacts
            UpdateTotalContent(GrdvHasParentalLogins, totalContacts.ToString());

            // Update content for total selected contacts
            UpdateCriteriaSelectedContent(totalSelectedContacts, false);

            SpnHasParentalLoginLearnMore.Show();

            // Settings are found by school name. When none match, the null-conditional makes the
            // check below treat the warning as not hidden.
            var currentSettings = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            // Should display warning dialog
            if (!_isShownHasParentalLoginWarning)
            {
                if (currentSettings?.HideHasLoginEnableConfirmationDialog != true)
                {
                    _isShownHasParentalLoginWarning = true;
                    new CriteriaWarningDialog(false).ShowModal();
                }
            }
        }

        // Another class's version of this method, written against a contacts API that exists
        // nowhere here (App.APIService, ExportStudentsPage, Global): left out of the build. The
        // page toggles a contact's flags through OnShowReviewContacts instead.
#if OTHER_CONTACTS_API
        /// <summary>
        ///     Update criteria contact value
        /// </summary>
        private async void UpdateCriteriaContactValues(CriteriaContact selectedCriteriaContact, bool isCanReceiveParentalEmail = true)
        {
            // The two calls differ only in how the id is passed: positionally on the students
            // page, and as the named contactId argument otherwise.
            var contacts = App.APIService.Page is ExportStudentsPage
                ? await Task.Run(() => Global.GetContacts(selectedCriteriaContact.SimsContactId))
                : await Task.Run(() => Global.GetContacts(contactId: selectedCriteriaContact.SimsContactId));
            foreach (var contact in contacts)
            {
                // Both personal emails are always cleared. The work email is cleared only when
                // isCanReceiveParentalEmail is true.
                contact.Email = null;
                contact.Email2 = null;

                if (isCanReceiveParentalEmail)
                {
                    contact.WorkEmail = null;
                }
            }

            // The changes are sent back in one call after every returned contact has been edited.
            Global.ModifyContacts(contacts);
        }
#endif

        #endregion

        #region Common

        /// <summary>
        ///     Show the app menu
        /// </summary>
        private bool OpeningMenu(GridViewRow clickedRow)
        {
            // The row colour is changed and remembered here so that it can be restored when the
            // menu closes. _isRightClickedRowSelected records which brush was changed.
            var gridView = clickedRow.ParentOfType<RadGridView>();

            Event($"ContextMenu is OnOpening of GridView: '{gridView.Name}'");

            // Student
            if (clickedRow.DataContext is ExportableStudent exportableStudent)
            {
                _rightClickedRow = clickedRow;
                // A selected row shows SelectedBackground rather than Background, so the highlight
                // has to go on the brush that is currently visible.
                _isRightClickedRowSelected = gridView.PersistentSelectedItems().Contains(exportableStudent);

                if (_isRightClickedRowSelected)
                {
                    _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                else
                {
                    _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }

                return true;
            }

            // Application
            if (clickedRow.DataContext is ExportableApplication exportableApplication)
            {
                _rightClickedRow = clickedRow;
                _isRightClickedRowSelected = gridView.PersistentSelectedItems().Contains(exportableApplication);

                if (_isRightClickedRowSelected)
                {
                    _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                else
                {
                    _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }

                return true;
            }

            // Returning false for any other row type lets the caller skip the menu.
            return false;
        }

        /// <summary>
        ///     View the clicked row on Admissions+
        /// </summary>
        private bool ViewOnGalroLin(GridViewRow clickedRow)
        {
            // Student
            if (clickedRow.DataContext is ExportableStudent student)
            {
                try
                {
                    // The grid row's PersonID is matched against SimsStudentId in the exported
                    // list. A row that has not been exported gets a message and still counts as
                    // handled.
                    var exportedStudent = ExportApplicationsViewModel.Students
                        .FirstOrDefault(s => s.SimsStudentId == student.PersonID);

                    if (exportedStudent is null)
                    {
                        var message = $"Student {student.Forename} {student.Surname} has not been exported to A+";
                        SnbExportApplications.ShowMessage(message, MessageType.Error);
                        // Returning true marks the click as handled even though nothing opens, so
                        // the caller does not treat it as a failure.
                        return true;
                    }

                    // The browser is opened through the shell, using the school API base followed
                    // by the exported record id.
                    WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + exportedStudent.GalroLinId);
                }
                catch (Exception e)
                {
                    Event($"Cannot view student {student.Forename} {student.Surname} on Admissions+", e, LogLevel.Error);
                    return false;
                }
            }

            // Application
            if (clickedRow.DataContext is ExportableApplication application)
            {
                try
                {
                    // The application id is matched against SimsApplicationId in the same exported
                    // list that students use, and the record opens under the same "students/"
                    // path.
                    var exportedApplication = ExportApplicationsViewModel.Students
                        .FirstOrDefault(s => s.SimsApplicationId == application.ID);

                    if (exportedApplication is null)
                    {
                        var message = $"Application {application.Applicant.Forename} {application.Applicant.Surname} has not been exported to A+";
                        SnbExportApplications.ShowMessage(message, MessageType.Error);
                        return true;
                    }

                    WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + exportedApplication.GalroLinId);
                }
                catch (Exception e)
                {
                    Event($"Cannot view application {application.Applicant.Forename} {application.Applicant.Surname} on Admissions+", e, LogLevel.Error);
                    return false;
                }

                return true;
            }

            return false;
        }

        #endregion
    }
}
