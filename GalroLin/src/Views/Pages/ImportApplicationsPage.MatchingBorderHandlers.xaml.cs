/*
 * Handles the mouse, visibility and selection events of the import applications page. These cover
 * manually matching the current student to a SIMS person, choosing "new application" or "skip",
 * turning sync-field groups on or off one at a time or all at once, select-all in the grids, and
 * keeping every contact at their current address. They also cover one-time chart animations,
 * intake group selection and the students context menu. Handlers read shared page state such as
 * _currentMatchingStudentIndex, _currentImportType, the animation flags and the right-clicked row.
 * After changing sync state in the view model, most handlers refresh the field status and then
 * call CheckReloadSteps.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Views.Dialogs;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Models;
using Common.Shared;
using MaterialDesignThemes.Wpf;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

//--------------------------------------------------------------
namespace GalroLin.Views.Pages
//--------------------------------------------------------------
{
    // Interaction logic for ImportApplicationsPage.xaml
    //--------------------------------------------------------------
    public partial class ImportApplicationsPage
    //--------------------------------------------------------------
    {
        #region --- Methods ---

        #region --- Private ---

        //--------------------------------------------------------------
        private void GrdSmManualMatchWrapper_OnPreviewMouseLeftButtonDown(object        sender,
                                                                          MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
            // Any exception here is logged at Error level and swallowed, so a failed match never
            // leaves this click handler.
            try
            {
                // A negative index means no student is currently loaded into the matching panel,
                // so there is nothing to match.
                if (_currentMatchingStudentIndex < 0) return;

                // The current index picks the student out of the view model's manual matching
                // list; an index past the end throws and is logged by the catch below.
                SimsMatchingPerson? simsMatchingPerson = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];
                if (simsMatchingPerson is null) return;

                // Keep the current match so it can be put back if the dialog is not confirmed,
                // whatever the dialog did to the person while it was open.
                var oldMatchingSimsPerson = simsMatchingPerson.ManualMatchSimsPerson;

                // The dialog gets the person being matched together with all SIMS students, SIMS
                // applications and the whole manual matching list to choose from.
                var selectSimsApplicantDialog = new SelectSimsApplicantDialog(simsMatchingPerson,
                                                                              ImportApplicationsViewModel.SimsStudents,
                                                                              ImportApplicationsViewModel.SimsApplications,
                                                                              ImportApplicationsViewModel.ManualMatchingStudents);

                // The result is read only after this returns, so the checks below see the state
                // the dialog left behind.
                selectSimsApplicantDialog.ShowModal();

                // Anything other than a true result counts as a cancel: the previous match is
                // restored and the panel and selection are left unchanged.
                if (!selectSimsApplicantDialog.GetResult().ToBoolean())
                {
                    simsMatchingPerson.ManualMatchSimsPerson = oldMatchingSimsPerson;
                    return;
                }

                // After a confirmed dialog, the dialog's selected applicant is used only when the
                // person still has no match; a match already set on the person is kept.
                if (simsMatchingPerson.ManualMatchSimsPerson is null) simsMatchingPerson.ManualMatchSimsPerson = selectSimsApplicantDialog.GetSelectedManuallySimsApplicant();

                // Refresh the manual match panel first, then mark ManualMatch as the chosen option
                // for this student.
                LoadManualMatch(simsMatchingPerson);

                UpdateStudentsMatchingSelection(StudentsMatchingOptions.ManualMatch);
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error occurred",
                          ex,
                          SharedEnums.LogLevel.Error);
            }
        }

        //--------------------------------------------------------------
        private void GrdSmManualMatchWrapper_OnMouseEnter(object        sender,
                                                          MouseEventArgs e)
        //--------------------------------------------------------------
        {
            // Hover styling for the manual match area: it uses the hand cursor, the secondary
            // colour and underlined text so it reads as a link.
            try
            {
                // This sets the cursor of the page itself, not of the hovered grid, so the
                // mouse-leave handler must set it back.
                Cursor                       = Cursors.Hand;
                TxblSmManualMatchFullName.Foreground = SharedConstants.COLOR_SECONDARY;
                TxblSmManualMatchFullName.TextDecorations = TextDecorations.Underline;
                // Full opacity on hover even when no match exists yet; mouse leave dims it again
                // if still unmatched.
                TxblSmManualMatchFullName.Opacity = 1;

                IcoSmManualMatchFullName.Foreground = SharedConstants.COLOR_SECONDARY;
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error occurred",
                          ex,
                          SharedEnums.LogLevel.Error);
            }
        }

        //--------------------------------------------------------------
        private void GrdSmManualMatchWrapper_OnMouseLeave(object        sender,
                                                          MouseEventArgs e)
        //--------------------------------------------------------------
        {
            try
            {
                // The cursor, colour and underline are reset before the index checks, so they are
                // restored even when no student is loaded.
                Cursor                  = Cursors.Arrow;
                TxblSmManualMatchFullName.TextDecorations = null;
                TxblSmManualMatchFullName.Foreground = SharedConstants.COLOR_PRIMARY;
                IcoSmManualMatchFullName.Foreground  = SharedConstants.COLOR_PRIMARY;

                // Returning here leaves the opacity at the value set on hover.
                if (_currentMatchingStudentIndex < 0) return;

                SimsMatchingPerson? simsMatchingPerson = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];
                if (simsMatchingPerson is null) return;

                // The name is dimmed to 0.64 while the student has no manual match and shown at
                // full opacity once one exists.
                TxblSmManualMatchFullName.Opacity = simsMatchingPerson.ManualMatchSimsPerson is null ? .64 : 1;
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error occurred",
                          ex,
                          SharedEnums.LogLevel.Error);
            }
        }
        //--------------------------------------------------------------
        private void BdrSmNewApplication_OnPreviewMouseLeftButtonDown(object        sender,
                                                                      MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
        	// Clicking the new application option selects it for the current student in the same
        	// way ManualMatch is selected after a confirmed dialog.
        	UpdateStudentsMatchingSelection(StudentsMatchingOptions.NewApplication);
        }

        //--------------------------------------------------------------
        private void BdrSmNewApplication_OnMouseEnter(object        sender,
                                                      MouseEventArgs e)
        //--------------------------------------------------------------
        {
        	// true applies the hover style to the new application option; the mouse-leave handler
        	// passes false to undo it.
        	UpdateStudentsMatchingStyle(StudentsMatchingOptions.NewApplication, true);
        }

        //--------------------------------------------------------------
        private void BdrSmNewApplication_OnMouseLeave(object        sender,
                                                      MouseEventArgs e)
        //--------------------------------------------------------------
        {
        	// Undoes the hover style set on mouse enter.
        	UpdateStudentsMatchingStyle(StudentsMatchingOptions.NewApplication, false);
        }

        //--------------------------------------------------------------
        private void BdrSmSkipStudent_OnPreviewMouseLeftButtonDown(object        sender,
                                                                   MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
        	// Clicking the skip option selects Skip for the current student.
        	UpdateStudentsMatchingSelection(StudentsMatchingOptions.Skip);
        }

        //--------------------------------------------------------------
        private void BdrSmSkipStudent_OnMouseEnter(object        sender,
                                                   MouseEventArgs e)
        //--------------------------------------------------------------
        {
        	// Hover style on for the skip option.
        	UpdateStudentsMatchingStyle(StudentsMatchingOptions.Skip, true);
        }

        //--------------------------------------------------------------
        private void BdrSmSkipStudent_OnMouseLeave(object        sender,
                                                   MouseEventArgs e)
        //--------------------------------------------------------------
        {
        	// Hover style off for the skip option.
        	UpdateStudentsMatchingStyle(StudentsMatchingOptions.Skip, false);
        }

        //--------------------------------------------------------------
        private void BdrSyncGroup_OnPreviewMouseDown(object        sender,
                                                     MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
            // Toggles one sync group whose border was clicked; the group comes from the border's
            // DataContext.
            if (sender is not Border border) return;

            // Snackbars are hidden before the checks below, so even an ignored click clears them.
            App.HideSnackBars();

            // Only borders bound to a SyncGroup are handled.
            if (border.DataContext is not SyncGroup syncGroup) return;

            // The border must sit inside a ListBox; any other use of the handler is ignored.
            if (border.FindParentByType<ListBox>() is null) return;

            // A group counts as checked when every field is either active or required, so required
            // fields never hold it unchecked. For example, with field A required but inactive and
            // field B active, the group is checked and the click sends false.
            bool isChecked = syncGroup.SyncFields.All(f => f.IsActive || f.IsRequired);

            // The inverse of the current state is sent for this group and import type; a false
            // return stops here with no icon or status change.
            if (!ImportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id,
                                                             _currentImportType,
                                                             !isChecked)) return;

            // The first PackIcon found under the border is taken as the group's check icon.
            var icoGroup = border.FindChildByType<PackIcon>();
            if (icoGroup is null) return;

            // The state is read again from the model instead of assuming a clean flip, since the
            // update decides which fields actually change.
            bool isCheckedNew = syncGroup.SyncFields.All(f => f.IsActive || f.IsRequired);

            // A marked circle means every field is active or required; a blank radio box means at
            // least one optional field is off.
            icoGroup.Kind = isCheckedNew ? PackIconKind.CheckBoxMarkedCircle : PackIconKind.RadioboxBlank;

            // The overall field status is refreshed after the group changes, and then the reload
            // of later steps is checked.
            UpdateAllFieldStatus();

            CheckReloadSteps();
        }

        //--------------------------------------------------------------
        private void BdrSelectAllRows_OnPreviewMouseDown(object        sender,
                                                         MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
            // Toggles select-all on the grid whose reference is stored in the clicked border's
            // Tag.
            if (sender is not Border border) return;

            Log.Event("Border SelectAllRows is OnPreviewMouseDown");

            // Existing snackbars are cleared before the new select-all message is shown at the
            // end.
            App.HideSnackBars();

            // A border without a RadGridView in its Tag does nothing.
            if (border.Tag is not RadGridView radGridView) return;

            // When the grid already reports everything selected, clearing SelectedItem deselects;
            // otherwise every row is selected.
            if (radGridView.IsSelectAll()) radGridView.SelectedItem = null;
            else radGridView.SelectAll();

            // IsSelectAll is queried again after the toggle, so the UI receives the new state, not
            // the old one.
            UpdateAllFieldsUI(border, radGridView.IsSelectAll());
            UpdateSelectedContent(radGridView, "");

            // Only the existing applications and existing students grids get their sync fields
            // button updated here; it shows only while at least one row is in the persistent
            // selection.
            if (radGridView.Name == GrdvExistingApplications.Name) RbtnExistingApplicationSyncFields.Visibility = radGridView.PersistentSelectedItems().Any().ToVisibility(false);
            else if (radGridView.Name == GrdvExistingStudents.Name) RbtnExistingStudentSyncFields.Visibility    = radGridView.PersistentSelectedItems().Any().ToVisibility(false);

            // true is passed to CheckReloadSteps here, unlike the sync group toggle, which uses
            // the default call.
            CheckReloadSteps(true);

            // "applicants" is the label for any grid other than the two existing-data grids.
            string messageType = "applicants";
            if (radGridView.Name == GrdvExistingApplications.Name) messageType = "existing applications";
            else if (radGridView.Name == GrdvExistingStudents.Name) messageType = "existing students";

            // The wording follows the state after the toggle, for example "Deselected all existing
            // students".
            var message = radGridView.IsSelectAll() ? "Selected" : "Deselected";
            SnbImportApplications.ShowMessage($"{message} all {messageType}");
        }

        //--------------------------------------------------------------
        private void BdrAllFields_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
            // Turns every sync group of the current import type on or off together, then redraws
            // each group's icon in the matching list box.
            App.HideSnackBars();

            // The flag stays set while the groups and icons are updated and is cleared before
            // UpdateAllFieldStatus runs.
            _isAllFieldClicking = true;

            bool allSelected;
            ListBox listBox;
            string name;

            // Each case takes the same steps on its own collection. It computes whether everything
            // is on, sends the inverse to every group, computes the result again and picks the
            // list box that shows those groups.
            switch (_currentImportType)
            {
                case ImportType.NewApplications:
                    name          = "New Applications";
                    // allSelected is true only when every field of every group is active or
                    // required; if so, each group is switched off, otherwise each is switched on.
                    allSelected   = ImportApplicationsViewModel.NewApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    foreach (var syncGroup in ImportApplicationsViewModel.NewApplicationSyncGroups)
                        ImportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id, _currentImportType, !allSelected);
                    // After this recomputation allSelected holds the resulting state, which the
                    // icons and the final message below depend on.
                    allSelected = ImportApplicationsViewModel.NewApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    listBox     = LsbNewApplicationSyncGroups;

                    break;
                case ImportType.ExistingApplications:
                    name        = "Existing Applications";
                    allSelected = ImportApplicationsViewModel.ExistingApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    foreach (var syncGroup in ImportApplicationsViewModel.ExistingApplicationSyncGroups)
                        ImportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id, _currentImportType, !allSelected);
                    allSelected = ImportApplicationsViewModel.ExistingApplicationSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    listBox     = LsbExistingApplicationSyncGroups;

                    break;
                case ImportType.ExistingStudents:
                    name        = "Existing Students";
                    allSelected = ImportApplicationsViewModel.ExistingStudentSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    foreach (var syncGroup in ImportApplicationsViewModel.ExistingStudentSyncGroups)
                        ImportApplicationsViewModel.UpdateSyncGroup(syncGroup.Id, _currentImportType, !allSelected);
                    allSelected = ImportApplicationsViewModel.ExistingStudentSyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));
                    listBox     = LsbExistingStudentSyncGroups;

                    break;
                // Any other import type returns at once without changing groups, icons or
                // messages.
                default: return;
            }

            Log.Event($"Border AllFields is OnPreviewMouseLeftButtonDown of type '{_currentImportType}' with status IsAllFieldsSelected '{!allSelected}'");

            // The empty collection is only a placeholder: the first switch has already returned
            // for any unknown type, so one of the three cases always assigns it.
            var selectedSyncGroups = new ObservableCollection<SyncGroup>();
            switch (_currentImportType)
            {
                case ImportType.NewApplications:
                    selectedSyncGroups = ImportApplicationsViewModel.NewApplicationSyncGroups;
                    break;
                case ImportType.ExistingApplications:
                    selectedSyncGroups = ImportApplicationsViewModel.ExistingApplicationSyncGroups;
                    break;
                case ImportType.ExistingStudents:
                    selectedSyncGroups = ImportApplicationsViewModel.ExistingStudentSyncGroups;
                    break;
            }

            // The contacts UDF sync field is adjusted against the groups of the current import
            // type after they have all been updated.
            UpdateContactsUdfSyncField(selectedSyncGroups);

            // List box items are matched to view model groups by position, so index i in the list
            // box is taken to be group i in the collection.
            for (int index = 0; index < listBox.Items.Count; index++)
            {
                // Items with no generated container, for example ones virtualized out of view, are
                // skipped and their icons are not redrawn here.
                if (listBox.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement listBoxItem) continue;

                var icoGroup = listBoxItem.FindChildByType<PackIcon>();
                if (icoGroup is null) continue;

                switch (_currentImportType)
                {
                    case ImportType.NewApplications:
                        // A group with any required field shows its own computed state, because
                        // required fields stay on; other groups just show the overall result. For
                        // example, after switching everything off, a group with a required field
                        // and one optional field shows a blank radio box.
                        if (ImportApplicationsViewModel.NewApplicationSyncGroups[index].SyncFields.Any(f => f.IsRequired))
                        {
                            icoGroup.Kind = ImportApplicationsViewModel.NewApplicationSyncGroups[index].SyncFields.All(f => f.IsActive || f.IsRequired)
                                                ? PackIconKind.CheckBoxMarkedCircle
                                                : PackIconKind.RadioboxBlank;
                        }
                        else
                        {
                            icoGroup.Kind = allSelected ? PackIconKind.CheckBoxMarkedCircle : PackIconKind.RadioboxBlank;
                        }

                        break;
                    case ImportType.ExistingApplications:
                        if (ImportApplicationsViewModel.ExistingApplicationSyncGroups[index].SyncFields.Any(f => f.IsRequired))
                        {
                            icoGroup.Kind = ImportApplicationsViewModel.ExistingApplicationSyncGroups[index].SyncFields.All(f => f.IsActive || f.IsRequired)
                                                ? PackIconKind.CheckBoxMarkedCircle
                                                : PackIconKind.RadioboxBlank;
                        }
                        else
                        {
                            icoGroup.Kind = allSelected ? PackIconKind.CheckBoxMarkedCircle : PackIconKind.RadioboxBlank;
                        }

                        break;
                    case ImportType.ExistingStudents:
                        if (ImportApplicationsViewModel.ExistingStudentSyncGroups[index].SyncFields.Any(f => f.IsRequired))
                        {
                            icoGroup.Kind = ImportApplicationsViewModel.ExistingStudentSyncGroups[index].SyncFields.All(f => f.IsActive || f.IsRequired)
                                                ? PackIconKind.CheckBoxMarkedCircle
                                                : PackIconKind.RadioboxBlank;
                        }
                        else
                        {
                            icoGroup.Kind = allSelected ? PackIconKind.CheckBoxMarkedCircle : PackIconKind.RadioboxBlank;
                        }

                        break;
                    default:
                        // Unreachable in practice, since unknown import types already returned;
                        // the overall result would be shown.
                        icoGroup.Kind = allSelected ? PackIconKind.CheckBoxMarkedCircle : PackIconKind.RadioboxBlank;

                        break;
                }
            }

            // Cleared before the status refresh so that UpdateAllFieldStatus runs with the bulk
            // update finished.
            _isAllFieldClicking = false;

            UpdateAllFieldStatus();

            // Both arguments are false here, unlike the true passed after a grid select-all.
            CheckReloadSteps(false, false);

            // This uses the recomputed state, so the message reports what actually happened, for
            // example "All synchronisation fields deselected for Existing Students!".
            string message = allSelected ? "selected" : "deselected";
            SnbImportApplications.ShowMessage($"All synchronisation fields {message} for {name}!");
        }

        //--------------------------------------------------------------
        private void BdrStayAllAtSameAddress_OnPreviewMouseDown(object        sender,
                                                                MouseButtonEventArgs e)
        //--------------------------------------------------------------
        {
	        // Walks every matching address, each of its SIMS addresses and each address beneath
	        // that.
	        Log.Event("Border StayAllAtSameAddress is OnPreviewMouseDown");

	        // Each address's Match is set to the inverse of IsMoving: an address flagged as moving
	        // becomes unmatched, and any other becomes matched.
	        foreach (var matchingAddress in ImportApplicationsViewModel.MatchingAddresses)
                foreach (var simsAddress in matchingAddress.SimsAddresses)
                    foreach (var simsMatchingAddress in simsAddress.Addresses)
                        simsMatchingAddress.Match = !simsMatchingAddress.IsMoving;

            SnbImportApplications.ShowMessage("All contacts will kept at their current address");
        }

        //--------------------------------------------------------------
        private void CrtNewApplications_OnIsVisibleChanged(object                   sender,
                                                           DependencyPropertyChangedEventArgs e)
        //--------------------------------------------------------------
        {
	        // The chart animation plays on the first visibility change of any kind, and the flag
	        // stops it from replaying for the life of the page.
	        if (!_isNewApplicationsAnimated)
	        {
		        CrtsNewApplications.PlaySeriesAnimation();

		        _isNewApplicationsAnimated = true;
	        }
        }

        //--------------------------------------------------------------
        private void CrtExistingApplications_OnIsVisibleChanged(object                   sender,
                                                                DependencyPropertyChangedEventArgs e)
        //--------------------------------------------------------------
        {
	        // Same one-time animation guard, for the existing applications chart.
	        if (!_isExistingApplicationsAnimated)
	        {
		        CrtsExistingApplications.PlaySeriesAnimation();

		        _isExistingApplicationsAnimated = true;
	        }
        }

        //--------------------------------------------------------------
        private void CrtExistingStudents_OnIsVisibleChanged(object                   sender,
                                                            DependencyPropertyChangedEventArgs e)
        //--------------------------------------------------------------
        {
	        // Same one-time animation guard, for the existing students chart.
	        if (!_isExistingStudentsAnimated)
	        {
		        CrtsExistingStudents.PlaySeriesAnimation();

		        _isExistingStudentsAnimated = true;
	        }
        }

        //--------------------------------------------------------------
        private void CrtContactsMatching_OnIsVisibleChanged(object                   sender,
                                                            DependencyPropertyChangedEventArgs e)
        //--------------------------------------------------------------
        {
	        // Same one-time animation guard, for the contacts matching chart.
	        if (!_isContactsMatchingAnimated)
	        {
		        CrtsContactsMatching.PlaySeriesAnimation();

		        _isContactsMatchingAnimated = true;
	        }
        }

        //--------------------------------------------------------------
        private void CrtAddresses_OnIsVisibleChanged(object                   sender,
                                                     DependencyPropertyChangedEventArgs e)
        //--------------------------------------------------------------
        {
	        // Same one-time animation guard, for the addresses chart.
	        if (!_isAddressesAnimated)
	        {
		        CrtsAddresses.PlaySeriesAnimation();

		        _isAddressesAnimated = true;
	        }
        }

        //--------------------------------------------------------------
        private void CboIntakeGroups_OnSelectionChanged(object                 sender,
                                                        SelectionChangedEventArgs e)
        //--------------------------------------------------------------
        {
            // The new application sync fields button is hidden whenever the event does not come
            // from a RadComboBox.
            if (sender is not RadComboBox)
            {
                RbtnNewApplicationSyncFields.Hide();
                return;
            }

            // The intake group is read from CboIntakeGroups itself rather than from the sender; a
            // selection that is not an IntakeGroup hides the button.
            if (CboIntakeGroups.SelectedItem is not IntakeGroup intakeGroup)
            {
                RbtnNewApplicationSyncFields.Hide();
                return;
            }

            Log.Event("ComboBox IntakeGroups is OnSelectionChanged");

            // Admission groups are reloaded for the chosen intake group before the admission combo
            // is reset.
            ImportApplicationsViewModel.ReloadAdmissionGroups(intakeGroup);

            // When the intake group has admission groups, the first one is selected and the combo
            // enabled; otherwise the selection is cleared with -1 and the combo disabled.
            if (ImportApplicationsViewModel.AdmissionGroups.Any())
            {
                CboAdmissionGroups.SelectedIndex = 0;
                CboAdmissionGroups.Enable();
            }
            else
            {
                CboAdmissionGroups.SelectedIndex = -1;
                CboAdmissionGroups.Disable();
            }

            // Cast requires every persistently selected row in the new applications grid to be a
            // Student.
            var selectedStudents = GrdvNewApplications.PersistentSelectedItems().Cast<Student>().ToList();
            // The sync fields button shows only while at least one student is selected.
            RbtnNewApplicationSyncFields.Visibility = selectedStudents.Any().ToVisibility(false);
        }

        #region RightClick Context Menu

        //--------------------------------------------------------------
        private void CmnStudents_OnOpening(object            sender,
                                           RadRoutedEventArgs e)
        //--------------------------------------------------------------
        {
            // The remembered row is cleared first, so the closing handler cannot restyle a row
            // from an earlier opening.
            _rightClickedRow = null;

            // Setting Handled on the Opening event keeps the menu from opening.
            if (sender is not RadContextMenu contextMenu)
            {
                e.Handled = true;

                return;
            }

            Log.Event("ContextMenu Students is OnOpening");

            // The row under the right-click is looked up; a click that does not land on a data row
            // gives null and the menu is suppressed.
            var clickedRow = contextMenu.GetClickedElement<GridViewRow>();
            if (clickedRow is null)
            {
                e.Handled = true;

                return;
            }

            // OpeningMenu decides for the clicked row whether the menu may open; false suppresses
            // it.
            if (!OpeningMenu(clickedRow)) e.Handled = true;
        }

        //--------------------------------------------------------------
        private void CmnStudents_OnClosed(object         sender,
                                          RoutedEventArgs e)
        //--------------------------------------------------------------
        {
            // Nothing to restore when no row was recorded while opening.
            if (_rightClickedRow is null) return;

            Log.Event("ContextMenu Students is OnClosed");

            // _isRightClickedRowSelected picks which brush goes back to white: SelectedBackground
            // for a selected row, Background otherwise.
            if (_isRightClickedRowSelected) _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            else _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
        }

        #endregion

        #endregion

        #endregion
    }
}
