/*
 * Event handlers for a multi-step export page. Choosing an application form loads its students on
 * a background task. Choosing an export type resets the page and swaps the student and application
 * summary panels. Selecting year groups drives a distinct filter on the students grid's YearGroup
 * column, and sync-field list selections are written back to each field's IsActive flag. The
 * handlers share page fields such as _currentFormId, _exportType, _isExportDataLoaded,
 * _selectedYearGroups and _isAllFieldsClicking. Preview mouse handlers run before a selection
 * changes, so they can cancel the click or set the index after confirmation, which then raises the
 * matching SelectionChanged handler.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;
using ExportableStudent = GalroLin.Models.App.ExportableStudent;
using Student = GalroLin.Models.App.Student;
using ExportType = GalroLin.Models.App.ExportType;
using StudentApiCategory = GalroLin.Helpers.Enums.StudentApiCategory;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;

#endregion

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage
    {
        #region Event Handlers

        /// <summary>
        /// The grid to clear comes from the button's Tag, so one handler serves every grid. For the
        /// students grid, the year-group distinct filter is rebuilt from LsbYearGroups after
        /// clearing, so the grid keeps showing only the chosen year groups.
        /// </summary>
        private async void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            if (button.Tag is not RadGridView gridView) return;

            Log.Event($"Button ClearGridViewFilter '{gridView.Name}' is OnClick");

            // Filters are cleared before the not-found overlay is updated, so the overlay reflects
            // the unfiltered row count.
            gridView.OnClearFilters();
            UpdateNotFoundOverlay(gridView);
            if (gridView.Name == GrdvStudents.Name) {
                SpnYearGroupInstruction.Hide(false);
                BdrStudentOverlay.Show();
                App.MainWindow.OvcLoading.ShowLoading("Removing all filters");
                await ThreadHelpers.Sleep();
                IColumnFilterDescriptor? columnFilterDescriptor =
                    GrdvStudents.Columns["YearGroup"].ColumnFilterDescriptor;
                // Notifications are suspended so that the Clear and every AddDistinctValue call
                // refilter the grid once, at ResumeNotifications, rather than once per change.
                columnFilterDescriptor.SuspendNotifications();
                columnFilterDescriptor.DistinctFilter.Clear();
                // Items that are not SimsYearGroup are skipped by the null check, so only
                // descriptions of real year groups become filter values.
                if (LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().Any())
                    foreach (object? item in LsbYearGroups.SelectedItems) {
                        var studentYearGroup = item as SimsYearGroup;
                        if (studentYearGroup is not null)
                            columnFilterDescriptor.DistinctFilter.AddDistinctValue(studentYearGroup.Description);
                    }

                columnFilterDescriptor.ResumeNotifications();
                // Items.Count is read after notifications resume, so the total shown is the
                // filtered row count.
                UpdateTotalContent(GrdvStudents, GrdvStudents.Items.Count.ToString());
                BdrStudentOverlay.Hide(false);
                SpnYearGroupInstruction.Show();
                App.MainWindow.OvcLoading.HideLoading();
            }

            // The search text is reset for every grid, but only if a search panel containing a
            // RadWatermarkTextBox is found in the grid's visual tree; otherwise the handler just
            // returns.
            GridViewSearchPanel? gridViewSearchPanel = gridView.FindChildByType<GridViewSearchPanel>();
            if (gridViewSearchPanel?.FindChildByType<RadWatermarkTextBox>() is not { } searchTextBox) return;

            searchTextBox.Text = string.Empty;
        }

        private void BtnClearSyncFieldsFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ClearSyncFieldsFilter is OnClick");

            TxtSyncFieldsFilter.Text = string.Empty;
        }

        private void BtnGoToApplicantsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToApplicantsStep is OnClick");

            // Both the stepper item and its radio button are checked, so the page moves to the
            // students or applications step.
            StpStudentsApplications.Check();
            RbtnStudentsApplications.Check();
        }

        private void BtnReceiveParentalEmailReset_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ReceiveParentalEmailReset is OnClick");

            ResetReceiveParentalEmailFilters(true);
        }

        private void BtnReceiveParentalEmailApply_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ReceiveParentalEmailApply is OnClick");

            ApplyReceiveParentalEmailFilters();
        }

        private void BtnHasParentalLoginReset_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button HasParentalLoginReset is OnClick");

            ResetHasParentalLoginFilters(true);
        }

        private void BtnHasParentalLoginApply_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button HasParentalLoginApply is OnClick");

            ApplyHasParentalLoginFilters();
        }

        /// <summary>
        /// Reacts to a new form selection, including one set by
        /// LsbForms_OnPreviewMouseLeftButtonDown after confirmation. It resets the page, validates
        /// the form, and only then loads students off the UI thread.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Forms is OnSelectionChanged");

            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");
            await ThreadHelpers.Sleep(1.Seconds());

            int selectedIndex = LsbForms.SelectedIndex;
            // The page is reset before the new form is read, so data from the previous form is not
            // left on screen if a later check returns early.
            ResetPageStatus(false);
            BdrFormOverlay.Show();
            BdrMainOverlay.Hide(false);
            SpnNoApplicationFormData.Hide(false);
            SpnInvalidApplicationFormData.Hide(false);
            // Both view-model calls run even when selectedIndex is -1 (selection cleared). In that
            // case the students list is emptied and the handler stops.
            ApplicationForm? currentForm = ExportApplicationsViewModel.UpdateApplicationForm(selectedIndex);
            _currentFormId = ExportApplicationsViewModel.GetApplicationFormId(selectedIndex);
            if (selectedIndex < 0) {
                ExportApplicationsViewModel.Students = [];
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            BdrDuplicateStudentsWarning.Hide(false);
            SpnInstructions.Hide(false);
            await ThreadHelpers.Sleep();

            // An empty or whitespace form ID shows the invalid-data panel and an error dialog, and
            // the handler returns before any students are loaded.
            if (_currentFormId.IsNullOrWhiteSpace()) {
                SpnInvalidApplicationFormData.Show();
                App.MainWindow.OvcLoading.ShowLoading("Loading application form data", MessageType.Error);
                new ErrorDialog(
                        "The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!")
                    .ShowModal();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            // A form with at least one duplicate student keeps the warning and form overlay
            // visible and skips loading. LsbForms_OnPreviewMouseLeftButtonDown then lets the user
            // switch forms without a confirmation.
            if (currentForm is not null && (currentForm.DuplicateStudentsCount).ToInt() > 0) {
                BdrDuplicateStudentsWarning.Show();
                BdrFormOverlay.Show();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            await ThreadHelpers.Sleep(300.Milliseconds());
            // LoadStudents and UpdateApplicantStatus run on a worker thread in that order. The
            // controls below are only touched after the await, back on the UI thread.
            await Task.Run(() => {
                ExportApplicationsViewModel.LoadStudents(currentForm, StudentApiCategory.ExportApplications);
                ExportApplicationsViewModel.UpdateApplicantStatus();
            });
            string userType = currentForm?.UserType ?? string.Empty;
            // Clearing the export type makes the user pick it again for the new form.
            // LsbExportTypes_OnSelectionChanged returns at once for this null selection.
            LsbExportTypes.SelectedItem = null;
            GrdvStudents.ScrollIndexIntoView(0);
            GrdvApplications.ScrollIndexIntoView(0);
            TxblFormName.Text = $"({currentForm?.Name}),";
            // For example, a user type of "Students and Parents" contains "and" after lowering, so
            // it shows as "BOTH Students and Parents", while "Parents" shows as "ONLY Parents".
            TxblUserType.Text = userType.ToLowerTrim().Contains("and") ? $"BOTH {userType}" : $"ONLY {userType}";
            BdrFormOverlay.Hide(false);

            App.MainWindow.IsInProgress = true;
            SnbExportApplications.ShowMessage(
                $"Selected application form: {ExportApplicationsViewModel.ApplicationForms[selectedIndex].Name}");
            await ThreadHelpers.Sleep(300.Milliseconds());
            App.MainWindow.OvcLoading.HideLoading();
        }

        /// <summary>
        /// Decides, before the list box handles the click, whether the clicked form may become
        /// selected. The handler sets SelectedIndex itself when allowed, and marks the event
        /// handled to cancel it.
        /// </summary>
        private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box Forms is OnPreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement originalControl) return;
            if (originalControl.DataContext is not ApplicationForm form) return;
            int index = ExportApplicationsViewModel.ApplicationForms.IndexOf(form);
            // A click on the form that is already selected, or on a form not in the view model, is
            // swallowed so the load sequence is not re-run.
            if (index < 0 || index == LsbForms.SelectedIndex) {
                e.Handled = true;
                return;
            }

            // When no form is selected yet, or the duplicate-students warning is visible, the
            // switch happens without asking.
            if (LsbForms.SelectedIndex < 0 || BdrDuplicateStudentsWarning.Visibility.ToBoolean()) {
                LsbForms.SelectedIndex = index;
                return;
            }

            var confirmDialog = new ConfirmDialog("Do you want to select another application form?");
            confirmDialog.ShowModal();
            // If the user declines, the event is marked handled and the current form stays
            // selected.
            if (!confirmDialog.GetResult().ToBoolean()) {
                e.Handled = true;
                return;
            }

            LsbForms.SelectedIndex = index;
        }

        /// <summary>
        /// Same pattern as the forms list. Confirmation is asked only when an export type is
        /// already selected and _isExportDataLoaded is set, because changing type then discards the
        /// loaded data.
        /// </summary>
        private void LsbExportTypes_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box ExportTypes is on Preview Mouse Left Click");

            if (e.OriginalSource is not FrameworkElement originalControl) return;
            if (originalControl.DataContext is not ExportType exportType) return;
            // The clicked item is matched by its Type value rather than by reference, so the index
            // always refers to the view model's own ExportTypes entry.
            ExportType? clickExportType = ExportApplicationsViewModel.ExportTypes.FirstOrDefault(t => t.Type == exportType.Type);
            if (clickExportType is null) return;
            int index = ExportApplicationsViewModel.ExportTypes.IndexOf(clickExportType);
            if (index < 0 || index == LsbExportTypes.SelectedIndex) {
                e.Handled = true;
                return;
            }

            if (LsbExportTypes.SelectedIndex >= 0 && _isExportDataLoaded) {
                // The wording is always built from ExportType.Student, giving "students",
                // whichever type was clicked.
                string receivingEntity = GalroLin.Helpers.Enums.ExportType.Student.ToString().ToLower().Pluralize();
                var confirmDialog =
                    new ConfirmDialog($"Do you want to reload {receivingEntity} for exporting?");
                confirmDialog.ShowModal();
                if (!confirmDialog.GetResult().ToBoolean()) {
                    e.Handled = true;
                    return;
                }
            }

            LsbExportTypes.SelectedIndex = index;
        }

        private async void LsbExportTypes_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one set when a new form is chosen, exits here without
            // changing _exportType.
            if (LsbExportTypes.SelectedItem is not ExportType selectedExportType) return;
            _exportType = selectedExportType.Type;
            Log.Event($"ListBox ExportTypes is on Selection Changed: '{_exportType}'");
            // When export data was already loaded, the page is reset. The reset is queued through
            // Dispatcher.Invoke, so it runs on the UI thread even though it is started from
            // Task.Run.
            if (_isExportDataLoaded) {
                App.MainWindow.OvcLoading.ShowLoading($"Loading {_exportType} data in SIMS database");
                await ThreadHelpers.Sleep();
                await Task.Run(() => {
                    Dispatcher.Invoke(() => { ResetPageStatus(false); });
                });
                await ThreadHelpers.Sleep();
                App.MainWindow.OvcLoading.HideLoading();
            }

            // Sync groups are reloaded for the chosen type every time, whether or not data was
            // loaded before.
            ExportApplicationsViewModel.ReloadSyncGroups(_exportType);

            var exportText = string.Empty;
            StpStudentsApplications.Content = $"Select {_exportType}s";
            TxblStudentsApplications.Text = $"Select {_exportType}s";
            TxblExportSummary.Text = $"{_exportType}";
            // Humanize with title casing turns the enum value into display text, for example
            // Student becomes "Go to Student step".
            TxblGoToApplicantsStep.Text = $"Go to {_exportType.Humanize(LetterCasing.Title)} step";
            TxblTotalReceiveParentalEmail.Text =
                _exportType == GalroLin.Helpers.Enums.ExportType.Student ? "Total students: " : "Total applications: ";
            TxblTotalHasParentalLogin.Text =
                _exportType == GalroLin.Helpers.Enums.ExportType.Student ? "Total students: " : "Total applications: ";
            // Only Student and Application are handled. Any other value leaves exportText empty
            // and the summary panels as they were.
            switch (_exportType) {
                case GalroLin.Helpers.Enums.ExportType.Student:
                    exportText = "Enrolled Students";
                    ImgNoStudent.Show();
                    CrtStudentsSummary.Show();
                    LsbStudentsSummary.Show();
                    ImgNoApplication.Hide(false);
                    CrtApplicationsSummary.Hide(false);
                    LsbApplicationsSummary.Hide(false);
                    break;
                case GalroLin.Helpers.Enums.ExportType.Application:
                    exportText = "Existing Applications";
                    ImgNoStudent.Hide(false);
                    CrtStudentsSummary.Hide(false);
                    LsbStudentsSummary.Hide(false);
                    ImgNoApplication.Show();
                    CrtApplicationsSummary.Show();
                    LsbApplicationsSummary.Show();
                    break;
            }

            // Next is enabled once any export type is chosen.
            BtnNext.Enable();
            SnbExportApplications.ShowMessage($"Selected {exportText} for exporting from SIMS to Admissions+");
        }

        /// <summary>
        /// Resizes the sync fields to the list's new width on every size change.
        /// </summary>
        private void LsbSyncGroups_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not ListBox listBox) return;
            double syncGroupsWidth = e.NewSize.Width;
            UpdateSyncFieldsSize(listBox, syncGroupsWidth);
        }

        /// <summary>
        /// On a visibility change, sync fields are resized to the current ActualWidth. Then
        /// handlers are attached to the templated parts of every item container that has already
        /// been generated; items with no container yet are skipped.
        /// </summary>
        private void LsbSyncGroups_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not ListBox listBox) return;
            double syncGroupsWidth = listBox.ActualWidth;
            UpdateSyncFieldsSize(listBox, syncGroupsWidth);

            // Find and modify sync groups when they already exist
            for (int i = 0; i < listBox.Items.Count; i++)
                if (listBox.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem listBoxItem) {
                    // BdrSyncGroup and LsbSyncFields are looked up by name in each item's
                    // ControlTemplate, so those names must match the template.
                    ControlTemplate? template = listBoxItem.Template;
                    if (template?.FindName("BdrSyncGroup", listBoxItem) is Border syncGroup)
                        syncGroup.PreviewMouseDown += BdrSyncGroup_OnPreviewMouseDown;
                    if (template?.FindName("LsbSyncFields", listBoxItem) is ListBox syncFields)
                        syncFields.SelectionChanged += LsbSyncFields_OnSelectionChanged;
                }
        }

        /// <summary>
        /// Writes a sync-field list's selection back to the fields' IsActive flags. It then
        /// refreshes contact UDF fields, the group's header eye icon, and the all-fields status, in
        /// that order.
        /// </summary>
        private void LsbSyncFields_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made while _isAllFieldsClicking is set are ignored, so this
            // per-list logic does not run during that operation.
            if (_isAllFieldsClicking) return;
            if (sender is not ListBox syncFields) return;

            Log.Event("ListBox SyncFields is on Selection Changed");

            if (syncFields.DataContext is not SyncGroup syncGroup) return;

            // Find parent child list box - sync fields are inside it
            if (syncFields.FindParentByType<ListBox>() is null) return;

            // Selected items are collected by Code. In the loop below, an optional field becomes
            // active when selected and inactive when not, while a required field keeps its current
            // IsActive either way. For example, a required inactive field that is selected stays
            // inactive.
            var selectedSyncFields = new List<SyncField>();
            foreach (object? item in syncFields.SelectedItems)
                if (item is SyncField syncField)
                    selectedSyncFields.Add(syncField);

            // Only the fields whose selection changed are touched, as each item's selection follows its IsActive.
            foreach (SyncField syncField in syncGroup.SyncFields.Where(f => e.AddedItems.Contains(f) || e.RemovedItems.Contains(f)))
                // Find specific sync field matching
                syncField.IsActive = selectedSyncFields.FirstOrDefault(f => f.Code == syncField.Code) is null
                    ? syncField.IsRequired && syncField.IsActive
                    : !syncField.IsRequired || syncField.IsActive;

            // Update contacts' UDFs
            UpdateContactsUdfSyncField();

            // Update header icons
            if (syncFields.FindParentByType<Grid>()?.FindChildByType<Border>()?.FindChildByType<PackIcon>() is not
                { } packIconActiveAll) return;
            // All returns true for a group with no fields, so an empty group shows the EyeOutline
            // icon.
            bool isActiveAll = syncGroup.SyncFields.All(f => f.IsActive);
            packIconActiveAll.Kind = isActiveAll ? PackIconKind.EyeOutline : PackIconKind.EyeOffOutline;

            // Update All Fields GroupBox content
            UpdateAllFieldStatus();
        }

        /// <summary>
        /// Rebuilds the students grid's YearGroup distinct filter from the chosen year groups. It
        /// also updates the selected and total counts and the all-year-groups checkbox.
        /// </summary>
        private async void LsbYearGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox YearGroups is OnSelectionChanged");

            _selectedYearGroups =
                LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().Select(y => y.Description).ToList();
            // With no year group selected, the student overlay is shown instead of the loading
            // message, and it stays visible at the end.
            if (_selectedYearGroups.IsEmpty())
                BdrStudentOverlay.Show();
            else
                App.MainWindow.OvcLoading.ShowLoading(
                    $"Loading student data of the selected Year {(_selectedYearGroups.Count > 1 ? "groups" : "group")}");
            // The all-groups checkbox is checked only when every item is selected, which includes
            // the case of an empty list with nothing selected.
            ChkAllYearGroups.IsChecked = LsbYearGroups.SelectedItems.Count == LsbYearGroups.Items.Count;
            await ThreadHelpers.Sleep();
            // Only persistent selections whose year group is still chosen are counted. The grid's
            // selection itself is not changed here.
            List<ExportableStudent> selectedStudents = GrdvStudents
                .PersistentSelectedItems().Cast<ExportableStudent>().ToList().Where(s =>
                    _selectedYearGroups.Contains(s.YearGroup))
                .ToList();
            UpdateSelectedContent(GrdvStudents, selectedStudents.Count.ToString());
            GridViewColumn? yearGroupColumn = GrdvStudents.Columns["YearGroup"];
            // If the grid has no YearGroup column, the loading overlay is hidden and no filter is
            // applied.
            if (yearGroupColumn == null) {
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            IColumnFilterDescriptor? columnFilterDescriptor = yearGroupColumn.ColumnFilterDescriptor;
            columnFilterDescriptor.SuspendNotifications();
            columnFilterDescriptor.DistinctFilter.Clear();
            if (LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().Any())
                foreach (object? item in LsbYearGroups.SelectedItems) {
                    var studentYearGroup = item as SimsYearGroup;
                    if(studentYearGroup is not null)
                        columnFilterDescriptor.DistinctFilter.AddDistinctValue(studentYearGroup.Description);
                }

            columnFilterDescriptor.ResumeNotifications();
            UpdateTotalContent(GrdvStudents, GrdvStudents.Items.Count.ToString());
            App.MainWindow.OvcLoading.HideLoading();
            // The overlay is hidden and the message shown only when at least one year group is
            // selected.
            if (_selectedYearGroups.Any()) {
                SnbExportApplications.ShowMessage("Student list updated!");
                BdrStudentOverlay.Hide(false);
            }
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling of the year-group list, two lines per
        /// notch. A negative Delta (wheel down) scrolls right and a positive one scrolls left.
        /// </summary>
        private void LsbYearGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (LsbYearGroups.FindChildByType<ScrollViewer>() is not { } listScrollViewer) return;

            if (e.Delta < 0) {
                listScrollViewer.LineRight();
                listScrollViewer.LineRight();
            }
            else {
                listScrollViewer.LineLeft();
                listScrollViewer.LineLeft();
            }
        }

        private void LsbReceiveParentalEmailChoices_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox ReceiveParentalEmailChoices is OnSelectionChanged");

            // Only an ExportContactOption selection is handled; a cleared selection returns
            // without changing anything.
            if (LsbReceiveParentalEmailChoices.SelectedItem is not ExportContactOption exportContactOption) return;

            // IsSelected is set on every option, true only for those whose UserChoice equals the
            // clicked one, so the view model's flags mirror the single selection.
            foreach (ExportContactOption option in ExportApplicationsViewModel.ReceiveParentalEmailChoices)
                option.IsSelected = option.UserChoice == exportContactOption.UserChoice;

            // A new choice disables the review-contacts and export steps and re-enables Next, so
            // those steps must be reached again through Next.
            StpReviewContacts.Disable();
            StpExport.Disable();
            BtnNext.Enable();
        }

        #endregion
    }
}
