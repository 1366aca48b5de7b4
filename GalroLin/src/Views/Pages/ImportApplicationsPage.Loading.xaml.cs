/*
 * Drives the import applications page through refresh, per-form student loading, stepper state,
 * re-matching of selected students and the final import. Refresh either starts the first load or
 * resets the page and revalidates the database and forms. ReloadSelectedStudents runs the view
 * model's search, validation, unlinked and linking calls in sequence on worker threads, then sets
 * the matching radio buttons and which steps are skipped. ImportApplications fills registration
 * details, hands the collected students to a modal process page, then resets the page and may
 * reselect the form for reimport. These methods share the step dictionaries, the student selection
 * lists, _currentFormId and the refresh and categorisation flags.
 */
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Settings.SimsAppSettings;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using Environment = System.Environment;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using static Common.Shared.SharedEnums;
using static GalroLin.Helpers.Enums;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Views.Pages
{
    public partial class ImportApplicationsPage
    {
        #region Page Loading

        /// <summary>
        /// Returns false both when it only starts the first LoadData and when a validation fails,
        /// so a false result alone does not tell the caller which case happened.
        /// </summary>
        public async Task<bool> Refresh()
        {
            if (!_isDataLoaded)
            {
                App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
                await ThreadHelpers.Sleep();

                LoadData();
                return false;
            }

            // _isRefreshing is set before any work starts and cleared on both the failure and
            // success exits below.
            _isRefreshing = true;
            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data");
            BdrMainOverlay.Show();
            await ThreadHelpers.Sleep(1.Seconds());
            // The reset and validation run through Dispatcher.Invoke because they touch controls;
            // the task returned by the async lambda is awaited, so the wait covers all of it.
            var isRefreshed = await Task.Run(() =>
            {
                return Dispatcher.Invoke<Task<bool>>(async () =>
                {
                    ResetPageStatus();
                    ImportApplicationsViewModel.ReloadApplicationForms();

                    // The database timeout check runs before form validation, and the first
                    // failure returns at once, so the selection and grid resets below happen only
                    // when both checks pass.
                    if (!await ValidateSimsDatabaseTimeout())
                    {
                        return false;
                    }

                    if (!await ValidateApplicationForms())
                    {
                        return false;
                    }

                    // Clearing the selected index deselects any form; the Any guard is needed
                    // because First throws on an empty collection.
                    LsbForms.SelectedIndex = -1;
                    if (ImportApplicationsViewModel.ApplicationForms.Any())
                    {
                        LsbForms.ScrollIntoView(ImportApplicationsViewModel.ApplicationForms.First());
                    }

                    SpnNoStudentData.Hide();
                    BdrDuplicateStudentsWarning.Hide();
                    SpnInstructions.Show();
                    BdrFormOverlay.Show();
                    GrdvStudents.OnClearFilters();
                    GrdvStudents.SelectedItem = null;
                    GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
                    // New instances are assigned rather than clearing the old ones, so anything
                    // still holding the earlier collections keeps its old items.
                    _selectedStudents = new ObservableCollection<Student>();
                    _selectedStudentsWithContactData = new List<Student>();
                    _importStudents = new List<Student>();
                    return true;
                });
            });

            if (!isRefreshed)
            {
                _isRefreshing = false;
                return false;
            }

            // The success path waits another second before it hides the overlay and loading
            // indicator and shows the notification.
            await ThreadHelpers.Sleep(1.Seconds());

            _isRefreshing = false;
            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
            NotificationHelpers.ShowNotification("Import Applications", "Refresh successfully");

            return true;
        }

        #endregion Page Loading

        #region Steppers

        /// <summary>
        /// Builds the two dictionaries keyed by each stepper's position in the order ChildrenOfType
        /// finds them: only index 0 starts reached and none is skipped, so five steppers give
        /// {0:true,1:false,2:false,3:false,4:false}. Both dictionaries must exist before
        /// UpdateStepStatus runs.
        /// </summary>
        private void InitStepStatus()
        {
            Log.Event("Initialize step status");
            var allSteppers = GrdSteppers.ChildrenOfType<Stepper>().ToList();
            _stepStatus = new Dictionary<int, bool>();
            _skipStepStatus = new Dictionary<int, bool>();
            for (var i = 0; i < allSteppers.Count; i++)
            {
                _stepStatus.Add(i, i == 0);
                _skipStepStatus.Add(i, false);
            }

            UpdateStepStatus();
        }

        private void UpdateStepStatus()
        {
            Log.Event("Update step status");
            var allSteppers = GrdSteppers.ChildrenOfType<Stepper>().ToList();
            for (var i = 0; i < allSteppers.Count; i++)
            {
                // A stepper is enabled only when it is reached and not skipped, so a reached but
                // skipped step stays disabled. The Dictionary indexer throws if there are now more
                // steppers than when InitStepStatus ran.
                allSteppers[i].IsEnabled = !_skipStepStatus[i] && _stepStatus[i];
            }
        }

        #endregion Steppers

        #region Register Details

        /// <summary>
        /// Clears all three registration selections and leaves the admission group box disabled.
        /// </summary>
        private void InitRegistrationDetailsStatus()
        {
            Log.Event("Initialize registration details status");
            CboIntakeGroups.SelectedIndex = -1;
            CboAdmissionGroups.SelectedIndex = -1;
            CboAdmissionGroups.Disable();
            CboYearTaughtIns.SelectedIndex = -1;
        }

        #endregion Register Details

        #region Data Loading

        /// <summary>
        /// Loads the form's students on a worker thread, then shows one of three states: a no-data
        /// message with the overlay, a duplicate warning with the overlay, or the grid with no
        /// overlay.
        /// </summary>
        private async Task LoadStudentData(ApplicationForm form)
        {
            Log.Event("Loading student data");
            await Task.Run(() =>
            {
                ImportApplicationsViewModel.LoadStudents(form, StudentApiCategory.ImportApplications);
            });

            SpnInstructions.Hide();
            SpnNoStudentData.Hide();
            BdrDuplicateStudentsWarning.Hide();
            // The duplicate count is read from the form found by _currentFormId, not from the form
            // argument used for loading; if no form is found, the no-duplicates branch applies.
            var selectedForm = ImportApplicationsViewModel.GetApplicationForm(_currentFormId);
            if (ImportApplicationsViewModel.Students.IsEmpty())
            {
                SpnNoStudentData.Show();
                BdrFormOverlay.Show();
            }
            else if (selectedForm is not null && selectedForm.DuplicateStudentsCount.ToInt() > 0)
            {
                // For example, a DuplicateStudentsCount of 3 converts to 3 through ToInt, which is
                // greater than 0, so the warning and overlay are shown.
                BdrDuplicateStudentsWarning.Show();
                BdrFormOverlay.Show();
            }
            else
            {
                SpnNoStudentData.Hide();
                BdrDuplicateStudentsWarning.Hide();
                BdrFormOverlay.Hide();
            }

            Log.Event("Loaded student data");
        }

        #endregion Data Loading

        #region Timers

        private void InitTimers()
        {
            Log.Event("Initializing timers");
            // Any earlier timer is stopped before it is replaced, so only the new timer keeps
            // ticking.
            _loadingTimer?.Stop();
            // A DispatcherTimer raises Tick on the UI thread at Background priority, once a
            // second, so LoadingTimer_OnTick can update controls directly.
            _loadingTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = 1.Seconds(),
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion Timers

        #region Reload Students

        /// <summary>
        /// Returns true on success, false when the user declines or any matching step fails, and
        /// null when an exception escapes.
        /// </summary>
        private async Task<bool?> ReloadSelectedStudents()
        {
            Log.Event("Reloading selected students");
            if (_isStudentsCategorized)
            {
                var reloadConfirmDialog = new ConfirmDialog("Do you want to reload students for importing?");
                reloadConfirmDialog.ShowModal();
                // Declining returns false before anything on the page is changed; the question is
                // only asked once students have already been categorised.
                var result = reloadConfirmDialog.GetResult().ToBoolean();
                if (!result)
                {
                    return false;
                }
            }

            try
            {
                App.MainWindow.OvcLoading.ShowLoading("Reloading the selected students");
                await ThreadHelpers.Sleep(200.Milliseconds());
                ResetPageStatus(false);
                var result = false;
                var isExceededLimit = false;
                var unlinkedStudents = new List<Student>();
                var linkedStudents = new List<SimsMatchingPerson>();

                // The low-memory dialog only warns, and the reload continues afterwards.
                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                {
                    new LowComputerMemoryWarningDialog().ShowModal();
                }

                // result is captured by the lambda, set on the worker thread and read only after
                // the await has finished.
                await Task.Run(() =>
                {
                    result = ImportApplicationsViewModel.StudentSearchingMatching(includeNoUpnStudents: false, applicationIds: null);
                });

                await ThreadHelpers.Sleep(200.Milliseconds());
                if (!result)
                {
                    Log.Event(ImportApplicationsViewModel.ErrorMessage, LogLevel.Error);
                    App.MainWindow.OvcLoading.UpdateMessage(ImportApplicationsViewModel.ErrorMessage, MessageType.Error);
                    await ThreadHelpers.Sleep(1.Seconds());
                    new ErrorDialog(ImportApplicationsViewModel.ErrorMessage, "ERROR", "TRY AGAIN").ShowModal();
                    LsbForms.SelectedIndex = -1;
                    ResetPageStatus();
                    SpnNoStudentData.Hide();
                    BdrDuplicateStudentsWarning.Hide();
                    SpnInstructions.Show();
                    BdrFormOverlay.Show();
                    return false;
                }

                // Only runs when invalid linked students exist. A ValidateSimsDatabase failure
                // exits with just the loading hidden and Next enabled; otherwise the result of
                // ViewInvalidLinkedStudent is what the shared check below tests. With no invalid
                // linked students, result still holds the successful search value.
                if (ImportApplicationsViewModel.InvalidLinkedStudents.Any())
                {
                    await Task.Run(() =>
                    {
                        result = ImportApplicationsViewModel.ValidateSimsDatabase();
                    });

                    if (!result)
                    {
                        App.MainWindow.OvcLoading.HideLoading();
                        BtnNext.Enable();
                        return false;
                    }

                    await Task.Run(() =>
                    {
                        result = ImportApplicationsViewModel.ViewInvalidLinkedStudent(false);
                    });
                }

                if (!result)
                {
                    Log.Event(ImportApplicationsViewModel.ErrorMessage, LogLevel.Error);
                    App.MainWindow.OvcLoading.UpdateMessage(ImportApplicationsViewModel.ErrorMessage, MessageType.Error);
                    await ThreadHelpers.Sleep(1.Seconds());
                    new ErrorDialog(ImportApplicationsViewModel.ErrorMessage, "ERROR", "TRY AGAIN").ShowModal();
                    LsbForms.SelectedIndex = -1;
                    ResetPageStatus();
                    SpnNoStudentData.Hide();
                    BdrDuplicateStudentsWarning.Hide();
                    SpnInstructions.Show();
                    BdrFormOverlay.Show();
                    return false;
                }

                unlinkedStudents = new List<Student>();
                await Task.Run(() =>
                {
                    result = ImportApplicationsViewModel.ViewUnlinkedStudents(out isExceededLimit, unlinkedStudents);
                });

                // This failure, and the too-many-mismatch case below, only hide the loading and
                // re-enable Next. Unlike the search and linking failures, they show no error
                // dialog and leave the form selection in place.
                if (!result)
                {
                    App.MainWindow.OvcLoading.HideLoading();
                    BtnNext.Enable();
                    return false;
                }

                if (isExceededLimit)
                {
                    Log.Event($"There are too many mismatch applicants: {ImportApplicationsViewModel.MismatchingStudents.Count}", LogLevel.Warning);
                    App.MainWindow.OvcLoading.HideLoading();
                    BtnNext.Enable();
                    return false;
                }

                await Task.Run(() =>
                {
                    result = ImportApplicationsViewModel.LinkingExistingStudents(out linkedStudents);
                });

                // A linking failure takes the same error path as a failed search: log it, show the
                // error in the loading overlay, show a dialog, then reset the form list and page
                // panels.
                if (!result)
                {
                    Log.Event(ImportApplicationsViewModel.ErrorMessage, LogLevel.Error);
                    App.MainWindow.OvcLoading.UpdateMessage(ImportApplicationsViewModel.ErrorMessage, MessageType.Error);
                    await ThreadHelpers.Sleep(1.Seconds());
                    new ErrorDialog(ImportApplicationsViewModel.ErrorMessage, "ERROR", "TRY AGAIN").ShowModal();
                    LsbForms.SelectedIndex = -1;
                    ResetPageStatus();
                    SpnNoStudentData.Hide();
                    BdrDuplicateStudentsWarning.Hide();
                    SpnInstructions.Show();
                    BdrFormOverlay.Show();
                    return false;
                }

                // Control changes go through Dispatcher.Invoke, while the skip flags are written
                // from the worker thread after Invoke returns.
                await Task.Run(() =>
                {
                    _currentMatchingStudentIndex = 0;
                    Dispatcher.Invoke(() =>
                    {
                        CheckReloadSteps(true);

                        // Matching steps
                        RbtnSmAutoMatch.IsEnabled = ImportApplicationsViewModel.AutoMatchingStudents.Any();
                        RbtnSmManualMatch.Disable();
                        // Manual matching is checked only when there are no auto matches but some
                        // manual ones. In every other case, including when both lists are empty,
                        // the auto option is checked and the count text is set, for example 1
                        // gives "1 student" and 4 gives "4 students".
                        if (!ImportApplicationsViewModel.AutoMatchingStudents.Any() &&
                            ImportApplicationsViewModel.ManualMatchingStudents.Any())
                        {
                            RbtnSmManualMatch.Enable();
                            RbtnSmManualMatch.Check();
                        }
                        else
                        {
                            var totalAutoMatchingStudents = ImportApplicationsViewModel.AutoMatchingStudents.Count;
                            RbtnSmAutoMatch.Check();
                            TxblSmTotalAutoMatchStudents.Text = totalAutoMatchingStudents == 1 ? "1 student" : $"{totalAutoMatchingStudents} students";
                        }
                    });

                    // Applications steps
                    _skipStepStatus[GetStepIndex(StpStudentsMatching)] = !ImportApplicationsViewModel.AutoMatchingStudents.Any() && !ImportApplicationsViewModel.ManualMatchingStudents.Any();
                    // Each step is skipped when its list is empty. Contacts matching is skipped
                    // only when contacts are already categorised, no contact reload is pending and
                    // there are no matching contacts.
                    _skipStepStatus[GetStepIndex(StpNewApplications)] = !ImportApplicationsViewModel.NewApplications.Any();
                    _skipStepStatus[GetStepIndex(StpExistingApplications)] = !ImportApplicationsViewModel.ExistingApplications.Any();
                    _skipStepStatus[GetStepIndex(StpExistingStudents)] = !ImportApplicationsViewModel.ExistingStudents.Any();
                    _skipStepStatus[GetStepIndex(StpContactsMatching)] = _isContactsCategorized && !_needReloadContacts && !ImportApplicationsViewModel.MatchingContacts.Any();
                });

                App.MainWindow.OvcLoading.HideLoading();
                Log.Event("Reloaded selected students");
                return true;
            }
            catch (Exception e)
            {
                // Any exception hides the loading and returns null; page resets already done
                // before the failure are not undone.
                await ThreadHelpers.Sleep(200.Milliseconds());
                App.MainWindow.OvcLoading.HideLoading();
                Log.Event("Cannot reload selected students", e, LogLevel.Error);
                return null;
            }
        }

        #endregion Reload Students

        #region Import Applications

        private async void ImportApplications()
        {
            IntakeGroup registrationIntakeGroup = null;
            AdmissionGroup registrationAdmissionGroup = null;
            NationalCurriculumYear registrationYearTaughtIn = null;
            // A failed cast is logged and leaves that variable, and any later ones, null. The null
            // check below then applies, but only when new applications are selected.
            try
            {
                registrationIntakeGroup = (IntakeGroup)CboIntakeGroups.SelectedItem;
                registrationAdmissionGroup = (AdmissionGroup)CboAdmissionGroups.SelectedItem;
                registrationYearTaughtIn = (NationalCurriculumYear)CboYearTaughtIns.SelectedItem;
            }
            catch (Exception e)
            {
                Log.Event("Cannot convert Registration Details information", e, LogLevel.Error);
            }

            var selectedNewApplications = GrdvNewApplications.PersistentSelectedItems();
            if (selectedNewApplications.IsNotEmpty())
            {
                if (registrationIntakeGroup is null || registrationAdmissionGroup is null || registrationYearTaughtIn is null)
                {
                    SnbImportApplications.ShowMessage("Cannot find registration details. Please check again", MessageType.Error);
                    StpNewApplications.Check();
                    RbtnNewApplicationList.Check();
                    return;
                }

                // Registration details are copied onto every new application in the view model,
                // not only the selected ones, and each is marked as having its invalid data
                // confirmed.
                foreach (var application in ImportApplicationsViewModel.NewApplications)
                {
                    application.AssignedIntakeGroup = registrationIntakeGroup.Name;
                    application.AssignedAdmissionGroup = registrationAdmissionGroup.Name;
                    application.AssignedYearTaughtIn = registrationYearTaughtIn.Description;
                    application.IsInvalidDataConfirmed = true;
                }
            }

            BdrMainOverlay.Show();
            App.MainWindow.OvcLoading.ShowLoading("Starting import Applications process");
            App.AppTracking.IsImportingApplications = true;
            // PrepareImportData runs before the process page is built, because the page receives
            // _importStudents and the selected sync fields.
            PrepareImportData();

            Log.Event($"Import applications with Application form: '{App.AppTracking.CurrentApplicationForm}'");
            var selectedApplicationForm = ImportApplicationsViewModel.GetApplicationForm(_currentFormId);
            var importApplicationsProcessPage = new ImportApplicationsProcessPage(selectedApplicationForm, _importStudents, ImportApplicationsViewModel.SimsApplications,
                                                                                  _selectedNewApplicationSyncFields, _selectedExistingApplicationSyncFields,
                                                                                  _selectedExistingStudentSyncFields, ImportApplicationsViewModel.CohabitPeople.ToList());
            // ShowModal blocks, so the reimport IDs are read only after the process page closes;
            // students with blank IDs are dropped from that list.
            importApplicationsProcessPage.ShowModal();
            var reimportStudentIds = importApplicationsProcessPage.ReimportStudents
                                       .Where(s => s.GalroLinId.IsNotNullOrWhiteSpace())
                                       .Select(s => s.GalroLinId)
                                       .ToList();

            // Finalise import applications process
            LoadingHelpers.SwitchMode(LoadingMode.Loading);
            App.MainWindow.OvcLoading.ShowLoading("Finalising import Applications process");
            await ThreadHelpers.Sleep();
            // The current form ID is cleared and the form list reloaded before the page is reset
            // for the next run.
            _currentFormId = string.Empty;
            ResetPageStatus(true);
            ImportApplicationsViewModel.ReloadApplicationForms();
            // The form selection is cleared only when there is nothing to reimport; otherwise it
            // is set again at the end.
            if (reimportStudentIds.IsEmpty())
            {
                LsbForms.SelectedIndex = -1;
            }

            SpnNoStudentData.Hide();
            BdrDuplicateStudentsWarning.Hide();
            SpnInstructions.Show();
            BdrFormOverlay.Show();
            BtnBack.Disable();
            BtnNext.Disable();

            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            _selectedStudents = new ObservableCollection<Student>();
            _selectedStudentsWithContactData = new List<Student>();
            _importStudents = new List<Student>();

            if (App.MainWindow.CheckSimsDllFileVersions())
            {
                var schoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
                if (schoolSetting is not null)
                {
                    // Feedback is requested when the active school setting has no referral time or
                    // one at least 90 days old. For example, a referral 100 days ago shows the
                    // dialog, and one 30 days ago does not.
                    if (schoolSetting.LastReferralTime is null || schoolSetting.LastReferralTime <= DateTime.Now.Subtract(90.Days()))
                    {
                        new ShareFeedbackDialog(false).ShowModal();
                    }
                }
            }

            // The form is looked up by GalroLinId in the reloaded list rather than reusing the
            // earlier instance. The early exit tests ReimportStudents itself, so reimport students
            // with no IDs still reach the reselect step with an empty ID list.
            var importApplicationForm = ImportApplicationsViewModel.ApplicationForms.FirstOrDefault(f => f.GalroLinId == selectedApplicationForm.GalroLinId);
            if (importApplicationsProcessPage.ReimportStudents.IsEmpty() || importApplicationForm is null)
            {
                BdrMainOverlay.Hide();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            // The session IDs are replaced before the form is selected again, so they are already
            // set when the selection changes. On this path the overlay and loading indicator are
            // left showing by this method.
            Session.SelectedStudentIds.Clear();
            Session.SelectedStudentIds.AddRange(reimportStudentIds);
            LsbForms.SelectedItem = importApplicationForm;
        }

        #endregion Import Applications
    }
}
