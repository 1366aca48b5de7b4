/*
 * Runs one export of existing applications or enrolled students. It marks the export as running,
 * prepares the data, logs the parental email and login criteria, then shows the process page
 * modally. Once that page closes, it resets the page, reloads the forms, replaces the export lists
 * and may offer a feedback dialog. PrepareExportData must run before the process page is built,
 * because it fills or changes the student, application and criteria lists passed to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using static Common.Settings.SimsAppSettings;
using Humanizer;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ExportApplicationsPage.xaml
    /// </summary>
    public partial class ExportApplicationsPage
    {
        private async void ExportApplications()
        {
            App.AppTracking.IsExportingApplications = true;

            // Runs before any logging or UI change, so the lists handed to the process page below
            // reflect the current grid selection or criteria.
            PrepareExportData();

            App.MainWindow.OvcLoading.ShowLoading("Starting export Applications process");
            BdrMainOverlay.Show();

            var exportAs = _exportType == ExportType.Application ? "existing applications" : "enrolled students";
            Log.Event($"Export {exportAs} with Application form: '{_currentFormId}'");
            // The criteria block is logged only when at least one flag is set or a priority is
            // chosen; otherwise a single "Skipped" line is written.
            if (_isReceiveParentalEmailParentalResponsibility ||
                _isReceiveParentalEmailLiveWithStudent ||
                _isReceiveParentalEmailCorrespondence ||
                _isReceiveParentalEmailInTouchCommunication ||
                _receiveParentalEmailPriorities.Any())
            {
                // Priority 0 means contacts without a priority and is logged as text after the
                // sorted numbers. For example, {3, 0, 1} gives "1, 3, Contacts without a
                // priority", and {0} alone gives just "Contacts without a priority".
                var priorities = string.Join(", ", _receiveParentalEmailPriorities.Where(p => p != 0).OrderBy(p => p)).Trim();
                if (_receiveParentalEmailPriorities.Contains(0)) priorities += priorities.IsNullOrWhiteSpace() ? "Contacts without a priority" : ", Contacts without a priority";
                Log.All("Receive parental emails criteria:");
                Log.All($"- Parental responsibility: {_isReceiveParentalEmailParentalResponsibility}");
                Log.All($"- Live with student: {_isReceiveParentalEmailLiveWithStudent}");
                Log.All($"- Correspondence: {_isReceiveParentalEmailCorrespondence}");
                Log.All($"- InTouch Communication: {_isReceiveParentalEmailInTouchCommunication}");
                Log.All($"- Priorities: {priorities}");
            }
            else
            {
                Log.All("Receive parental emails criteria: Skipped");
            }
            if (_isHasParentalLoginParentalResponsibility ||
                _isHasParentalLoginLiveWithStudent ||
                _hasParentalLoginPriorities.IsNotEmpty())
            {
                // Same priority formatting as the email criteria above, applied to the parental
                // login priorities.
                var priorities = string.Join(", ", _hasParentalLoginPriorities.Where(p => p != 0).OrderBy(p => p)).Trim();
                if (_hasParentalLoginPriorities.Contains(0)) priorities += priorities.IsNullOrWhiteSpace() ? "Contacts without a priority" : ", Contacts without a priority";
                Log.All("Enable parental login criteria:");
                Log.All($"- Parental responsibility: {_isHasParentalLoginParentalResponsibility}");
                Log.All($"- Live with student: {_isHasParentalLoginLiveWithStudent}");
                Log.All($"- Priorities: {priorities}");
            }
            else
            {
                Log.All("Enable parental login criteria: Skipped");
            }
            // ShowModal blocks until the process page closes, so the reset steps below only run
            // after the export itself is done.
            new ExportApplicationsProcessPage(ExportApplicationsViewModel.GetApplicationForm(_currentFormId), _exportStudents, _exportApplications, _selectedSyncFields, 
                    _exportType, _criteriaStudents).ShowModal();

            LoadingHelpers.SwitchMode();
            App.MainWindow.OvcLoading.ShowLoading("Finalising export Applications process");
            await ThreadHelpers.Sleep();

            // Clears the chosen form and selections so the user must pick a form again; Back and
            // Next stay disabled until then.
            _currentFormId = string.Empty;
            ResetPageStatus(false);
            StpStudentsApplications.Content = "Select Applications / Students";
            ExportApplicationsViewModel.ReloadApplicationForms();
            LsbForms.SelectedIndex = -1;
            if (ExportApplicationsViewModel.ApplicationForms.Any()) LsbForms.ScrollIntoView(ExportApplicationsViewModel.ApplicationForms.First());
            BdrDuplicateStudentsWarning.Hide(false);
            SpnInstructions.Show();
            BdrFormOverlay.Show();
            BtnBack.Disable();
            BtnNext.Disable();

            // New lists are assigned rather than clearing the old ones, because the old list
            // objects were passed by reference to the process page.
            _exportStudents = new List<ExportableStudent>();
            _exportApplications = new List<ExportableApplication>();

            if (App.MainWindow.CheckSimsDllFileVersions())
            {
                var schoolSettings = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
                // The feedback dialog appears only after the version check passes and the active
                // school has no LastReferralTime or one at least 90 days old. For example, 100
                // days ago shows it, 30 days ago does not.
                if (schoolSettings != null && (schoolSettings.LastReferralTime == null || schoolSettings.LastReferralTime <= DateTime.Now.Subtract(90.Days())))
                {
                    new ShareFeedbackDialog().ShowModal();
                }
            }

            // Overlays are hidden last, so the page stays covered while the feedback dialog is
            // open.
            BdrMainOverlay.Hide(false);
            App.MainWindow.OvcLoading.HideLoading();
        }

        /// <summary>
        /// Takes one of two exclusive paths. If the Parents sync field is selected and criteria
        /// students exist, it edits their contacts in place and returns, leaving the export lists
        /// untouched. Otherwise it rebuilds one export list from the grid for the current export
        /// type.
        /// </summary>
        private void PrepareExportData()
        {
            Log.Event("Prepare export data");
            if (_selectedSyncFields.Any(s => s.Code == Field.Parents) && _criteriaStudents.Any())
            {
                // A kind of condition counts as unset only when all its flags are false and its
                // priority list is empty.
                var parentalEmailConditionsAreNotSet = !_isReceiveParentalEmailParentalResponsibility &&
                    !_isReceiveParentalEmailLiveWithStudent &&
                    !_isReceiveParentalEmailCorrespondence &&
                    !_isReceiveParentalEmailInTouchCommunication &&
                    !_receiveParentalEmailPriorities.Any();
                var parentalLoginConditionsAreNotSet = !_isHasParentalLoginParentalResponsibility &&
                    !_isHasParentalLoginLiveWithStudent &&
                    !_hasParentalLoginPriorities.Any();
                foreach (var student in _criteriaStudents)
                {
                    foreach (var contact in student.Parents)
                    {
                        // When no conditions of a kind were chosen, the contact's value is set to
                        // null rather than false.
                        if (parentalEmailConditionsAreNotSet) contact.ReceiveParentalCommunication = null;
                        if (parentalLoginConditionsAreNotSet) contact.LoginEnabled = null;

                        // Differences are matched on the student, application and contact ids
                        // together; the first match wins.
                        var complyParentalEmailCriteriaContact = ExportApplicationsViewModel.ReceiveParentalEmailDifferences
                            .FirstOrDefault(c => c.SimsStudentId == student.SimsStudentId &&
                                                 c.SimsApplicationId == student.SimsApplicationId &&
                                                 c.SimsContactId == contact.SimsContactId);
                        if (complyParentalEmailCriteriaContact != null) contact.ReceiveParentalCommunication = complyParentalEmailCriteriaContact.CanReceiveParentalEmail;

                        var complyParentalLoginCriteriaContact = ExportApplicationsViewModel.HasParentalLoginDifferences
                            .FirstOrDefault(c => c.SimsStudentId == student.SimsStudentId &&
                                                 c.SimsApplicationId == student.SimsApplicationId &&
                                                 c.SimsContactId == contact.SimsContactId);
                        if (complyParentalLoginCriteriaContact != null) contact.LoginEnabled = complyParentalLoginCriteriaContact.HasParentalLogin;

                        var complyCourtOrderCriteriaContact = ExportApplicationsViewModel.CourtOrderDifferences
                            .FirstOrDefault(c => c.SimsStudentId == student.SimsStudentId &&
                                                 c.SimsApplicationId == student.SimsApplicationId &&
                                                 c.SimsContactId == contact.SimsContactId);
                        
                        // Court order differences are applied last, so they override the email and
                        // login matches above. This only happens for the kinds of condition the
                        // user set; an unset kind keeps the null assigned earlier.
                        if (complyCourtOrderCriteriaContact != null)
                        {
                            if (!parentalEmailConditionsAreNotSet) contact.ReceiveParentalCommunication = complyCourtOrderCriteriaContact.CanReceiveParentalEmail;
                            if (!parentalLoginConditionsAreNotSet) contact.LoginEnabled = complyCourtOrderCriteriaContact.HasParentalLogin;
                        }
                    }
                }
                return;
            }

            // An export type other than these two leaves all lists unchanged.
            switch (_exportType)
            {
                case ExportType.Student:
                    // Only selected students whose YearGroup is among the chosen year groups are
                    // exported, even if others are selected in the grid.
                    _exportStudents = GrdvStudents.PersistentSelectedItems()
                                      .Cast<ExportableStudent>()
                                      .Where(s => _selectedYearGroups.Contains(s.YearGroup))
                                      .ToList();
                    // Criteria students are emptied on this path, so the process page receives an
                    // empty list for them.
                    _criteriaStudents = new List<Student>();
                    break;
                case ExportType.Application:
                    // Selected applications are taken as they are, with no year group filter.
                    _exportApplications = GrdvApplications.PersistentSelectedItems()
                                          .Cast<ExportableApplication>()
                                          .ToList();
                    _criteriaStudents = new List<Student>();
                    break;
            }
        }
    }
}
