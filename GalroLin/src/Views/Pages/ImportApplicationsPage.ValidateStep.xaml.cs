/*
 * Decides whether the import wizard may move past its current step, chosen by _currentStepIndex
 * from 0 to 5, and returns true to allow it. A failing check shows a message on
 * SnbImportApplications or opens a modal dialog, then returns false. Step 0 checks the form and
 * the selected students, and step 1 checks student matching. Steps 2 to 4 check the
 * synchronisation field choices, plus the registration details in step 2. Step 5 resolves contact
 * matches and then hands off to ProcessMatchedContactsStep.
 */
#region Using Directives

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Telerik.Windows.Controls;

#endregion

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage
    {
        #region Methods

        /// <summary>
        /// Only step 5 awaits anything. Any index outside 0–5 matches no case and falls through to
        /// the final true.
        /// </summary>
        private async Task<bool> ValidateCurrentStep()
        {
            Log.Event($"Validate step '{_currentStepIndex}'");

            switch (_currentStepIndex)
            {
                case 0:

                    // The form is checked before the students, so when both are missing only the
                    // form message appears.
                    if (_currentFormId.IsNullOrWhiteSpace())
                    {
                        SnbImportApplications.ShowMessage(
                            "Please select an Application form before importing applications");
                        return false;
                    }

                    if (GrdvStudents.PersistentSelectedItems().IsEmpty())
                    {
                        SnbImportApplications.ShowMessage(
                            "Please select at least one Student in order to continue to next step");
                        return false;
                    }

                    // Selected students are sorted with the most recently updated first and passed
                    // to CheckInvalidStudentData, which returns those with invalid data.
                    var applications =
                        GrdvStudents.PersistentSelectedItems().Select(s => (Student)s).OrderByDescending(s => s.UpdatedAt)
                            .ToObservableCollection();
                    var inValidStudents = ImportApplicationsViewModel.CheckInvalidStudentData(applications);

                    // Invalid data doesn't block by itself: the step fails only when the dialog's
                    // result does not convert to true, so the user can choose to continue anyway.
                    if (inValidStudents.Any())
                    {
                        var invalidStudentDataDialog = new InvalidStudentDataDialog(inValidStudents);
                        invalidStudentDataDialog.ShowModal();

                        if (!invalidStudentDataDialog.GetResult().ToBoolean())
                        {
                            return false;
                        }
                    }

                    break;
                case 1:
                    if (RbtnSmAutoMatch.IsChecked == true)
                    {
                        // With automatic matching selected, no manual confirmation is needed, so
                        // the step passes immediately.
                        return true;
                    }

                    // Manual matching passes only when every entry in ManualMatchingStudents is
                    // confirmed; one unconfirmed student blocks the step.
                    if (ImportApplicationsViewModel.ManualMatchingStudents.Any(s => !s.IsConfirmed))
                    {
                        SnbImportApplications.ShowMessage(
                            "You need to finish the matching process for all students before you can move on to the next step");
                        return false;
                    }

                    break;
                case 2:
                    // While the sync-field panel is shown, at least one selected sync field is the
                    // only requirement, and the break skips the registration checks below.
                    if (_isNewApplicationSyncFieldsVisible)
                    {
                        if (_selectedNewApplicationSyncFields.IsEmpty())
                        {
                            SnbImportApplications.ShowMessage(
                                "Please select the Synchronisation fields in order to continue to next step");
                            return false;
                        }

                        break;
                    }

                    // With no new applications selected there is nothing to register, so the step
                    // passes without checking the combo boxes.
                    if (GrdvNewApplications.PersistentSelectedItems().IsEmpty())
                    {
                        return true;
                    }

                    // The combo boxes are checked in order: intake group, admission group, then
                    // year taught in. The first one that fails stops the step, and all three share
                    // the same message.
                    if (!CboIntakeGroups.Validate(SnbImportApplications,
                        "Please select the registration details in order to continue to next step"))
                    {
                        return false;
                    }

                    if (!CboAdmissionGroups.Validate(SnbImportApplications,
                        "Please select the registration details in order to continue to next step"))
                    {
                        return false;
                    }

                    if (!CboYearTaughtIns.Validate(SnbImportApplications,
                        "Please select the registration details in order to continue to next step"))
                    {
                        return false;
                    }

                    break;
                case 3:
                    // Steps 3 and 4 follow the same rule: if their sync-field panel is hidden, the
                    // step passes without any selection.
                    if (_isExistingApplicationSyncFieldsVisible)
                    {
                        if (_selectedExistingApplicationSyncFields.IsEmpty())
                        {
                            SnbImportApplications.ShowMessage(
                                "Please select the Synchronisation fields in order to continue to next step");
                            return false;
                        }

                    }
                    break;
                case 4:
                    if (_isExistingStudentSyncFieldsVisible)
                    {
                        if (_selectedExistingStudentSyncFields.IsEmpty())
                        {
                            SnbImportApplications.ShowMessage(
                                "Please select the Synchronisation fields in order to continue to next step");
                            return false;
                        }
                    }
                    break;

                case 5:
                    // The first unconfirmed contact opens the dialog, which also receives the full
                    // list of matching contacts and all SIMS people.
                    var matchingContact =
                        ImportApplicationsViewModel.MatchingContacts.FirstOrDefault(c => !c.IsConfirmed);
                    if (matchingContact != null)
                    {
                        var resolveContactMatchingDialog = new ResolveContactMatchingDialog(matchingContact,
                            ImportApplicationsViewModel.MatchingContacts, ImportApplicationsViewModel.AllSimsPeople, true);

                        resolveContactMatchingDialog.ShowModal();

                        // Resets the loading overlay's title to this page's name after the dialog
                        // closes.
                        App.MainWindow.OvcLoading.UpdateTitle("Import Applications");

                        // The dialog's results are copied back by UniqueId, covering the matching
                        // option and the confirmed flag. Entries with no counterpart in the view
                        // model are ignored.
                        foreach (var resolveMatchingContact in resolveContactMatchingDialog.AllMatchingContacts)
                        {
                            var updMatchingContact = ImportApplicationsViewModel.MatchingContacts.FirstOrDefault(c => c.UniqueId == resolveMatchingContact.UniqueId);
                            if (updMatchingContact != null)
                            {
                                updMatchingContact.ContactsMatchingOption =  resolveMatchingContact.ContactsMatchingOption;
                                updMatchingContact.IsConfirmed = resolveMatchingContact.IsConfirmed;
                            }
                        }

                        ImportApplicationsViewModel.UpdateMatchingContactsSummary();

                        // For example, 3 confirmed out of 5 contacts shows "3/5".
                        var matchedCount = ImportApplicationsViewModel.MatchingContacts.Count(s => s.IsConfirmed);

                        TxblContactsMatchingProgress.Text =
                            $"{matchedCount}/{ImportApplicationsViewModel.MatchingContacts.Count}";

                        // Returns false even when every contact is now confirmed, so the user must
                        // try to advance again. On that next call FirstOrDefault finds nothing and
                        // processing runs.
                        return false;
                    }

                    // Reached only when no unconfirmed contact remains; the processing result
                    // decides whether the step passes.
                    return await ProcessMatchedContactsStep();

            }

            return true;
        }

        #endregion
    }
}
