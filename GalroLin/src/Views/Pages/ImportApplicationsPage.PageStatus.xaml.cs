/*
 * Manages the state of a multi-step import page. It builds the import list from the students
 * selected in three grids, then copies address match choices onto cohabiting people. It also
 * animates the stepper connector between steps. It resets the page either fully, or only from the
 * categorized steps onward. The reset paths share many private flags, with the _stepStatus and
 * _skipStepStatus arrays indexed by GetStepIndex, grid selections, filter boxes and the view
 * model, so a change to one reset usually needs the same change in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using Common;
using Common.Controls;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using static Common.Shared.SharedEnums;
using Humanizer;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage
    {
        #region Overrides
        /// <summary>
        /// Builds _importStudents from the selected rows of the three application grids, fills in
        /// unset parent main-profile flags, then copies Match values from the view model's matching
        /// addresses onto each cohabiting person's addresses.
        /// </summary>
        private void PrepareImportData()
        {
            Log.Event("Prepare import data");

            // The list is replaced on every call; if an exception occurs partway, it keeps only
            // the students added before it, and the catch below just logs.
            _importStudents = new List<Student>();

            try
            {
                var newApplications = new List<Student>();
                var existingApplications = new List<Student>();
                var existingStudents = new List<Student>();

                // PersistentSelectedItems yields plain objects; only Student instances are kept,
                // so rows of any other type are dropped without notice.
                foreach (var student in GrdvNewApplications.PersistentSelectedItems())
                {
                    if (student is Student st)
                    {
                        newApplications.Add(st);
                    }
                }

                foreach (var student in GrdvExistingApplications.PersistentSelectedItems())
                {
                    if (student is Student st)
                    {
                        existingApplications.Add(st);
                    }
                }

                foreach (var student in GrdvExistingStudents.PersistentSelectedItems())
                {
                    if (student is Student st)
                    {
                        existingStudents.Add(st);
                    }
                }

                // Order is new applications, then existing applications, then existing students;
                // nothing removes duplicates, so the same instance selected in two grids is added
                // twice.
                _importStudents.AddRange(newApplications);
                _importStudents.AddRange(existingApplications);
                _importStudents.AddRange(existingStudents);

                foreach (var student in _importStudents)
                {
                    // Parents whose IsMainProfile is null are set to true; parents already marked
                    // true or false keep their value.
                    if (!student.Parents.IsEmpty())
                    {
                        foreach (var parent in student.Parents.Where(parent => !parent.IsMainProfile.HasValue))
                        {
                            parent.IsMainProfile = true;
                        }
                    }
                }

                // With no matching addresses there is nothing to copy, so the method returns here
                // with the student list already complete.
                if (!ImportApplicationsViewModel.MatchingAddresses.Any())
                {
                    return;
                }

                foreach (var cohabitPerson in ImportApplicationsViewModel.CohabitPeople)
                {
                    foreach (var personAddress in cohabitPerson.Addresses)
                    {
                        // Takes the first matching-address group that holds an entry for this
                        // cohabitee's ID; the lookup depends only on the person, so it gives the
                        // same group for each of that person's addresses.
                        var matchingAddress = ImportApplicationsViewModel.MatchingAddresses.FirstOrDefault(
                            a => a.SimsAddresses.Any(sa => sa.CohabiteeId == cohabitPerson.Cohabitee.ID));

                        if (matchingAddress is null || matchingAddress.SimsAddresses.IsEmpty())
                        {
                            continue;
                        }

                        // Inside that group, picks the entry for the same cohabitee, whose
                        // Addresses list holds the candidates to pair with.
                        var simsAddress =
                            matchingAddress.SimsAddresses.FirstOrDefault(a =>
                                a.CohabiteeId == cohabitPerson.Cohabitee.ID);

                        if (simsAddress is null)
                        {
                            continue;
                        }

                        // Addresses are paired by GalroLinId. An address with no counterpart
                        // keeps its current Match value and is not cleared.
                        var simsAddresses =
                            simsAddress.Addresses.FirstOrDefault(a => a.GalroLinId == personAddress.GalroLinId);

                        if (simsAddresses is null)
                        {
                            continue;
                        }

                        // Copies the match chosen on the matching screen, e.g. a person address
                        // with GalroLinId 7 takes the Match of the candidate whose GalroLinId is
                        // 7.
                        personAddress.Match = simsAddresses.Match;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so callers carry on with whatever _importStudents
                // holds at that point.
                Log.Event("Unexpected error when preparing import data", ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// The animate steppers.
        /// </summary>
        /// <param name="currentIndex">
        /// The current index.
        /// </param>
        private void AnimateSteppers(int currentIndex)
        {
            Log.Event($"Animate steppers to index {currentIndex}");

            try
            {
                // A new name scope is set and the connector registered on every call, because
                // Storyboard.SetTargetName finds "StConnector" by name through the scope of the
                // element passed to Begin.
                NameScope.SetNameScope(this, new NameScope());
                RegisterName("StConnector", StConnector);

                // This check comes after the registration, so a call for the current step only
                // re-registers the name and starts no animation.
                if (_currentStepIndex == currentIndex)
                {
                    return;
                }

                // The connector's ScaleX is the fraction of steps passed: with 5 stepper children
                // lastStepIndex is 4, and moving from step 1 to step 3 animates from 0.25 to 0.75
                // over 250 ms; the float cast keeps 1/4 from becoming integer 0.
                var lastStepIndex = GrdSteppers.Children.Count - 1;
                var animation = new DoubleAnimation
                {
                    From = 1 / (float)lastStepIndex * _currentStepIndex,
                    To = 1 / (float)lastStepIndex * currentIndex,
                    Duration = 250.Milliseconds()
                };
                var storyboard = new Storyboard();

                Storyboard.SetTargetProperty(animation, new PropertyPath(ScaleTransform.ScaleXProperty));
                Storyboard.SetTargetName(animation, "StConnector");
                storyboard.Children.Add(animation);
                storyboard.Begin(this);
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot animate steppers to index: '{currentIndex}'", ex, LogLevel.Error);
            }

            // Stored even when the animation threw, so the next call starts from this index.
            _currentStepIndex = currentIndex;
        }

        #endregion
        #region Functions
        /// <summary>
        /// Reset page variables
        /// </summary>
        private void ResetPageStatus(bool isResetStudentGridView = true)
        {
            Log.Event("Reset page status");

            // Clears the app-wide record of the current form and the importing flag before the
            // page's own state is reset.
            App.AppTracking.CurrentApplicationForm = string.Empty;
            App.AppTracking.IsImportingApplications = false;
            // Navigation and confirm buttons all start disabled; nothing in this method re-enables
            // them.
            BtnNext.Disable();
            BtnBack.Disable();
            BtnSmConfirm.Disable();
            BtnSmPrevious.Disable();
            UpdateStudentsMatchingConfirmButton(false);

            _isStudentsCategorized = false;
            _isContactsCategorized = false;
            _isStudentsMatchingStepLoaded = false;
            _isExistingApplicationsStepLoaded = false;
            _isExistingStudentsStepLoaded = false;
            _isNewApplicationsAnimated = false;
            _isExistingApplicationsAnimated = false;
            _isExistingStudentsAnimated = false;
            _isContactsMatchingAnimated = false;
            _isAddressesAnimated = false;
            _isNewApplicationSyncFieldsVisible = false;
            _isExistingApplicationSyncFieldsVisible = false;
            _isExistingStudentSyncFieldsVisible = false;
            _isAllFieldClicking = false;
            _isHyperlinkClicking = false;
            _isShownStudentsMatchingSurvey = false;
            _isShownContactsMatchingSurvey = false;
            _isConfirmedAutoMatch = false;
            // Reload flags are set to true, unlike the other flags, so contacts and addresses are
            // marked to be loaded again.
            _needReloadContacts = true;
            _needReloadAddresses = true;
            _selectedStudentsMatchingOption = StudentsMatchingOptions.BestMatch;
            _rightClickedRow = null;
            _isRightClickedRowSelected = false;

            // Step and registration-detail status are rebuilt before StpForms is checked, so the
            // stepper returns to the forms step on fresh status.
            InitStepStatus();
            InitRegistrationDetailsStatus();

            StpForms.Check();
            RbtnNewApplicationList.Check();
            RbtnExistingApplicationList.Check();
            RbtnExistingStudentList.Check();

            GrdvNewApplications.OnClearFilters();
            GrdvExistingApplications.OnClearFilters();
            GrdvExistingStudents.OnClearFilters();
            GrdvContactsMatching.OnClearFilters();

            SpnNoApplicationFormData.Hide();
            SpnSimsDatabaseTimeout.Hide();
            SpnInvalidApplicationFormData.Hide();

            BdrStudentsNotFound.Hide();
            BdrExistingApplicationsNotFound.Hide();
            BdrExistingStudentsNotFound.Hide();

            // Passing false keeps the main window's progress flag and the students grid's filters
            // and selection, while every other grid below is still cleared.
            if (isResetStudentGridView)
            {
                App.MainWindow.IsInProgress = false;
                GrdvStudents.OnClearFilters();
                _ = GrdvStudents.ClearSelectedItems();
            }

            // ClearSelectedItems returns a value that is discarded; three grids also get
            // DeselectAll, so both selection mechanisms are reset for them.
            _ = GrdvSmAutoMatchStudents.ClearSelectedItems();
            _ = GrdvNewApplications.ClearSelectedItems();
            _ = GrdvExistingApplications.ClearSelectedItems();
            _ = GrdvExistingStudents.ClearSelectedItems();
            _ = GrdvContactsMatching.ClearSelectedItems();
            GrdvNewApplications.DeselectAll();
            GrdvContactsMatching.DeselectAll();
            GrdvAddresses.DeselectAll();

            _selectedNewApplicationSyncFields = new List<SyncField>();
            _selectedExistingApplicationSyncFields = new List<SyncField>();
            _selectedExistingStudentSyncFields = new List<SyncField>();

            _oldSelectedNewApplicationSyncFields = new List<SyncField>();
            _oldSelectedExistingApplicationSyncFields = new List<SyncField>();
            _oldSelectedExistingStudentSyncFields = new List<SyncField>();

            // Students matching is reset only in this full reset; ResetCategorizedSteps leaves it
            // as it is.
            ResetStudentsMatching();

            TxtNewApplicationsFilter.Text = string.Empty;
            TxtExistingApplicationsFilter.Text = string.Empty;
            TxtExistingStudentsFilter.Text = string.Empty;

            ImportApplicationsViewModel.ReloadSyncGroups();
            // Passes false, while ResetCategorizedSteps passes true to the same call.
            ImportApplicationsViewModel.ClearDataSource(false);
            ImportApplicationsViewModel.ResetSummaryStatus();

            UpdateAllFieldsUI(BdrNewApplicationsAllFields, false);
            UpdateAllFieldsUI(BdrExistingApplicationsAllFields, false);
            UpdateAllFieldsUI(BdrExistingStudentsAllFields, false);

            CtrlNewApplicationsNoData.Hide();
            CtrlExistingApplicationsNoData.Hide();
            CtrlExistingStudentsNoData.Hide();
            CtrlContactsMatchingNoData.Hide();
            CtrlAddressesNoData.Hide();

            // The import type goes back to new applications before UpdateAllFieldStatus is called.
            _currentImportType = ImportType.NewApplications;
            UpdateAllFieldStatus();
        }

        /// <summary>
        /// Marks the six steps from new applications through import as neither done nor skipped,
        /// and unloads the students matching step. Steps before new applications are not touched.
        /// Passing false makes the call do nothing.
        /// </summary>
        private void DisableCategorizedSteps(bool isUpdated = true)
        {
            if (!isUpdated)
            {
                return;
            }

            _isStudentsMatchingStepLoaded = false;
            // Both arrays are indexed by the stepper control's position from GetStepIndex;
            // UpdateStepStatus below refreshes the stepper from them.
            _skipStepStatus[GetStepIndex(StpNewApplications)] = false;
            _skipStepStatus[GetStepIndex(StpExistingApplications)] = false;
            _skipStepStatus[GetStepIndex(StpExistingStudents)] = false;
            _skipStepStatus[GetStepIndex(StpContactsMatching)] = false;
            _skipStepStatus[GetStepIndex(StpAddresses)] = false;
            _skipStepStatus[GetStepIndex(StpImport)] = false;
            _stepStatus[GetStepIndex(StpNewApplications)] = false;
            _stepStatus[GetStepIndex(StpExistingApplications)] = false;
            _stepStatus[GetStepIndex(StpExistingStudents)] = false;
            _stepStatus[GetStepIndex(StpContactsMatching)] = false;
            _stepStatus[GetStepIndex(StpAddresses)] = false;
            _stepStatus[GetStepIndex(StpImport)] = false;

            UpdateStepStatus();
        }

        /// <summary>
        /// A narrower reset than ResetPageStatus that keeps student categorization and the students
        /// matching state, app tracking, button states, the students grid, the students matching
        /// survey and auto-match flags, and the selected matching option. It also leaves the forms
        /// step and its status in place, while clearing the same six later steps as
        /// DisableCategorizedSteps.
        /// </summary>
        private void ResetCategorizedSteps()
        {
            _isContactsCategorized = false;
            _isStudentsMatchingStepLoaded = false;
            _isExistingApplicationsStepLoaded = false;
            _isExistingStudentsStepLoaded = false;
            _isNewApplicationsAnimated = false;
            _isExistingApplicationsAnimated = false;
            _isExistingStudentsAnimated = false;
            _isContactsMatchingAnimated = false;
            _isAddressesAnimated = false;
            _isNewApplicationSyncFieldsVisible = false;
            _isExistingApplicationSyncFieldsVisible = false;
            _isExistingStudentSyncFieldsVisible = false;
            _isAllFieldClicking = false;
            _isHyperlinkClicking = false;
            _needReloadContacts = true;
            _needReloadAddresses = true;
            _rightClickedRow = null;
            _isRightClickedRowSelected = false;
            _skipStepStatus[GetStepIndex(StpNewApplications)] = false;
            _skipStepStatus[GetStepIndex(StpExistingApplications)] = false;
            _skipStepStatus[GetStepIndex(StpExistingStudents)] = false;
            _skipStepStatus[GetStepIndex(StpContactsMatching)] = false;
            _skipStepStatus[GetStepIndex(StpAddresses)] = false;
            _skipStepStatus[GetStepIndex(StpImport)] = false;
            _stepStatus[GetStepIndex(StpNewApplications)] = false;
            _stepStatus[GetStepIndex(StpExistingApplications)] = false;
            _stepStatus[GetStepIndex(StpExistingStudents)] = false;
            _stepStatus[GetStepIndex(StpContactsMatching)] = false;
            _stepStatus[GetStepIndex(StpAddresses)] = false;
            _stepStatus[GetStepIndex(StpImport)] = false;

            UpdateStepStatus();
            // Registration details are reinitialised, but the general step status is not, so
            // earlier steps keep their completion.
            InitRegistrationDetailsStatus();

            RbtnNewApplicationList.Check();
            RbtnExistingApplicationList.Check();
            RbtnExistingStudentList.Check();

            GrdvNewApplications.OnClearFilters();
            GrdvExistingApplications.OnClearFilters();
            GrdvExistingStudents.OnClearFilters();
            GrdvContactsMatching.OnClearFilters();

            SpnNoApplicationFormData.Hide();
            SpnSimsDatabaseTimeout.Hide();
            SpnInvalidApplicationFormData.Hide();

            BdrStudentsNotFound.Hide();
            BdrExistingApplicationsNotFound.Hide();
            BdrExistingStudentsNotFound.Hide();

            // Only the existing-application and existing-student grids lose their stored
            // selections; new applications and contacts get only DeselectAll, and the students and
            // auto-match grids are not touched.
            _ = GrdvExistingApplications.ClearSelectedItems();
            _ = GrdvExistingStudents.ClearSelectedItems();

            GrdvNewApplications.DeselectAll();
            GrdvContactsMatching.DeselectAll();
            GrdvAddresses.DeselectAll();

            _selectedNewApplicationSyncFields = new List<SyncField>();
            _selectedExistingApplicationSyncFields = new List<SyncField>();
            _selectedExistingStudentSyncFields = new List<SyncField>();

            _oldSelectedNewApplicationSyncFields = new List<SyncField>();
            _oldSelectedExistingApplicationSyncFields = new List<SyncField>();
            _oldSelectedExistingStudentSyncFields = new List<SyncField>();

            TxtNewApplicationsFilter.Text = string.Empty;
            TxtExistingApplicationsFilter.Text = string.Empty;
            TxtExistingStudentsFilter.Text = string.Empty;

            ImportApplicationsViewModel.ReloadSyncGroups();
            // Passes true here, unlike the full reset, which passes false.
            ImportApplicationsViewModel.ClearDataSource(true);
            ImportApplicationsViewModel.ResetSummaryStatus();

            UpdateAllFieldsUI(BdrNewApplicationsAllFields, false);
            UpdateAllFieldsUI(BdrExistingApplicationsAllFields, false);
            UpdateAllFieldsUI(BdrExistingStudentsAllFields, false);

            CtrlNewApplicationsNoData.Hide();
            CtrlExistingApplicationsNoData.Hide();
            CtrlExistingStudentsNoData.Hide();
            CtrlContactsMatchingNoData.Hide();
            CtrlAddressesNoData.Hide();

            // As in the full reset, the import type is set back before UpdateAllFieldStatus is
            // called.
            _currentImportType = ImportType.NewApplications;
            UpdateAllFieldStatus();
        }

        #endregion
    }
}
