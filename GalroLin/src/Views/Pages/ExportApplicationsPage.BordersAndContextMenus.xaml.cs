using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using MaterialDesignThemes.Wpf;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using DataControl = Telerik.Windows.Controls.DataControl;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage : BasePage
    {
        #region Event handlers

        /// <summary>
        /// Select/Unselect all sync fields
        /// </summary>
        /// <param name="sender">The element being clicked</param>
        /// <param name="e">The mouse event args</param>
        private void BdrAllFields_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.HideSnackBars();

            // The flag stays raised for the whole bulk update and is lowered before
            // UpdateAllFieldStatus runs, so that call sees the settled state rather than one group
            // at a time.
            _isAllFieldsClicking = true;

            // Required fields count as selected, so a group whose unselected fields are all
            // required still counts as fully selected. For example, a group with two active fields
            // and one required field is selected.
            var isAllFieldsSelected = ExportApplicationsViewModel.SyncGroups.All(g =>
                g.SyncFields.All(f => f.IsActive || f.IsRequired));

            Log.Event(
                $"Border AllFields is OnPreviewMouseLeftButtonDown with status IsAllFieldsSelected '{!isAllFieldsSelected}'");

            // Apply to all sync groups
            foreach (var syncGroup in ExportApplicationsViewModel.SyncGroups) ExportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id, !isAllFieldsSelected);

            // Update the selected status
            isAllFieldsSelected = ExportApplicationsViewModel.SyncGroups.All(g =>
                g.SyncFields.All(f => f.IsActive || f.IsRequired));

            // This runs after the selection state is read again. UpdateSyncGroup can refuse a
            // change, so the new state is re-read rather than assumed to be the inverse of the old
            // one.
            UpdateContactsUdfSyncField();

            // Update the icons
            var listBox = LsbSyncGroups;
            // Icons are reached through the generated containers. An item with no container yet
            // gets null and is skipped. Index i is used against SyncGroups[i], so the list box
            // items must keep the same order as SyncGroups.
            for (var index = 0; index < listBox.Items.Count; index++)
                if (listBox.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container)
                {
                    
                    if (container.FindChildByType<PackIcon>() is {} packIcon)
                    {
                   
                        // A group that holds required fields shows its own selection state. Every
                        // other group follows the overall state.
                        if(ExportApplicationsViewModel.SyncGroups[index].SyncFields.Any(f => f.IsRequired)) 
                        {

                            packIcon.Kind = ExportApplicationsViewModel.SyncGroups[index].SyncFields.All(f => f.IsActive || f.IsRequired)
                                ? PackIconKind.CheckCircle
                                : PackIconKind.CheckCircleOutline;
                        }
                        else
                        {
                            packIcon.Kind = isAllFieldsSelected ? PackIconKind.CheckCircle : PackIconKind.CheckCircleOutline;
                        }
                    }
                }

            _isAllFieldsClicking = false;
            UpdateAllFieldStatus();
            // The label depends only on the export type, so the message names the same data set
            // the grids show.
            var providerLabel = _exportType == ExportType.Application ? "Existing Applications" : "Existing Enrolled Students";

            // This uses the state read after the update, so a refused change is reported as it
            // stands.
            var status = isAllFieldsSelected ? "selected" : "deselected";

            SnbExportApplications.ShowMessage(
                $"All synchronisation fields {status} for {providerLabel}!");
        }

        /// <summary>
        /// Select/Unselect synchronisation group
        /// </summary>
        /// <param name="sender">The element being clicked</param>
        /// <param name="e">The mouse event args</param>
        private void BdrSyncGroup_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.HideSnackBars();

            // Only a Border bound to a SyncGroup inside a ListBox is handled. Any other sender
            // leaves the flag and the icons untouched.
            var bdrSyncGroup = sender as Border;

            if (bdrSyncGroup == null)
                return;

            Log.Event("Border SyncGroup is OnPreviewMouseLeftButtonDown");

            if (bdrSyncGroup.DataContext is not SyncGroup syncGroup)
                return;

            if (bdrSyncGroup.FindParentByType<ListBox>() is null)
                return;

            // Every exit after this point must lower the flag again, as the two early returns
            // below do.
            _isSyncGroupClicking = true;

            var isGroupSelected = syncGroup.SyncFields.All(f => f.IsActive || f.IsRequired);

            // A false result means the group was not changed, so the icon and the overall status
            // are left as they are.
            if (!ExportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id, !isGroupSelected))
            {
                _isSyncGroupClicking = false;
                return;
            }

            // Without an icon the model change still stands, but the icon and the overall status
            // are not refreshed.
            if(bdrSyncGroup.FindChildByType<PackIcon>() is not {} packIcon)
            {
                _isSyncGroupClicking = false;
                return;
            }

            // The state is read again after the update, because required fields stay active
            // whatever was asked.
            isGroupSelected = syncGroup.SyncFields.All(f => f.IsActive || f.IsRequired);
            packIcon.Kind = isGroupSelected ? PackIconKind.CheckCircle : PackIconKind.CheckCircleOutline;
            _isSyncGroupClicking = false;
            UpdateAllFieldStatus();
        }

        /// <summary>
        /// Select/Unselect all rows of students or applications grid view
        /// </summary>
        /// <param name="sender">The element being clicked</param>
        /// <param name="e">The mouse event args</param>
        private void BdrSelectAllRows_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.HideSnackBars();

            var border = sender as Border;

            if (border == null)
                return;

            var gridView = border.Tag as RadGridView;

            if (gridView == null)
                return;

            // This decides whether the click selects all or clears all, so one click toggles
            // between the two.
            var isSelectedAll = gridView.IsSelectAll();

            Log.Event(
                $"Border SelectAllRows is OnPreviewMouseDown of GridView: '{gridView.Name}' with status: '{isSelectedAll}'");

            if (isSelectedAll)
            {
                // Setting SelectedItem to null clears the whole selection.
                gridView.SelectedItem = null;
            }
            else
            {
                gridView.SelectAll();
            }

            // The header state is taken from the actual counts after the change, not from the
            // toggle request.
            isSelectedAll = gridView.SelectedItems.Count == gridView.Items.Count;

            UpdateAllFieldsUI(border, isSelectedAll);
            UpdateSelectedContent(gridView);

            // The message reads the grid again so it matches what the grid now holds.
            var status = gridView.IsSelectAll() ? "Selected" : "Deselected";

            SnbExportApplications.ShowMessage($"{status} all {_exportType.ToString().ToLower()}s");

            // The sync fields button is shown only while the persistent selection has at least one
            // item.
            RbtnSyncFields.Visibility = gridView.PersistentSelectedItems().Any().ToVisibility();
        }

        /// <summary>
        /// A click on Can Receive Parental Email Border updates the criteria contact's values
        /// </summary>
        /// <param name="sender">The sender being clicked</param>
        /// <param name="e">The mouse click event args</param>
        private void BdrCanReceiveParentalEmail_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.HideSnackBars();
            // Only a Border bound to a CriteriaContact is handled. Anything else is ignored.
            if (sender is not Border { DataContext: CriteriaContact criteriaContact })
                return;

            Log.Event("Border CanReceiveParentalEmail is OnPreviewMouseLeftButtonDown");

            OnShowReviewContacts(criteriaContact, true);
        }

        /// <summary>
        /// A click on Has Parental Login Border updates the criteria contact's values
        /// </summary>
        /// <param name="sender">The sender being clicked</param>
        /// <param name="e">The mouse click event args</param>
        private void BdrHasParentalLogin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border { DataContext: CriteriaContact criteriaContact })
                return;

            // This passes false where the email handler relies on the default, so the same method
            // updates the other criterion.
            OnShowReviewContacts(criteriaContact, false);
        }

        #region Context menu student events

        /// <summary>
        /// Triggered before right click menu will be opened
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmnStudents_OnOpening(object? sender, RadRoutedEventArgs e)
        {
            // The row is reset first so that the Closed handler does nothing when opening is
            // cancelled below.
            _rightClickedRow = null;

            if (sender is not RadContextMenu menu)
            {
                e.Handled = true;
                return;
            }

            var row = menu.GetClickedElement<GridViewRow>();

            if (row is null)
            {
                e.Handled = true;
                return;
            }
            // Setting Handled to true stops the menu from opening when OpeningMenu rejects the
            // row.
            if (!OpeningMenu(row))
                e.Handled = true;
        }

        /// <summary>
        /// Triggered before right click menu will be closed
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmnStudents_OnClosed(object? sender, RoutedEventArgs e)
        {
            // A null row means the menu never opened on a row, so there is no highlight to undo.
            if (_rightClickedRow is null)
                return;

            Log.Event("ContextMenu Students is OnClosed");

            // This restores the brush that was changed when the menu opened. A selected row uses
            // SelectedBackground and any other row uses Background.
            if (_isRightClickedRowSelected)
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            else
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
        }

        /// <summary>
        /// Navigate to View Student Detail
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
        {
            // The menu item's Parent is the context menu, which knows the row that was clicked.
            var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;

            if (menu == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("ContextMenuItem ViewStudentDetail is OnClick");

            var row = menu.GetClickedElement<GridViewRow>();

            if (row == null)
            {
                e.Handled = true;
                return;
            }

            if (row.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Navigate to View Student On GalroLin
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
        {
            var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;

            if (menu == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("ContextMenuItem ViewStudentOnGalroLin is OnClick");

            var row = menu.GetClickedElement<GridViewRow>();

            if (row == null)
            {
                e.Handled = true;
                return;
            }

            if (!ViewOnGalroLin(row))
                e.Handled = true;
        }
        #endregion
        #region Context menu application events

        /// <summary>
        /// Triggered before right click menu will be opened
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmnApplications_OnOpening(object sender, RadRoutedEventArgs e)
        {
            // The row is reset first so that the Closed handler does nothing when opening is
            // cancelled below.
            _rightClickedRow = null;

            if (sender is not RadContextMenu menu)
            {
                e.Handled = true;
                return;
            }

            var row = menu.GetClickedElement<GridViewRow>();

            if (row is null)
            {
                e.Handled = true;
                return;
            }

            // Setting Handled to true stops the menu from opening when OpeningMenu rejects the
            // row.
            if (!OpeningMenu(row))
                e.Handled = true;
        }

        /// <summary>
        /// Triggered before right click menu will be closed
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmnApplications_OnClosed(object? sender, RoutedEventArgs e)
        {
            if (_rightClickedRow is null)
                return;

            Log.Event("ContextMenu Applications is OnClosed");

            // This restores the brush that was changed when the menu opened. A selected row uses
            // SelectedBackground and any other row uses Background.
            if (_isRightClickedRowSelected)
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            else
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
        }

        /// <summary>
        /// Navigate to View Application Detail
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmniApplicationsViewDetail_OnClick(object sender, RadRoutedEventArgs e)
        {
            var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;

            if (menu == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("ContextMenuItem ApplicationsViewDetail is OnClick");

            var row = menu.GetClickedElement<GridViewRow>();

            if (row == null)
            {
                e.Handled = true;
                return;
            }

            if (row.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Navigate to View Application Detail Page On GalroLin
        /// </summary>
        /// <param name="sender">The menu being clicked</param>
        /// <param name="e">The route event args</param>
        private void CmniApplicationsViewOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
        {
            var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;

            if (menu == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("ContextMenuItem Applications is OnClick");

            var row = menu.GetClickedElement<GridViewRow>();

            if (row == null)
            {
                e.Handled = true;
                return;
            }

            // A false result from ViewOnGalroLin marks the event as handled.
            if (!ViewOnGalroLin(row))
                e.Handled = true;
        }
        #endregion
        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglReceiveParentalEmailParentalResponsibility_OnClick(object sender, RoutedEventArgs e)
        {
            // Every toggle of this criterion re-applies all of its filters, so the handlers can
            // run in any order.
            ApplyReceiveParentalEmailFilters();
        }
        
        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglReceiveParentalEmailLiveWithStudent_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyReceiveParentalEmailFilters();
        }

        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglReceiveParentalEmailCorrespondence_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyReceiveParentalEmailFilters();
        }

        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglReceiveParentalEmailInTouchCommunication_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyReceiveParentalEmailFilters();
        }

        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglHasParentalLoginParentalResponsibility_OnClick(object sender, RoutedEventArgs e)
        {
            // Every toggle of this criterion re-applies all of its filters, so the handlers can
            // run in any order.
            ApplyHasParentalLoginFilters();
        }
        
        /// <summary>
        /// Triggered when criteria contact's flags have been change.
        /// </summary>
        /// <param name="sender">The toggle button being clicked</param>
        /// <param name="e">The click event args</param>
        private void TglHasParentalLoginLiveWithStudent_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyHasParentalLoginFilters();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Called every time the loading timer elapses
        /// </summary>
        /// <param name="sender">The object being triggered</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void LoadingTimer_OnTick(object? sender, EventArgs e)
        {
            try
            {
                // The timer is one-shot. It is stopped and released on its first tick, so LoadData
                // runs once per tick that fires.
                _loadingTimer!.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                // If stopping fails, the timers are set up again and the data is still loaded
                // below.
                Log.Event("Loading timer crashed. Try to initialize again", ex);
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// Triggered when stepper has been checked
        /// </summary>
        /// <param name="sender">The stepper being triggered</param>
        /// <param name="e">The routed event args</param>
        private void Stepper_OnChecked(object sender, RoutedEventArgs e)
        {
            // The stepper's position among the grid children is the step index. The cast throws if
            // the sender is not a Stepper.
            var index = GrdSteppers.Children.IndexOf((Stepper)sender);

            Log.Event($"Stepper Checked with index {index}");

            AnimateSteppers(index);
            ShowStepperContent();
        }

        /// <summary>
        /// Triggered when a students/applications header RadioButton has been checked
        /// </summary>
        /// <param name="sender">The RadioButton being clicked</param>
        /// <param name="e">The route event args</param>
        private void RbtnStudentsApplications_OnChecked(object sender, RoutedEventArgs e)
        {
            var index = SpnStudentsApplicationsHeader.Children.IndexOf((RadioButton)sender);

            Log.Event($"RadioButton ExistingApplications is OnChecked with index {index}");

            // Index 0 is the students or applications list, and any other index shows the sync
            // fields.
            if (index == 0)
            {
                GrdStudentsApplications.Show();
                GrdSyncFields.Hide();
                _isSyncFieldsVisible = false;
                return;
            }

            GrdStudentsApplications.Hide();
            GrdSyncFields.Show();
            _isSyncFieldsVisible = true;
        }

        /// <summary>
        /// Triggered when students chart visibility has been changed
        /// </summary>
        /// <param name="sender">The chart being changed</param>
        /// <param name="e">The is visible changed event args</param>
        private void CrtStudentsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The chart animates only once per page instance, on the first visibility change in
            // either direction.
            if (!_isStudentsChartAnimated)
            {
                CrtsStudentsSummary.PlaySeriesAnimation();
                _isStudentsChartAnimated = true;
            }
        }

        /// <summary>
        /// Triggered when applications chart visibility has been changed
        /// </summary>
        /// <param name="sender">The chart being changed</param>
        /// <param name="e">The is visible changed event args</param>
        private void CrtApplicationsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The chart animates only once per page instance, on the first visibility change in
            // either direction.
            if (!_isApplicationsChartAnimated)
            {
                CrtsApplicationsSummary.PlaySeriesAnimation();
                _isApplicationsChartAnimated = true;
            }
        }

        /// <summary>
        /// Shows the receive parental email criteria warning dialog
        /// </summary>
        /// <param name="sender">The element being triggered</param>
        /// <param name="e">The mouse events args</param>
        private void SpnReceiveParentalEmailLearnMore_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("StackPanel ReceiveParentalEmailLearnMore is OnPreviewMouseLeftButtonDown");

            new CriteriaWarningDialog(true).ShowModal();

            // This records that the warning has been shown.
            _isShownReceiveParentalEmailWarning = true;
        }

        /// <summary>
        /// Shows the parental login criteria warning dialog
        /// </summary>
        /// <param name="sender">The element being triggered</param>
        /// <param name="e">The mouse events args</param>
        private void SpnHasParentalLoginLearnMore_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("StackPanel HasParentalLoginLearnMore is OnPreviewMouseLeftButtonDown");

            new CriteriaWarningDialog(false).ShowModal();

            // This records that the warning has been shown.
            _isShownHasParentalLoginWarning = true;
        }

        /// <summary>
        /// Triggered when all year groups check box has been clicked
        /// </summary>
        /// <param name="sender">The all year groups check box</param>
        /// <param name="e">The routed event</param>
        private void ChkAllYearGroups_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("CheckBox AllYearGroups is OnClick");

            // Checking selects every year group, and unchecking clears the whole selection.
            if (ChkAllYearGroups.IsChecked.ToBoolean())
                LsbYearGroups.SelectAll();
            else
                LsbYearGroups.SelectedItem = null;
        }

        /// <summary>
        /// Provides smooth scrolling while scrolling with a wheel
        /// </summary>
        /// <param name="sender">The ScrollViewer being triggered</param>
        /// <param name="e">The args</param>
        private void ScvSyncGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
                return;

            // A negative delta means the wheel turned toward the user. Each event moves exactly
            // one line, whatever the size of the delta.
            if (e.Delta < 0)
                scrollViewer.LineDown();
            else
                scrollViewer.LineUp();
        }

        /// <summary>
        /// Opens the help info url where user can learn more about the errors
        /// </summary>
        /// <param name="sender">The element being triggered</param>
        /// <param name="e">The mouse events args</param>
        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            // If the browser cannot be started, the failure is only logged and the page carries
            // on.
            try
            {
                WindowHelpers.OpenWithShell("https://www.loom.com/share/c9910df41c004da9a22145eb608490dc");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://www.loom.com/share/c9910df41c004da9a22145eb608490dc", ex);
            }
        }

        #endregion
    }
}
