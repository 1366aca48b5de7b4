/*
 * Supports the import applications page by keeping the per-type selected sync field lists in step
 * with the view model's sync groups and deciding which later wizard steps must be redone. When the
 * active parent or guardian fields change, CheckReloadSteps clears the contacts matching,
 * addresses and import step flags, and UpdateStepStatus then refreshes them. Other helpers
 * decorate the Telerik grid views with a search watermark, a relocated extra controls panel, total
 * and selected pills and not-found overlays. Right-click handling tints the clicked row and can
 * open the matching record in the shell. The contacts UDF sync field is switched between required
 * and optional based on whether the parents first name field is active.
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
using static Common.Helpers.SyncFieldsHelpers;
using Common.Models;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Pages
{
    public partial class ImportApplicationsPage : BasePage
    {

        #region Methods
        /// <summary>
        /// Rebuilds the selected sync field list for the current import type from the active
        /// fields, then updates the "Select all" label. A field that is required but inactive still
        /// counts as selected, so the label can read "Deselect all" even when some required fields
        /// are off.
        /// </summary>
        private void UpdateAllFieldStatus()
        {
            // Starts as an empty new Border rather than null, so an import type with no case here,
            // such as ContactsMatching, passes a border with no TextBlock inside and the label is
            // left unchanged.
            var allFieldsBorder = new Border();
            var isAllSelected = false;

            switch (_currentImportType)
            {
                case ImportType.NewApplications:
                    allFieldsBorder = BdrNewApplicationsAllFields;
                    isAllSelected = ImportApplicationsViewModel.NewApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));

                    // A new list is assigned rather than the old one cleared, so anything holding
                    // the previous list keeps its old contents.
                    _selectedNewApplicationSyncFields = new List<SyncField>();
                    foreach (var group in ImportApplicationsViewModel.NewApplicationSyncGroups)
                    {
                        _selectedNewApplicationSyncFields.AddRange(group.SyncFields.Where(f => f.IsActive));
                    }
                    break;
                case ImportType.ExistingApplications:
                    allFieldsBorder = BdrExistingApplicationsAllFields;
                    isAllSelected = ImportApplicationsViewModel.ExistingApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));

                    _selectedExistingApplicationSyncFields = new List<SyncField>();
                    foreach (var group in ImportApplicationsViewModel.ExistingApplicationSyncGroups)
                    {
                        _selectedExistingApplicationSyncFields.AddRange(group.SyncFields.Where(f => f.IsActive));
                    }
                    break;
                case ImportType.ExistingStudents:
                    allFieldsBorder = BdrExistingStudentsAllFields;
                    isAllSelected = ImportApplicationsViewModel.ExistingStudentSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));

                    _selectedExistingStudentSyncFields = new List<SyncField>();
                    foreach (var group in ImportApplicationsViewModel.ExistingStudentSyncGroups)
                    {
                        _selectedExistingStudentSyncFields.AddRange(group.SyncFields.Where(f => f.IsActive));
                    }
                    break;
            }

            UpdateAllFieldsUI(allFieldsBorder, isAllSelected);
        }

        private void UpdateAllFieldsUI(Border bdrAllFields, bool isAllSelected)
        {
            // The null-conditional lets a missing border end the update the same way as a missing
            // TextBlock.
            var txtAllFields = bdrAllFields?.FindChildByType<TextBlock>();
            if (txtAllFields == null)
            {
                return;
            }

            txtAllFields.Text = isAllSelected ? "Deselect all" : "Select all";
        }

        /// <summary>
        /// Marks which later steps must be reloaded after the student selection or the sync field
        /// choice changes, then clears the matching step flags. When isUpdateContacts is true the
        /// contacts flags are left alone and only addresses are marked for reload.
        /// </summary>
        private void CheckReloadSteps(bool isSelectedStudentsChanged = true, bool isUpdateContacts = false)
        {
            Log.Event("Checking reload steps");

            var newApplicationSelectedActiveSyncFields = new List<SyncField>();
            var existingApplicationSelectedActiveSyncFields = new List<SyncField>();
            var existingStudentSelectedActiveSyncFields = new List<SyncField>();

            // Any change to the selected students makes both the contacts and the addresses stale.
            if (isSelectedStudentsChanged)
            {
                if (!isUpdateContacts)
                {
                    _needReloadContacts = true;
                    _isContactsCategorized = false;
                }

                _needReloadAddresses = true;
            }

            switch (_currentImportType)
            {
                case ImportType.NewApplications:
                    // Only the count of active ParentsFirstName and StudentGuardian fields is
                    // compared with the last snapshot. For example, a snapshot of 1 (first name
                    // only) against 2 now (guardian also switched on) triggers a reload, but
                    // swapping one field for the other keeps the count at 1 and does not.
                    newApplicationSelectedActiveSyncFields = ImportApplicationsViewModel.NewApplicationSyncGroups.SelectMany(g => g.SyncFields).Where(f => f.IsActive && (f.Code == Field.ParentsFirstName || f.Code == Field.StudentGuardian)).ToList();
                    if (newApplicationSelectedActiveSyncFields.Count != _oldSelectedNewApplicationSyncFields.Count)
                    {
                        if (!isUpdateContacts)
                        {
                            _needReloadContacts = true;
                            _isContactsCategorized = false;
                        }

                        _needReloadAddresses = true;
                    }
                    break;
                case ImportType.ExistingApplications:
                    existingApplicationSelectedActiveSyncFields = ImportApplicationsViewModel.ExistingApplicationSyncGroups.SelectMany(g => g.SyncFields).Where(f => f.IsActive && (f.Code == Field.ParentsFirstName || f.Code == Field.StudentGuardian)).ToList();
                    if (existingApplicationSelectedActiveSyncFields.Count != _oldSelectedExistingApplicationSyncFields.Count)
                    {
                        if (!isUpdateContacts)
                        {
                            _needReloadContacts = true;
                            _isContactsCategorized = false;
                        }

                        _needReloadAddresses = true;
                    }
                    break;
                case ImportType.ExistingStudents:
                    existingStudentSelectedActiveSyncFields = ImportApplicationsViewModel.ExistingStudentSyncGroups.SelectMany(g => g.SyncFields).Where(f => f.IsActive && (f.Code == Field.ParentsFirstName || f.Code == Field.StudentGuardian)).ToList();
                    if (existingStudentSelectedActiveSyncFields.Count != _oldSelectedExistingStudentSyncFields.Count)
                    {
                        if (!isUpdateContacts)
                        {
                            _needReloadContacts = true;
                            _isContactsCategorized = false;
                        }

                        _needReloadAddresses = true;
                    }
                    break;
                // Contacts matching changes which contacts exist, so only addresses need reloading
                // here.
                case ImportType.ContactsMatching:
                    _needReloadAddresses = true;
                    break;
            }

            // All three snapshots are overwritten, so the two types not handled in this call get
            // empty lists, and their next comparison is made against a count of zero.
            _oldSelectedNewApplicationSyncFields = newApplicationSelectedActiveSyncFields;
            _oldSelectedExistingApplicationSyncFields = existingApplicationSelectedActiveSyncFields;
            _oldSelectedExistingStudentSyncFields = existingStudentSelectedActiveSyncFields;

            // Reloading contacts clears the contacts matching step's skip and done flags and
            // resets its animation flag.
            if (_needReloadContacts)
            {
                _isContactsMatchingAnimated = false;

                _skipStepStatus[GetStepIndex(StpContactsMatching)] = false;
                _stepStatus[GetStepIndex(StpContactsMatching)] = false;
            }

            if (_needReloadAddresses)
            {
                _isAddressesAnimated = false;
            }

            // Either reload invalidates the addresses step and the final import step, so both are
            // marked not done before the step UI is refreshed.
            if (_needReloadContacts || _needReloadAddresses)
            {
                _skipStepStatus[GetStepIndex(StpAddresses)] = false;
                _stepStatus[GetStepIndex(StpAddresses)] = false;
                _stepStatus[GetStepIndex(StpImport)] = false;
                UpdateStepStatus();
            }
        }

        /// <summary>
        /// Uses the stepper's position among GrdSteppers' children as its index into the step
        /// status collections, so those collections must follow the same order. Dispatcher.Invoke
        /// runs the lookup synchronously on the UI thread, so the result is ready before the method
        /// returns, even when it is called from another thread.
        /// </summary>
        private int GetStepIndex(Stepper stepper)
        {
            int stepIndex = 0;
            Dispatcher.Invoke(() =>
            {
                stepIndex = GrdSteppers.Children.IndexOf(stepper);
            });

            return stepIndex;
        }

        /// <summary>
        /// Waits for the grid's search panel to be created, sets its watermark text, and moves the
        /// grid's extra columns control into the panel's tagged border.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            var searchPanel = default(GridViewSearchPanel);
            var timeout = 0f;
            // Each pass adds 0.1 and then sleeps 100 ms, so the check against 1 gives about ten
            // lookups, roughly one second. The sleep also runs after a successful lookup, which
            // adds a 100 ms delay before the panel is used.
            while (searchPanel == null)
            {
                if (timeout >= 1)
                {
                    Log.Event("Cannot find search bar until time out", LogLevel.Error);
                    break;
                }

                searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
                timeout += 0.1f;

                await ThreadHelpers.Sleep(100.Milliseconds());
            }

            // Set the watermark content
            var box = searchPanel?.FindChildByType<RadWatermarkTextBox>();
            if (box == null)
            {
                return;
            }

            box.WatermarkContent = watermarkContent.CreateWaterMarkContent();

            // Show missing columns
            var borders = searchPanel.ChildrenOfType<Border>().ToList();
            if (borders.IsEmpty())
            {
                return;
            }

            // A border that already has a child was filled by an earlier call, so returning here
            // means repeated calls do not move the control twice.
            var borderExtraControls = borders.FirstOrDefault(b => b.Tag?.ToString() == "BdrExtraControls");
            if (borderExtraControls == null || borderExtraControls.Child != null)
            {
                return;
            }

            // The grid's Tag holds the element to show in the search bar, which sits in
            // GrdAdditionalControls until it is moved.
            var missingColumns = gridView.Tag as FrameworkElement;
            if (missingColumns == null)
            {
                return;
            }

            var clonedControl = missingColumns;
            // The same instance is moved, not copied. WPF lets an element have only one logical
            // parent, so it must leave GrdAdditionalControls before it can become the border's
            // Child.
            GrdAdditionalControls.Children.Remove(missingColumns);
            borderExtraControls.Child = clonedControl;
        }

        /// <summary>
        /// Update total pill UI
        /// </summary>
        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            // Looks for a TextBlock tagged "Total: " among the grid's parent's children. Grids
            // whose parent is not a FrameworkElement, or has no such pill, are left alone.
            var borderPills = (gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>("Total: ");
            if (borderPills == null)
            {
                return;
            }

            borderPills.Text = totalContent;
        }

        /// <summary>
        /// Update selected pill UI
        /// </summary>
        private void UpdateSelectedContent(RadGridView gridView, string selectedContent = "")
        {
            var borderPills = (gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>("Selected: ");
            if (borderPills == null)
            {
                return;
            }

            // With no text given, the pill shows the number of items currently selected in the
            // grid.
            if (selectedContent.IsNullOrWhiteSpace())
            {
                borderPills.Text = gridView.SelectedItems.Count.ToString();
                return;
            }

            borderPills.Text = selectedContent;
        }

        /// <summary>
        /// Update sync field UI
        /// </summary>
        private void UpdateSyncFieldsSize(ListBox lsbSyncGroups, double newWidth)
        {
            // A zero or negative width, as reported before layout has run, is ignored so item
            // widths are never set from it.
            if (newWidth <= 0)
            {
                return;
            }

            var scroller = lsbSyncGroups.ParentOfType<ScrollViewer>();
            // Use 12 if need to add the width of ScrollBar
            var scrollBarBonus = scroller == null || !scroller.ComputedVerticalScrollBarVisibility.ToBoolean()
                ? 0
                : 12;
            // Fits six items per row after taking off the scroll bar allowance and a fixed 12,
            // then subtracts 21 per item. For example, a width of 1000 with the scroll bar visible
            // gives (1000 - 12 - 12) / 6 - 21 ≈ 141.7.
            var newSyncFieldWidth = (newWidth - scrollBarBonus - 12) / 6 - 20 - 1;
            for (var i = 0; i < lsbSyncGroups.Items.Count; i++)
            {
                // Items without a generated container, such as those not yet realised, are skipped
                // and keep their old width.
                if (lsbSyncGroups.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement itemContainer)
                {
                    itemContainer.Width = newSyncFieldWidth;
                }
            }

            var wrapPanel = lsbSyncGroups.FindChildByTag<WrapPanel>("WpnSyncGroups");
            if (wrapPanel == null)
            {
                return;
            }

            // Matches the wrap panel's height to the list's actual height, using 0 when the list
            // has not been measured.
            wrapPanel.Height = lsbSyncGroups.ActualHeight <= 0 ? 0 : lsbSyncGroups.ActualHeight;
        }

        /// <summary>
        /// Each overlay's Tag refers to the grid it covers. The reference comparison picks that
        /// overlay and sets its visibility from whether the grid has no items. Grids not tagged by
        /// any overlay are ignored.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (gridView == BdrStudentsNotFound.Tag)
            {
                BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
            else if (gridView == BdrNewApplicationsNotFound.Tag)
            {
                BdrNewApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
            else if (gridView == BdrExistingApplicationsNotFound.Tag)
            {
                BdrExistingApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
            else if (gridView == BdrExistingStudentsNotFound.Tag)
            {
                BdrExistingStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
            else if (gridView == BdrSmAutoMatchStudentsNotFound.Tag)
            {
                BdrSmAutoMatchStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
        }

        #endregion

        #region ContextMenu

        /// <summary>
        /// Tints the right-clicked row and saves the row and its selection state in fields for the
        /// page's menu handling. Returns false when the row holds neither a Student nor a
        /// SimsMatchingPerson.
        /// </summary>
        private bool OpeningMenu(GridViewRow clickedRow)
        {
            var studentsGridView = clickedRow.ParentOfType<RadGridView>();
            Log.Event("ContextMenu Students is OnOpening of GridView: '" + studentsGridView.Name + "'");

            // Check if this is a student row
            var student = clickedRow.DataContext as Student;
            if (student != null)
            {
                _rightClickedRow = clickedRow;
                // A selected row shows SelectedBackground rather than Background, so the tint goes
                // on whichever brush is visible for that row.
                _isRightClickedRowSelected = studentsGridView.PersistentSelectedItems().Contains(student);
                if (_isRightClickedRowSelected)
                {
                    _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                else
                {
                    _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                return true;
            }

            // If not a student row, then this is a sims matching person row
            var simsMatchingPerson = clickedRow.DataContext as SimsMatchingPerson;
            if (simsMatchingPerson != null)
            {
                _rightClickedRow = clickedRow;
                _isRightClickedRowSelected = studentsGridView.PersistentSelectedItems().Contains(simsMatchingPerson);
                if (_isRightClickedRowSelected)
                {
                    _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                else
                {
                    _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
                }
                return true;
            }

            return false;
        }

        private void ShowStudentDetails(Student student)
        {
        }

        /// <summary>
        /// Opens the record behind the clicked row in the shell, using the session's SchoolApiUrl
        /// plus a "students/" or "parents/" path and the record's GalroLinId. A failure to open is
        /// only logged, and the row still counts as handled.
        /// </summary>
        private bool ViewOnGalroLin(GridViewRow clickedRow)
        {
            var student = clickedRow.DataContext as Student;
            if (student != null)
            {
                try
                {
                    WindowHelpers.OpenWithShell(Helpers.Session.SchoolApiUrl + "students/" + student.GalroLinId);
                }
                catch (Exception exception)
                {
                    Log.Event("Cannot view student " + student.FullName + " on Admissions+", exception, LogLevel.Error);
                }

                return true;
            }

            var simsMatchingPerson = clickedRow.DataContext as SimsMatchingPerson;
            if (simsMatchingPerson != null)
            {
                // For a matching person, a linked parent takes precedence over a linked student.
                // With neither, the method returns false.
                if (simsMatchingPerson.GalroLinParent != null)
                {
                    try
                    {
                        WindowHelpers.OpenWithShell(Helpers.Session.SchoolApiUrl + "parents/" + simsMatchingPerson.GalroLinParent.GalroLinId);
                    }
                    catch (Exception exception)
                    {
                        Log.Event("Cannot view contact " + simsMatchingPerson.GalroLinParent.FullNameWithTitle + " on Admissions+", exception, LogLevel.Error);
                    }

                    return true;
                }

                if (simsMatchingPerson.GalroLinStudent != null)
                {
                    try
                    {
                        WindowHelpers.OpenWithShell(Helpers.Session.SchoolApiUrl + "students/" + simsMatchingPerson.GalroLinStudent.GalroLinId);
                    }
                    catch (Exception exception)
                    {
                        Log.Event("Cannot view student " + simsMatchingPerson.GalroLinStudent.FullName + " on Admissions+", exception, LogLevel.Error);
                    }

                    return true;
                }
            }

            return false;
        }

        #endregion

        #region UDF

        /// <summary>
        /// Ties the contacts UDF field to the parents first name field. If no active
        /// ParentsFirstName field is found, the first Udf field is forced off and marked required.
        /// Otherwise it only stops being required and keeps the user's active choice. Nothing
        /// changes when there is no Udf field.
        /// </summary>
        private void UpdateContactsUdfSyncField(ObservableCollection<SyncGroup> syncGroups)
        {
            var syncFieldContactsUdf = syncGroups.SelectMany(g => g.SyncFields).FirstOrDefault(f => f.Code == Field.Udf);
            var syncFieldResidenceUdf = syncGroups.SelectMany(g => g.SyncFields).FirstOrDefault(f => f.Code == Field.ParentsFirstName && f.IsActive);
            if (syncFieldContactsUdf == null)
            {
                return;
            }

            if (syncFieldResidenceUdf == null)
            {
                syncFieldContactsUdf.IsRequired = true;
                syncFieldContactsUdf.IsActive = false;
            }
            else
            {
                syncFieldContactsUdf.IsRequired = false;
            }
        }

        #endregion
    }
}
