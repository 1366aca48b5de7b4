/*
 * Event handlers for the import page, running on the UI thread. Choosing an application form
 * resets the page and its grids, loads that form's students, and preselects any students whose IDs
 * are held in Session, moving them to the top. In the sync-field lists, the mouse wheel scrolls
 * sideways, and each field selection change is turned into IsActive flags before group and page
 * status are refreshed. Picking an address updates its matches and the summary, and several text
 * blocks open pages in the default browser. Later handlers read _currentFormId and
 * _currentImportType, so the form must be chosen first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using GalroLin.Helpers;
using GalroLin.Models.App;
using static GalroLin.Models.App.MatchingAddress.SimsAddress;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using DataTable = System.Data.DataTable;
using SyncField = Common.Helpers.SyncFieldsHelpers.SyncField;
using SyncGroup = Common.Helpers.SyncFieldsHelpers.SyncGroup;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : Common.Controls.BasePage
    {
        #region Events

        #region Forms Datagrid

        /// <summary>
        /// Shows the loading overlay and waits, then reads SelectedIndex, so the index is taken
        /// after the delay. A negative index clears Students and stops. A blank form ID shows the
        /// invalid-form panel and an error dialog, then stops. Otherwise the grids are reset,
        /// student data is loaded, and students carried in Session are moved to the top and
        /// selected before the overlay is hidden.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event(@"ListBox Forms is OnSelectionChanged");

            App.MainWindow.OvcLoading.UpdateTitle("Import Applications");
            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");

            await ThreadHelpers.Sleep(1.Seconds());

            var selectedIndex = LsbForms.SelectedIndex;

            ResetPageStatus(true);

            BdrFormOverlay.Show();
            BdrMainOverlay.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnNoStudentData.Hide();
            BdrDuplicateStudentsWarning.Hide();

            // The form and its ID are both fetched before the index is checked, so the view model
            // also receives -1 when nothing is selected.
            var currentForm = ImportApplicationsViewModel.UpdateApplicationForm(selectedIndex);
            _currentFormId = ImportApplicationsViewModel.GetApplicationFormId(selectedIndex);

            // A ListBox reports -1 with no selection, and an empty Students collection then leaves
            // the students grid blank.
            if (selectedIndex < 0)
            {
                ImportApplicationsViewModel.Students = new ObservableCollection<Student>();
                App.MainWindow.OvcLoading.HideLoading();

                return;
            }

            SpnInstructions.Hide();

            await ThreadHelpers.Sleep(default);
            // An empty or whitespace ID stops loading here. The overlay switches to the failed
            // style before the dialog and is hidden only after ShowModal returns.
            if (string.IsNullOrWhiteSpace(_currentFormId))
            {
                SpnInvalidApplicationFormData.Show();
                App.MainWindow.OvcLoading.ShowLoading("Loading application form data", Common.Shared.SharedEnums.MessageType.Failed);
                new ErrorDialog("The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!").ShowModal();
                App.MainWindow.OvcLoading.HideLoading();

                return;
            }

            await 300.Milliseconds().Sleep();

            UpdateAllFieldsUI(BdrAllStudents, false);

            // Filters and selection left from the previous form are cleared and each grid scrolls
            // back to its first row. The selected, contact-data and import student lists then
            // start empty for the new form.
            GrdvStudents.OnClearFilters();
            Common.Controls.GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            GrdvStudents.SelectedItem = null;
            GrdvStudents.ScrollIndexIntoView(0);
            GrdvSmAutoMatchStudents.ScrollIndexIntoView(0);
            GrdvNewApplications.ScrollIndexIntoView(0);
            GrdvExistingApplications.ScrollIndexIntoView(0);
            GrdvExistingStudents.ScrollIndexIntoView(0);
            GrdvContactsMatching.ScrollIndexIntoView(0);
            GrdvAddresses.ScrollIndexIntoView(0);
            _selectedStudents = new ObservableCollection<Student>();
            _selectedStudentsWithContactData = new List<Student>();
            _importStudents = new List<Student>();

            // LoadStudentData is sent from a pool thread back to the UI thread with
            // Dispatcher.Invoke, which blocks until the call returns. Because of that, the awaited
            // task ends only after loading finishes.
            await Task.Run(() => Dispatcher.Invoke(() => LoadStudentData(currentForm)));

            // The flag is cleared as soon as it is seen, so the refresh notification appears once
            // for this load.
            if (_isRefreshing)
            {
                _isRefreshing = false;
                BdrMainOverlay.Hide();
                NotificationHelpers.ShowNotification("Import Applications", "Refresh successfully");
            }

            // Session.SelectedStudentIds holds students to preselect. The form list scrolls to its
            // first form, matching students are moved to the front, and they are then added to the
            // grid's selection.
            if (Session.SelectedStudentIds.IsNotEmpty())
            {
                if (ImportApplicationsViewModel.ApplicationForms.Any())
                {
                    LsbForms.ScrollIntoView(ImportApplicationsViewModel.ApplicationForms.First());
                }

                var selectedStudents = ImportApplicationsViewModel.Students.Where(s => Session.SelectedStudentIds.Contains(s.GalroLinId)).ToList();
                var selectedStudentIds = selectedStudents.Select(s => s.GalroLinId).ToList();
                // The key is false for selected students, and false sorts before true. OrderBy is
                // stable, so each group keeps its order. For example, A, B, C with only B selected
                // becomes B, A, C.
                var reorderedStudents = ImportApplicationsViewModel.Students.OrderBy(s => !selectedStudentIds.Contains(s.GalroLinId)).ToObservableCollection().Clone();

                // Clearing the collection and assigning the reordered one are separate steps with
                // awaits between them, so the grid sees the empty list before the new one.
                ImportApplicationsViewModel.Students.Clear();
                await ThreadHelpers.Sleep(default);

                ImportApplicationsViewModel.Students = reorderedStudents;
                await ThreadHelpers.Sleep(default);

                await Task.Run(() =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        foreach (var selectedStudent in selectedStudents)
                        {
                            // Students are looked up again by GalroLinId because the reordered
                            // collection holds clones. The new instances must be the ones added to
                            // SelectedItems.
                            var foundStudent = ImportApplicationsViewModel.Students.FirstOrDefault(s => s.GalroLinId == selectedStudent.GalroLinId);
                            GrdvStudents.SelectedItems.Add(foundStudent);
                        }
                    });
                });
                await ThreadHelpers.Sleep(default);

                if (Session.SelectedStudentIds.Count > 0)
                {
                    // For example, a count of 1 gives "Selected 1 student" and a count of 3 gives
                    // "Selected 3 students".
                    SnbImportApplications.ShowMessage($"Selected {Session.SelectedStudentIds.Count} " + "student" + (Session.SelectedStudentIds.Count > 1 ? "s" : ""), Common.Shared.SharedEnums.MessageType.Info);
                }
                else
                {
                    SnbImportApplications.ShowMessage($"Selected application form: {ImportApplicationsViewModel.ApplicationForms[selectedIndex].Name}", Common.Shared.SharedEnums.MessageType.Info);
                }

                // Both Session values are emptied after use, so a later form change does not
                // reselect the same students.
                Session.SelectedStudentIds = new List<string>();
                Session.SelectedApplicationFormId = string.Empty;
            }
            else
            {
                SnbImportApplications.ShowMessage($"Selected application form: {ImportApplicationsViewModel.ApplicationForms[selectedIndex].Name}", Common.Shared.SharedEnums.MessageType.Info);
            }

            App.MainWindow.IsInProgress = true;

            await 300.Milliseconds().Sleep();
            App.MainWindow.OvcLoading.HideLoading();
        }

        /// <summary>
        /// Decides whether a click may change the form. Clicks whose DataContext is not an
        /// ApplicationForm pass through unchanged. Clicking the current form, or a form not in the
        /// collection, is swallowed. With nothing selected, or while the no-student or duplicate
        /// warning shows, the selection changes at once. Otherwise the user must confirm first.
        /// </summary>
        private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not FrameworkElement dependencyObject)
            {
                return;
            }

            if (dependencyObject.DataContext is not ApplicationForm form)
            {
                return;
            }

            var index = ImportApplicationsViewModel.ApplicationForms.IndexOf(form);
            if (index < 0 || index == LsbForms.SelectedIndex)
            {
                // Marking the event handled keeps the ListBox from acting on this click.
                e.Handled = true;

                return;
            }

            if (LsbForms.SelectedIndex < 0 || SpnNoStudentData.Visibility.ToBoolean() || BdrDuplicateStudentsWarning.Visibility.ToBoolean())
            {
                // Setting SelectedIndex to a new value raises the list's SelectionChanged event,
                // which reloads the page for that form.
                LsbForms.SelectedIndex = index;
            }
            else
            {
                var dialog = new ConfirmDialog("Do you want to select another application form?", "Confirm", "Confirm");
                dialog.ShowModal();

                // A declined dialog marks the click handled, so the current form stays selected.
                if (!dialog.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }

                LsbForms.SelectedIndex = index;
            }
        }

        #endregion

        #region Sync fields datagrid

        /// <summary>
        /// Turns vertical wheel movement into horizontal scrolling of the groups list. A negative
        /// Delta (wheel down) moves two lines right, and any other Delta moves two lines left.
        /// Without a ScrollViewer inside the list, nothing happens.
        /// </summary>
        private void LsbSyncGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            if (listBox.FindChildByType<ScrollViewer>() is not { } scrollViewer) return;

            if (e.Delta < 0)
            {
                scrollViewer.LineRight();
                scrollViewer.LineRight();
            }
            else
            {
                scrollViewer.LineLeft();
                scrollViewer.LineLeft();
            }
        }

        /// <summary>
        /// Resizes the sync fields to the list's new width every time its size changes.
        /// </summary>
        private void LsbSyncGroups_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            var width = e.NewSize.Width;

            UpdateSyncFieldsSize(listBox, width);
        }

        /// <summary>
        /// On each visibility change, sizes follow the list's current ActualWidth. Each group
        /// container then gets handlers on the BdrSyncGroup border and the LsbSyncFields list named
        /// in its template.
        /// </summary>
        private void LsbSyncGroups_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not ListBox syncGroupsListBox)
            {
                return;
            }

            var width = syncGroupsListBox.ActualWidth;

            UpdateSyncFieldsSize(syncGroupsListBox, width);

            for (var i = 0; i < syncGroupsListBox.Items.Count; i++)
            {
                // ContainerFromIndex yields no ListBoxItem for items whose container does not
                // exist yet, and those items are skipped.
                if (syncGroupsListBox.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem groupItem)
                {
                    continue;
                }

                var groupTemplate = groupItem.Template;
                if (groupTemplate?.FindName("BdrSyncGroup", groupItem) is Border syncGroupBorder)
                {
                    syncGroupBorder.PreviewMouseDown += BdrSyncGroup_OnPreviewMouseDown;
                }

                if (groupTemplate?.FindName("LsbSyncFields", groupItem) is ListBox syncFieldsListBox)
                {
                    syncFieldsListBox.SelectionChanged += LsbSyncFields_OnSelectionChanged;
                }
            }
        }

        /// <summary>
        /// Turns a selection change in one group's field list into IsActive flags, then refreshes
        /// the group icon, the overall status and the steps. It returns early while
        /// _isAllFieldClicking is true, so this per-list logic does not run during that operation.
        /// </summary>
        private void LsbSyncFields_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isAllFieldClicking)
            {
                return;
            }

            if (sender is not ListBox fieldsListBox)
            {
                return;
            }

            if (fieldsListBox.DataContext is not SyncGroup syncGroup)
            {
                return;
            }

            // Returns when the fields list has no ListBox ancestor.
            if (VisualTreeHelpers.FindParentByType<ListBox>(fieldsListBox) == null)
            {
                return;
            }

            // Only SyncField items count as selected, and any other selected item is ignored.
            var syncFields = new List<SyncField>();
            foreach (var selectedField in fieldsListBox.SelectedItems)
            {
                if (selectedField is SyncField syncField)
                {
                    syncFields.Add(syncField);
                }
            }

            // Deselecting a field turns it off unless it is required and already active. Selecting
            // a field turns it on unless it is required and currently inactive. This means a
            // required field keeps its current state whether it is selected or not. Only the fields
            // whose selection changed are touched, as each item's selection follows its IsActive.
            foreach (var syncField in syncGroup.SyncFields.Where(f => e.AddedItems.Contains(f) || e.RemovedItems.Contains(f)))
            {
                // A field counts as selected when a selected item has the same Code, whether or
                // not it is the same object.
                if (syncFields.FirstOrDefault(f => f.Code == syncField.Code) == null)
                {
                    syncField.IsActive = syncField.IsRequired && syncField.IsActive;
                }
                else
                {
                    syncField.IsActive = !syncField.IsRequired || syncField.IsActive;
                }
            }

            // Chooses the view model's groups for the current import type. For any other type, an
            // empty collection is passed on.
            var syncGroups = new ObservableCollection<SyncGroup>();
            switch (_currentImportType)
            {
                case Helpers.Enums.ImportType.NewApplications:
                    syncGroups = ImportApplicationsViewModel.NewApplicationSyncGroups;

                    break;
                case Helpers.Enums.ImportType.ExistingApplications:
                    syncGroups = ImportApplicationsViewModel.ExistingApplicationSyncGroups;

                    break;
                case Helpers.Enums.ImportType.ExistingStudents:
                    syncGroups = ImportApplicationsViewModel.ExistingStudentSyncGroups;

                    break;
            }

            UpdateContactsUdfSyncField(syncGroups);

            // The status icon is the first PackIcon under the first Border found in the nearest
            // Grid ancestor. It shows CheckCircle only when every field in the group is active.
            // For example, two of three fields active gives CloseCircle.
            if (VisualTreeHelpers.FindParentByType<Grid>(fieldsListBox) is { } syncFieldsContainer)
            {
                var syncFieldsStatusIcon = syncFieldsContainer.FindChildByType<Border>()?.FindChildByType<PackIcon>();
                if (syncFieldsStatusIcon != null)
                {
                    var status = syncGroup.SyncFields.All(f => f.IsActive);
                    syncFieldsStatusIcon.Kind = status ? PackIconKind.CheckCircle : PackIconKind.CloseCircle;
                }
            }

            UpdateAllFieldStatus();
            CheckReloadSteps(false, false);
        }

        #endregion

        #region Addresses datagrid

        /// <summary>
        /// Responds only when the source is an ObservableCollection of SimsMatchingAddress, the
        /// collection has items, and a row is selected. The chosen address is read by
        /// SelectedIndex. Its matches and the addresses summary are then rebuilt, after
        /// _isAddressesAnimated is reset.
        /// </summary>
        private void LsbAddresses_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox addressesListBox)
            {
                return;
            }

            Log.Event(@"ListBox Addresses is OnSelectionChanged");

            if (addressesListBox.ItemsSource is not ObservableCollection<SimsMatchingAddress> addresses || addresses.IsEmpty() || addressesListBox.SelectedIndex < 0)
            {
                return;
            }

            _isAddressesAnimated = false;

            var currentAddress = addresses?[addressesListBox.SelectedIndex];
            ImportApplicationsViewModel.UpdateSimsAddressMatches(currentAddress);
            ImportApplicationsViewModel.UpdateAddressesSummary();
        }

        #endregion

        private void TxtFilter_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not RadWatermarkTextBox watermarkTextBox)
            {
                return;
            }

            // The filter text is applied together with _currentImportType, which selects the
            // groups it applies to.
            ImportApplicationsViewModel.FilterSyncFields(watermarkTextBox.Text, _currentImportType);
        }

        /// <summary>
        /// Opens the student's page when their name is clicked. The DataContext is either a
        /// Student, or a SimsMatchingPerson whose GalroLinStudent is used. A missing student does
        /// nothing. The URL is SchoolApiUrl followed by "students/" and the GalroLinId, so an ID of
        /// 42 gives "{SchoolApiUrl}students/42".
        /// </summary>
        private async void TxblStudentFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event(@"TextBlock StudentFullName is OnPreviewMouseLeftButtonDown");
            _isHyperlinkClicking = false;

            if ((sender as FrameworkElement)?.DataContext is not Student student)
            {
                if ((sender as FrameworkElement)?.DataContext is not SimsMatchingPerson matchingPerson)
                {
                    return;
                }

                student = matchingPerson.GalroLinStudent;
            }

            if (student is null)
            {
                return;
            }

            try
            {
                // _isHyperlinkClicking stays true from just before the open until the reset in
                // finally. That reset runs whether or not opening threw.
                _isHyperlinkClicking = true;
                var viewOnGalroLinUrl = $"{Session.SchoolApiUrl}students/{student.GalroLinId}";
                // The URL opens in the default browser through the shell. Any failure is only logged.
                WindowHelpers.OpenWithShell(viewOnGalroLinUrl);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {student.FullName} on Admissions+", exception);
            }
            finally
            {
                await ThreadHelpers.Sleep(default);
                await Task.Run(() =>
                {
                    _isHyperlinkClicking = false;
                });
            }
        }

        /// <summary>
        /// Opens the contact's page in the same way as the student link, using the parents path.
        /// The parent comes from the DataContext, or from the GalroLinParent of a
        /// SimsMatchingPerson. No click flag is set here.
        /// </summary>
        private void TxblContactFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event(@"TextBlock ContactFullName is OnPreviewMouseLeftButtonDown");

            if ((sender as FrameworkElement)?.DataContext is not Parent parent)
            {
                if ((sender as FrameworkElement)?.DataContext is not SimsMatchingPerson matchingPerson)
                {
                    return;
                }

                parent = matchingPerson.GalroLinParent;
            }

            if (parent is null)
            {
                return;
            }

            try
            {
                var viewOnGalroLinUrl = $"{Session.SchoolApiUrl}parents/{parent.GalroLinId}";
                WindowHelpers.OpenWithShell(viewOnGalroLinUrl);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view contact {parent.FullNameWithTitle} on Admissions+", exception);
            }
        }

        /// <summary>
        /// Opens a fixed help video about having no application form. A failure is logged, and
        /// nothing is shown to the user.
        /// </summary>
        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event(@"TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                WindowHelpers.OpenWithShell("https://help.example/videos/no-application-form");
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open HelpUrl :https://help.example/videos/no-application-form", exception);
            }
        }

        #region Matching students flyout

        /// <summary>
        /// Opens the page of the manual-match student at _currentMatchingStudentIndex. A negative
        /// index means no student is current, and nothing happens.
        /// </summary>
        private void TxblSmViewOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentMatchingStudentIndex < 0)
            {
                return;
            }

            var matchingStudent = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];

            try
            {
                var viewOnGalroLinUrl = $@"{Session.SchoolApiUrl}students/{matchingStudent.GalroLinStudent.GalroLinId}";
                WindowHelpers.OpenWithShell(viewOnGalroLinUrl);
            }
            catch (Exception exception)
            {
                Log.Event(
                    $@"Cannot view student {matchingStudent.GalroLinStudent.LegalForename} {matchingStudent.GalroLinStudent.LegalSurname} on Admissions+",
                    exception);
            }
        }

        #endregion

        #region Addresses guideline flyout

        /// <summary>
        /// Opens the fixed addresses guideline video. Any failure is only logged.
        /// </summary>
        private void TxblAddressesGuideline_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event(@"TextBlock AddressesGuideline is OnPreviewMouseLeftButtonDown.");

            try
            {
                WindowHelpers.OpenWithShell("https://help.example/videos/addresses-guideline");
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open Address guideline video", exception);
            }
        }

        #endregion

        /// <summary>
        /// Builds the URL from SchoolApiUrl and the DuplicateStudentsUrl of the form matching
        /// _currentFormId. If no form matches, the null-conditional interpolates as empty, so only
        /// the base URL is opened.
        /// </summary>
        private void TxblOpenDuplicateStudentsPage_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event(@"TextBlock OpenDuplicateStudentsPage is OnPreviewMouseLeftButtonDown.");

            var selectedForm = ImportApplicationsViewModel.GetApplicationForm(_currentFormId);
            try
            {
                WindowHelpers.OpenWithShell($@"{Session.SchoolApiUrl}{selectedForm?.DuplicateStudentsUrl}");
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open duplicate students page on Admissions+", exception);
            }
        }

        /// <summary>
        /// A click selects the best-match option, and the true argument is passed on to
        /// UpdateStudentsMatchingSelection.
        /// </summary>
        private void BdrSmBestMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateStudentsMatchingSelection(Helpers.Enums.StudentsMatchingOptions.BestMatch, true);
        }

        /// <summary>
        /// Hover styling passes true on enter and false on leave, using the same option for both.
        /// </summary>
        private void BdrSmBestMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateStudentsMatchingStyle(Helpers.Enums.StudentsMatchingOptions.BestMatch, true);
        }

        private void BdrSmBestMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateStudentsMatchingStyle(Helpers.Enums.StudentsMatchingOptions.BestMatch, false);
        }

        /// <summary>
        /// Ignores clicks on GrdSmManualMatchWrapper or on anything the search finds inside it.
        /// Working with the wrapper's own content therefore does not reselect the manual-match
        /// option. Any other click on the border selects it.
        /// </summary>
        private void BdrSmManualMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;

            if (VisualTreeHelpers.FindParentByName<Grid>(originalSource, "GrdSmManualMatchWrapper") is not null)
            {
                return;
            }

            if (originalSource == GrdSmManualMatchWrapper)
            {
                return;
            }

            UpdateStudentsMatchingSelection(Helpers.Enums.StudentsMatchingOptions.ManualMatch, true);
        }

        private void BdrSmManualMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateStudentsMatchingStyle(Helpers.Enums.StudentsMatchingOptions.ManualMatch, true);
        }

        private void BdrSmManualMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateStudentsMatchingStyle(Helpers.Enums.StudentsMatchingOptions.ManualMatch, false);
        }

        #endregion
    }
}
