#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Shared.SharedEnums;
using Humanizer;
using Humanizer.Localisation;
using static Common.Helpers.SyncFieldsHelpers;
#endregion

namespace GalroLin.Views.Pages;
/// <summary>
/// Interaction logic for ImportApplicationsPage.xaml
/// </summary>
public partial class ImportApplicationsPage : BasePage
{
    private async Task<bool?> GoToNextStep()
    {
        // Rejects an index outside the stepper grid, which the Children lookups below could not
        // handle; nothing is changed and the caller gets false.
        if (_currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0)
        {
            return false;
        }
        // Validation runs before any step-specific work, so a failed check leaves loaded data and
        // flags untouched.
        if (!await ValidateCurrentStep())
        {
            return false;
        }
        if (_currentStepIndex == 0)
        {
            // When the reload does not report success the method stops with null, and when the
            // result is null the page is also refreshed first.
            var loadResult = await ReloadSelectedStudents();
            if (!loadResult.ToBoolean())
            {
                if (loadResult == null)
                {
                    await Refresh();
                }
                return null;
            }
        }
        if (_currentStepIndex == 1)
        {
            // Once _isConfirmedAutoMatch is set this block is skipped; it also only runs while the
            // auto-match view is enabled.
            if (!_isConfirmedAutoMatch && RbtnSmAutoMatch.IsEnabled)
            {
                // Only students not marked as manual matches need the confirmation; if every
                // auto-matching entry is manual, the dialog is skipped but the flag is still set.
                var hasAutoMatchedStudents = ImportApplicationsViewModel.AutoMatchingStudents
                    .Where(s => !s.IsManualMatch).Any();
                if (hasAutoMatchedStudents)
                {
                    var confirmDialog = new ConfirmDialog(
                        $"Please take note that when a student is auto-matched to a SIMS profile, the Admissions+ data will be used to update the SIMS profile." +
                        $"{Environment.NewLine}{Environment.NewLine}" +
                        $"To avoid any errors, please make sure that the matched student is the correct person." +
                        $"{Environment.NewLine}{Environment.NewLine}" +
                        $"To proceed, kindly confirm your satisfaction with the matching.",
                        "CONFIRM", "CONFIRM", "", true
                    );
                    confirmDialog.ShowModal();
                    // Declining returns null and leaves _isConfirmedAutoMatch false, so the dialog
                    // appears again on the next attempt.
                    if (!confirmDialog.GetResult().ToBoolean())
                    {
                        return null;
                    }
                }
                _isConfirmedAutoMatch = true;
                // UpdateMatchingPeople runs before ManualMatchingStudents is read, so the check
                // below sees its effect.
                UpdateMatchingPeople();
                // With students still needing manual matching, the manual view is enabled and
                // selected and the method returns null, so the user deals with them before the
                // next click.
                if (ImportApplicationsViewModel.ManualMatchingStudents.Any())
                {
                    RbtnSmManualMatch.Enable();
                    RbtnSmManualMatch.Check();
                    return null;
                }
            }
            // Even after confirmation, leaving step 1 from the auto-match view is blocked while
            // manual matches exist; the user is switched to the manual view instead.
            if (ImportApplicationsViewModel.ManualMatchingStudents.Any() && RbtnSmAutoMatch.IsChecked.ToBoolean())
            {
                RbtnSmManualMatch.Enable();
                RbtnSmManualMatch.Check();
                return null;
            }
            App.MainWindow.OvcLoading.ShowLoading("Categorising student data");
            await ThreadHelpers.Sleep();
            // Categorising runs on a worker thread between showing and hiding the overlay, with
            // awaited pauses on either side.
            await Task.Run(() =>
            {
                // Dispatcher.Invoke is synchronous, so this worker waits until
                // ResetCategorizedSteps has finished on the UI thread before the categories are
                // rebuilt.
                Dispatcher.Invoke(ResetCategorizedSteps);
                ImportApplicationsViewModel.UpdateStudentCategories();
                // Each category step is flagged skippable when its list is empty; for example with
                // no existing applications, StpExistingApplications is stepped over by the skip
                // loop further down.
                _skipStepStatus[GetStepIndex(StpNewApplications)] =
                    !ImportApplicationsViewModel.NewApplications.Any();
                _skipStepStatus[GetStepIndex(StpExistingApplications)] =
                    !ImportApplicationsViewModel.ExistingApplications.Any();
                _skipStepStatus[GetStepIndex(StpExistingStudents)] =
                    !ImportApplicationsViewModel.ExistingStudents.Any();
                // The contacts step is only pre-marked skippable when contacts were already
                // categorised, no reload is pending and nothing matched; otherwise it stays
                // reachable so the contact loading below can run.
                _skipStepStatus[GetStepIndex(StpContactsMatching)] = _isContactsCategorized && !_needReloadContacts &&
                    !ImportApplicationsViewModel.MatchingContacts.Any();
            });
            await ThreadHelpers.Sleep();
            App.MainWindow.OvcLoading.HideLoading();
        }
        // On the last step the click imports instead of advancing.
        if (_currentStepIndex == GrdSteppers.Children.Count - 1)
        {
            var newApplicationsEmpty = GrdvNewApplications.PersistentSelectedItems().IsEmpty();
            var existingApplicationsEmpty = GrdvExistingApplications.PersistentSelectedItems().IsEmpty();
            var existingStudentsEmpty = GrdvExistingStudents.PersistentSelectedItems().IsEmpty();
            // At least one row must be selected across the three grids; with none, an error goes
            // to the snackbar and false is returned before any dialog.
            if (newApplicationsEmpty && existingApplicationsEmpty && existingStudentsEmpty)
            {
                SnbImportApplications.ShowMessage("There is no item for importing", MessageType.Error);
                return false;
            }
            var confirmDialog = new ConfirmDialog("Do you want to import the selected applicants?",
                "CONFIRM", "IMPORT", "", false);
            confirmDialog.ShowModal();
            // Cancelling hides the overlay and returns null without importing.
            if (!confirmDialog.GetResult().ToBoolean())
            {
                App.MainWindow.OvcLoading.HideLoading();
                return null;
            }
            // Low memory only warns; once the modal warning closes, the import carries on.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
            {
                new LowComputerMemoryWarningDialog().ShowModal();
            }
            App.MainWindow.OvcLoading.ShowLoading("Checking current academic year pastoral data");
            // Selected rows are copied into lists on the UI thread before Task.Run, so the
            // background check works on lists rather than the grid controls.
            var selectedExistingApplicationItems = GrdvExistingApplications.PersistentSelectedItems()
                .Cast<Student>().ToList();
            var selectedExistingStudentItems = GrdvExistingStudents.PersistentSelectedItems()
                .Cast<Student>().ToList();
            await ThreadHelpers.Sleep();
            await Task.Run(() =>
            {
                ImportApplicationsViewModel.CheckSimsInvalidData(selectedExistingStudentItems,
                    selectedExistingApplicationItems);
            });
            // When invalid SIMS data is found the user must review it; closing the dialog without
            // success hides the overlay and returns null, otherwise the corrected students and
            // applications from the dialog's view model are written back before importing.
            if (ImportApplicationsViewModel.InvalidSimsApplicants.Any())
            {
                var invalidSimsApplicantDataDialog = new InvalidSimsApplicantDataDialog(ImportApplicationsViewModel);
                invalidSimsApplicantDataDialog.ShowModal();
                if (!invalidSimsApplicantDataDialog.GetResult().ToBoolean())
                {
                    App.MainWindow.OvcLoading.HideLoading();
                    return null;
                }
                ImportApplicationsViewModel.UpdateSimsApplicantData(
                    invalidSimsApplicantDataDialog.InvalidSimsApplicantDataViewModel.InvalidSimsStudents,
                    invalidSimsApplicantDataDialog.InvalidSimsApplicantDataViewModel.InvalidSimsApplications);
            }
            await ThreadHelpers.Sleep();
            // ImportApplications is called without await, and true is returned once it returns.
            ImportApplications();
            return true;
        }
        // May be null when no school is active; the survey checks below treat a null school as not
        // opting out.
        var activeSchool = App.AppSettings.SchoolSettings
            .FirstOrDefault(s => s.IsActive);
        var isValid = false;
        // nextStep starts one past the current step and may be pushed further by the skip loop, or
        // by the contact and address blocks when those steps are stepped over.
        var nextStep = _currentStepIndex + 1;
        // Each of these three is true when its category has nothing to work on: on step 1 the
        // categorised view-model lists are tested, on later steps the persistent grid selections
        // are.
        var selectedNewApplications = _currentStepIndex == 1
            ? ImportApplicationsViewModel.NewApplications.IsEmpty()
            : GrdvNewApplications.PersistentSelectedItems().IsEmpty();
        var selectedExistingApplications = _currentStepIndex == 1
            ? ImportApplicationsViewModel.ExistingApplications.IsEmpty()
            : GrdvExistingApplications.PersistentSelectedItems().IsEmpty();
        var selectedExistingStudents = _currentStepIndex == 1
            ? ImportApplicationsViewModel.ExistingStudents.IsEmpty()
            : GrdvExistingStudents.PersistentSelectedItems().IsEmpty();
        // Skipping is considered when leaving step 1, when any sync-field view is showing, or when
        // a category whose sync view is hidden has nothing to work on.
        if (_currentStepIndex == 1 ||
            _isNewApplicationSyncFieldsVisible || _isExistingApplicationSyncFieldsVisible ||
            _isExistingStudentSyncFieldsVisible ||
            !_isNewApplicationSyncFieldsVisible && selectedNewApplications ||
            !_isExistingApplicationSyncFieldsVisible && selectedExistingApplications ||
            !_isExistingStudentSyncFieldsVisible && selectedExistingStudents)
        {
            // Walks forward over consecutive skippable steps and stops at the first that is not;
            // e.g. leaving step 1 with indices 2 and 3 flagged and 4 not, nextStep goes 2, 3, 4
            // and lands on 4.
            for (var i = _currentStepIndex + 1; i < _skipStepStatus.Count; i++)
            {
                if (_skipStepStatus[i] is false)
                {
                    break;
                }
                nextStep++;
            }
        }
        // if not then might be some problem
        if (GrdSteppers.Children[nextStep] is not Stepper nextStepper)
        {
            return false;
        }
        // Next ignores clicks for 500 ms so a quick second click cannot advance again; Elapsed
        // fires off the UI thread, so hit testing is restored and the timer disposed through
        // Dispatcher.Invoke on its first tick.
        BtnNext.IsHitTestVisible = false;
        var clickTimer = new Timer(500);
        clickTimer.Elapsed += (_, _) =>
        {
            Dispatcher.Invoke(() =>
            {
                BtnNext.IsHitTestVisible = true;
                clickTimer.Dispose();
            });
        };
        clickTimer.Start();
        switch (_currentStepIndex)
        {
            // Steps 0 and 1 return from inside the switch, so the contact, address and
            // contacts-survey handling further down never runs when leaving them.
            case 0:
                {
                    nextStepper.Check();
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    // The flag is set only after the next stepper has been checked and the pause
                    // has passed.
                    _isStudentsCategorized = true;
                    return true;
                }
            case 1:
                {
                    // The students matching survey is not shown once
                    // _isShownStudentsMatchingSurvey is set, when it was submitted this session,
                    // when the students matching step is disabled, or when the active school opts
                    // out.
                    if (!_isShownStudentsMatchingSurvey && !Session.IsStudentsMatchingSurveySubmitted && StpStudentsMatching.IsEnabled)
                    {
                        if (!(activeSchool?.IsSkippedStudentsMatchingSurvey ?? false))
                        {
                            new StudentsMatchingSurveyDialog().ShowModal();
                            _isShownStudentsMatchingSurvey = true;
                        }
                    }
                    nextStepper.Check();
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    return true;
                }
            case 2:
                {
                    // Steps 2 to 4 share one rule: leaving is allowed when the step's sync-field
                    // view is already shown or its category has nothing to work on; otherwise the
                    // sync-field radio is checked to reveal that view and false is returned, so a
                    // second click is needed.
                    if (_isNewApplicationSyncFieldsVisible)
                    {
                        isValid = true;
                    }
                    else if (!_isNewApplicationSyncFieldsVisible && selectedNewApplications)
                    {
                        isValid = true;
                    }
                    else
                    {
                        RbtnNewApplicationSyncFields.Check();
                    }
                    break;
                }
            case 3:
                {
                    // Same rule for existing applications, driven by selectedExistingApplications.
                    if (_isExistingApplicationSyncFieldsVisible)
                    {
                        isValid = true;
                    }
                    else if (!_isExistingApplicationSyncFieldsVisible && selectedExistingApplications)
                    {
                        isValid = true;
                    }
                    else
                    {
                        RbtnExistingApplicationSyncFields.Check();
                    }
                    break;
                }
            case 4:
                {
                    // Same rule for existing students, driven by selectedExistingStudents.
                    if (_isExistingStudentSyncFieldsVisible)
                    {
                        isValid = true;
                    }
                    else if (!_isExistingStudentSyncFieldsVisible && selectedExistingStudents)
                    {
                        isValid = true;
                    }
                    else
                    {
                        RbtnExistingStudentSyncFields.Check();
                    }
                    break;
                }
            default:
                {
                    // Any other step index has no sync-field check here.
                    isValid = true;
                    break;
                }
        }
        if (!isValid)
        {
            return false;
        }
        // Entering the contacts step with a reload pending; the load is only worth doing when some
        // category has selected rows and an active ContactSyncFields field in its sync groups.
        if (nextStep == 5 && _needReloadContacts)
        {
            // For example, two selected new applications with an active contact field make this
            // true even when the other two grids have no selection.
            var hasContactSyncFieldActives =
                GrdvNewApplications.PersistentSelectedItems().Any() &&
                ImportApplicationsViewModel.NewApplicationSyncGroups
                    .SelectMany(g => g.SyncFields).Any(f => f.IsActive && f.Code == Field.ContactSyncFields) ||
                GrdvExistingApplications.PersistentSelectedItems().Any() &&
                ImportApplicationsViewModel.ExistingApplicationSyncGroups
                    .SelectMany(g => g.SyncFields).Any(f => f.IsActive && f.Code == Field.ContactSyncFields) ||
                GrdvExistingStudents.PersistentSelectedItems().Any() &&
                ImportApplicationsViewModel.ExistingStudentSyncGroups
                    .SelectMany(g => g.SyncFields).Any(f => f.IsActive && f.Code == Field.ContactSyncFields);
            if (hasContactSyncFieldActives)
            {
                App.MainWindow.OvcLoading.ShowLoading("Loading contact data");
                await ThreadHelpers.Sleep(300.Milliseconds());
                // While _isContactsCategorized stays true the earlier contact results are reused
                // and only the empty check below runs.
                if (!_isContactsCategorized)
                {
                    // The list is rebuilt from scratch; a category whose sync groups lack an
                    // active contact field adds no students, even if rows are selected.
                    _selectedStudentsWithContactData = [];
                    if (ImportApplicationsViewModel.NewApplicationSyncGroups
                            .SelectMany(g => g.SyncFields)
                            .Any(f => f.IsActive && f.Code == Field.ContactSyncFields))
                    {
                        var selectedNewApplicationItems = new List<Student>();
                        // Only Student items are taken from the grid selection; any other item
                        // type is ignored.
                        foreach (var item in GrdvNewApplications.PersistentSelectedItems())
                        {
                            if (item is Student student)
                            {
                                selectedNewApplicationItems.Add(student);
                            }
                        }
                        _selectedStudentsWithContactData.AddRange(selectedNewApplicationItems);
                    }
                    if (ImportApplicationsViewModel.ExistingApplicationSyncGroups
                            .SelectMany(g => g.SyncFields)
                            .Any(f => f.IsActive && f.Code == Field.ContactSyncFields))
                    {
                        var selectedExistingApplicationItems = new List<Student>();
                        foreach (var item in GrdvExistingApplications.PersistentSelectedItems())
                        {
                            if (item is Student student)
                            {
                                selectedExistingApplicationItems.Add(student);
                            }
                        }
                        _selectedStudentsWithContactData.AddRange(selectedExistingApplicationItems);
                    }
                    if (ImportApplicationsViewModel.ExistingStudentSyncGroups
                            .SelectMany(g => g.SyncFields)
                            .Any(f => f.IsActive && f.Code == Field.ContactSyncFields))
                    {
                        var selectedExistingStudentItems = new List<Student>();
                        foreach (var item in GrdvExistingStudents.PersistentSelectedItems())
                        {
                            if (item is Student student)
                            {
                                selectedExistingStudentItems.Add(student);
                            }
                        }
                        _selectedStudentsWithContactData.AddRange(selectedExistingStudentItems);
                    }
                    if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                    {
                        new LowComputerMemoryWarningDialog().ShowModal();
                    }
                    App.MainWindow.OvcLoading.ShowLoading("Loading SIMS person data");
                    // SIMS people load on a worker thread; an empty result counts as a failure,
                    // which resets the overlay and returns false without setting
                    // _isContactsCategorized, so the next click retries the whole load.
                    await Task.Run(() =>
                    {
                        ImportApplicationsViewModel.GetAllSimsPersonData();
                    });
                    if (ImportApplicationsViewModel.AllSimsPeople.IsEmpty())
                    {
                        new ErrorDialog("Unexpected error while loading SIMS person data."
                            + Environment.NewLine + "Please try again.")
                            .ShowModal();
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                        return false;
                    }
                    if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                    {
                        new LowComputerMemoryWarningDialog().ShowModal();
                    }
                    App.MainWindow.OvcLoading.ShowLoading("Loading contacts matching data");
                    // CategorizeContacts runs on a worker thread over the gathered students before
                    // MismatchingContacts is examined.
                    await Task.Run(() =>
                    {
                        ImportApplicationsViewModel.CategorizeContacts(_selectedStudentsWithContactData);
                    });
                    var isCompleted = false;
                    var unlinkedContacts = new List<Parent>();
                    if (ImportApplicationsViewModel.MismatchingContacts.Any())
                    {
                        Log.Event("Potentially miss-matched contacts found");
                        // The review dialog is shown through Dispatcher.Invoke, and the captured
                        // isCompleted and unlinkedContacts locals carry its outcome out of the
                        // delegate.
                        Dispatcher.Invoke(() =>
                        {
                            var reviewPotentialMismatchContactsDialog = new ReviewPotentialMismatchContactsDialog(
                                ImportApplicationsViewModel.MismatchingContacts,
                                ImportApplicationsViewModel.SimsApplications);
                            reviewPotentialMismatchContactsDialog.ShowModal();
                            isCompleted = reviewPotentialMismatchContactsDialog.GetResult().ToBoolean();
                            if (reviewPotentialMismatchContactsDialog.UnlinkedContacts.IsNotEmpty())
                            {
                                unlinkedContacts = reviewPotentialMismatchContactsDialog.UnlinkedContacts;
                            }
                        });
                        // Abandoning the review hides the overlay, re-enables Next and returns
                        // false; _isContactsCategorized stays false, so everything from the SIMS
                        // load onward repeats next time.
                        if (!isCompleted)
                        {
                            App.MainWindow.OvcLoading.HideLoading();
                            BtnNext.Enable();
                            return false;
                        }
                        if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                        {
                            new LowComputerMemoryWarningDialog().ShowModal();
                        }
                        // With nothing unlinked, FindMatchingContacts runs; otherwise the contacts
                        // the user unlinked are passed to UnlinkContactData instead.
                        if (unlinkedContacts.IsEmpty())
                        {
                            await Task.Run(() =>
                            {
                                ImportApplicationsViewModel.FindMatchingContacts();
                            });
                        }
                        else
                        {
                            await Task.Run(() =>
                            {
                                ImportApplicationsViewModel.UnlinkContactData(unlinkedContacts);
                            });
                        }
                    }
                    // The estimate is STUDENTS_MATCHING_ESTIMATED_TIME seconds per matching
                    // contact, shown in at most two units down to seconds; e.g. a product of 150
                    // seconds reads as 2 minutes, 30 seconds.
                    var estimatedTime =
                        (STUDENTS_MATCHING_ESTIMATED_TIME *
                        ImportApplicationsViewModel.MatchingContacts.Count).Seconds();
                    TxblContactsMatchingEstimationTime.Text = estimatedTime.Humanize(2, minUnit: TimeUnit.Second);
                    _isContactsCategorized = true;
                }
                await ThreadHelpers.Sleep(300.Milliseconds());
                // With no contacts to match, ProcessMatchedContactsStep runs straight away and the
                // contacts step is stepped over; nextStep then becomes 6, so the address block
                // below handles the following step in the same call.
                if (ImportApplicationsViewModel.MatchingContacts.IsEmpty())
                {
                    if (!await ProcessMatchedContactsStep())
                    {
                        return false;
                    }
                    // The step after contacts must be a Stepper; if not, the loading state is
                    // reset and false is returned.
                    nextStepper = GrdSteppers.Children[++nextStep] as Stepper;
                    if (nextStepper == null)
                    {
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                        LoadingHelpers.UpdateStep();
                        LoadingHelpers.UpdatePercentage(-1);
                        LoadingHelpers.ResetEstimatedTime();
                        return false;
                    }
                    // The contacts step is marked skipped and not completed before
                    // UpdateStepStatus is called.
                    _skipStepStatus[GetStepIndex(StpContactsMatching)] = true;
                    _stepStatus[GetStepIndex(StpContactsMatching)] = false;
                    UpdateStepStatus();
                }
                // Shared cleanup: overlay hidden, returned to indeterminate mode, and the
                // LoadingHelpers step, percentage (-1) and time estimate reset.
                await ThreadHelpers.Sleep(300.Milliseconds());
                App.MainWindow.OvcLoading.HideLoading();
                App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                LoadingHelpers.UpdateStep();
                LoadingHelpers.UpdatePercentage(-1);
                LoadingHelpers.ResetEstimatedTime();
            }
            else
            {
                // Without any selected category that syncs contacts, earlier matches are dropped
                // and the contacts step is stepped over the same way, again moving nextStep to 6.
                ImportApplicationsViewModel.MatchingContacts =
                    [];
                nextStepper = GrdSteppers.Children[++nextStep] as Stepper;
                if (nextStepper == null)
                {
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    App.MainWindow.OvcLoading.HideLoading();
                    App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                    LoadingHelpers.UpdateStep();
                    LoadingHelpers.UpdatePercentage(-1);
                    LoadingHelpers.ResetEstimatedTime();
                    return false;
                }
                _skipStepStatus[GetStepIndex(StpContactsMatching)] = true;
                _stepStatus[GetStepIndex(StpContactsMatching)] = false;
                UpdateStepStatus();
            }
        }
        if (nextStep == 6)
        {
            // Addresses are reloaded only when _needReloadAddresses is set, with the overlay in
            // percentage mode for this load.
            if (_needReloadAddresses)
            {
                App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Percentage);
                App.MainWindow.OvcLoading.ShowLoading("Loading Addresses data");
                await ThreadHelpers.Sleep(300.Milliseconds());
                if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                {
                    new LowComputerMemoryWarningDialog().ShowModal();
                }
                // PrepareImportData runs on the UI thread before the background lookup, which
                // reads _importStudents and the three selected sync field lists.
                PrepareImportData();
                await Task.Run(() =>
                {
                    ImportApplicationsViewModel.GetMatchingAddresses(_importStudents,
                        _selectedNewApplicationSyncFields, _selectedExistingApplicationSyncFields,
                        _selectedExistingStudentSyncFields);
                });
                // No matching addresses means the address step is stepped over: nextStep moves one
                // further and StpAddresses is marked skipped and not completed.
                if (ImportApplicationsViewModel.MatchingAddresses.IsEmpty())
                {
                    nextStepper = GrdSteppers.Children[++nextStep] as Stepper;
                    if (nextStepper == null)
                    {
                        await ThreadHelpers.Sleep(300.Milliseconds());
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                        LoadingHelpers.UpdateStep();
                        LoadingHelpers.UpdatePercentage(-1);
                        LoadingHelpers.ResetEstimatedTime();
                        return false;
                    }
                    _skipStepStatus[GetStepIndex(StpAddresses)] = true;
                    _stepStatus[GetStepIndex(StpAddresses)] = false;
                    UpdateStepStatus();
                }
                await ThreadHelpers.Sleep(300.Milliseconds());
                App.MainWindow.OvcLoading.HideLoading();
                App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                LoadingHelpers.UpdateStep();
                LoadingHelpers.UpdatePercentage(-1);
                LoadingHelpers.ResetEstimatedTime();
            }
            else if (ImportApplicationsViewModel.MatchingAddresses.IsEmpty())
            {
                nextStepper = GrdSteppers.Children[++nextStep] as Stepper;
                if (nextStepper == null)
                {
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    App.MainWindow.OvcLoading.HideLoading();
                    App.MainWindow.OvcLoading.SwitchMode(LoadingMode.Indeterminate);
                    LoadingHelpers.UpdateStep();
                    LoadingHelpers.UpdatePercentage(-1);
                    LoadingHelpers.ResetEstimatedTime();
                    return false;
                }
                _skipStepStatus[GetStepIndex(StpAddresses)] = true;
                _stepStatus[GetStepIndex(StpAddresses)] = false;
                UpdateStepStatus();
            }
        }
        // Leaving step 5 with contacts to match shows the contacts matching survey under the same
        // shown-flag, session, enabled-step and school opt-out rules as the students survey.
        if (_currentStepIndex == 5 &&
            ImportApplicationsViewModel.MatchingContacts.IsNotEmpty() &&
            !_isShownContactsMatchingSurvey && !Session.IsContactsMatchingSurveySubmitted
            && StpContactsMatching.IsEnabled)
        {
            if (!(activeSchool?.IsSkippedContactsMatchingSurvey ?? false))
            {
                new ContactsMatchingSurveyDialog().ShowModal();
                _isShownContactsMatchingSurvey = true;
            }
        }
        // The stepper checked here is the one found by the skip loop, or a later one when the
        // contact or address step was stepped over.
        nextStepper.Check();
        return true;
    }
}
