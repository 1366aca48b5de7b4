/*
 * Handles list selection, filter text and clickable text on the export page, sending each event to
 * a filter update, a page opened through the shell, or a reset of the contact-criteria steps. The
 * priority list handler keeps the "Contacts without a priority" entry apart from numeric
 * priorities and fills in lower priorities when a higher one is picked, then reapplies the
 * filters. The back-to-choice handlers wrap their resets in _isBackingToUserChoices so that
 * selection events raised meanwhile skip filtering. They also clear _isShownCourtOrderDialog, and
 * the court-order review handler stores its dialog's result on the view model and sets that flag
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Log;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using SharedEnums = Common.Shared.SharedEnums;
using WinForms = System.Windows.Forms;
using IOPath = System.IO.Path;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using static GalroLin.Helpers.Session;
using Telerik.Windows.Controls.GridView;
using GalroLin.Controls;
using System.Windows.Markup;
using Common.Controls;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ExportApplicationsPage.xaml
    /// </summary>
    public partial class ExportApplicationsPage : BasePage
    {
        #region Private Methods

        private void LsbHasParentalLoginPriorities_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Log.Event("ListBox HasParentalLogin is OnSelectionChanged");

                // Selection changes raised before the page data is loaded are ignored, so initial
                // population does not trigger filtering.
                if (!_isDataLoaded) return;

                var listBox = sender as ListBox;

                if (listBox is null) return;

                // No added items means only removals happened; during a back-to-choice reset the
                // filters are skipped because the reset clears the selections itself.
                if (e.AddedItems.Count == 0)
                {
                    if (_isBackingToUserChoices) return;

                    ApplyHasParentalLoginFilters();
                    return;
                }

                // Items are read as dynamic because the list holds both a text entry and numeric
                // priorities, and the checks below compare against both.
                var addedItem = e.AddedItems.Cast<dynamic>().FirstOrDefault();

                if (addedItem == null)
                {
                    ApplyHasParentalLoginFilters();
                    return;
                }

                // Picking the no-priority entry deselects every other item; the ToList snapshot
                // allows removing from SelectedItems while looping over it.
                if (addedItem.ToString() == "Contacts without a priority")
                {
                    foreach (var selected in listBox.SelectedItems.Cast<dynamic>().ToList())
                    {
                        if (selected.ToString() != "Contacts without a priority")
                        {
                            listBox.SelectedItems.Remove(selected);
                        }
                    }

                    ApplyHasParentalLoginFilters();
                }
                else if (addedItem <= 1)
                {
                    ApplyHasParentalLoginFilters();
                }
                else
                {

                    // Picking priority n also selects 1 through n-1, so picking 3 adds 1 and 2 to
                    // the selection before the filters run.
                    for (var index = 1; index < addedItem; index++)
                    {
                        listBox.SelectedItems.Add(index);
                    }

                    ApplyHasParentalLoginFilters();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a runtime binding error from the dynamic comparisons, is
                // logged as an error and not rethrown.
                Event("Cannot update criteria priorities for HasParentalLogin", ex, SharedEnums.LogLevel.Error);
            }
        }

        private void TxtFilter_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not RadWatermarkTextBox textBox) return;

            Log.Event("TextBox Filter is on Text Changed: '" + textBox.Text + "'");

            // The view model filters again on every text change, using the full current text.
            ExportApplicationsViewModel.FilterSyncFields(textBox.Text);
        }

        private void TxblStudentFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock StudentFullName is OnPreviewMouseLeftButtonDown");

            Student galroLinStudent;

            // Both student rows and application rows carry a linked student; any other data
            // context does nothing.
            if ((sender as FrameworkElement)?.DataContext is ExportableStudent currentStudent)
            {
                galroLinStudent = currentStudent.GalroLinStudent;
            }
            else if ((sender as FrameworkElement)?.DataContext is ExportableApplication currentApplication)
            {
                galroLinStudent = currentApplication.GalroLinStudent;
            }
            else
            {
                return;
            }

            // A row with no linked student has nothing to open.
            if (galroLinStudent is null) return;

            try
            {
                // The URL opens in the default browser through the shell; failures are logged
                // rather than shown.
                WindowHelpers.OpenWithShell(SchoolApiUrl + "students/" + galroLinStudent.GalroLinId);
            }
            catch (Exception ex)
            {
                Event("Cannot view student " + galroLinStudent.FullName + " on Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }

        private void TxblReceiveParentalEmailUserChoice_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock ReceiveParentalEmailUserChoice is OnPreviewMouseLeftButtonDown.");

            // Set before selections are cleared so the selection-changed events this causes do not
            // reapply filters; cleared again at the end of the method.
            _isBackingToUserChoices = true;
            _isShownCourtOrderDialog = false;

            StpHasParentalLogin.Disable();
            StpReviewContacts.Disable();
            StpExport.Disable();

            LsbReceiveParentalEmailChoices.SelectedItem = null;
            LsbHasParentalLoginChoices.SelectedItem = null;

            BdrReviewCourtOrderContacts.Hide();

            // The collected criteria contacts and both criteria selections are replaced with empty
            // lists, so the later steps start again from nothing.
            _allCriteriaContacts = new List<CriteriaContact>();
            _selectedCriteriaReceiveParentalEmails = new List<CriteriaContact>();
            _selectedCriteriaHasParentalLogins = new List<CriteriaContact>();

            ResetReceiveParentalEmailStep(false);
            ResetHasParentalLoginStep(false);

            BdrReceiveParentalEmailUserChoice.Show();

            _isBackingToUserChoices = false;
        }

        private void TxblHasParentalLoginUserChoice_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HasParentalLoginUserChoice is OnPreviewMouseLeftButtonDown.");

            // Same reset pattern, but only the has-parental-login step and the steps after it are
            // cleared; the receive-parental-email choices are kept.
            _isBackingToUserChoices = true;
            _isShownCourtOrderDialog = false;

            StpReviewContacts.Disable();
            StpExport.Disable();

            LsbHasParentalLoginChoices.SelectedItem = null;

            BdrReviewCourtOrderContacts.Hide();

            _selectedCriteriaHasParentalLogins = new List<CriteriaContact>();

            ResetHasParentalLoginStep(false);

            BdrHasParentalLoginUserChoice.Show();

            _isBackingToUserChoices = false;
        }

        private void TxblReviewCourtOrderContacts_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock ReviewCourtOrderContacts is OnPreviewMouseLeftButtonDown.");

            // A criterion counts as applied if any of its flags is set or any priority was chosen;
            // the dialog receives both results.
            var isReceiveParentalEmailApplied = _isReceiveParentalEmailParentalResponsibility || _isReceiveParentalEmailLiveWithStudent || _isReceiveParentalEmailCorrespondence || _isReceiveParentalEmailInTouchCommunication || _receiveParentalEmailPriorities.Any();
            var isHasParentalLoginApplied = _isHasParentalLoginParentalResponsibility || _isHasParentalLoginLiveWithStudent || _hasParentalLoginPriorities.Any();

            var reviewCourtOrderContactDialog = new ReviewCourtOrderContactDialog(ExportApplicationsViewModel, isReceiveParentalEmailApplied, isHasParentalLoginApplied);

            reviewCourtOrderContactDialog.ShowModal();

            // The dialog's court-order contacts are read after ShowModal returns and stored on the
            // view model.
            ExportApplicationsViewModel.CourtOrderDifferences = reviewCourtOrderContactDialog.GetCourtOrderContacts();
            _isShownCourtOrderDialog = true;
        }

        private void TxblCriteriaInstructionUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock TxblCriteriaInstructionUrl is OnPreviewMouseLeftButtonDown.");

            try
            {
                // Opens a fixed guideline video in the default browser; a failure is logged only.
                WindowHelpers.OpenWithShell("https://www.loom.com/share/6ef4d7d4f65049cb85052ea474c0fbea");
            }
            catch (Exception ex)
            {
                Event("Cannot open Criteria guideline video", ex, SharedEnums.LogLevel.Error);
            }
        }

        private void TxblOpenDuplicateStudentsPage_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock OpenDuplicateStudentsPage is OnPreviewMouseLeftButtonDown.");

            // If no form matches _currentFormId, the null-conditional gives null and the
            // concatenation opens just SchoolApiUrl.
            var exportableForm = ExportApplicationsViewModel.GetApplicationForm(_currentFormId);

            try
            {
                WindowHelpers.OpenWithShell(SchoolApiUrl + exportableForm?.DuplicateStudentsUrl);
            }
            catch (Exception ex)
            {
                Event("Cannot open duplicate students page on Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }

        #endregion
    }
}
