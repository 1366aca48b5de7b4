/*
 * Part of the export page that turns the toggle and priority-list choices for two contact filters,
 * receiving parental emails and enabling parental login, into page fields, clears those fields
 * again, and finds a contact's row in a grid. Each apply method reads the controls. If nothing is
 * chosen it hands off to the matching reset method; otherwise it stores the toggles and a sorted
 * priority list, disables the review and export steps, and runs the matching Filter method. Each
 * reset method clears the selected criteria and the stored choices, resets the step's controls,
 * and shows a loading overlay only when a filter was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using GalroLin.Models.App;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ExportApplicationsPage.xaml
    /// </summary>
    public partial class ExportApplicationsPage : BasePage
    {
        #region Methods

        /// <summary>
        /// Returns the parental-login step to its instruction state and keeps the stored fields in
        /// line with the controls. When _isBackingToUserChoices is true, the user-choice border
        /// stays visible whatever needHideUserChoice says.
        /// </summary>
        private void ResetHasParentalLoginStep(bool needHideUserChoice = false)
        {
            Log.Event("Reset Enable parental login status");

            // For example, if _isBackingToUserChoices is false and needHideUserChoice is true, the
            // border gets the visibility that ToVisibility gives for false.
            BdrHasParentalLoginUserChoice.Visibility = _isBackingToUserChoices ? Visibility.Visible : (!needHideUserChoice).ToVisibility();

            GrdHasParentalLoginOverlay.Show();
            SpnHasParentalLoginInstruction.Show();
            SpnHasParentalLoginSuccess.Hide(false);
            SpnHasParentalLoginLearnMore.Hide(false);

            // Controls and fields are both cleared, so the reset guard in
            // ResetHasParentalLoginFilters sees no active filter afterwards.
            TglHasParentalLoginParentalResponsibility.Uncheck();
            TglHasParentalLoginLiveWithStudent.Uncheck();

            LsbHasParentalLoginPriorities.UnselectAll();
            _isHasParentalLoginParentalResponsibility = false;
            _isHasParentalLoginLiveWithStudent = false;
            _hasParentalLoginPriorities = new List<int>();
        }

        private void ApplyReceiveParentalEmailFilters()
        {
            Log.Event("Apply ReceiveParentalEmail filters");

            // With no toggle checked and no priority selected, this is treated as a request to
            // clear the filters rather than to apply an empty one.
            if (!TglReceiveParentalEmailParentalResponsibility.IsChecked.ToBoolean() &&
                !TglReceiveParentalEmailLiveWithStudent.IsChecked.ToBoolean() &&
                !TglReceiveParentalEmailCorrespondence.IsChecked.ToBoolean() &&
                !TglReceiveParentalEmailInTouchCommunication.IsChecked.ToBoolean() &&
                LsbReceiveParentalEmailPriorities.SelectedIndex < 0)
            {
                ResetReceiveParentalEmailFilters();
                return;
            }

            _isReceiveParentalEmailParentalResponsibility = TglReceiveParentalEmailParentalResponsibility.IsChecked.ToBoolean();
            _isReceiveParentalEmailLiveWithStudent = TglReceiveParentalEmailLiveWithStudent.IsChecked.ToBoolean();
            _isReceiveParentalEmailCorrespondence = TglReceiveParentalEmailCorrespondence.IsChecked.ToBoolean();
            _isReceiveParentalEmailInTouchCommunication = TglReceiveParentalEmailInTouchCommunication.IsChecked.ToBoolean();
            _receiveParentalEmailPriorities = new List<int>();

            if (LsbReceiveParentalEmailPriorities.SelectedIndex < 0)
            {
                _receiveParentalEmailPriorities = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            }

            // The list can hold strings and ints. Only the "Contacts without a priority" label
            // counts among strings and becomes priority 0; other strings are skipped. Both sides
            // of the comparison go through ToLowerTrim.
            foreach (var selectedItem in LsbReceiveParentalEmailPriorities.SelectedItems)
            {
                if (selectedItem is string strItem)
                {
                    if (strItem.ToLowerTrim() == "Contacts without a priority".ToLowerTrim())
                    {
                        _receiveParentalEmailPriorities.Add(0);
                    }
                }
                else if (selectedItem is int intItem)
                {
                    _receiveParentalEmailPriorities.Add(intItem);
                }
            }

            // With no priority selected, the stored list ends up empty. Otherwise it is sorted,
            // e.g. selecting "Contacts without a priority", 3 and 1 gives [0, 3, 1], stored as [0,
            // 1, 3].
            _receiveParentalEmailPriorities = LsbReceiveParentalEmailPriorities.SelectedIndex < 0 ? new List<int>() : _receiveParentalEmailPriorities.OrderBy(p => p).ToList();

            // The later steps are disabled and the filter is run only after every field above has
            // been stored.
            StpReviewContacts.Disable();
            StpExport.Disable();

            FilterReceiveParentalEmail();
        }

        /// <summary>
        /// Works the same way as the email version, but with only two toggles.
        /// </summary>
        private void ApplyHasParentalLoginFilters()
        {
            Log.Event("Apply HasParentalLogin filters");

            // If nothing is chosen, control goes to the reset method, which is async void. When
            // filters were stored, this method returns before that reset finishes.
            if (!TglHasParentalLoginParentalResponsibility.IsChecked.ToBoolean() &&
                    !TglHasParentalLoginLiveWithStudent.IsChecked.ToBoolean() &&
                    LsbHasParentalLoginPriorities.SelectedIndex < 0)
            {
                ResetHasParentalLoginFilters();
                return;
            }

            _isHasParentalLoginParentalResponsibility = TglHasParentalLoginParentalResponsibility.IsChecked.ToBoolean();
            _isHasParentalLoginLiveWithStudent = TglHasParentalLoginLiveWithStudent.IsChecked.ToBoolean();
            _hasParentalLoginPriorities = new List<int>();

            if (LsbHasParentalLoginPriorities.SelectedIndex < 0)
            {
                _hasParentalLoginPriorities = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            }

            foreach (var selectedItem in LsbHasParentalLoginPriorities.SelectedItems)
            {
                if (selectedItem is string strItem)
                {
                    if (strItem.ToLowerTrim() == "Contacts without a priority".ToLowerTrim())
                    {
                        _hasParentalLoginPriorities.Add(0);
                    }
                }
                else if (selectedItem is int intItem)
                {
                    _hasParentalLoginPriorities.Add(intItem);
                }
            }

            // Same rule as for email: no selection leaves an empty list, and any selection is
            // stored in ascending order, with 0 standing for contacts without a priority.
            _hasParentalLoginPriorities = LsbHasParentalLoginPriorities.SelectedIndex < 0 ? new List<int>() : _hasParentalLoginPriorities.OrderBy(p => p).ToList();

            StpReviewContacts.Disable();
            StpExport.Disable();

            FilterHasParentalLogin();
        }

        /// <summary>
        /// Being async void, callers cannot await it, and work after the first await runs later on
        /// the UI context. Exceptions thrown after that point do not reach the caller.
        /// </summary>
        private async void ResetReceiveParentalEmailFilters(bool isButtonClicked = false)
        {
            Log.Event("Reset ReceiveParentalEmail filters");

            SpnReceiveParentalEmailLearnMore.Hide(false);
            // The selected criteria are cleared in both branches, even when no filter was stored.
            _selectedCriteriaReceiveParentalEmails = new List<CriteriaContact>();

            // When nothing was stored, only the step controls are reset, with no loading overlay
            // or wait.
            if (!_isReceiveParentalEmailParentalResponsibility &&
                    !_isReceiveParentalEmailLiveWithStudent && !_isReceiveParentalEmailCorrespondence &&
                    !_isReceiveParentalEmailInTouchCommunication && _receiveParentalEmailPriorities.IsEmpty())
            {
                ResetReceiveParentalEmailStep(true);

                if (isButtonClicked)
                {
                    SnbExportApplications.ShowMessage("Reset all filters for receiving parental emails");
                }

                return;
            }

            // Order matters here: the overlay is shown and the method awaits before changing any
            // state, and the overlay is hidden only after the step reset.
            App.MainWindow.OvcLoading.ShowLoading("Resetting for receiving parental emails");
            await ThreadHelpers.Sleep();

            _isReceiveParentalEmailParentalResponsibility = false;
            _isReceiveParentalEmailLiveWithStudent = false;
            _isReceiveParentalEmailCorrespondence = false;
            _isReceiveParentalEmailInTouchCommunication = false;
            _receiveParentalEmailPriorities = new List<int>();

            StpReviewContacts.Disable();
            StpExport.Disable();

            ResetReceiveParentalEmailStep(true);

            App.MainWindow.OvcLoading.HideLoading();
            await ThreadHelpers.Sleep();

            if (isButtonClicked)
            {
                SnbExportApplications.ShowMessage("Reset all filters for receiving parental emails");
            }
        }

        /// <summary>
        /// Mirrors the email reset, with one extra step in the active-filter branch.
        /// </summary>
        private async void ResetHasParentalLoginFilters(bool isButtonClicked = false)
        {
            Log.Event("Reset HasParentalLogin filters");

            SpnHasParentalLoginLearnMore.Hide(false);
            _selectedCriteriaHasParentalLogins = new List<CriteriaContact>();

            // In this early branch, the user-choice border's visibility is whatever
            // ResetHasParentalLoginStep(true) sets.
            if (!_isHasParentalLoginParentalResponsibility && !_isHasParentalLoginLiveWithStudent &&
                    _hasParentalLoginPriorities.IsEmpty())
            {
                ResetHasParentalLoginStep(true);

                if (isButtonClicked)
                {
                    SnbExportApplications.ShowMessage("Reset all filters for enabling parental login");
                }

                return;
            }

            App.MainWindow.OvcLoading.ShowLoading("Resetting all filters for enabling parental login");
            await ThreadHelpers.Sleep();

            _isHasParentalLoginParentalResponsibility = false;
            _isHasParentalLoginLiveWithStudent = false;
            _hasParentalLoginPriorities = new List<int>();

            StpReviewContacts.Disable();
            StpExport.Disable();

            ResetHasParentalLoginStep(true);
            // Runs after the step reset, so the border ends up hidden in this branch even when
            // ResetHasParentalLoginStep made it visible because _isBackingToUserChoices was set.
            BdrHasParentalLoginUserChoice.Hide(false);

            App.MainWindow.OvcLoading.HideLoading();
            await ThreadHelpers.Sleep();

            if (isButtonClicked)
            {
                SnbExportApplications.ShowMessage("Reset all filters for enabling parental login");
            }
        }

        /// <summary>
        /// Finds the row whose CriteriaContact has the same student, application and contact ids;
        /// all three must match. Only GridViewRow elements present under the grid in the visual
        /// tree are searched. If none matches, including rows not currently realised, it returns
        /// null.
        /// </summary>
        private GridViewRow FindRow(RadGridView gridView, CriteriaContact criteriaContact)
        {
            // The children are copied into a list before the loop runs.
            foreach (var gridViewRow in gridView.ChildrenOfType<GridViewRow>().ToList())
            {
                if (gridViewRow.DataContext is CriteriaContact contact && contact.SimsStudentId == criteriaContact.SimsStudentId
                        && contact.SimsApplicationId == criteriaContact.SimsApplicationId && contact.SimsContactId == criteriaContact.SimsContactId)
                {
                    return gridViewRow;
                }
            }

            return null;
        }

        #endregion
    }
}
