/*
 * Event handlers for the import-applications page: they react to grid selection, load and
 * visibility changes, move between wizard steps, drive the one-by-one manual student matching,
 * resolve contact matches through a modal dialog, clear filters and jump straight to a step. The
 * handlers share page state: _currentStepIndex and _skipStepStatus for the stepper, the
 * _is…SyncFieldsVisible flags for the inner views, and _currentMatchingStudentIndex as the cursor
 * into ImportApplicationsViewModel.ManualMatchingStudents. Confirm and Previous move that cursor,
 * keep it inside the list and then call LoadStudentsMatching to redraw the current entry.
 * Summaries and progress text are rebuilt from the view model's collections after each change.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;
using ContactsMatchingOptions = GalroLin.Helpers.Enums.ContactsMatchingOptions;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Stretch = System.Windows.Media.Stretch;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
	public partial class ImportApplicationsPage
	{
        #region Events

        /// <summary>
        /// Rebuilds the existing-students summary chart whenever the grid selection changes, with
        /// one slice for students to update and one for students to skip.
        /// </summary>
        private async void GrdvExistingStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sender is not RadGridView grdvExistingStudents)
            {
                return;
            }

            // The handler yields for 100 ms before reading the selection, so the rest of the work
            // runs after the event itself has returned.
            await ThreadHelpers.Sleep(100.Milliseconds());
            _isExistingStudentsAnimated = false;

            // Multiplying by 1f makes the total a float, so the percentage divisions below are
            // floating point; with integers, 3 selected of 10 would give 3 / 10 * 100 = 0 instead
            // of 30.
            float totalItems = ImportApplicationsViewModel.ExistingStudents.Count * 1f;
            // The persistent selection is cast to Student, so every selected item must be a
            // Student or the cast throws.
            List<Student> selectedExistingStudents = grdvExistingStudents.PersistentSelectedItems().Cast<Student>().ToList();

            // Update IUI
            UpdateAllFieldsUI(BdrAllExistingStudents, grdvExistingStudents.IsSelectAll());
            // The selected count is passed as text, e.g. "3".
            UpdateSelectedContent(grdvExistingStudents, grdvExistingStudents.PersistentSelectedItems().Count.ToString());
            CheckReloadSteps();

            // Hide change if none student is selected
            RbtnExistingStudentSyncFields.Visibility = selectedExistingStudents.Any().ToVisibility(false);

            // Update Summary
            ImportApplicationsViewModel.ExistingStudentsSummary = new ObservableCollection<ChartItem>
            {
                new ChartItem
                {
                    // The two slices always add up to the whole list: with 10 students and 3
                    // selected, Update = 3 (30%) and Skip = 7 (70%).
                    Label = "Update student".Pluralize(),
                    Value = selectedExistingStudents.Count,
                    Percentage = selectedExistingStudents.Count / totalItems * 100,
                    Color = SharedConstants.COLOR_CHART_PINK
                },
                new ChartItem
                {
                    Label = "Skip student".Pluralize(),
                    Value = totalItems - selectedExistingStudents.Count,
                    Percentage = (totalItems - selectedExistingStudents.Count) / totalItems * 100,
                    Color = SharedConstants.COLOR_CHART_GRAY
                }
            };
        }

        /// <summary>
        /// After the contacts grid loads its data, the header shows the item count and the selected
        /// text is cleared.
        /// </summary>
        private void GrdvContactsMatching_OnDataLoaded(object sender, EventArgs e)
        {
            if (sender is not RadGridView grdvContactsMatching)
            {
                return;
            }

            Log.Event("GridView ContactsMatching is OnLoaded");

            UpdateTotalContent(grdvContactsMatching, grdvContactsMatching.Items.Count.ToString());
            UpdateSelectedContent(grdvContactsMatching, "");
        }

        /// <summary>
        /// Runs on every visibility change, both shown and hidden, and awaits the extra grid UI
        /// with its search watermark.
        /// </summary>
        private async void GrdvContactsMatching_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView grdvContactsMatching)
            {
                return;
            }

            await LoadExtraUI(grdvContactsMatching, watermarkContent: "Search contacts");
        }

        /// <summary>
        /// Both address grids update the same addresses summary; a grid whose DataContext is not a
        /// MatchingAddress is ignored.
        /// </summary>
        private void GrdvGalroLinAddresses_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not RadGridView grdvGalroLinAddresses)
            {
                return;
            }

            // Skip if no data
            if (grdvGalroLinAddresses.DataContext is not MatchingAddress)
            {
                return;
            }

            Log.Event("GridView GalroLinAddresses is OnLoaded");

            ImportApplicationsViewModel.UpdateAddressesSummary();
        }

        /// <summary>
        /// Mirrors the GalroLin addresses handler for the SIMS side, so the summary is refreshed
        /// whichever grid loads last.
        /// </summary>
        private void GrdvSimsAddresses_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not RadGridView grdvSimsAddresses)
            {
                return;
            }

            // Skip if no data
            if (grdvSimsAddresses.DataContext is not MatchingAddress)
            {
                return;
            }

            Log.Event("GridView SimsAddresses is OnLoaded");
            
            ImportApplicationsViewModel.UpdateAddressesSummary();
        }


        private void BtnBack_OnClick(object sender, RoutedEventArgs e)
        {
            // Step 0 is the first step, so Back does nothing there.
            if (_currentStepIndex <= 0)
            {
                return;
            }
            
            Log.Event("Button Back is OnClick");

            // Calculate previous step index
            int previousStepIndex = _currentStepIndex - 1;
            // Walks back over steps flagged in _skipStepStatus, stopping at the first one that is
            // not skipped. Example: at step 4 with step 3 skipped and step 2 not, the index goes 3
            // → 2 and the loop breaks, giving 2. The loop never tests index 0, so the first step
            // is reached even if it is flagged.
            for (int i = _currentStepIndex - 1; i > 0; i--)
            {
                if (!_skipStepStatus[i])
                {
                    break;
                }

                previousStepIndex--;
            }

            // Get previous Stepper
            if (GrdSteppers.Children[previousStepIndex] is not Stepper previousStepper)
            {
                // Stops when the child at that index is not a Stepper, before the button is
                // blocked.
                return;
            }

            // Set flag button click FALSE after 500 ms
            BtnBack.IsHitTestVisible = false;
            // Blocks further Back clicks for 500 ms. System.Timers.Timer raises Elapsed on a pool
            // thread, so the re-enable is sent back through the Dispatcher; disposing the timer
            // inside the callback stops it from firing again, since it repeats by default.
            System.Timers.Timer clickTimer = new(500);
            clickTimer.Elapsed += (_, _) => Dispatcher.Invoke(() =>
            {
                BtnBack.IsHitTestVisible = true;
                clickTimer.Dispose();
            });
            clickTimer.Start();

            // On steps 1–4, Back first unwinds the step's inner view (auto-match option or
            // sync-fields view) and moves to the previous step only when there is nothing left to
            // unwind.
            switch (_currentStepIndex)
            {
                // On step 1, if auto-match is enabled but not selected, Back only selects it and
                // stays on the step.
                case 1:
                    // Check Stepper New Students step
                    if (!RbtnSmAutoMatch.IsChecked.ToBoolean() && RbtnSmAutoMatch.IsEnabled)
                    {
                        RbtnSmAutoMatch.Check();
                        break;
                    }

                    // Checking Stepper
                    previousStepper.Check();
                    break;
                // For steps 2–4, Back moves to the previous stepper only when the sync-fields view
                // is hidden; otherwise it returns to the categorized list.
                case 2:
                    // Check Stepper New Applications step
                    if (!_isNewApplicationSyncFieldsVisible)
                    {
                        // Checking Stepper
                        previousStepper.Check();
                        break;
                    }

                    // Back to Categorized list
                    RbtnNewApplicationList.Check();
                    break;
                case 3:
                    // Check Stepper Existing Applications step
                    if (!_isExistingApplicationSyncFieldsVisible)
                    {
                        // Checking Stepper
                        previousStepper.Check();
                        break;
                    }

                    // Back to Categorized list
                    RbtnExistingApplicationList.Check();
                    break;
                case 4:
                    // Check Stepper Existing Students step
                    if (!_isExistingStudentSyncFieldsVisible)
                    {
                        // Checking Stepper
                        previousStepper.Check();
                        break;
                    }

                    // Back to Categorized list
                    RbtnExistingStudentList.Check();
                    break;
                default:
                    // Checking Stepper
                    previousStepper.Check();
                    break;
            }
        }

        /// <summary>
        /// A null result from GoToNextStep marks the routed click as handled.
        /// </summary>
        private async void BtnNext_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Next is OnClick");

            // Navigate to next step
            if (await GoToNextStep() == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Confirms the matching choice for the current manual-matching entry and advances the
        /// cursor. Both buttons are disabled on entry; the finally block hides the loading overlay
        /// and re-enables them on every exit path, including the early returns.
        /// </summary>
        private async void BtnSmConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Event("Button SmConfirm is OnClick");

                BtnSmConfirm.Disable();
                BtnSmPrevious.Disable();

                // A negative cursor means there is no current entry to confirm.
                if (_currentMatchingStudentIndex < 0)
                {
                    return;
                }
                
                // Skip if current index has no data
                SimsMatchingPerson currentMatchingStudent = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];
                // A null entry and an entry without an GalroLinStudent are handled the same
                // way: nothing is confirmed.
                if (currentMatchingStudent?.GalroLinStudent == null)
                {
                    // A null entry and one without a GalroLin student both exit here, and the
                    // finally block re-enables the buttons.
                    return;
                }

                // Validate
                if (currentMatchingStudent.StudentsMatchingOption == StudentsMatchingOptions.None)
                {
                    // An entry with no option chosen is not confirmed; the user only gets a
                    // snackbar message.
                    SnbImportApplications.ShowMessage("Please select an option to continue");
                    return;
                }

                // GalroLin Student
                Student currentGalroLinStudent = currentMatchingStudent.GalroLinStudent;

                // Get confirmation Message
                string message;
                // Builds the log line for the chosen option. ManualMatch names the manually picked
                // SIMS person and uses its own internal-student flag, not the entry's.
                switch (currentMatchingStudent.StudentsMatchingOption)
                {
                    case StudentsMatchingOptions.BestMatch:
                        message = $"Confirmed matching A+ student '{currentGalroLinStudent.FullName}' to SIMS {(currentMatchingStudent.IsInternalStudent ? "student" : "application")} {$"'{currentMatchingStudent.FullName}' with option {currentMatchingStudent.StudentsMatchingOption}"}";
                        break;
                    case StudentsMatchingOptions.ManualMatch:
                        SimsMatchingPerson modalStudent = currentMatchingStudent.ManualMatchSimsPerson;
                        message = $"Confirmed matching A+ student '{currentGalroLinStudent.FullName}' to SIMS {(modalStudent.IsInternalStudent ? "student" : "application")} {$"'{modalStudent.FullName}' with option {currentMatchingStudent.StudentsMatchingOption}"}";
                        break;
                    case StudentsMatchingOptions.NewApplication:
                        message = $"Confirmed creating A+ student {currentGalroLinStudent.FullName} as a new SIMS application";
                        break;
                    case StudentsMatchingOptions.Skip:
                        message = $"Confirmed skipping A+ student {currentGalroLinStudent.FullName}";
                        break;
                    default:
                        message = $"Confirmed with unexpected error with option '{currentMatchingStudent.StudentsMatchingOption}'";
                        break;
                }

                // Each confirmation is framed in the log by lines of 50 dashes.
                Log.Event(new string('-',50));
                Log.Event("STUDENTS MATCHING - " + message);
                Log.Event("STUDENTS MATCHING - " + currentGalroLinStudent.ToStudentInfo());
                Log.Event("STUDENTS MATCHING - SIMS Best match data: " + currentMatchingStudent.ToPersonInfo());

                // Manual-match data is logged only for ManualMatch, because ManualMatchSimsPerson
                // is only read in that case.
                if (currentMatchingStudent.StudentsMatchingOption == StudentsMatchingOptions.ManualMatch)
                {
                    Log.Event("STUDENTS MATCHING - SIMS Manual match data: " + currentMatchingStudent.ManualMatchSimsPerson.ToPersonInfo());
                }
                Log.Event(new string('-',50));

                // Update loading UI
                string loadingMessage = _currentMatchingStudentIndex + 1 == ImportApplicationsViewModel.ManualMatchingStudents.Count ? "Updating applicant data" : "Loading the next applicant data";
                // The message depends on whether this is the last entry: with 5 entries, index 4
                // gives "Updating applicant data", and indexes 0–3 give the "next applicant"
                // message.
                App.MainWindow.OvcLoading.ShowLoading(loadingMessage);
                await ThreadHelpers.Sleep();

                UpdateStudentsMatchingConfirmButton(true);

                // Set a flag to disable change, see ImportApplicationsViewModel class
                if (!currentMatchingStudent.IsConfirmed)
                {
                    // Categorized steps are disabled only on an entry's first confirmation;
                    // confirming it again skips this call.
                    DisableCategorizedSteps(true);
                }
                
                // Mark as confirmed
                currentMatchingStudent.IsConfirmed = true;
                
                // Update to next index
                _currentMatchingStudentIndex++;

                // If items end
                if (_currentMatchingStudentIndex >= ImportApplicationsViewModel.ManualMatchingStudents.Count)
                {
                    // Autonavigate to next step if all students are confirmed
                    if (ImportApplicationsViewModel.ManualMatchingStudents.All(s => s.IsConfirmed))
                    {
                        // Reaching the end moves the wizard on only if every entry is confirmed;
                        // otherwise the page stays on matching.
                        await GoToNextStep();
                    }
                }
                
                // Quick Fix here, update to last index
                if (_currentMatchingStudentIndex + 1 > ImportApplicationsViewModel.ManualMatchingStudents.Count)
                {
                    // Keeps the cursor valid for LoadStudentsMatching: with 5 entries, index 5
                    // after the last confirm becomes 4.
                    _currentMatchingStudentIndex = ImportApplicationsViewModel.ManualMatchingStudents.Count - 1;
                }

                // Load Students Matching UI
                LoadStudentsMatching();

                await ThreadHelpers.Sleep();
            }
            catch (Exception exception)
            {
                // Exceptions are logged and not rethrown; from an async void handler they would
                // otherwise go to the dispatcher unhandled.
                Log.Event("Unexpected error occurred while confirming data", exception, LogLevel.ERROR);
            }
            finally
            {
                App.MainWindow.OvcLoading.HideLoading();
                BtnSmPrevious.Enable();
                BtnSmConfirm.Enable();
            }
        }

        /// <summary>
        /// Moves the manual-matching cursor back one entry and reloads that entry's UI.
        /// </summary>
        private async void BtnSmPrevious_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Event("Button SmPrevious is OnClick");

                BtnSmConfirm.Disable();
                BtnSmPrevious.Disable();

                // Update loading UI
                App.MainWindow.OvcLoading.ShowLoading("Loading the previous applicant data");
                await ThreadHelpers.Sleep();

                // Update to previous index
                _currentMatchingStudentIndex--;
                // The cursor never goes below the first entry.
                if (_currentMatchingStudentIndex < 0)
                {
                    _currentMatchingStudentIndex = 0;
                }

                // Load Students Matching
                LoadStudentsMatching();
                await ThreadHelpers.Sleep();
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred while going back to previous Student Matching data", exception, LogLevel.ERROR);
            }
            finally
            {
                App.MainWindow.OvcLoading.HideLoading();
                // Previous stays enabled only while there is an earlier entry, so it is disabled
                // on the first.
                BtnSmPrevious.IsEnabled = _currentMatchingStudentIndex > 0;
                BtnSmConfirm.Enable();
            }
        }
        
        /// <summary>
        /// Opens the resolve dialog for the clicked contact, then copies the results back into the
        /// view model.
        /// </summary>
        private void BtnContactsMatchingResolve_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ContactsMatchingResolve is OnClick");

            if ((sender as FrameworkElement)?.DataContext is not SimsMatchingPerson selectedContactMatching)
            {
                return;
            }

            // The dialog receives the clicked contact, the full matching list and all SIMS people,
            // and ShowModal blocks until it closes.
            ResolveContactMatchingDialog resolveContactMatchingDialog = new(selectedContactMatching, ImportApplicationsViewModel.MatchingContacts, ImportApplicationsViewModel.AllSimsPeople, false);
            resolveContactMatchingDialog.ShowModal();

            // Puts the loading overlay title back to the page's own title once the dialog has
            // closed.
            App.MainWindow.OvcLoading.UpdateTitle("Import Applications");

            // Update Contact Matching UI
            foreach (SimsMatchingPerson resolveMatchingContact in resolveContactMatchingDialog.AllMatchingContacts)
            {
                // Results are matched by UniqueId; dialog entries with no counterpart in
                // MatchingContacts are ignored, and only the option and confirmed flag are copied.
                SimsMatchingPerson matchContact = ImportApplicationsViewModel.MatchingContacts.FirstOrDefault(c => c.UniqueId == resolveMatchingContact.UniqueId);
                if (matchContact != null)
                {
                    matchContact.ContactsMatchingOption = resolveMatchingContact.ContactsMatchingOption;
                    matchContact.IsConfirmed = resolveMatchingContact.IsConfirmed;
                }
            }

            int totalConfirmed = ImportApplicationsViewModel.MatchingContacts.Count(c => c.IsConfirmed);
            // Progress is shown as confirmed/total, e.g. 3 of 8 confirmed gives "3/8".
            TxblContactsMatchingProgress.Text = $"{totalConfirmed}/{ImportApplicationsViewModel.MatchingContacts.Count}";

            // Update summary
            ImportApplicationsViewModel.UpdateMatchingContactsSummary();
        }

        private void BtnClearSyncFieldsFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ClearSyncFieldsFilter is OnClick");

            // Clears only the filter box of the current import type; any other type leaves every
            // box unchanged.
            switch (_currentImportType)
            {
                case ImportType.NewApplications:
                    TxtNewApplicationsFilter.Text = string.Empty;
                    break;
                case ImportType.ExistingApplications:
                    TxtExistingApplicationsFilter.Text = string.Empty;
                    break;
                case ImportType.ExistingStudents:
                    TxtExistingStudentsFilter.Text = string.Empty;
                    break;
            }
        }
        
        /// <summary>
        /// The button's Tag must hold the target grid; without one, nothing is cleared.
        /// </summary>
        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button)
            {
                return;
            }
            
            Log.Event("Button ClearGridViewFilter is OnClick");

            if (button.Tag is not RadGridView gridView)
            {
                return;
            }

            gridView.OnClearFilters();
            // The not-found overlay is re-evaluated after the filters are cleared, since the grid
            // may now have rows.
            UpdateNotFoundOverlay(gridView);

            // The search text box is searched for inside the grid's search panel; if either is
            // missing, the search text is left alone.
            if (gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>() is not { } watermarkTextBox)
            {
                return;
            }

            watermarkTextBox.Text = string.Empty;
        }

        private void BtnGoToNewApplicationsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToNewApplicationsStep is OnClick");

            // The stepper is checked first, then the categorized list is selected, so the step
            // opens on its list rather than the sync-fields view.
            StpNewApplications.Check();
            RbtnNewApplicationList.Check();
        }

        private void BtnGoToExistingApplicationsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToExistingApplicationsStep is OnClick");

            // Same order as the new-applications shortcut: stepper first, then its categorized
            // list.
            StpExistingApplications.Check();
            RbtnExistingApplicationList.Check();
        }

        private void BtnGoToExistingStudentsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToExistingStudentsStep is OnClick");

            // Same order for existing students, so the list view replaces any open sync-fields
            // view.
            StpExistingStudents.Check();
            RbtnExistingStudentList.Check();
        }

        private void BtnGoToContactsMatchingStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToContactsMatchingStep is OnClick");

            // The contacts-matching step has no inner list view, so only its stepper is checked.
            StpContactsMatching.Check();
        }

        private void BtnGoToReviewAddressesStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToReviewAddressesStep is OnClick");

            // Only the addresses stepper is checked; the address grids refresh the summary when
            // they load.
            StpAddresses.Check();
        }

        #endregion
	}
}
