/*
 * Runs a three-step wizard for importing transition data: pick an application form and its
 * students, review the transition data, then import. Loading is deferred to a one-shot
 * background-priority DispatcherTimer started on Loaded. Its tick calls LoadData, which builds the
 * view model on a worker task, checks permission groups and then application forms, and enables
 * the steppers. Choosing a form resets the page and loads students and transition data on a worker
 * thread, sending UI updates back through Dispatcher. Back and Next only check a neighbouring
 * Stepper; Stepper_OnChecked then moves _currentStepIndex and swaps the visible content. On the
 * last step Next opens the import process page modally, then resets the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Settings;
using Common.Shared;
using Humanizer;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using SimsAppSettings = Common.Settings.SimsAppSettings;

namespace GalroLin.Views.Pages
{
    public partial class ImportTransitionDataPage : BasePage
    {
        #region Properties

        /// <summary>
        /// Null until LoadData assigns it on a worker task. ResetPageStatus, the selection handlers
        /// and the step logic all dereference it, so they rely on LoadData having run first.
        /// </summary>
        public ImportTransitionDataViewModel ImportTransitionDataViewModel;

        private const string MESSAGE_LOADING = "Loading Import Transition Data page data";

        /// <summary>
        /// One-shot timer. InitTimers creates and starts it, and the first tick stops it, sets the
        /// field to null and calls LoadData.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Students chosen in GrdvStudents, sorted newest UpdatedAt first. It is rebuilt on every
        /// grid selection change and replaced with an empty collection when a form is chosen, on
        /// Refresh and after an import. ImportTransitionData hands it to the import process page.
        /// </summary>
        private ObservableCollection<Student> _selectedStudents = new ObservableCollection<Student>();

        /// <summary>
        /// Index of the checked Stepper inside GrdSteppers: 0 for forms and students, 1 for
        /// transition data, 2 for import. Only AnimateSteppers assigns it, and ShowStepperContent,
        /// Back, Next and ValidateCurrentStep read it.
        /// </summary>
        private int _currentStepIndex;
        /// <summary>
        /// Id of the form picked in LsbForms, read from the view model by list index. It is cleared
        /// to an empty string by LoadData and after an import, and is passed to GetApplicationForm
        /// when importing.
        /// </summary>
        private string _currentFormId;
        /// <summary>
        /// Set once the view model exists. The Loaded handler checks it so that showing the page
        /// again does not reload, and Refresh runs a full LoadData instead while it is still false.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Set when ShowStepperContent first shows step 1 and cleared by ResetPageStatus. While it
        /// is false, a student selection change leaves StpTransitionData's enabled state alone, so
        /// an unvisited step stays disabled.
        /// </summary>
        private bool _isSecondStepLoaded;
        /// <summary>
        /// Same role as the step 1 flag, but for StpImport and step 2.
        /// </summary>
        private bool _isThirdStepLoaded;
        /// <summary>
        /// Raised by Refresh for its duration. If a form selection finishes while it is set, the
        /// selection handler clears it, hides the main overlay and shows the refresh notification.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Each chart plays its series animation only while its flag is false, then sets it. The
        /// students flag is also cleared on every selection change, so a new summary animates the
        /// next time the chart becomes visible.
        /// </summary>
        private bool _isStudentsChartAnimated;
        private bool _isTransitionDataChartAnimated;
        /// <summary>
        /// Row the students context menu opened on, paired with whether it was selected at that
        /// moment. OnClosed uses the pair to reset the same brush property that OnOpening changed:
        /// SelectedBackground for selected rows, Background otherwise.
        /// </summary>
        private GridViewRow _rightClickedRow;
        private bool _isRightClickedRowSelected;

        #endregion

        #region Constructors

        public ImportTransitionDataPage()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        #endregion

        #region Events

        private void ImportTransitionDataPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire each time the page is shown again, so once data exists nothing
            // reloads here.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            // InitTimers stops any earlier timer before starting a new one. Several Loaded events
            // that arrive before the first load completes therefore leave only one pending tick.
            InitTimers();
        }

        private void ImportTransitionDataPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            SnackbarHelpers.Untrack(SnbImportTransitionData);
        }

        #region RadGridView

        private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            e.OnFilterOperatorsLoading();
        }

        private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            gridView.OnFiltering(e);
        }

        private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            gridView.OnFiltered();
            // After filtering, the Total label shows the filtered item count instead of the source
            // count. The not-found overlay follows whether any rows remain.
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            UpdateNotFoundOverlay(gridView);
        }

        /// <summary>
        /// Supplies the filter's distinct-value list for the "A+ Groups" column only, whose cell
        /// text can hold several groups, one per line.
        /// </summary>
        private void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            if (e.Column.UniqueName != "A+ Groups")
            {
                return;
            }

            // Non-string values are dropped. Each value is trimmed, duplicates removed, split on
            // Environment.NewLine and deduplicated again. For example, "X\r\nY" and "Y" on Windows
            // give X and Y, so each group appears once in the list.
            IEnumerable<string> data = gridView.GetDistinctValues(e.Column, false).OfType<string>()
                .Select(g => g.Trim())
                .Distinct()
                .SelectMany(g => g.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList())
                .Distinct();

            e.ItemsSource = data;
        }

        #endregion

        #region GrdvStudents

        private void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            // Refreshes both labels once rows arrive. With no text argument, UpdateSelectedContent
            // falls back to the grid's SelectedItems count.
            Log.Event("GridView Students is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView);
        }

        private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            // Runs on every visibility change. LoadExtraUI returns early once its target border
            // already holds a child, so the extra controls are moved only once.
            await LoadExtraUI(gridView, "Search applicants");
        }

        private async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            Log.Event("GridView Students is OnSelectionChanged");

            // Cleared so the students chart replays its animation with the new summary figures.
            _isStudentsChartAnimated = false;

            // The handler is async void. The pause yields to the dispatcher for 100 ms before the
            // persistent selection is read.
            await ThreadHelpers.Sleep(100.Milliseconds());

            // Held as a float so the percentage divisions below are not integer divisions.
            float allStudentsCount = ImportTransitionDataViewModel.Students.Count * 1f;
            List<Student> selectedStudents = gridView.PersistentSelectedItems().Select(s => (Student)s).ToList();

            _selectedStudents = selectedStudents.OrderByDescending(s => s.UpdatedAt).ToObservableCollection();

            UpdateAllFieldsUI(BdrAllStudents, gridView.IsSelectAll());
            UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());

            // Two slices that always add up to all students. With 40 students and 10 selected,
            // Selected is 10 at 25 and Skip is 30 at 75.
            ImportTransitionDataViewModel.StudentsSummary = new ObservableCollection<ChartItem>
            {
                new ChartItem()
                {
                    Label = "Selected student".Pluralize(true),
                    Value = _selectedStudents.Count,
                    Percentage = _selectedStudents.Count / allStudentsCount * 100,
                    Color = SharedConstants.COLOR_CHART_BLUE
                },
                new ChartItem()
                {
                    Label = "Skip student".Pluralize(true),
                    Value = allStudentsCount - _selectedStudents.Count,
                    Percentage = (allStudentsCount - _selectedStudents.Count) / allStudentsCount * 100,
                    Color = SharedConstants.COLOR_CHART_GRAY
                }
            };

            // Next is enabled only while at least one student is selected. Later steppers are
            // toggled only after their step has been shown once.
            BtnNext.IsEnabled = gridView.PersistentSelectedItems().Any();

            if (_isSecondStepLoaded)
            {
                StpTransitionData.IsEnabled = gridView.PersistentSelectedItems().Any();
            }

            if (_isThirdStepLoaded)
            {
                StpImport.IsEnabled = gridView.PersistentSelectedItems().Any();
            }
        }

        #endregion

        #region GrdvTransitionData

        private void GrdvTransitionData_OnDataLoaded(object sender, EventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            Log.Event("GridView TransitionData is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        }

        #endregion

        #region BtnBack

        private void BtnBack_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Back is OnClick");

            if (_currentStepIndex <= 0)
            {
                return;
            }

            // Back does not change the page itself. Checking the previous Stepper makes
            // Stepper_OnChecked animate the connector and swap the content.
            int toCheckIndex = _currentStepIndex - 1;

            if (GrdSteppers.Children[toCheckIndex] is not Stepper toCheckedStepper)
            {
                return;
            }

            // Clicks on Back are ignored for 500 ms. System.Timers.Timer raises Elapsed on a
            // thread-pool thread, so restoring the button goes through Dispatcher.Invoke, and the
            // timer disposes itself there after firing once.
            BtnBack.IsHitTestVisible = false;

            Timer clickTimer = new Timer(500);

            clickTimer.Elapsed += (_, _) => Dispatcher.Invoke(
                () =>
                {
                    BtnBack.IsHitTestVisible = true;
                    clickTimer.Dispose();
                }
            );

            clickTimer.Start();

            switch (_currentStepIndex)
            {
                case 1:
                    toCheckedStepper.Check();
                    break;

                default:
                    toCheckedStepper.Check();
                    break;
            }
        }

        #endregion

        #region BtnNext

        private void BtnNext_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Next is OnClick");

            // Guards against an index outside the steppers before any step logic runs.
            if (_currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0)
            {
                return;
            }

            // Only step 0 has a rule: at least one persistently selected student.
            if (!ValidateCurrentStep())
            {
                return;
            }

            // On the first step, students whose ImportedOn is missing or DateTime.MinValue are
            // gathered into importedStudents and shown in a warning dialog before moving on.
            if (_currentStepIndex == 0)
            {
                if (_selectedStudents.Any(s => !s.ImportedOn.HasValue || s.ImportedOn.Value == DateTime.MinValue))
                {
                    List<Student> importedStudents = _selectedStudents
                            .Where(s => !s.ImportedOn.HasValue || s.ImportedOn.Value == DateTime.MinValue)
                            .ToList()
                        ;
                    ImportDataWarningDialog dialog = new ImportDataWarningDialog(importedStudents);
                    dialog.ShowModal();

                    // CanGoToNextStep has three outcomes. Null means the dialog was dismissed:
                    // later steps are disabled and the page stays put. True drops those students
                    // from the selection and continues. False sends the user to the Import
                    // Applications page with those students.
                    if (dialog.CanGoToNextStep == null)
                    {
                        StpTransitionData.Disable();
                        StpImport.Disable();

                        return;
                    }

                    if (dialog.CanGoToNextStep.ToBoolean())
                    {
                        // Only the grid's selection changes here; _selectedStudents itself is not
                        // edited in this branch.
                        foreach (Student student in importedStudents)
                        {
                            GrdvStudents.SelectedItems.Remove(student);
                        }

                        // If every selected student was in the warning list, nothing is left to
                        // import, so the step change is stopped.
                        if (GrdvStudents.SelectedItems.IsEmpty())
                        {
                            SnbImportTransitionData.ShowMessage("Select at least one applicant to continue", SharedEnums.MessageType.Warning);
                            
                            return;
                        }

                        // After this message, execution falls through to the step-advance code
                        // below and moves on to the next step.
                        SnbImportTransitionData.ShowMessage("Auto remove not yet imported applicants from selected list");
                    }
                    else
                    {
                        // The form and applicant ids are stored in Session before the sidebar
                        // switches pages, so they are in place when the Import Applications page
                        // opens. Entries with a blank GalroLinId are skipped.
                        Session.SelectedApplicationFormId = _currentFormId;
                        Session.SelectedStudentIds.Clear();

                        List<string> selectedStudentIdList = importedStudents
                            .Where(s => s is not null && s.GalroLinId.IsNotNullOrWhiteSpace())
                            .Select(s => s.GalroLinId)
                            .ToList()
                            ;

                        Session.SelectedStudentIds.AddRange(selectedStudentIdList);

                        // The sidebar item is found by its label. The content is used directly if
                        // it is a TextBlock, otherwise its first TextBlock descendant is used. If
                        // no item matches, FirstOrDefault yields null and that null becomes the
                        // sidebar's SelectedItem.
                        List<RadNavigationViewItem> items = App.MainWindow.NvSidebar.Items.Cast<RadNavigationViewItem>()
                            .ToList()
                            ;

                        App.MainWindow.NvSidebar.SelectedItem =
                            items.FirstOrDefault(i =>
                            {
                                if (i.Content is not DependencyObject child)
                                {
                                    return false;
                                }

                                if (child is TextBlock txblContent)
                                {
                                    return txblContent.Text == "Import Applications";
                                }

                                txblContent = child.FindChildByType<TextBlock>();

                                return txblContent?.Text == "Import Applications";
                            })
                            ;

                        return;
                    }
                }
            }

            // On the last step Next acts as IMPORT. The import runs only after the confirm dialog
            // returns true; a cancel marks the click handled and leaves the page unchanged.
            if (_currentStepIndex == GrdSteppers.Children.Count - 1)
            {
                ConfirmDialog confirmDialog = new ConfirmDialog("Do you want to import the transition data?", "Confirm", "IMPORT");
                confirmDialog.ShowModal();

                if (!confirmDialog.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }

                ImportTransitionData();
            }
            else
            {
                // Any earlier step checks the following Stepper, under the same 500 ms click lock
                // used by Back.
                int toCheckIndex = _currentStepIndex + 1;

                if (GrdSteppers.Children[toCheckIndex] is not Stepper toCheckedStepper)
                {
                    return;
                }

                BtnNext.IsHitTestVisible = false;

                Timer clickTimer = new Timer(500);

                clickTimer.Elapsed += (_, _) => Dispatcher.Invoke(
                    () =>
                    {
                        BtnNext.IsHitTestVisible = true;
                        clickTimer.Dispose();
                    }
                );

                clickTimer.Start();

                toCheckedStepper.Check();
            }
        }

        #endregion

        #region BtnClearGridViewFilter

        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton)
            {
                return;
            }

            // Each clear-filter button carries its target grid in Tag, so one handler serves both
            // grids.
            if (clickedButton.Tag is not RadGridView gridView)
            {
                return;
            }

            Log.Event("Button ClearGridViewFilter '" + gridView.Name + "' is OnClick");

            gridView.OnClearFilters();
            UpdateNotFoundOverlay(gridView);

            // Clearing filters does not empty the search box, so its text is reset separately. It
            // is reached through the grid's search panel, and nothing is reset if either element
            // cannot be found.
            RadWatermarkTextBox txtSearch = gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>();

            if (txtSearch == null)
            {
                return;
            }

            txtSearch.Text = string.Empty;
        }

        #endregion

        #region BtnGoToStudentsStep

        private void BtnGoToStudentsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToStudentsStep is OnClick");

            // Checking a Stepper is what moves the page; Stepper_OnChecked then updates the step
            // index and its content.
            StpForms.Check();
        }

        #endregion

        #region BtnGoToTransitionDataStep

        private void BtnGoToTransitionDataStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToTransitionDataStep is OnClick");

            StpTransitionData.Check();
        }

        #endregion

        #region LsbForms

        /// <summary>
        /// Runs after LsbForms_OnPreviewMouseLeftButtonDown has accepted the click and set the
        /// index, and also when the index is set to -1. It resets the page, validates the form id
        /// and loads that form's students and transition data.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Forms is OnSelectionChanged");

            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");

            await ThreadHelpers.Sleep(1.Seconds());

            // The index is read after the one-second pause, so it reflects the list's state at
            // that point.
            int selectedIndex = LsbForms.SelectedIndex;

            // Clears selections, summaries and view model data, and checks StpForms, so every new
            // form starts on step 0.
            ResetPageStatus();

            BdrFormOverlay.Show();
            BdrMainOverlay.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidAssessmentPermissionGroups.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnNoStudentData.Hide();

            ImportTransitionDataViewModel.UpdateApplicationForm(selectedIndex);

            // The view model is updated before the id is read, so both refer to the same list
            // index.
            _currentFormId = ImportTransitionDataViewModel.GetApplicationFormId(selectedIndex);

            // An index of -1 means no form, so the student list is emptied and the page waits for
            // a new choice.
            if (selectedIndex < 0)
            {
                ImportTransitionDataViewModel.Students = new ObservableCollection<Student>();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            SpnStudentInstructions.Hide();

            await ThreadHelpers.Sleep();

            // A blank id stops loading: the invalid-form panel shows, the overlay turns to its
            // error state and an error dialog explains the problem.
            if (_currentFormId.IsNullOrWhiteSpace())
            {
                SpnInvalidApplicationFormData.Show();

                App.MainWindow.OvcLoading.ShowLoading(
                    "Loading application form data",
                    SharedEnums.MessageType.Error
                );

                new ErrorDialog(
                        "The application form you chose has an invalid ID." +
                        $"{Environment.NewLine}Please contact the support team and try again!"
                    )
                    .ShowModal();

                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            await ThreadHelpers.Sleep(300.Milliseconds());

            UpdateAllFieldsUI(BdrAllStudents, false);

            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GrdvStudents.ScrollIndexIntoView(0);
            GrdvTransitionData.ScrollIndexIntoView(0);
            // The persistent selection is cleared as well as SelectedItem, so no student from the
            // previous form carries over.
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            _selectedStudents = new ObservableCollection<Student>();

            // The two view model loads run on a thread-pool thread. Each overlay message and the
            // final panel toggling go through Dispatcher.Invoke because they touch UI elements.
            // The half-second sleeps space out the overlay messages.
            await Task.Run(() =>
                {
                    Dispatcher.Invoke(() => { App.MainWindow.OvcLoading.ShowLoading("Fetching student data from A+ server"); });
                    ImportTransitionDataViewModel.LoadStudents(_currentFormId);

                    System.Threading.Thread.Sleep(500.Milliseconds());
                    Dispatcher.Invoke(() => { App.MainWindow.OvcLoading.ShowLoading("Fetching transition data from A+ server"); });
                    ImportTransitionDataViewModel.GetGalroLinTransitionData(_currentFormId);

                    System.Threading.Thread.Sleep(500.Milliseconds());
                    Dispatcher.Invoke(() =>
                    {
                        SpnStudentInstructions.Hide();

                        // With no students, the no-student panel and the form overlay stay up.
                        // ShowStepperContent also keys Next off that overlay's visibility.
                        if (ImportTransitionDataViewModel.Students.IsEmpty())
                        {
                            SpnNoStudentData.Show();
                            BdrFormOverlay.Show();
                        }
                        else
                        {
                            SpnNoStudentData.Hide();
                            BdrFormOverlay.Hide();
                        }

                        BtnNext.IsEnabled = GrdvStudents.PersistentSelectedItems().Any();
                    });
                }
            );

            // Refresh
            if (_isRefreshing)
            {
                _isRefreshing = false;
                BdrMainOverlay.Hide();

                NotificationHelpers.ShowNotification(
                    "Import Transition Data",
                    "Refresh successfully",
                    SharedEnums.NotificationType.Success
                );
            }

            // Marks the main window as busy with a chosen form. ResetPageStatus sets this back to
            // false.
            App.MainWindow.IsInProgress = true;

            await ThreadHelpers.Sleep(300.Milliseconds());

            App.MainWindow.OvcLoading.HideLoading();

            // selectedIndex is known to be zero or more here, because the -1 case returned
            // earlier.
            SnbImportTransitionData.ShowMessage(
                $"Selected application form: {ImportTransitionDataViewModel.ApplicationForms[selectedIndex].Name}"
            );
        }

        /// <summary>
        /// Runs before the ListBox handles the click, so the selection change can be vetoed. The
        /// clicked form is found through the DataContext of the element under the mouse.
        /// </summary>
        private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box Forms is OnPreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement original)
            {
                return;
            }

            if (original.DataContext is not ApplicationForm clickedForm)
            {
                return;
            }

            int selectedIndex = ImportTransitionDataViewModel.ApplicationForms.IndexOf(clickedForm);

            // A form not in the list, or the form already selected, changes nothing; the click is
            // marked handled so the ListBox keeps its selection.
            if (selectedIndex < 0 || selectedIndex == LsbForms.SelectedIndex)
            {
                e.Handled = true;
                return;
            }

            // A confirmation is asked only when a form is already chosen and SpnNoStudentData's
            // Visibility does not convert to true. Declining marks the click handled.
            if (LsbForms.SelectedIndex >= 0 && !SpnNoStudentData.Visibility.ToBoolean())
            {
                ConfirmDialog confirmDialog = new ConfirmDialog("Do you want to select another application form?", "Confirm");
                confirmDialog.ShowModal();

                if (!confirmDialog.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }
            }

            // The index is set here rather than by the ListBox, which raises the selection change
            // that loads the form.
            LsbForms.SelectedIndex = selectedIndex;
        }

        #endregion

        #region BdrViewStudentOnGalroLin

        private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border clickedBorder)
            {
                e.Handled = true;
                return;
            }

            Log.Event("Border ViewStudentOnGalroLin is OnClick");

            // The border sits inside a grid row, and the row's DataContext identifies the student.
            GridViewRow rowRef = clickedBorder.ParentOfType<GridViewRow>();

            if (rowRef is null)
            {
                e.Handled = true;
                return;
            }

            // A false result from ViewOnGalroLin means the row held no Student. The click is
            // then marked handled.
            if (!ViewOnGalroLin(rowRef))
            {
                e.Handled = true;
            }
        }

        #endregion

        #region BdrSelectAllRows

        private void BdrSelectAllRows_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border drpAll)
            {
                return;
            }

            // Any open snackbars are hidden before the toggle runs.
            App.HideSnackBars();

            if (drpAll.Tag is not RadGridView gridView)
            {
                return;
            }

            Log.Event($"Border SelectAllRows is OnPreviewMouseDown of GridView: '{gridView.Name}' with status: '{gridView.IsSelectAll()}'");

            // The border's Tag names the grid it controls. A grid already fully selected is
            // cleared through SelectedItem; otherwise every row is selected.
            if (gridView.IsSelectAll())
            {
                gridView.SelectedItem = null;
            }
            else
            {
                gridView.SelectAll();
            }

            // Both labels and the message are built after the toggle, so they describe the new
            // state.
            UpdateAllFieldsUI(drpAll, gridView.IsSelectAll());
            UpdateSelectedContent(gridView);

            string status = gridView.IsSelectAll() ? "Selected" : "Deselected";

            SnbImportTransitionData.ShowMessage($"{status} all applicants");
        }

        #endregion

        #region CmnStudents

        private void CmnStudents_OnOpening(object sender, RadRoutedEventArgs e)
        {
            Log.Event("Menu Students is OnOpening");

            // Cleared first, so a menu that opens outside a student row leaves OnClosed nothing to
            // restore.
            _rightClickedRow = null;

            if (sender is not RadContextMenu rClickedMenu)
            {
                e.Handled = true;
                return;
            }

            if (rClickedMenu.GetClickedElement<GridViewRow>() is not GridViewRow clickedRow)
            {
                e.Handled = true;
                return;
            }

            if (clickedRow.DataContext is not Student selectedStudent)
            {
                e.Handled = true;
                return;
            }

            _rightClickedRow = clickedRow;
            // Membership is tested against the persistent selection. This decides which brush is
            // tinted, because a selected row is painted with SelectedBackground and not with
            // Background.
            _isRightClickedRowSelected = GrdvStudents.PersistentSelectedItems().Contains(selectedStudent);

            if (_isRightClickedRowSelected)
            {
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            }
            else
            {
                _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            }
        }

        private void CmnStudents_OnClosed(object sender, RoutedEventArgs e)
        {
            Log.Event("Menu Students is OnClosed");

            // Nothing was tinted if the menu opened outside a student row.
            if (_rightClickedRow is null)
            {
                return;
            }

            if (_isRightClickedRowSelected)
            {
                // Both branches restore the white brush on the same property that OnOpening
                // changed.
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            }
            else
            {
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
            }
        }

        #endregion

        #region CmniViewStudentDetail

        private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentDetail is OnClick");

            if (sender is not FrameworkElement clicked)
            {
                e.Handled = true;
                return;
            }

            // The menu item's Parent is taken to be the context menu, and GetClickedElement gives
            // the row under the right-click.
            if (clicked.Parent is not RadContextMenu rClickedMenu)
            {
                e.Handled = true;
                return;
            }

            if (rClickedMenu.GetClickedElement<GridViewRow>() is not GridViewRow menu)
            {
                e.Handled = true;
                return;
            }

            if (menu.DataContext is not Student)
            {
                e.Handled = true;
            }
        }

        #endregion

        #region CmniViewStudentOnGalroLin

        private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentOnGalroLin is OnClick");

            if (sender is not FrameworkElement clicked)
            {
                e.Handled = true;
                return;
            }

            // Same lookup as the view-detail item: menu item, then context menu, then the clicked
            // row and its Student.
            if (clicked.Parent is not RadContextMenu rClickedMenu)
            {
                e.Handled = true;
                return;
            }

            if (rClickedMenu.GetClickedElement<GridViewRow>() is not GridViewRow menu)
            {
                e.Handled = true;
                return;
            }

            if (menu.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }

            try
            {
                // The link is built from Session.SchoolApiUrl plus "students/" and the applicant's
                // GalroLinId. A failure to open it is logged and not shown.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {student.LegalForename} {student.LegalSurname} on Admissions+", exception, SharedEnums.LogLevel.Error);
            }
        }

        #endregion

        #region LoadingTimer

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            // Stopping and dropping the timer makes it fire only once. If Stop throws, the failure
            // is logged and InitTimers starts a new timer; LoadData still runs after either
            // branch.
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("Loading timer crashed. Try to initialize again", exception, SharedEnums.LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        #endregion

        #region Stepper

        private void Stepper_OnChecked(object sender, RoutedEventArgs e)
        {
            // The Stepper's position in GrdSteppers is the step index.
            int clickedIndex = GrdSteppers.Children.IndexOf((Stepper)sender);

            Log.Event(nameof(Stepper) + $" Checked with index {clickedIndex}");

            // This order matters: AnimateSteppers stores the new _currentStepIndex, and
            // ShowStepperContent reads it.
            AnimateSteppers(clickedIndex);
            ShowStepperContent();
        }

        #endregion

        #region ChartView

        /// <summary>
        /// Plays the series animation only once until the students flag is cleared again by a
        /// selection change or by ResetPageStatus.
        /// </summary>
        private void CrtStudentsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_isStudentsChartAnimated)
            {
                CrtsStudentsSummary.PlaySeriesAnimation();
                _isStudentsChartAnimated = true;
            }
        }

        /// <summary>
        /// Same once-only animation for the transition data chart, reset only by ResetPageStatus.
        /// </summary>
        private void CrtTransitionDataSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_isTransitionDataChartAnimated)
            {
                CrtsTransitionDataSummary.PlaySeriesAnimation();
                _isTransitionDataChartAnimated = true;
            }
        }

        #endregion

        #region Hyperlink 

        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            // Opens the help page for activating application forms in the shell; a failure is
            // logged and not shown.
            try
            {
                WindowHelpers.OpenWithShell("https://help.example/activate-application-form");
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open HelpUrl :https://help.example/activate-application-form", exception, SharedEnums.LogLevel.Error);
            }
        }

        #endregion

        #region TextBlock TryAgain

        /// <summary>
        /// Retry from the invalid-permissions panel. It reloads when any assessment permission
        /// group is active, and otherwise shows the permissions dialog.
        /// </summary>
        private async void TxblTryAgain_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", "Checking assessment permission groups");

            List<PermissionGroup> requiredPermissions = SimsPermissionHelper.GetRequiredPermissionGroups().ToList();
            List<PermissionGroup> assessmentPermissions = SimsPermissionHelper.GetAssessmentPermissionGroups();

            if (assessmentPermissions.Any(p => p.IsActive))
            {
                SnbImportTransitionData.ShowMessage("Valid permission groups", SharedEnums.MessageType.Success);
                await ThreadHelpers.Sleep();
                LoadData();
                return;
            }
            else
            {
                InvalidAssessmentPermissionsErrorDialog dialog = new InvalidAssessmentPermissionsErrorDialog(
                    assessmentPermissions,
                    requiredPermissions
                );

                dialog.ShowModal();

                // Declining leaves the error panel in place and hides the loading overlay.
                if (!dialog.GetResult().ToBoolean())
                {
                    App.MainWindow.OvcLoading.Hide();
                    return;
                }

                App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            }

            // Accepting the dialog also reloads. The full permission check then runs again inside
            // LoadData.
            await ThreadHelpers.Sleep();
            LoadData();
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// async void entry point, called by the loading timer, the Try Again handlers, the
        /// validation retries and Refresh. It sets up a blocked page, builds the view model off the
        /// UI thread, validates, and then opens the form step.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.PartialView);
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);

            TxblSimsUsername.Text = Session.SimsShortName;

            BdrTransitionData.Hide();
            BdrImport.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidAssessmentPermissionGroups.Hide();
            // Steppers stay disabled until both validations pass, so no step can be chosen during
            // loading or after a failure.
            GrdSteppers.Disable();
            BdrMainOverlay.Show();

            // The view model is constructed on a thread-pool thread. The code below runs only
            // after the assignment is visible here.
            await Task.Run(() => ImportTransitionDataViewModel = new ImportTransitionDataViewModel());

            // Set before validation. A later Loaded event therefore does not reload, even if
            // validation fails.
            _isDataLoaded = true;

            DataContext = ImportTransitionDataViewModel;

            // Permissions are checked before forms. A failed check shows its own panel and dialog,
            // and may itself call LoadData again, so this call simply stops.
            if (!await ValidateAssessmentPermissions())
            {
                return;
            }

            if (!await ValidateApplicationForms())
            {
                return;
            }

            GrdSteppers.Enable();
            StpForms.Enable();

            // The form id is cleared before ResetPageStatus, so no stale id survives the reload.
            _currentFormId = string.Empty;
            ResetPageStatus();

            BdrMainOverlay.Hide();
            SpnNoStudentData.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidAssessmentPermissionGroups.Hide();
            SpnStudentInstructions.Show();

            App.MainWindow.OvcLoading.UpdateTitle("Import Transition Data");
            App.MainWindow.OvcLoading.HideLoading();

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true when the view model has at least one application form. Otherwise it shows
        /// the no-forms panel and an error dialog offering a retry, and returns false either way. A
        /// retry starts a new LoadData, so callers must stop on false.
        /// </summary>
        private async Task<bool> ValidateApplicationForms()
        {
            if (ImportTransitionDataViewModel.ApplicationForms.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                SpnNoStudentData.Hide();
                SpnNoApplicationFormData.Hide();
                SpnStudentInstructions.Show();

                return true;
            }

            const string exceptionMessage = "We cannot find any active application forms";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, SharedEnums.MessageType.Error);

            await ThreadHelpers.Sleep();

            Log.Event(exceptionMessage, SharedEnums.LogLevel.Error);

            SpnNoStudentData.Hide();
            SpnStudentInstructions.Hide();
            SpnNoApplicationFormData.Show();
            BdrMainOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading();
            // The overlay's message colour is reset after the error message shown above.
            App.MainWindow.OvcLoading.UpdateMessageColor();

            var dialog = new ErrorDialog(
                exceptionMessage,
                "ERROR",
                "TRY AGAIN",
                "Please click here to see how to activate your application form.",
                "https://help.example/activate-application-form"
            );

            dialog.ShowModal();

            if (dialog.GetResult().ToBoolean())
            {
                App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
                await ThreadHelpers.Sleep();
                LoadData(); 
            }
            
            return false;
        }

        /// <summary>
        /// Passes only when at least one required permission group and at least one assessment
        /// group are both active. With an active required group but no active assessment group, it
        /// fails. On failure the form list is hidden, the invalid-permissions panel and dialog
        /// show, and a retry starts a new LoadData. Failure always returns false.
        /// </summary>
        private async Task<bool> ValidateAssessmentPermissions()
        {
            List<PermissionGroup> requiredPermissions = SimsPermissionHelper.GetRequiredPermissionGroups().ToList();
            List<PermissionGroup> assessmentPermissions = SimsPermissionHelper.GetAssessmentPermissionGroups();

            if (requiredPermissions.Any(p => p.IsActive))
            {
                if (assessmentPermissions.Any(p => p.IsActive))
                {
                    BdrMainOverlay.Hide();
                    SpnNoStudentData.Hide();
                    SpnNoApplicationFormData.Hide();
                    SpnInvalidAssessmentPermissionGroups.Hide();
                    LsbForms.Show();
                    SpnStudentInstructions.Show();

                    return true;
                }
            }

            const string exceptionMessage = "Invalid permission groups";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, SharedEnums.MessageType.Error);

            await ThreadHelpers.Sleep();

            Log.Event(exceptionMessage, SharedEnums.LogLevel.Error);

            SpnNoStudentData.Hide();
            SpnStudentInstructions.Hide();
            SpnNoApplicationFormData.Hide();
            // The form list is hidden so no form can be chosen without valid permissions.
            LsbForms.Hide(true);
            SpnInvalidAssessmentPermissionGroups.Show();
            BdrMainOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading();
            App.MainWindow.OvcLoading.UpdateMessageColor();

            var dialog = new InvalidAssessmentPermissionsErrorDialog(
                assessmentPermissions,
                requiredPermissions
            );

            dialog.ShowModal();

            if (!dialog.GetResult().ToBoolean())
            {
                return false;
            }

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();
            LoadData();
            return false;
        }

        #region Methods ---> Public

        /// <summary>
        /// Return <see cref="bool"/> Success status
        /// </summary>
        public async Task<bool> Refresh()
        {
            if (!_isDataLoaded)
            {
                App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
                await ThreadHelpers.Sleep();
                LoadData();
                return false;
            }

            // While this is set, a form selection that finishes clears the flag itself and shows
            // the refresh notification.
            _isRefreshing = true;

            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data");

            // Hold for user feels like they are refreshing...
            await ThreadHelpers.Sleep(1.Seconds());

            // The task of the async lambda is awaited, so its body has ended when the code below
            // continues.
            var isValid = await Task.Run(() =>
                {
                    // All the work below runs on the UI thread through Dispatcher.Invoke, so
                    // controls can be touched directly; the worker thread only hosts the call.
                    return Dispatcher.Invoke(
                        async () =>
                        {
                            ResetPageStatus();

                            // Forms are reloaded before validation, so ValidateApplicationForms
                            // checks the fresh list.
                            ImportTransitionDataViewModel.ReloadApplicationForms();

                            if (!await ValidateAssessmentPermissions())
                            {
                                return false;
                            }

                            if (!await ValidateApplicationForms())
                            {
                                return false;
                            }

                            if (ImportTransitionDataViewModel.ApplicationForms.Any())
                            {
                                LsbForms.ScrollIntoView(ImportTransitionDataViewModel.ApplicationForms.First());
                            }

                            SpnNoStudentData.Hide();
                            SpnStudentInstructions.Show();
                            SpnNoApplicationFormData.Hide();
                            SpnInvalidAssessmentPermissionGroups.Hide();
                            BdrFormOverlay.Show();

                            GrdvStudents.OnClearFilters();
                            GrdvStudents.SelectedItem = null;
                            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
                            _selectedStudents = new ObservableCollection<Student>();
                            return true;
                        }
                    );
                }
            );

            // On failure the validation methods have already shown their panels and dialogs, so
            // only the flag needs clearing.
            if (!isValid)
            {
                _isRefreshing = false;
                return false;
            }

            await ThreadHelpers.Sleep(1.Seconds());

            _isRefreshing = false;
            App.MainWindow.OvcLoading.HideLoading();

            NotificationHelpers.ShowNotification(
                "Import Transition Data",
                "Refresh successfully",
                SharedEnums.NotificationType.Success
            );

            return true;
        }

        #endregion

        #region Methods ---> Private

        #region Methods ---> Private ---> Initialization

        /// <summary>
        /// Each call stops the old timer and creates a new one with its own Tick subscription, so
        /// only the newest timer stays referenced and runs.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");
            _loadingTimer?.Stop();
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        private void AnimateSteppers(int currentIndex)
        {
            Log.Event($"Animate steppers to index {currentIndex}");

            try
            {
                // A fresh NameScope is set before each RegisterName. WPF's RegisterName throws
                // when a name already exists in the scope, and Storyboard.SetTargetName needs
                // StConnector to be found by name in this page's scope.
                NameScope.SetNameScope(this, new NameScope());
                RegisterName(nameof(StConnector), StConnector);

                // Checking the current step again does not animate. The early return also skips
                // the index update, which would change nothing.
                if (_currentStepIndex == currentIndex)
                {
                    return;
                }

                // ScaleX is the fraction of the connector already filled. With three steppers,
                // totalScale is 2, so moving from step 0 to step 1 animates from 0 to 0.5, and
                // from 1 to 2 animates from 0.5 to 1.
                int totalScale = GrdSteppers.Children.Count - 1;

                DoubleAnimation scaleAnimation = new DoubleAnimation
                {
                    From = 1 / (double)totalScale * _currentStepIndex,
                    To = 1 / (double)totalScale * currentIndex,
                    Duration = 250.Milliseconds()
                };

                Storyboard scaleStoryboard = new Storyboard();

                Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));
                Storyboard.SetTargetName(scaleAnimation, nameof(StConnector));
                scaleStoryboard.Children.Add(scaleAnimation);
                scaleStoryboard.Begin(this);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot animate steppers to index: '{currentIndex}'", exception, SharedEnums.LogLevel.Error);
            }

            // Runs even after a logged animation failure, so the content still switches to the
            // checked step.
            _currentStepIndex = currentIndex;
        }

        private void ShowStepperContent()
        {
            Log.Event($"Show step '{_currentStepIndex}' content");

            // Exactly one of the three step panels is visible for indexes 0 to 2.
            BdrForms.Visibility = (_currentStepIndex == 0).ToVisibility();
            BdrTransitionData.Visibility = (_currentStepIndex == 1).ToVisibility();
            BdrImport.Visibility = (_currentStepIndex == 2).ToVisibility();

            BtnBack.IsEnabled = _currentStepIndex != 0;
            // Next follows the form overlay. It stays disabled while no form with students is
            // shown.
            BtnNext.IsEnabled = !BdrFormOverlay.Visibility.ToBoolean();

            string buttonNextContent = _currentStepIndex == 2 ? "IMPORT" : "NEXT";
            BtnNext.Content = buttonNextContent;

            switch (_currentStepIndex)
            {
                case 1:
                    StpTransitionData.Enable();

                    // Recording that step 1 was shown lets later student selection changes enable
                    // or disable this stepper.
                    _isSecondStepLoaded = true;

                    // With no transition data, Next is disabled and the not-found border shows the
                    // view model's error text. Otherwise the default message is restored.
                    if (ImportTransitionDataViewModel.TransitionData.IsEmpty())
                    {
                        BtnNext.Disable();
                        BdrTransitionDataNotFound.Show();

                        TxblTransitionDataNotFoundMessage.Text = ImportTransitionDataViewModel.TransitionDataErrorMessage;
                    }
                    else
                    {
                        BdrTransitionDataNotFound.Hide();
                        TxblTransitionDataNotFoundMessage.Text = "No transition data found!";
                    }

                    break;

                case 2:
                    StpImport.Enable();

                    _isThirdStepLoaded = true;
                    break;
            }
        }

        #endregion

        #region Methods ---> Private ---> Validations

        /// <summary>
        /// Only step 0 carries a rule. On failure a warning is logged and an error snackbar is
        /// shown.
        /// </summary>
        private bool ValidateCurrentStep()
        {
            Log.Event($"Validate step '{_currentStepIndex}'");

            if (_currentStepIndex == 0 && GrdvStudents.PersistentSelectedItems().IsEmpty())
            {
                Log.Event("Please select at least one Student in order to continue to next step", SharedEnums.LogLevel.Warning);
                SnbImportTransitionData.ShowMessage("Please select at least one Student in order to continue to next step", SharedEnums.MessageType.Error);
                return false;
            }

            return true;
        }

        #endregion

        #region Methods ---> Private ---> GridView

        /// <summary>
        /// The Total TextBlock is found by its "Total: " tag among the descendants of the grid's
        /// parent. Without such a parent or block, nothing changes.
        /// </summary>
        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            TextBlock totalBlock = null;

            totalBlock = gridView.Parent is FrameworkElement parent ? parent.FindChildByTag<TextBlock>("Total: ") : null;

            if (totalBlock == null)
            {
                return;
            }

            totalBlock.Text = totalContent;
        }

        /// <summary>
        /// An empty or whitespace selectedContent falls back to the grid's SelectedItems count. The
        /// students selection handler passes the persistent selection count instead.
        /// </summary>
        private void UpdateSelectedContent(RadGridView gridView, string selectedContent = "", string tag = "Selected: ")
        {
            TextBlock selectedBlock = null;

            selectedBlock = gridView.Parent is FrameworkElement parent ? parent.FindChildByTag<TextBlock>(tag) : null;

            if (selectedBlock == null)
            {
                return;
            }

            if (selectedContent.IsNullOrWhiteSpace())
            {
                selectedBlock.Text = gridView.SelectedItems.Count.ToString();
                return;
            }

            selectedBlock.Text = selectedContent;
        }

        /// <summary>
        /// Waits for the grid's search panel to exist, then sets the search watermark and moves the
        /// control held in the grid's Tag into the panel's border tagged "BdrExtraControls".
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            Log.Event("Loading extra UI");

            // Wait for GridViewSearchPanel load
            GridViewSearchPanel searchPanel = null;
            // The loop gives up after about ten tries, 100 ms apart, at roughly one second. A
            // missing panel is logged, and the method then stops at the search box check.
            float timeout = 0;

            while (searchPanel == null)
            {
                if (timeout >= 1)
                {
                    Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.Error);
                    break;
                }

                searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
                timeout += 0.1f;

                await ThreadHelpers.Sleep(100.Milliseconds());
            }

            RadWatermarkTextBox txtSearch = searchPanel?.FindChildByType<RadWatermarkTextBox>();

            if (txtSearch == null)
            {
                return;
            }

            txtSearch.WatermarkContent = watermarkContent.CreateWaterMarkContent();

            var childrenOfTypeBorder = searchPanel?.ChildrenOfType<Border>().ToList();

            if (childrenOfTypeBorder.IsEmpty())
            {
                return;
            }

            var bdrExtraControls = childrenOfTypeBorder.FirstOrDefault(b => b.Tag?.ToString() == "BdrExtraControls");

            // A missing border, or one that already has a child, ends the method. This makes the
            // move happen once, however often the grid's visibility changes.
            if (bdrExtraControls == null || bdrExtraControls.Child != null)
            {
                return;
            }

            if (gridView.Tag is not FrameworkElement itemUI)
            {
                return;
            }

            FrameworkElement uiRef = itemUI;

            // The element is removed from GrdAdditionalControls before it becomes the border's
            // child. A WPF element can have only one logical parent, so adding it while still
            // attached would throw.
            GrdAdditionalControls.Children.Remove(itemUI);

            bdrExtraControls.Child = uiRef;
        }

        private void UpdateAllFieldsUI(Border bdrAllFields, bool isAllSelected)
        {
            // The label is the first TextBlock inside the border. A null border or a missing label
            // changes nothing.
            TextBlock txblStatus = bdrAllFields?.FindChildByType<TextBlock>();

            if (txblStatus is null)
            {
                return;
            }

            txblStatus.Text = isAllSelected ? "Deselect all" : "Select all";
        }

        #endregion

        #region Methods ---> Private ---> Database

        /// <summary>
        /// Puts the page back at step 0 with nothing selected. Tracking fields, button and stepper
        /// states, flags, grid filters and selections are cleared, and the view model's data and
        /// summaries are reset. It needs the view model to exist, so it runs only after LoadData
        /// has built it.
        /// </summary>
        private void ResetPageStatus(bool isResetStudentGridView = true)
        {
            Log.Event("Reset page status");

            App.AppTracking.CurrentApplicationForm = string.Empty;
            App.AppTracking.IsImportingTransitionData = false;

            // Back and Next are disabled until a step or selection enables them again.
            BtnNext.Disable();
            BtnBack.Disable();
            App.MainWindow.IsInProgress = false;

            _isSecondStepLoaded = false;
            _isThirdStepLoaded = false;
            _isStudentsChartAnimated = false;
            _isTransitionDataChartAnimated = false;
            _rightClickedRow = null;
            _isRightClickedRowSelected = false;

            StpTransitionData.Disable();
            StpImport.Disable();
            // Checking StpForms routes through Stepper_OnChecked, which returns the step index and
            // content to step 0.
            StpForms.Check();

            GrdvTransitionData.OnClearFilters();

            // Passing false keeps the students grid's filters and selection. The transition data
            // grid is cleared either way.
            if (isResetStudentGridView)
            {
                GrdvStudents.OnClearFilters();
                GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            }

            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvTransitionData);

            BdrStudentsNotFound.Hide();
            BdrTransitionDataNotFound.Hide();

            SpnNoApplicationFormData.Hide();
            SpnInvalidAssessmentPermissionGroups.Hide();
            SpnInvalidApplicationFormData.Hide();

            ImportTransitionDataViewModel.ClearDataSource();
            ImportTransitionDataViewModel.ResetSummaryStatus();
        }

        /// <summary>
        /// async void. It flags the import, opens the import process page with the chosen form, the
        /// selected students and the transition data, and resets the page afterwards.
        /// </summary>
        private async void ImportTransitionData()
        {
            App.AppTracking.IsImportingTransitionData = true;

            BdrMainOverlay.Show();

            App.MainWindow.OvcLoading.ShowLoading("Starting import Transition data process");
            Log.Event($"Import transition with Application form: '{_currentFormId}'");

            // The form is looked up by _currentFormId, and the students and transition data are
            // passed as list copies.
            new ImportTransactionDataProcessPage(
                    ImportTransitionDataViewModel.GetApplicationForm(_currentFormId),
                    _selectedStudents.ToList(),
                    ImportTransitionDataViewModel.TransitionData.ToList(),
                    ImportTransitionDataViewModel.AllTransitionData
                )
                .ShowModal();

            // Everything from here runs once the process page returns.
            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.PartialView);
            App.MainWindow.OvcLoading.ShowLoading("Finalising import Transition data process");

            await ThreadHelpers.Sleep();

            _currentFormId = string.Empty;
            ResetPageStatus();

            // Forms are reloaded on a worker thread before the list selection is cleared below.
            await Task.Run(() => ImportTransitionDataViewModel.ReloadApplicationForms());

            // Setting -1 leaves no form chosen. If a form was selected, this raises the ListBox's
            // selection change.
            LsbForms.SelectedIndex = -1;

            if (ImportTransitionDataViewModel.ApplicationForms.Any())
            {
                LsbForms.ScrollIntoView(ImportTransitionDataViewModel.ApplicationForms.First());
            }

            SpnNoStudentData.Hide();
            SpnStudentInstructions.Show();

            BdrFormOverlay.Show();
            BtnBack.Disable();
            BtnNext.Disable();

            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            GrdvTransitionData.OnClearFilters();
            GrdvTransitionData.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvTransitionData);

            _selectedStudents = new ObservableCollection<Student>();

            if (App.MainWindow.CheckSimsDllFileVersions())
            {
                // The first active school setting decides whether the feedback dialog appears.
                SimsAppSettings.SchoolSetting selectedSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);

                // The dialog shows when the setting has no LastReferralTime, or one at least 90
                // days old. A referral 100 days ago shows it; one 30 days ago does not.
                if (selectedSetting is not null &&
                    (
                        (selectedSetting.LastReferralTime.HasValue &&
                            selectedSetting.LastReferralTime <= DateTime.Now.Subtract(90.Days())
                        ) ||
                        !selectedSetting.LastReferralTime.HasValue
                    )
                   )
                {
                    new ShareFeedbackDialog().ShowModal();
                }
            }


            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
        }

        #endregion

        #region Methods ---> Private ---> Others

        /// <summary>
        /// Each not-found border holds its grid in Tag. The matching border appears when the grid's
        /// view is empty, and grids with no matching border are ignored.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (ReferenceEquals(gridView, BdrStudentsNotFound.Tag))
            {
                BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
            else if (ReferenceEquals(gridView, BdrTransitionDataNotFound.Tag))
            {
                BdrTransitionDataNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
        }

        /// <summary>
        /// Returns false only when the row holds no Student. Returns true even if opening the link
        /// fails, since that failure is only logged.
        /// </summary>
        private bool ViewOnGalroLin(GridViewRow clickedRow)
        {
            if (clickedRow.DataContext is not Student student)
            {
                return false;
            }

            try
            {
                // Plain concatenation, so any separator before "students/" must already be the
                // last character of Session.SchoolApiUrl.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {student.FullName} on Admissions+", exception, SharedEnums.LogLevel.Error);
            }

            return true;
        }

        #endregion

        #endregion

        #endregion
    }
}
