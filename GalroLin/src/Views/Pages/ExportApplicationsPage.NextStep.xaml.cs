/*
 * Drives the export wizard's Next button. It checks the current step and then checks the Stepper
 * for the step being entered; on the last step it asks for confirmation before starting the
 * export. Between steps it switches the visible grid and can skip the NI matching steps. For the
 * parental email and parental login steps it loads contact criteria from SIMS once on a background
 * thread and sums up the chosen criteria in a review dialog. Page flags such as
 * _isCriteriaDataLoaded and _isShownCourtOrderDialog, and the previous user choices, carry state
 * between clicks so work is not repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Views.Dialogs;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using Field = Common.Helpers.SyncFieldsHelpers.Field;
using Shared = Common.Shared.SharedEnums;
using Timer = System.Timers.Timer;

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage
    {
        /// <summary>
        /// Handles one click of Next. It is async void because it is a WPF event handler, so its
        /// awaits resume on the UI thread. It returns early, without advancing, whenever a check
        /// fails or the user cancels a dialog. _currentStepIndex is never changed here. Progress is
        /// shown by checking a Stepper, or by disabling the review step and checking the export
        /// step.
        /// </summary>
        private async void BtnNext_OnClick(object sender, RoutedEventArgs e)
        {
            Common.Log.Event("Button Next is OnClick");

            // An index outside the children of GrdSteppers means no step is current, so the click
            // does nothing. For example, with six steppers only indexes 0 to 5 get past this
            // check.
            if (_currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0)
            {
                return;
            }

            // When ValidateCurrentStep returns false the click is ignored, and the button is not
            // locked because the lock below has not been applied yet.
            if (!ValidateCurrentStep())
            {
                return;
            }

            // Locks the button for 500 ms against double clicks. System.Timers.Timer raises
            // Elapsed on a thread pool thread, so re-enabling goes through Dispatcher.Invoke. The
            // timer disposes itself in that same callback, which stops it from firing again. The
            // lock is applied before the last-step checks, so even the empty-selection message
            // leaves the button locked for the full 500 ms.
            BtnNext.IsHitTestVisible = false;
            var clickTimer = new Timer(500);
            clickTimer.Elapsed += (obj, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    BtnNext.IsHitTestVisible = true;
                    clickTimer.Dispose();
                });
            };

            clickTimer.Start();

            // The last step is the export itself. The grid matching _exportType must have a
            // persisted selection, and the user must confirm before ExportApplications runs.
            if (_currentStepIndex == GrdSteppers.Children.Count - 1)
            {
                switch (_exportType)
                {
                    case Enums.ExportType.Student:
                        if (GrdvStudents.PersistentSelectedItems().IsEmpty())
                        {
                            // Shows the message and stays on the last step without exporting.
                            SnbExportApplications.ShowMessage("There is no item for exporting");
                            return;
                        }

                        break;

                    case Enums.ExportType.Application:
                        if (GrdvApplications.PersistentSelectedItems().IsEmpty())
                        {
                            SnbExportApplications.ShowMessage("There is no item for exporting");
                            return;
                        }

                        break;
                }

                // Any export type other than Student is described as "applications" in the prompt.
                var entityDescription = _exportType == Enums.ExportType.Student ? "students" : "applications";
                var confirmDialog = new ConfirmDialog($"Do you want to export the selected {entityDescription}?", "Confirm", "EXPORT");
                confirmDialog.ShowModal();
                // Declining the dialog cancels the export, and e.Handled marks the routed click as
                // handled.
                if (!confirmDialog.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }

                // The handler returns right after starting ExportApplications, and no stepper is
                // checked for the last step.
                ExportApplications();
                return;
            }

            // Works out the index of the step being entered. From step 1, when sync fields are
            // shown and the NI number field is not selected, the three NI matching steps are
            // skipped: 1 + 1 + 3 = 5, so the stepper at index 5 is checked instead of the one at
            // index 2.
            var nextStepIndex = _currentStepIndex + 1;
            if (_currentStepIndex == 1)
            {
                // If sync fields are visible, move to the next step
                if (_isSyncFieldsVisible)
                {
                    // If the NI number is not among the selected sync fields, skip the next 3 steps for NI matching
                    if (_selectedSyncFields.All(s => s.Code != Field.NINumber))
                    {
                        nextStepIndex += 3;
                    }
                }
            }

            // Only a Stepper child can be checked. Any other kind of element at the target index
            // ends the click without moving.
            if (GrdSteppers.Children[nextStepIndex] is not Stepper stepper)
                return;

            // The switch keys on the step being left, while the stepper found above belongs to the
            // step being entered.
            switch (_currentStepIndex)
            {
                case 0:
                    // Leaving step 0: the export type chosen there decides which grid the next
                    // step shows, and only one of the student and application grids is visible at
                    // a time.
                    switch (_exportType)
                    {
                        case Enums.ExportType.Student:
                            GrdStudents.Show();
                            GrdApplications.Hide();
                            break;

                        case Enums.ExportType.Application:
                            GrdStudents.Hide();
                            GrdApplications.Show();
                            break;
                    }

                    stepper.Check();
                    // The 300 ms wait comes after the stepper is checked, so _isExportDataLoaded
                    // is set only once that wait has finished.
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    _isExportDataLoaded = true;
                    break;

                case 1:
                    if (_isSyncFieldsVisible)
                    {
                        // Sync fields are visible, move to the next step
                        stepper.Check();
                    }
                    else
                    {
                        // For some reason, the stepper cannot move to the 3rd step. The checkbox form the hidden step would be checked to by-pass it 
                        RbtnSyncFields.Check();
                    }

                    // Both paths leave step 1. Which control is checked depends on
                    // _isSyncFieldsVisible, the same flag that decided the NI step skip above.
                    break;

                case 2:
                    // Leaving step 2 (parental email). Nothing happens until a choice is selected.
                    // A No answer resets the step's criteria only when it differs from the
                    // previous answer, so repeating No keeps what was set. A Yes answer takes two
                    // clicks. The first, while BdrReceiveParentalEmailUserChoice is visible, loads
                    // criteria and hides that border without checking the stepper. The second
                    // reaches the final else branch, which checks the chosen criteria.
                    if (ExportApplicationsViewModel.ReceiveParentalEmailChoices.All(c => !c.IsSelected))
                    {
                        return;
                    }
                    var receiveParentalEmailChoice = ExportApplicationsViewModel.ReceiveParentalEmailChoices.FirstOrDefault(c => c.IsSelected);
                    if (receiveParentalEmailChoice is null)
                    {
                        // Resets the step's page controls and the view model's values together, so
                        // the two stay in agreement.
                        ResetReceiveParentalEmailStep(false);
                        ExportApplicationsViewModel.ResetReceiveParentalEmail();
                        return;
                    }

                    if (receiveParentalEmailChoice.UserChoice == Shared.UserChoice.No)
                    {
                        // _previousReceiveParentalEmailUserChoice is only read in this handler.
                        // The reset runs only when the stored answer is not No.
                        if (_previousReceiveParentalEmailUserChoice != receiveParentalEmailChoice.UserChoice)
                        {
                            ResetReceiveParentalEmailStep(false);
                            ExportApplicationsViewModel.ResetReceiveParentalEmail();
                        }

                        stepper.Check();
                    }
                    else if (BdrReceiveParentalEmailUserChoice.IsVisible)
                    {
                        // Loading data from SIMS with NI numbers only
                        App.MainWindow.OvcLoading.SwitchMode(Shared.LoadingMode.Full, false);
                        // Full mode is used only for this load. The end of this branch hides the
                        // overlay and switches it back to Simple.
                        App.MainWindow.OvcLoading.ShowLoading("Loading contacts data from SIMS database");
                        // Awaiting here yields the UI thread for 300 ms, so the overlay can be
                        // drawn before the memory warning or the background load begins.
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        // If criteria data is not loaded yet
                        if (_exportType == Enums.ExportType.Application)
                        {
                            // _isCriteriaDataLoaded guards the costly contact mapping, so it runs
                            // only while the flag is false. Step 3 checks the same flag, so
                            // contacts loaded in either step are reused by the other.
                            if (!_isCriteriaDataLoaded)
                            {
                                // The memory check only warns: once the dialog closes, the load
                                // goes ahead anyway.
                                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                                {
                                    // Kindly recommend user to close other apps in this computer
                                    var confirmDialog = new LowComputerMemoryWarningDialog();
                                    confirmDialog.ShowModal();
                                }

                                // The selected items are copied into a list on the UI thread
                                // before Task.Run, because WPF controls may only be read from the
                                // thread that owns them.
                                var selectedApplications = GrdvApplications.PersistentSelectedItems().Cast<ExportableApplication>().ToList();
                                // The mapping runs on a thread pool thread. Its result is written
                                // to the page and view model through Dispatcher.Invoke, which
                                // blocks the worker until the UI thread has made the assignments.
                                // Both criteria properties are assigned from the same
                                // criteriaContacts result, while _allCriteriaContacts is built
                                // from it with ToList. The Thread.Sleep calls pause only the
                                // worker; the awaited Task.Run keeps the UI responsive meanwhile.
                                await Task.Run(() =>
                                {
                                    // Mapping application parent details data to criteria
                                    var criteriaContacts = ExportApplicationsViewModel.GetApplicationParentDetails(selectedApplications, _selectedSyncFields);
                                    System.Threading.Thread.Sleep(500.Milliseconds());
                                                                        Dispatcher.Invoke(() =>
                                    {
                                        _allCriteriaContacts = criteriaContacts.ToList();
                                        ExportApplicationsViewModel.CriteriaReceiveParentalEmails = criteriaContacts;
                                        ExportApplicationsViewModel.CriteriaHasParentalLogins = criteriaContacts;
                                    });
                                    System.Threading.Thread.Sleep(500.Milliseconds());
                                });
                                // The flag is set only after the await completes. If the mapping
                                // throws, the await rethrows and the flag stays false, so the next
                                // click tries the load again.
                                _isCriteriaDataLoaded = true;
                            }
                        }
                        else
                        {
                            // The student branch mirrors the application branch, but maps student
                            // parent details and has no pauses on the worker thread.
                            if (!_isCriteriaDataLoaded)
                            {
                                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                                {
                                    // Kindly recommend user to close other apps in this computer
                                    var confirmDialog = new LowComputerMemoryWarningDialog();
                                    confirmDialog.ShowModal();
                                }

                                var selectedStudents = GrdvStudents.PersistentSelectedItems().Cast<ExportableStudent>().ToList();
                                await Task.Run(() =>
                                {
                                    // Mapping student parent details data to criteria
                                    var criteriaContacts = ExportApplicationsViewModel.GetStudentParentDetails(selectedStudents, _selectedSyncFields);
                                    Dispatcher.Invoke(() =>
                                    {
                                        _allCriteriaContacts = criteriaContacts.ToList();
                                        ExportApplicationsViewModel.CriteriaReceiveParentalEmails = criteriaContacts;
                                        ExportApplicationsViewModel.CriteriaHasParentalLogins = criteriaContacts;
                                    });
                                });
                                _isCriteriaDataLoaded = true;
                            }
                        }

                        // Resetting the step and hiding the choice border changes what the next
                        // click does. With BdrReceiveParentalEmailUserChoice hidden, the following
                        // Next falls into the criteria branch below instead of loading again.
                        ResetReceiveParentalEmailStep(false);
                        BdrReceiveParentalEmailUserChoice.Hide(false);
                        // Wait for a little bit to ensure everything is done
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(Shared.LoadingMode.Simple, false);
                        // Passes an empty step text and a percentage of -1, and resets the
                        // estimated time, clearing the progress values this load left in the
                        // shared loading helpers.
                        LoadingHelpers.UpdateStep("");
                        LoadingHelpers.UpdatePercentage(-1);
                        LoadingHelpers.ResetEstimatedTime();
                    }
                    else
                    {
                        // If none of the checkboxes is checked, displays confirmation dialog if user does not want to set all contacts permission to receive parental email to Y
                        if (!_isReceiveParentalEmailParentalResponsibility &&
                            !_isReceiveParentalEmailLiveWithStudent &&
                            !_isReceiveParentalEmailCorrespondence &&
                            !_isReceiveParentalEmailInTouchCommunication &&
                            _receiveParentalEmailPriorities.IsEmpty())
                        {
                            // With no checkbox ticked and no priority chosen, cancelling leaves
                            // step 2 unchecked and the user stays on it.
                            var confirmDialog = new ConfirmDialog("No contacts have been selected to receive parental emails. Are you sure you want to continue?", "Confirm", "Confirm", "CANCEL");
                            confirmDialog.ShowModal();
                            if (!confirmDialog.GetResult().ToBoolean())
                            {
                                e.Handled = true;
                                return;
                            }
                            // Checks if the Receive Parental Email step is valid (No invalid contacts or court orders)
                            stepper.Check();
                        }
                        // Skip if no invalid contacts
                        else if (ExportApplicationsViewModel.CriteriaReceiveParentalEmails.IsEmpty())
                        {
                            // Checks if the Receive Parental Email step is valid (No invalid contacts or court orders)
                            stepper.Check();
                        }
                        else if (ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(c => !c.IsValidReceiveParentalEmail && !c.CourtOrder).Select(c => c.Batch).Distinct().Count() == 0)
                        {
                            // Checks if the Receive Parental Email step is valid (No invalid contacts or court orders)
                            stepper.Check();
                        }
                        else
                        {
                            // Builds the priority text for the dialog. Non-zero priorities are
                            // listed in ascending order, 0 is shown as "Contacts without a
                            // priority" at the end, and the last ", " becomes " and". For example,
                            // priorities 2, 0, 1 give "1, 2", then "1, 2, Contacts without a
                            // priority", then "1, 2 and Contacts without a priority". A lone 0
                            // gives "Contacts without a priority", with no "and".
                            var priorities = string.Join(", ",
                                _receiveParentalEmailPriorities.Where(p => p != 0).OrderBy(p => p))
                                .Trim();
                            
                            if (_receiveParentalEmailPriorities.Contains(0))
                            {
                                priorities += priorities.IsNullOrWhiteSpace() ? "Contacts without a priority" : ", Contacts without a priority";
                            }

                            // The " and" join needs more than one priority and a comma in the
                            // text. When the text does not end with the no-priority phrase, the
                            // final name is taken from the last element of
                            // _receiveParentalEmailPriorities as stored, not from the sorted text.
                            if (_receiveParentalEmailPriorities.Count > 1 && priorities.Contains(", "))
                            {
                                var lastPriority = priorities.EndsWith(", Contacts without a priority") ? "Contacts without a priority" : _receiveParentalEmailPriorities.Last().ToString();
                                priorities = priorities.Substring(0,
                                    priorities.LastIndexOf(", ", StringComparison.Ordinal)).Trim();
                                priorities += $" and {lastPriority}";
                            }

                            // One sentence is built for each active criterion; inactive ones
                            // become empty strings. The priority sentence chooses singular or
                            // plural from the count of the priority collection, and that count
                            // includes a 0 entry.
                            var criteria = new List<string>
                            {
                                _isReceiveParentalEmailParentalResponsibility ? "Only email contacts where Parental Responsibility is ticked in your SIMS." : string.Empty,
                                _isReceiveParentalEmailLiveWithStudent ? "Only include contacts that live with the student." : string.Empty,
                                _isReceiveParentalEmailCorrespondence ? "Only email contacts where the Correspondence field has been ticked in your SIMS." : string.Empty,
                                _isReceiveParentalEmailInTouchCommunication ? "Only email contacts where the InTouch Communication field has been ticked in your SIMS." : string.Empty,
                                _receiveParentalEmailPriorities.Any() ? $"Only include contacts with {(_receiveParentalEmailPriorities.Count > 1 ? "these Priority numbers" : "this Priority number")}: {priorities}." : string.Empty
                            };
                            // Dropping empty strings and duplicates leaves only the criteria in
                            // force, in the order listed above.
                            criteria = criteria.Where(c => c.IsNotNullOrWhiteSpace()).Distinct().ToList();

                            // The dialog receives the receive-email contact list and the criteria
                            // lines. This call passes true, where the parental login step passes
                            // false. It is reached only when at least one contact is invalid for
                            // receiving email and has no court order.
                            var reviewContactsWithCriteriaDialog = new CriteriaConfirmDialog(_exportType, ExportApplicationsViewModel.CriteriaReceiveParentalEmails, criteria, true);
                            reviewContactsWithCriteriaDialog.ShowModal();
                            // Declining the review leaves the user on step 2 with the click marked
                            // as handled.
                            if (!reviewContactsWithCriteriaDialog.GetResult().ToBoolean())
                            {
                                e.Handled = true;
                                return;
                            }
                            
                            // Checks if the Receive Parental Email step is valid (No invalid contacts or court orders)
                            stepper.Check();
                        }
                    }

                    break;

                case 3:
                    // Leaving step 3 (parental login) follows step 2's pattern: nothing happens
                    // until a choice is selected, and a Yes takes two clicks, the first loading
                    // criteria and the second checking them. Unlike step 2, most exits await
                    // PrepareStepReviewContacts. When it returns false, the review step is
                    // disabled and the export step is checked directly.
                    if (ExportApplicationsViewModel.HasParentalLoginChoices.All(c => !c.IsSelected))
                    {
                        return;
                    }

                    var hasParentalLoginChoice = ExportApplicationsViewModel.HasParentalLoginChoices.FirstOrDefault(c => c.IsSelected);
                    if (hasParentalLoginChoice is null)
                    {
                        ResetHasParentalLoginStep(false);
                        ExportApplicationsViewModel.ResetHasParentalLogin();
                        return;
                    }

                    if (hasParentalLoginChoice.UserChoice == Shared.UserChoice.No)
                    {
                        // As in step 2, the login criteria are cleared only when the stored answer
                        // is not No.
                        if (_previousHasParentalLoginUserChoice != hasParentalLoginChoice.UserChoice)
                        {
                            ResetHasParentalLoginStep(false);
                            ExportApplicationsViewModel.ResetHasParentalLogin();
                        }

                        // receiveParentalEmailChoice was declared in the case 2 section. Switch
                        // sections share one scope, so here it is reassigned with the step 2
                        // answer. Only a Yes in step 2 leads on to preparing the review step.
                        receiveParentalEmailChoice = ExportApplicationsViewModel.ReceiveParentalEmailChoices.FirstOrDefault(c => c.IsSelected);
                        if (receiveParentalEmailChoice is null || receiveParentalEmailChoice.UserChoice == Shared.UserChoice.No)
                        {
                            // Since both answers for Step 3 and Step 4 are No, skip Step 5 (Review data)
                            StpReviewContacts.Disable();
                            StpExport.Check();
                        }
                        else if (!await PrepareStepReviewContacts())
                        {
                            // Unable to read SIMS data. This is likely to happen when there is no NI matching
                            // Moving directly to export step
                            StpReviewContacts.Disable();
                            StpExport.Check();
                        }
                        else
                        {
                            // Checks if the Have Parental login Access step is valid (No invalid contacts or court order)
                            stepper.Check();
                        }
                    }
                    else if (BdrHasParentalLoginUserChoice.IsVisible)
                    {
                        // Loading data from SIMS with NI numbers only
                        App.MainWindow.OvcLoading.SwitchMode(Shared.LoadingMode.Full, false);
                        // The load below matches step 2's and shares _isCriteriaDataLoaded. If
                        // step 2 already loaded the contacts, this branch only shows the overlay,
                        // waits, resets the step and hides BdrHasParentalLoginUserChoice.
                        App.MainWindow.OvcLoading.ShowLoading("Loading contacts data from SIMS database");
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        // If criteria data is not loaded yet
                        if (_exportType == Enums.ExportType.Application)
                        {
                            if (!_isCriteriaDataLoaded)
                            {
                                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                                {
                                    // Kindly recommend user to close other apps in this computer
                                    var confirmDialog = new LowComputerMemoryWarningDialog();
                                    confirmDialog.ShowModal();
                                }

                                var selectedApplications = GrdvApplications.PersistentSelectedItems().Cast<ExportableApplication>().ToList();
                                await Task.Run(() =>
                                {
                                    // Mapping application parent details data to criteria
                                    var criteriaContacts = ExportApplicationsViewModel.GetApplicationParentDetails(selectedApplications, _selectedSyncFields);
                                    // This Thread.Sleep is the same System.Threading call written
                                    // out in full in step 2, and it pauses only the worker thread.
                                    Thread.Sleep(500.Milliseconds());
                                    Dispatcher.Invoke(() =>
                                    {
                                        _allCriteriaContacts = criteriaContacts.ToList();
                                        ExportApplicationsViewModel.CriteriaReceiveParentalEmails = criteriaContacts;
                                        ExportApplicationsViewModel.CriteriaHasParentalLogins = criteriaContacts;
                                    });
                                    Thread.Sleep(500.Milliseconds());
                                });
                                _isCriteriaDataLoaded = true;
                            }
                        }
                        else
                        {
                            if (!_isCriteriaDataLoaded)
                            {
                                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                                {
                                    // Kindly recommend user to close other apps in this computer
                                    var confirmDialog = new LowComputerMemoryWarningDialog();
                                    confirmDialog.ShowModal();
                                }

                                var selectedStudents = GrdvStudents.PersistentSelectedItems().Cast<ExportableStudent>().ToList();
                                await Task.Run(() =>
                                {
                                    // Mapping student parent details data to criteria
                                    var criteriaContacts = ExportApplicationsViewModel.GetStudentParentDetails(selectedStudents, _selectedSyncFields);
                                    Dispatcher.Invoke(() =>
                                    {
                                        _allCriteriaContacts = criteriaContacts.ToList();
                                        ExportApplicationsViewModel.CriteriaReceiveParentalEmails = criteriaContacts;
                                        ExportApplicationsViewModel.CriteriaHasParentalLogins = criteriaContacts;
                                    });
                                });
                                // Set only after the awaited load finishes, with the same rethrow
                                // rule as in step 2.
                                _isCriteriaDataLoaded = true;
                            }
                        }

                        // Hiding BdrHasParentalLoginUserChoice sends the next click into the
                        // criteria branch below.
                        ResetHasParentalLoginStep(false);
                        BdrHasParentalLoginUserChoice.Hide(false);
                        // Wait for a little bit to ensure everything is done
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(Shared.LoadingMode.Simple, false);
                        LoadingHelpers.UpdateStep("");
                        LoadingHelpers.UpdatePercentage(-1);
                        LoadingHelpers.ResetEstimatedTime();
                    }
                    else
                    {
                        // If none of the checkboxes is checked, displays confirmation dialog if user does not want to set all contacts permission for parental login to true
                        if (!_isHasParentalLoginParentalResponsibility && !_isHasParentalLoginLiveWithStudent && _hasParentalLoginPriorities.IsEmpty())
                        {
                            // With no login criteria chosen, the user must confirm. After
                            // confirming, the review step is still prepared, and it is skipped if
                            // PrepareStepReviewContacts returns false.
                            var confirmDialog = new ConfirmDialog("No contacts have been selected to enable parental login. Are you sure you want to continue?", "Confirm", "Confirm", "CANCEL");
                            confirmDialog.ShowModal();
                            if (!confirmDialog.GetResult().ToBoolean())
                            {
                                e.Handled = true;
                                return;
                            }

                            if (!await PrepareStepReviewContacts())
                            {
                                // Unable to read SIMS data. This is likely to happen when there is no NI matching
                                // Moving directly to export step
                                StpReviewContacts.Disable();
                                StpExport.Check();
                            }
                            else
                            {
                                // Checks if the Have Parental login Access step is valid (No invalid contacts or court order)
                                stepper.Check();
                            }
                        }
                        else
                        {
                            // An empty login criteria list marks the step as unavailable only when
                            // PrepareStepReviewContacts also returns false. A true result lets the
                            // flow continue to the invalid-contact check below.
                            var stepUnavailable = ExportApplicationsViewModel.CriteriaHasParentalLogins.IsEmpty();
                            if (stepUnavailable)
                            {
                                stepUnavailable = !await PrepareStepReviewContacts();
                            }

                            if (stepUnavailable)
                            {
                                // Unable to read SIMS data. This is likely to happen when there is no NI matching
                                // Moving directly to export step
                                StpReviewContacts.Disable();
                                StpExport.Check();
                            }
                            // Skip if no invalid contacts
                            else if (ExportApplicationsViewModel.CriteriaHasParentalLogins.Where(c => !c.IsValidHasParentalLogin && !c.CourtOrder).Select(c => c.Batch).Distinct().Count() == 0)
                            {
                                // Reached when no contact is both invalid for parental login and
                                // free of a court order. Counting the distinct batches of such
                                // contacts gives zero exactly when no such contact exists.
                                if (!await PrepareStepReviewContacts())
                                {
                                    // Unable to read SIMS data. This is likely to happen when there is no NI matching
                                    // Moving directly to export step
                                    StpReviewContacts.Disable();
                                    StpExport.Check();
                                }
                                else
                                {
                                    // Checks if the Have Parental login Access step is valid (No invalid contacts or court order)
                                    stepper.Check();
                                }
                            }
                            else
                            {
                                // The priority text is built the same way as in step 2, from
                                // _hasParentalLoginPriorities. For example, a single priority 3
                                // gives "3" and the singular wording "this Priority number".
                                var priorities = string.Join(", ",
                                    _hasParentalLoginPriorities.Where(p => p != 0).OrderBy(p => p))
                                    .Trim();
                                if (_hasParentalLoginPriorities.Contains(0))
                                {
                                    priorities += priorities.IsNullOrWhiteSpace() ? "Contacts without a priority" : ", Contacts without a priority";
                                }

                                if (_hasParentalLoginPriorities.Count > 1 && priorities.Contains(", "))
                                {
                                    var lastPriority = priorities.EndsWith(", Contacts without a priority") ? "Contacts without a priority" : _hasParentalLoginPriorities.Last().ToString();
                                    priorities = priorities.Substring(0,
                                        priorities.LastIndexOf(", ", StringComparison.Ordinal)).Trim();
                                    priorities += $" and {lastPriority}";
                                }

                                // Step 3 has no Correspondence or InTouch flags, so at most three
                                // criteria lines appear here.
                                var criteria = new List<string>
                                {
                                    _isHasParentalLoginParentalResponsibility ? "Only include contacts where Parental Responsibility is ticked in your SIMS." : string.Empty,
                                    _isHasParentalLoginLiveWithStudent ? "Only include contacts that live with the student." : string.Empty,
                                    _hasParentalLoginPriorities.Any() ? $"Only include contacts with {(_hasParentalLoginPriorities.Count > 1 ? "these Priority numbers" : "this Priority number")}: {priorities}." : string.Empty
                                };
                                criteria = criteria.Where(c => c.IsNotNullOrWhiteSpace()).Distinct().ToList();

                                // Passes false, where step 2 passes true, and shows
                                // CriteriaHasParentalLogins instead of the receive-email list.
                                var reviewContactsViewAfterEmailDialog = new CriteriaConfirmDialog(_exportType, ExportApplicationsViewModel.CriteriaHasParentalLogins, criteria, false);
                                reviewContactsViewAfterEmailDialog.ShowModal();
                                if (!reviewContactsViewAfterEmailDialog.GetResult().ToBoolean())
                                {
                                    e.Handled = true;
                                    return;
                                }

                                // The review step is prepared only after the user accepts this
                                // dialog; declining returns above with the click handled.
                                if (!await PrepareStepReviewContacts())
                                {
                                    // Unable to read SIMS data. This is likely to happen when there is no NI matching
                                    // Moving directly to export step
                                    StpReviewContacts.Disable();
                                    StpExport.Check();
                                }
                                else
                                {
                                    // Checks if the Have Parental login Access step is valid (No invalid contacts or court order)
                                    stepper.Check();
                                }
                            }
                        }
                    }

                    break;

                case 4:
                    // Move on when there are no court order differences or they have already been reviewed
                    // Otherwise, show the court order review dialog first
                    if (ExportApplicationsViewModel.CourtOrderDifferences.IsEmpty() || (_isShownCourtOrderDialog && ExportApplicationsViewModel.CourtOrderDifferences.Any()))
                    {
                        stepper.Check();
                    }
                    else
                    {
                        // These flags tell the dialog which updates are in play. Any ticked
                        // checkbox or chosen priority counts, the same tests step 2 and step 3 use
                        // before asking for confirmation.
                        var isUpdatingReceiveParentalEmail = _isReceiveParentalEmailParentalResponsibility || _isReceiveParentalEmailLiveWithStudent || _isReceiveParentalEmailCorrespondence ||
                                                             _isReceiveParentalEmailInTouchCommunication || _receiveParentalEmailPriorities.Any();
                        var isUpdatingHasParentalLogin = _isHasParentalLoginParentalResponsibility || _isHasParentalLoginLiveWithStudent || _hasParentalLoginPriorities.Any();
                        var dialog = new ReviewCourtOrderContactDialog(ExportApplicationsViewModel, isUpdatingReceiveParentalEmail, isUpdatingHasParentalLogin);
                        dialog.ShowModal();
                        // The view model's differences are replaced with the dialog's result, and
                        // the stepper is checked however the dialog was closed.
                        ExportApplicationsViewModel.CourtOrderDifferences = dialog.GetCourtOrderContacts();
                        _isShownCourtOrderDialog = true;
                        stepper.Check();
                    }

                    break;

                default:
                    // Steps after 4 have no checks of their own in this handler and simply check
                    // the next stepper.
                    stepper.Check();
                    break;
            }
        }
    }
}
