/*
 * Runs a three-step wizard for importing class options: pick an application form and some of its
 * students, match SimsClass rows to GalroLinClass items under a chosen academic year, then confirm
 * and run the import in a modal process page. On the first Loaded event, a one-second background
 * DispatcherTimer fires once and calls LoadData, which builds the view model off the UI thread and
 * validates academic years and application forms, retrying through error dialogs. Checking a
 * Stepper in GrdSteppers moves between steps: Stepper_OnChecked animates the connector and
 * ShowStepperContent shows the matching panel. Private fields hold the shared state (step index,
 * form id, academic year, step-loaded flags), and ResetPageStatus clears most of it whenever a
 * form changes, a refresh runs or an import finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Import.Class;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace GalroLin.Views.Pages
{
    public partial class ImportClassesPage
    {
        #region Constants, Enums and Variables

        /// <summary>
        /// Public field, assigned in LoadData on a thread-pool thread and made the DataContext only
        /// after both validations pass; most handlers dereference it, so they assume LoadData has
        /// already created it.
        /// </summary>
        public ImportClassViewModel ImportClassViewModel;

        private const string MESSAGE_LOADING = "Loading Import Class Options page data";

        /// <summary>
        /// Single-shot loader: InitTimers starts it, and its first tick stops and nulls it before
        /// calling LoadData, so the data load begins about one second after the page first loads.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Index into GrdSteppers.Children: 0 is forms and students, 1 is class matching, and the
        /// last index is import; AnimateSteppers updates it even when the animation throws.
        /// </summary>
        private int _currentStepIndex;
        /// <summary>
        /// Id of the selected application form, or empty when none is chosen; LoadAllClasses and
        /// the import process both receive it.
        /// </summary>
        private string _currentFormId;
        /// <summary>
        /// Null after ResetPageStatus; set from the view model's selected year when a form loads,
        /// or from the academic-year dialog, and read without a null check by the step-1
        /// confirmation and ImportClasses.
        /// </summary>
        private SimsAcademicYear _currentAcademicYear;
        /// <summary>
        /// ResetPageStatus never clears this, so the instruction dialog opens automatically at most
        /// once for each page instance.
        /// </summary>
        private bool _isConfirmationShown;
        /// <summary>
        /// Set only after both validations succeed; Refresh and the Loaded handler check it to
        /// decide between a full LoadData and a lighter refresh.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Set the first time a step's content is shown; later selection or matching changes
        /// re-enable a step's stepper only after that step has been visited.
        /// </summary>
        private bool _isSecondStepLoaded;
        private bool _isThirdStepLoaded;
        /// <summary>
        /// Set by Refresh and also consumed by LsbForms_OnSelectionChanged, which clears it and
        /// shows the success notification when a form load completes during a refresh.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Each chart plays its series animation once, on its next visibility change after one of
        /// these flags is cleared by a data change.
        /// </summary>
        private bool _isStudentsChartAnimated;
        private bool _isClassesChartAnimated;
        /// <summary>
        /// Once the user confirms the academic year, Next from step 1 skips the confirmation dialog
        /// until ResetPageStatus clears this.
        /// </summary>
        private bool _isConfirmedAcademicYear;
        /// <summary>
        /// Recorded when the students context menu opens, so that the Closed handler restores the
        /// same background property it highlighted.
        /// </summary>
        private GridViewRow _rightClickedRow;
        private bool _isRightClickedRowSelected;
        /// <summary>
        /// Snapshot of the persistent student selection, newest UpdatedAt first; reset points
        /// replace it with a new list rather than clearing it.
        /// </summary>
        private List<Student> _selectedStudents = new List<Student>();

        #endregion

        #region Methods

        /// <summary>
        /// async void, entered from the loading timer, from Refresh before the first load, and
        /// again from the "TRY AGAIN" path of either validator; a failed validation returns without
        /// setting _isDataLoaded, and any retry is a fresh call rather than a loop.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.Loading);

            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, SharedEnums.MessageType.Info);

            // Everything is hidden and the steppers disabled first, so no step can be used while
            // the view model is being built.
            BdrClassesMatching.Hide();
            BdrImport.Hide();
            BdrFormOverlay.Show();
            SpnNoAcademicYearData.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            GrdSteppers.Disable();
            BdrMainOverlay.Show();

            // The low-memory dialog is modal and only warns; loading continues once it closes.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                new LowComputerMemoryWarningDialog().ShowModal();

            // The view model is constructed on a thread-pool thread to keep the UI responsive, and
            // the process object is attached afterwards on the UI thread.
            await Task.Run(() => ImportClassViewModel = new ImportClassViewModel());
            ImportClassViewModel.ImportClassProcess = new ImportClassProcess();

            // Academic years are checked before forms; if the years check fails, the forms check
            // never runs, so at most one error dialog is shown for each attempt.
            if (!await ValidateSimsAcademicYears()) return;
            if (!await ValidateApplicationForms()) return;

            _isDataLoaded = true;

            DataContext = ImportClassViewModel;

            GrdSteppers.Enable();
            StpForms.Enable();

            // An empty form id means no form is selected yet; LsbForms_OnSelectionChanged fills it
            // in.
            _currentFormId = string.Empty;

            ResetPageStatus();

            BdrFormOverlay.Show();
            SpnNoAcademicYearData.Hide();
            BdrMainOverlay.Hide();

            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnNoStudentData.Hide();
            SpnInstructions.Show();

            App.MainWindow.OvcLoading.UpdateTitle("Import Class Options");
            App.MainWindow.OvcLoading.HideLoading();

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true when at least one application form exists. Otherwise it shows the no-form
        /// panel and an error dialog. Whether the user retries or closes, it returns false so the
        /// caller stops; a retry starts a new, unawaited LoadData.
        /// </summary>
        private async Task<bool> ValidateApplicationForms()
        {
            if (ImportClassViewModel.ApplicationForms.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                SpnNoAcademicYearData.Hide();
                SpnNoApplicationFormData.Hide();
                SpnNoStudentData.Hide();
                SpnInstructions.Show();
                return true;
            }

            var exceptionMessage = "We cannot find any active application forms";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, SharedEnums.MessageType.Error);
            await ThreadHelpers.Sleep(TimeSpan.Zero);

            Log.Event(exceptionMessage, SharedEnums.LogLevel.Error);

            SpnNoStudentData.Hide();
            SpnInstructions.Hide();
            BdrFormOverlay.Show();
            SpnNoApplicationFormData.Show();
            BdrMainOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading();
            App.MainWindow.OvcLoading.UpdateMessageColor();

            var d = new ErrorDialog(exceptionMessage, "ERROR", "TRY AGAIN", "Please click here to see how to activate your application form.",
                "https://help.example/activate-application-form");
            d.ShowModal();

            // A dialog closed without "TRY AGAIN" leaves the error panel in place and
            // _isDataLoaded false, so a later Refresh restarts a full LoadData.
            if (!d.GetResult().ToBoolean()) return false;

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep(TimeSpan.Zero);

            LoadData(); // try again
            return false;
        }

        /// <summary>
        /// Same pattern as ValidateApplicationForms for academic years, except that the error
        /// message stays on the loading overlay for one second before the overlay hides and the
        /// dialog opens.
        /// </summary>
        private async Task<bool> ValidateSimsAcademicYears()
        {
            if (ImportClassViewModel.AcademicYears.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                SpnNoAcademicYearData.Hide();
                return true;
            }

            BdrFormOverlay.Show();
            SpnNoAcademicYearData.Show();
            BdrMainOverlay.Hide();

            Log.Event("There is an unknown error when fetching SIMS Academic Years.\r\nPlease try again!", SharedEnums.LogLevel.Error);
            App.MainWindow.OvcLoading.UpdateMessage("There is an unknown error when fetching SIMS Academic Years.\r\nPlease try again!", SharedEnums.MessageType.Error);

            await ThreadHelpers.Sleep(1.Seconds());
            App.MainWindow.OvcLoading.HideLoading();

            var d = new ErrorDialog("There is an unknown error when fetching SIMS Academic Years.\r\nPlease try again!", "ERROR", "TRY AGAIN");
            d.ShowModal();

            if (!d.GetResult().ToBoolean()) return false;

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep(TimeSpan.Zero);

            LoadData(); // try again
            return false;
        }

        /// <summary>
        /// Returns false when data was never loaded (LoadData is started instead) or when either
        /// validation fails. Otherwise it resets the page, reloads academic years and forms, and
        /// clears the student selection, returning true.
        /// </summary>
        public async Task<bool> Refresh()
        {
            if (!_isDataLoaded)
            {
                App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, SharedEnums.MessageType.Info);
                await ThreadHelpers.Sleep(TimeSpan.Zero);

                LoadData();
                return false;
            }

            // Set before any awaits, so a form selection finishing meanwhile can see that a
            // refresh is in progress.
            _isRefreshing = true;

            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data", SharedEnums.MessageType.Info);
            await ThreadHelpers.Sleep(1.Seconds());

            // The task of the async lambda is awaited, so the validations and the student reset
            // end before the notification.
            var isValid = await Task.Run(() => Dispatcher.Invoke(async () =>
            {
                // Task.Run only hops to a worker thread that calls Dispatcher.Invoke, so the whole
                // lambda body, including the dialogs the validators may open, runs on the UI
                // thread.
                ImportClassViewModel.ImportClassProcess = new ImportClassProcess();

                ResetPageStatus();

                ImportClassViewModel.LoadSimsAcademicYears(true);

                // A failed validation ends Refresh with false, after clearing _isRefreshing.
                if (!await ValidateSimsAcademicYears()) return false;

                // 4. Application Forms
                ImportClassViewModel.ReloadApplicationForms();

                if (!await ValidateApplicationForms()) return false;

                // 5. Students
                LsbForms.SelectedIndex = -1;
                if (ImportClassViewModel.ApplicationForms.Any())
                    LsbForms.ScrollIntoView(ImportClassViewModel.ApplicationForms.First());

                SpnNoStudentData.Hide();
                SpnInstructions.Show();

                BdrFormOverlay.Show();

                GrdvStudents.OnClearFilters();
                GrdvStudents.SelectedItem = null;
                GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
                _selectedStudents = new List<Student>();
                return true;
            }));

            // The validators have already shown their error dialogs, so this path only clears the
            // flag.
            if (!isValid)
            {
                _isRefreshing = false;
                return false;
            }

            await ThreadHelpers.Sleep(1.Seconds());

            _isRefreshing = false;

            App.MainWindow.OvcLoading.HideLoading();

            NotificationHelpers.ShowNotification("Import Class Options", "Refresh successfully", SharedEnums.NotificationType.Success, 3000);

            return true;
        }

        /// <summary>
        /// Any earlier timer is stopped before it is replaced, so two live timers cannot both
        /// trigger LoadData; Background priority lets pending UI work run before the tick.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // OVCL
            _loadingTimer?.Stop();
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Animates the ScaleX of StConnector from the old step's fraction to the new one; the name
        /// is registered in a fresh NameScope on every call so the storyboard can resolve
        /// "StConnector" against this page.
        /// </summary>
        private void AnimateSteppers(int currentIndex)
        {
            Log.Event($"Animate steppers to index {currentIndex}");

            try
            {
                NameScope.SetNameScope(this, new NameScope());
                RegisterName("StConnector", StConnector);

                // Returning here skips the assignment at the end, which is harmless because the
                // index is unchanged.
                if (_currentStepIndex == currentIndex) return;
                // With three steppers, totalPath is 2, so going from step 0 to step 1 scales from
                // 0 to 0.5, and going on to step 2 scales from 0.5 to 1, each over 250 ms.
                var totalPath = GrdSteppers.Children.Count - 1;

                var animation = new DoubleAnimation
                {
                    From = 1f / totalPath * _currentStepIndex,
                    To = 1f / totalPath * currentIndex,
                    Duration = 250.Milliseconds()
                };

                var sb = new Storyboard();
                Storyboard.SetTargetProperty(animation, new PropertyPath(ScaleTransform.ScaleXProperty));
                Storyboard.SetTargetName(animation, "StConnector");
                sb.Children.Add(animation);

                sb.Begin(this);
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot animate steppers to index: '{currentIndex}'", ex, SharedEnums.LogLevel.Error);
            }

            // Updated even after a failed animation, so ShowStepperContent still shows the panel
            // for the checked stepper.
            _currentStepIndex = currentIndex;
        }

        /// <summary>
        /// Shows only the panel for _currentStepIndex and sets the navigation buttons. Next starts
        /// out tied to the form overlay being hidden, which happens once a form with students has
        /// loaded. Step 1 overrides this with "some matching classes exist", and the last step
        /// relabels Next as IMPORT.
        /// </summary>
        private void ShowStepperContent()
        {
            Log.Event($"Show step '{_currentStepIndex}' content");

            BdrForms.Visibility = (_currentStepIndex == 0).ToVisibility();
            BdrClassesMatching.Visibility = (_currentStepIndex == 1).ToVisibility();
            BdrImport.Visibility = (_currentStepIndex == 2).ToVisibility();

            BtnBack.IsEnabled = _currentStepIndex != 0;
            BtnNext.IsEnabled = !BdrFormOverlay.Visibility.ToBoolean();

            var btnNextContent = _currentStepIndex == 2 ? "IMPORT" : "NEXT";
            BtnNext.Content = btnNextContent;

            switch (_currentStepIndex)
            {
                case 1:
                    StpClassesMatching.Enable();
                    _isSecondStepLoaded = true;
                    BtnNext.IsEnabled = !ImportClassViewModel.MatchingClasses.IsEmpty();
                    break;
                case 2:
                    StpImport.Enable();
                    _isThirdStepLoaded = true;
                    break;
            }
        }

        /// <summary>
        /// Gatekeeper for Next. Step 0 needs at least one persistently selected student. Step 1
        /// needs a selected academic year, both in the view model and as text, plus at least one
        /// matched class. Any other step passes.
        /// </summary>
        private bool ValidateCurrentStep()
        {
            Log.Event($"Validate step '{_currentStepIndex}'");

            switch (_currentStepIndex)
            {
                case 0:
                    if (GrdvStudents.PersistentSelectedItems().IsEmpty())
                    {
                        Log.Event("Please select at least one Student in order to continue to next step", SharedEnums.LogLevel.Warning);
                        SnbImportClasses.ShowMessage("Please select at least one Student in order to continue to next step",
                            SharedEnums.MessageType.Error);
                        return false;
                    }

                    break;

                case 1:
                    if (ImportClassViewModel.AcademicYears.FirstOrDefault(y => y.IsSelectedAcademicYear) == null ||
                        string.IsNullOrWhiteSpace(TxblCurrentAcademicYear.Text))
                    {
                        Log.Event("Please select an Academic year", SharedEnums.LogLevel.Warning);
                        SnbImportClasses.ShowMessage("Please select an Academic year", SharedEnums.MessageType.Error);
                        return false;
                    }

                    if (ImportClassViewModel.MatchingClasses.All(c => !c.IsMatched))
                    {
                        Log.Event("Please match at least one Class in order to continue to next step", SharedEnums.LogLevel.Warning);
                        SnbImportClasses.ShowMessage("Please match at least one Class in order to continue to next step",
                            SharedEnums.MessageType.Error);
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Looks for a TextBlock tagged "Total: " among the grid's parent's descendants; it does
        /// nothing when the parent is not a FrameworkElement or no such block exists.
        /// </summary>
        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            if ((gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>("Total: ") is not { } tbl) return;

            tbl.Text = totalContent;
        }

        /// <summary>
        /// An empty selectedContent falls back to the grid's SelectedItems count; the tag parameter
        /// lets the classes grid reuse this method for its "Matched: " label.
        /// </summary>
        private void UpdateSelectedContent(RadGridView gridView, string selectedContent = "", string tag = "Selected: ")
        {
            if ((gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>(tag) is not { } tbl) return;

            if (selectedContent.IsNullOrWhiteSpace())
                tbl.Text = gridView.SelectedItems.Count.ToString();
            else
                tbl.Text = selectedContent;
        }

        /// <summary>
        /// Rebuilds the two-slice classes chart. Multiplying by 1f makes the division
        /// floating-point: with 10 classes and 4 matched, the slices get 40 and 60 percent instead
        /// of integer results.
        /// </summary>
        private void UpdateClassesSummary()
        {
            // Cleared so the chart replays its animation the next time its visibility changes.
            _isClassesChartAnimated = false;

            var totalClasses = ImportClassViewModel.MatchingClasses.Count * 1f;
            var matchedClasses = ImportClassViewModel.MatchingClasses.Count(c => c.IsMatched) * 1f;

            ImportClassViewModel.ClassesSummary = new ObservableCollection<ChartItem>
            {
                new()
                {
                    Label = "Matched class".Pluralize(),
                    Value = matchedClasses,
                    Percentage = matchedClasses / totalClasses * 100,
                    Color = SharedConstants.COLOR_CHART_GREEN
                },
                new()
                {
                    Label = "Skip class".Pluralize(),
                    Value = totalClasses - matchedClasses,
                    Percentage = (totalClasses - matchedClasses) / totalClasses * 100,
                    Color = SharedConstants.COLOR_CHART_GRAY
                }
            };
        }

        /// <summary>
        /// Polls every 100 ms for the grid's search panel, adding 0.1 to timeout on each try, so it
        /// gives up after about ten attempts (roughly a second). It then sets the watermark and
        /// moves the element held in gridView.Tag into the search panel's "BdrExtraControls"
        /// border.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            Log.Event("Loading extra UI");

            GridViewSearchPanel searchPanel = null;
            var timeout = 0.0f;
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

            if (searchPanel?.FindChildByType<RadWatermarkTextBox>() is not { } w) return;
            w.WatermarkContent = watermarkContent.CreateWaterMarkContent();

            var borders = searchPanel.ChildrenOfType<Border>().ToList();
            if (borders.IsEmpty()) return;

            var border = borders.FirstOrDefault(b => b.Tag?.ToString() == "BdrExtraControls");
            // A border that already has a child means the controls were moved on an earlier
            // visibility change, so repeated calls do not move them again.
            if (border == null || border.Child != null) return;

            if (gridView.Tag is not FrameworkElement clonedAdditionalControls) return;

            var additionalControls = clonedAdditionalControls;
            // The element must leave GrdAdditionalControls before it can become the border's
            // child, because a WPF element has only one logical parent; both variables refer to
            // the same instance.
            GrdAdditionalControls.Children.Remove(clonedAdditionalControls);
            border.Child = additionalControls;
        }

        private void UpdateAllFieldsUI(Border bdrAllFields, bool isAllSelected)
        {
            if (bdrAllFields?.FindChildByType<TextBlock>() is not { } tbl) return;

            tbl.Text = isAllSelected ? "Deselect all" : "Select all";
        }

        /// <summary>
        /// Returns the page to step 0 with nothing loaded: it clears tracking flags, steppers,
        /// filters, selections, overlays and view-model data. It leaves _currentFormId,
        /// _selectedStudents and _isConfirmationShown untouched, so callers reset those themselves
        /// where needed.
        /// </summary>
        private void ResetPageStatus()
        {
            Log.Event("Reset page status");

            App.AppTracking.CurrentApplicationForm = string.Empty;
            App.AppTracking.IsImportingClasses = false;
            BtnNext.Disable();
            BtnBack.Disable();

            App.MainWindow.IsInProgress = false;

            _currentAcademicYear = null;

            _isSecondStepLoaded = _isThirdStepLoaded =
                _isStudentsChartAnimated = _isClassesChartAnimated = _isConfirmedAcademicYear = false;

            _rightClickedRow = null;
            _isRightClickedRowSelected = false;

            StpClassesMatching.Disable();
            StpImport.Disable();

            // Checking the first stepper raises Stepper_OnChecked, which moves the connector and
            // panels back to step 0.
            StpForms.Check();

            CboSimsYearGroups.SelectedIndex = -1;

            GrdvStudents.OnClearFilters();
            GrdvClasses.OnClearFilters();

            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvClasses);

            BdrStudentsNotFound.Hide();
            BdrClassesNotFound.Hide();

            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnNoAcademicYearData.Hide();

            ImportClassViewModel.ClearDataSource();
            ImportClassViewModel.ResetSummaryStatus();
        }

        /// <summary>
        /// async void and not awaited by BtnNext_OnClick. It runs the modal import page with the
        /// current form, selected students, a list copy of the matching classes, the process
        /// object, the GalroLin classes and the academic year, then resets the page and reloads the
        /// forms for another run.
        /// </summary>
        private async void ImportClasses()
        {
            App.AppTracking.IsImportingClasses = true;
            BdrMainOverlay.Show();
            App.MainWindow.OvcLoading.ShowLoading("Starting import Class options process");

            // Relies on _currentAcademicYear having been set by a form load or the academic-year
            // dialog; a null value would throw here.
            Log.Event($"Import classes with Application form: '{_currentFormId}' - Academic year: '{_currentAcademicYear.Description}'");
            new ImportClassesProcessPage(ImportClassViewModel.GetApplicationForm(_currentFormId), _selectedStudents,
                    ImportClassViewModel.MatchingClasses.ToList(), ImportClassViewModel.ImportClassProcess, ImportClassViewModel.GalroLinClasses,
                    _currentAcademicYear)
                .ShowModal();

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.Loading);
            App.MainWindow.OvcLoading.ShowLoading("Finalising import Class options process");
            await ThreadHelpers.Sleep(TimeSpan.Zero);

            _currentFormId = string.Empty;
            // A new process object prevents the next import from starting with the state of the
            // one that just finished.
            ImportClassViewModel.ImportClassProcess = new ImportClassProcess();

            ResetPageStatus();

            // 2. Application Forms
            await Task.Run(() => { ImportClassViewModel.ReloadApplicationForms(); });

            LsbForms.SelectedIndex = -1;
            if (ImportClassViewModel.ApplicationForms.Any())
                LsbForms.ScrollIntoView(ImportClassViewModel.ApplicationForms.First());

            SpnNoStudentData.Hide();
            SpnInstructions.Show();

            BdrFormOverlay.Show();

            // disable and clear all fields
            BtnBack.Disable();
            BtnNext.Disable();

            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            _selectedStudents = new List<Student>();

            // The feedback dialog opens only when the version check passes and the active school
            // has no LastReferralTime, or one at least 90 days old; for example, 100 days ago
            // qualifies and 30 days ago does not.
            if (App.MainWindow.CheckSimsDllFileVersions())
                if (App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive) is { } school
                    && (!school.LastReferralTime.HasValue || school.LastReferralTime <= DateTime.Now.Subtract(90.Days())))
                    new ShareFeedbackDialog().ShowModal();

            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
        }

        /// <summary>
        /// The dialog gets a clone of the years, so cancelling leaves the view model untouched. On
        /// OK, it stores the chosen year, then on a worker thread reloads years and both class
        /// lists for _currentFormId, and applies UI changes through Dispatcher.Invoke.
        /// </summary>
        private async Task OpenSimsAcademicYearsDialog()
        {
            Log.Event("Opening SimsAcademicYearsDialog");

            var selectAcademicYearDialog = new SelectCurrentAcademicYearDialog(ImportClassViewModel.AcademicYears.Clone());
            selectAcademicYearDialog.ShowModal();

            if (!selectAcademicYearDialog.GetResult().ToBoolean()) return;

            App.MainWindow.OvcLoading.ShowLoading("Updating SIMS Academic year");

            _currentAcademicYear = selectAcademicYearDialog.GetCurrentAcademicYear();
            Log.Event($"Current Academic year {_currentAcademicYear.Description}");

            TxblCurrentAcademicYear.Text = _currentAcademicYear.Description;

            await ThreadHelpers.Sleep(TimeSpan.Zero);

            await Task.Run(() =>
            {
                // A new process object is created because the class lists it works with are about
                // to be reloaded for a different year.
                ImportClassViewModel.ImportClassProcess = new ImportClassProcess();

                ImportClassViewModel.LoadSimsAcademicYears(true);

                if (ImportClassViewModel.AcademicYears.IsEmpty()) // reloading does not work 
                    ImportClassViewModel.AcademicYears = selectAcademicYearDialog.GetAcademicYears();

                ImportClassViewModel.LoadAllClasses(_currentFormId);
                ImportClassViewModel.LoadSimsClasses();

                Dispatcher.Invoke(() =>
                {
                    CboSimsYearGroups.SelectedIndex = -1;

                    // UI
                    if (ImportClassViewModel.MatchingClasses.IsEmpty() || string.IsNullOrWhiteSpace(TxblCurrentAcademicYear.Text))
                    {
                        StpImport.Disable();

                        BtnNext.Disable();
                        BdrNoClassData.Show();
                        SpnClassMatchingButtons.Disable();
                        SpnClassMatchingButtons.Opacity = 0.36;
                        BtnNext.Disable();
                    }
                    else
                    {
                        // The import stepper is re-enabled only if the import step had already
                        // been visited; otherwise it stays locked until reached through Next.
                        if (_isThirdStepLoaded) StpImport.Enable();

                        BtnNext.Enable();
                        BdrNoClassData.Hide();
                        SpnClassMatchingButtons.Enable();
                        SpnClassMatchingButtons.Opacity = 1;
                    }
                });
            });

            await ThreadHelpers.Sleep(TimeSpan.Zero);

            App.MainWindow.OvcLoading.HideLoading();
            SnbImportClasses.ShowMessage($"Change SIMS Academic Year to {_currentAcademicYear.Description} successfully",
                SharedEnums.MessageType.Success);
        }

        /// <summary>
        /// Each not-found overlay holds its grid in Tag, and reference equality picks which overlay
        /// to toggle; grids matching neither overlay are ignored.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (gridView == BdrStudentsNotFound.Tag)
                BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            else if (gridView == BdrClassesNotFound.Tag)
                BdrClassesNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }

        /// <summary>
        /// Returns false only when the row is not a Student. A failure to open the shell is logged
        /// and still returns true, so the caller leaves the mouse event unhandled.
        /// </summary>
        private bool ViewOnGalroLin(GridViewRow clickedRow)
        {
            if (clickedRow.DataContext is not Student s) return false;

            try
            {
                WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}students/{s.GalroLinId}");
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {s.FullName} on Admissions+", ex, SharedEnums.LogLevel.Error);
            }

            return true;
        }

        #endregion

        #region Methods - Constructors

        public ImportClassesPage()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        #endregion

        #region Methods - Events

        /// <summary>
        /// Loaded can fire more than once for a page, so the timer is restarted only while no
        /// successful load has completed.
        /// </summary>
        private void ImportClassesPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;

            Log.Event("Loaded");

            InitTimers();
        }

        private void ImportClassOptionsPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Untracked on Unloaded; nothing in this file tracks it again on a later Loaded.
            SnackbarHelpers.Untrack(SnbImportClasses);
        }

        private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e) => e.OnFilterOperatorsLoading();

        /// <summary>
        /// Filtering and filter-operator setup are delegated to grid extension methods shared with
        /// other pages.
        /// </summary>
        private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
        {
            if (sender is not RadGridView gridView) return;
            gridView.OnFiltering(e);
        }

        /// <summary>
        /// After filtering, the total shows the count of rows left in Items, and the not-found
        /// overlay appears when none remain.
        /// </summary>
        private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            gridView.OnFiltered();
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());

            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            if (sender is not RadGridView gridView) return;
            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            // generate unique year groups for filtering. For example: 'Year 3, Year 4' -> 'Year 3' and 'Year 4' for the filter list
            if (e.Column.UniqueName != "A+ Groups") return;

            // The split uses Environment.NewLine, and trimming happens before the split, so " Year
            // 3\r\nYear 4" yields "Year 3" and "Year 4", and the final Distinct merges duplicates
            // coming from different rows.
            var yearGroups = gridView
                .GetDistinctValues(e.Column, false).OfType<string>()
                .Select(g => g.Trim()).Distinct() // remove white space and distinct
                .SelectMany(g => g.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList()).Distinct();
            e.ItemsSource = yearGroups;
        }

        /// <summary>
        /// Refreshes the total and falls back to the grid's own SelectedItems count for the
        /// selected label.
        /// </summary>
        private void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            Log.Event("GridView Students is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView);
        }

        /// <summary>
        /// Runs on every visibility change; LoadExtraUI's border-child check keeps the extra
        /// controls from being moved twice.
        /// </summary>
        private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            // load extra controls
            await LoadExtraUI(gridView, "Search applicants");
        }

        /// <summary>
        /// After a short delay it reads the persistent selection, which can include rows hidden by
        /// filters, and rebuilds the selection snapshot, the counters and the students chart. It
        /// then enables Next and any already-visited later steppers only while something is
        /// selected.
        /// </summary>
        private async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            Log.Event("GridView Students is OnSelectionChanged");

            _isStudentsChartAnimated = false;
            await ThreadHelpers.Sleep(100.Milliseconds());

            // trick to prevent SelectionChanged event calling a lot of time at TheSameTime
            var totalStudents = ImportClassViewModel.Students.Count * 1f;

            // The snapshot is ordered newest UpdatedAt first, and ImportClasses receives it in
            // that order.
            var selectedApplicants = gridView.PersistentSelectedItems().Select(s => (Student)s).ToList();
            _selectedStudents = selectedApplicants.OrderByDescending(s => s.UpdatedAt).ToList();

            // UI
            UpdateAllFieldsUI(BdrAllStudents, gridView.IsSelectAll());
            UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());

            // For example, 20 students with 5 selected gives a blue slice of 25 percent and a gray
            // slice of 75 percent.
            ImportClassViewModel.StudentsSummary = new ObservableCollection<ChartItem>
            {
                new()
                {
                    Label = "Selected student".Pluralize(),
                    Value = _selectedStudents.Count,
                    Percentage = _selectedStudents.Count / totalStudents * 100,
                    Color = SharedConstants.COLOR_CHART_BLUE
                },
                new()
                {
                    Label = "Skip student".Pluralize(),
                    Value = totalStudents - _selectedStudents.Count,
                    Percentage = (totalStudents - _selectedStudents.Count) / totalStudents * 100,
                    Color = SharedConstants.COLOR_CHART_GRAY
                }
            };

            BtnNext.IsEnabled = gridView.PersistentSelectedItems().Any();
            if (_isSecondStepLoaded)
                StpClassesMatching.IsEnabled = gridView.PersistentSelectedItems().Any();
            if (_isThirdStepLoaded)
                StpImport.IsEnabled = gridView.PersistentSelectedItems().Any();
        }

        private void GrdvClasses_OnDataLoaded(object sender, EventArgs e)
        {
            if (sender is not RadGridView gridView) return;

            Log.Event("GridView Classes is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            // The classes grid shows matched classes rather than selected rows, so the label uses
            // the "Matched: " tag and counts IsMatched entries.
            UpdateSelectedContent(gridView, ImportClassViewModel.MatchingClasses.Count(c => c.IsMatched).ToString(), "Matched: ");

            UpdateClassesSummary();
        }

        /// <summary>
        /// Steps back by checking the previous stepper; the early return at index 0 keeps
        /// Children[-1] from being read.
        /// </summary>
        private void BtnBack_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Back is OnClick");

            if (_currentStepIndex <= 0) return;

            var previousStepIndex = _currentStepIndex - 1;
            if (GrdSteppers.Children[previousStepIndex] is not Stepper previousStepper) return;

            // Prevent continuously clicking in short interval
            BtnBack.IsHitTestVisible = false;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so re-enabling the
            // button and disposing the timer are marshalled to the UI thread; for 500 ms, further
            // clicks pass through the button.
            var clickTimer = new System.Timers.Timer(500);
            clickTimer.Elapsed += delegate
            {
                Dispatcher.Invoke(() =>
                {
                    BtnBack.IsHitTestVisible = true;
                    clickTimer.Dispose();
                });
            };
            clickTimer.Start();

            previousStepper.Check(); // the 'Checked' event will be called to animate and show the previous step content
        }

        /// <summary>
        /// Validates the current step and, on step 0, handles selected students not yet imported.
        /// On the last step it confirms and starts the import. Otherwise it advances by checking
        /// the next stepper; step 1 first asks the user to confirm the academic year once.
        /// </summary>
        private async void BtnNext_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Next is OnClick");

            // Guards against an index outside GrdSteppers before Children is indexed below.
            if (_currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0) return;
            if (!ValidateCurrentStep()) return;

            if (_currentStepIndex == 0) // 1. Forms
                if (_selectedStudents.Any(s => !s.ImportedOn.HasValue || s.ImportedOn.Value == DateTime.MinValue))
                {
                    var notImportedApplicants = _selectedStudents.Where(s => !s.ImportedOn.HasValue || s.ImportedOn.Value == DateTime.MinValue).ToList();
                    var importDataWarningDialog = new ImportDataWarningDialog(notImportedApplicants);
                    importDataWarningDialog.ShowModal();

                    // The dialog has three outcomes: null cancels and locks the later steps, true
                    // drops those students from the selection, and false sends the user to the
                    // import-applications section.
                    if (importDataWarningDialog.CanGoToNextStep == null) // cancel
                    {
                        StpClassesMatching.Disable();
                        StpImport.Disable();
                        return;
                    }

                    if (importDataWarningDialog.CanGoToNextStep.ToBoolean()) // auto remove not-imported applicants
                    {
                        // Removing rows raises the grid's selection handler, which rebuilds
                        // _selectedStudents after its delay; the check below stops the step change
                        // when nothing remains selected.
                        foreach (var s in notImportedApplicants) GrdvStudents.SelectedItems.Remove(s);
                        if (GrdvStudents.SelectedItems.IsEmpty())
                        {
                            SnbImportClasses.ShowMessage("Select at least one applicant to continue", SharedEnums.MessageType.Warning);
                            return;
                        }

                        SnbImportClasses.ShowMessage("Auto remove not yet imported applicants from selected list", SharedEnums.MessageType.Info);
                    }
                    else // import now
                    {
                        // The form id and importable student ids go through Session for the other
                        // section to read; students with blank ids are left out.
                        Session.SelectedApplicationFormId = _currentFormId;
                        Session.SelectedStudentIds.Clear();
                        var studentIds = notImportedApplicants.Where(s => s != null && s.GalroLinId.IsNotNullOrWhiteSpace())
                            .Select(s => s.GalroLinId).ToList();
                        Session.SelectedStudentIds.AddRange(studentIds);

                        // go to import applications menu
                        var navigationItems = App.MainWindow.NvSidebar.Items.Cast<RadNavigationViewItem>().ToList();
                        // The sidebar item is found by its text, either a direct TextBlock or one
                        // nested in its content; if none matches, SelectedItem becomes null.
                        App.MainWindow.NvSidebar.SelectedItem =
                            navigationItems.FirstOrDefault(i =>
                            {
                                if (i.Content is not DependencyObject content) return false;
                                if (content is TextBlock tbl) return tbl.Text == "Import Applications";
                                return content.FindChildByType<TextBlock>()?.Text == "Import Applications";
                            });

                        return;
                    }
                }

            if (_currentStepIndex == GrdSteppers.Children.Count - 1) // 3. Import
            {
                var cd = new ConfirmDialog("Do you want to import the matched class options?", "Confirm", "IMPORT");
                cd.ShowModal();

                if (!cd.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }

                // ImportClasses is async void, so this handler returns while the import page is
                // still open.
                ImportClasses();
                return;
            }

            // go to next step
            var nextStepIndex = _currentStepIndex + 1;
            if (GrdSteppers.Children[nextStepIndex] is not Stepper nextStepper) return;

            // Prevent continuously clicking in short interval
            BtnNext.IsHitTestVisible = false;
            var clickTimer = new System.Timers.Timer(500);
            clickTimer.Elapsed += delegate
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
                case 0:
                    nextStepper.Check(); // the 'Checked' event will be called to animate and show the next step content
                    break;

                case 1: // 2. Classes
                    if (_isConfirmedAcademicYear)
                    {
                        nextStepper.Check();
                        break;
                    }

                    // Uses _currentAcademicYear directly; validation of step 1 has checked the
                    // view model's selected year and the displayed text, not this field.
                    var confirmDialog =
                        new ConfirmDialog($"Are you sure you want to import class options to the academic year: {_currentAcademicYear.Description}?",
                            "Confirm", "CONFIRM", "SELECT ANOTHER ACADEMIC YEAR");
                    confirmDialog.ShowModal();

                    var confirmed = confirmDialog.GetResult();
                    // Closing the dialog without choosing leaves the user on step 1 with nothing
                    // changed.
                    if (!confirmed.HasValue) return;

                    if (confirmed.ToBoolean())
                    {
                        _isConfirmedAcademicYear = true;
                        nextStepper.Check();
                    }
                    else
                    {
                        // "Select another academic year" reopens the year dialog and stays on step
                        // 1; _isConfirmedAcademicYear stays false, so the next Next asks again.
                        await OpenSimsAcademicYearsDialog();
                        e.Handled = true;
                    }

                    break;

                default:
                    nextStepper.Check();
                    break;
            }
        }

        /// <summary>
        /// The clicked button's Tag holds the grid to clear; resetting the year-group combo also
        /// clears its distinct filter through CboSimsYearGroups_OnSelectionChanged.
        /// </summary>
        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton) return;
            if (clickedButton.Tag is not RadGridView gridView) return;

            Log.Event($"Button ClearGridViewFilter '{gridView.Name}' is OnClick");

            // reset extra filters
            CboSimsYearGroups.SelectedIndex = -1;

            // clear search and filters
            gridView.OnClearFilters();

            UpdateNotFoundOverlay(gridView);

            // clear search text box
            if (gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>() is { } s)
                s.Text = string.Empty;
        }

        private void BtnGoToStudentsStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToStudentsStep is OnClick");

            StpForms.Check();
        }

        private void BtnGoToClassesStep_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button GoToClassesStep is OnClick");

            StpClassesMatching.Check();
        }

        private async void BtnSimsAcademicYear_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button SimsAcademicYear is OnClick");

            await OpenSimsAcademicYearsDialog();
        }

        /// <summary>
        /// Loads everything for the chosen form. It resets the page, resolves the form and its id,
        /// then on a worker thread loads and sorts students and loads both class lists, posting
        /// progress text through Dispatcher.Invoke. Finally it sets panels, the academic year and
        /// the Next state, and may show the instruction dialog.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Forms is OnSelectionChanged");

            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");
            await ThreadHelpers.Sleep(1.Seconds());

            // The index is read after the one-second wait, so it reflects the selection at that
            // moment.
            var selectedIndex = LsbForms.SelectedIndex;

            ResetPageStatus();

            BdrFormOverlay.Show();
            SpnNoAcademicYearData.Hide();
            BdrMainOverlay.Hide();

            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnNoStudentData.Hide();

            var currentForm = ImportClassViewModel.UpdateApplicationForm(selectedIndex);
            _currentFormId = ImportClassViewModel.GetApplicationFormId(selectedIndex);

            // A cleared selection, for example from Refresh, only empties the student list and
            // stops here.
            if (selectedIndex < 0)
            {
                ImportClassViewModel.Students = new ObservableCollection<Student>();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            SpnInstructions.Hide();

            await ThreadHelpers.Sleep(TimeSpan.Zero);

            // A form whose id resolves blank gets an error panel and dialog, and loading stops,
            // with the page still reset.
            if (_currentFormId.IsNullOrWhiteSpace())
            {
                SpnInvalidApplicationFormData.Show();
                App.MainWindow.OvcLoading.ShowLoading("Loading application form data", SharedEnums.MessageType.Error);

                new ErrorDialog("The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!", "ERROR", "CLOSE")
                    .ShowModal();

                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            await ThreadHelpers.Sleep(300.Milliseconds());

            UpdateAllFieldsUI(BdrAllStudents, false);
            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GrdvStudents.ScrollIndexIntoView(0);
            GrdvClasses.ScrollIndexIntoView(0);

            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
            _selectedStudents = new List<Student>();

            await Task.Run(() =>
            {
                ImportClassViewModel.LoadStudents(currentForm, Enums.StudentApiCategory.ImportClasses);
                // Students are sorted ascending by ClassesImportedOn, then ImportedOn, with newer
                // UpdatedAt first among ties.
                ImportClassViewModel.Students = ImportClassViewModel.Students.OrderBy(s => s.ClassesImportedOn)
                    .ThenBy(s => s.ImportedOn)
                    .ThenByDescending(s => s.UpdatedAt).ToObservableCollection();
                Thread.Sleep(500.Milliseconds());
                Dispatcher.Invoke(() => { App.MainWindow.OvcLoading.ShowLoading("Fetching class options data from A+ server"); });

                ImportClassViewModel.LoadAllClasses(_currentFormId);
                Thread.Sleep(1.Seconds());
                Dispatcher.Invoke(() => { App.MainWindow.OvcLoading.ShowLoading("Fetching SIMS class data from database"); });
                ImportClassViewModel.LoadSimsClasses();
                Thread.Sleep(500.Milliseconds());

                Dispatcher.Invoke(() =>
                {
                    // The academic year comes back from the view model's flagged year each time a
                    // form loads, replacing any earlier dialog choice.
                    _currentAcademicYear =
                        ImportClassViewModel.AcademicYears.FirstOrDefault(y => y.IsSelectedAcademicYear); // reset the SelectItem
                    TxblCurrentAcademicYear.Text = _currentAcademicYear?.Description ?? string.Empty;

                    SpnInstructions.Hide();

                    if (ImportClassViewModel.Students.IsEmpty())
                    {
                        SpnNoStudentData.Show();
                        BdrFormOverlay.Show();
                    }
                    else
                    {
                        SpnNoStudentData.Hide();
                        BdrFormOverlay.Hide();
                    }

                    if (ImportClassViewModel.MatchingClasses.IsEmpty())
                    {
                        BdrNoClassData.Show();
                        SpnClassMatchingButtons.Disable();
                        SpnClassMatchingButtons.Opacity = 0.36;
                    }
                    else
                    {
                        BdrNoClassData.Hide();
                        SpnClassMatchingButtons.Enable();
                        SpnClassMatchingButtons.Opacity = 1;
                    }

                    BtnNext.IsEnabled = GrdvStudents.PersistentSelectedItems().Any();
                });
            });

            // A refresh still flagged as running is finished here: the flag is cleared, the
            // overlay hidden, and the success notification shown.
            if (_isRefreshing)
            {
                _isRefreshing = false;
                BdrMainOverlay.Hide();

                NotificationHelpers.ShowNotification("Import Class Options", "Refresh successfully", SharedEnums.NotificationType.Success, 3000);
            }

            await ThreadHelpers.Sleep(300.Milliseconds());

            App.MainWindow.OvcLoading.HideLoading();

            // The instruction dialog is skipped when the active school has hidden it; with no
            // active school the setting counts as false.
            var isInstructionDialogHidden = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive)?.HideImportClassesInstructionDialog ?? false;
            if (!_isConfirmationShown && !isInstructionDialogHidden)
            {
                new ImportClassesInstructionDialog().ShowModal();
                _isConfirmationShown = true;
            }

            App.MainWindow.IsInProgress = true;
            // selectedIndex is non-negative here because the negative case returned earlier.
            SnbImportClasses.ShowMessage($"Selected application form: {ImportClassViewModel.ApplicationForms[selectedIndex].Name}",
                SharedEnums.MessageType.Info);
        }

        /// <summary>
        /// Intercepts clicks on the form list so a switch away from a loaded form can be confirmed
        /// first. Clicking the already-selected form, or anything that is not an ApplicationForm,
        /// marks the event handled, so no reload happens.
        /// </summary>
        private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box Forms is OnPreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement directlyOverItem) return;
            if (directlyOverItem.DataContext is not ApplicationForm clickedApplicationForm) return;

            var clickedFormId = ImportClassViewModel.ApplicationForms.IndexOf(clickedApplicationForm);
            if (clickedFormId < 0 || clickedFormId == LsbForms.SelectedIndex)
            {
                e.Handled = true;
                return; // clicking outside of the list items
            }

            // Confirmation is asked only when a form is selected and its no-student panel is
            // hidden, that is, when some loaded student work could be lost.
            if (LsbForms.SelectedIndex >= 0 && !SpnNoStudentData.Visibility.ToBoolean())
            {
                var d = new ConfirmDialog("Do you want to select another application form?", "Confirm", "Confirm");
                d.ShowModal();

                if (!d.GetResult().ToBoolean())
                {
                    e.Handled = true;
                    return;
                }
            }

            // select new item
            LsbForms.SelectedIndex = clickedFormId;
        }

        /// <summary>
        /// Marks the event handled whenever no student row can be found, so the click goes no
        /// further.
        /// </summary>
        private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border clickedBorder)
            {
                e.Handled = true;
                return;
            }

            Log.Event("Border ViewStudentOnGalroLin is OnClick");

            var clickedRow = clickedBorder.ParentOfType<GridViewRow>();
            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!ViewOnGalroLin(clickedRow)) e.Handled = true;
        }

        /// <summary>
        /// Toggles between selecting every row and clearing the selection, based on IsSelectAll
        /// before the change, then refreshes the toggle label, the selected count and the snackbar
        /// message.
        /// </summary>
        private void BdrSelectAllRows_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border clickedBorder) return;
            App.HideSnackBars();

            if (clickedBorder.Tag is not RadGridView gridView) return;

            var isSelectAll = gridView.IsSelectAll();
            Log.Event($"Border SelectAllRows is OnPreviewMouseDown of GridView: '{gridView.Name}' with status: '{isSelectAll}'");

            if (gridView.IsSelectAll()) // deselect all
                gridView.SelectedItem = null;
            else // select all
                gridView.SelectAll();

            UpdateAllFieldsUI(clickedBorder, gridView.IsSelectAll());

            // total selected
            UpdateSelectedContent(gridView);

            var selectedStatus = gridView.IsSelectAll() ? "Selected" : "Deselected";
            SnbImportClasses.ShowMessage($"{selectedStatus} all applicants", SharedEnums.MessageType.Info);
        }

        /// <summary>
        /// Runs AutoMatchingClasses on a worker thread and reports the outcome by comparing matched
        /// SimsClass counts before and after; only the counts are compared, not which classes
        /// match.
        /// </summary>
        private async void BdrAutoMatching_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Event("Border AutoMatching is OnPreviewMouseDown");

                App.MainWindow.OvcLoading.ShowLoading("Auto matching class options");

                // trick to get the progress indicator
                var currentMatchedClasses = ImportClassViewModel.SimsClasses.Where(c => c.IsMatched).ToList();

                await ThreadHelpers.Sleep(500.Milliseconds());

                await Task.Run(() => ImportClassViewModel.AutoMatchingClasses());

                await ThreadHelpers.Sleep(500.Milliseconds());

                // UI
                if (currentMatchedClasses.Count == ImportClassViewModel.SimsClasses.Count(c => c.IsMatched))
                    SnbImportClasses.ShowMessage("No class was matched automatically!", SharedEnums.MessageType.Info);
                else
                    SnbImportClasses.ShowMessage("Automatically match class options successfully!", SharedEnums.MessageType.Success);

                App.MainWindow.OvcLoading.HideLoading();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot do auto matching class options", ex, SharedEnums.LogLevel.Error);
                SnbImportClasses.ShowMessage("Cannot automatically match classes!", SharedEnums.MessageType.Error);
                App.MainWindow.OvcLoading.HideLoading();
            }
        }

        private async void BdrRemoveAllMatchedClasses_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Event("Border RemoveAllMatchedClasses is OnPreviewMouseDown");

                // With nothing matched, only a warning is shown, but the finally block still locks
                // the import step and redraws the summary.
                if (ImportClassViewModel.MatchingClasses.Any(c => c.IsMatched))
                {
                    App.MainWindow.OvcLoading.ShowLoading("Remove all matched groups");
                    await ThreadHelpers.Sleep(500.Milliseconds());

                    ImportClassViewModel.ClearAllMatchingClasses();
                    UpdateSelectedContent(GrdvClasses, 0.ToString(), "Matched: ");

                    // Besides clearing the view model, each realized row's combo box in the
                    // "GalroLinClasses" column is reset, so the visible cells agree with the
                    // cleared data.
                    var rows = GrdvClasses.ChildrenOfType<GridViewRow>().Where(r => r.DataContext is SimsClass).ToList();

                    foreach (var row in rows)
                    {
                        if (row.Cells.FirstOrDefault(c => c.Column.UniqueName == "GalroLinClasses") is not { } cell) continue;

                        if (cell.FindChildByType<RadComboBox>() is { } cboGalroLinClasses)
                            cboGalroLinClasses.SelectedIndex = -1;
                    }

                    await ThreadHelpers.Sleep(500.Milliseconds());
                    SnbImportClasses.ShowMessage("Remove all matched classes successfully!", SharedEnums.MessageType.Info);
                    App.MainWindow.OvcLoading.HideLoading();
                }
                else
                {
                    SnbImportClasses.ShowMessage("There is no matched classes", SharedEnums.MessageType.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot clear all selected classes", ex, SharedEnums.LogLevel.Error);
                SnbImportClasses.ShowMessage("Cannot clear all matched classes!", SharedEnums.MessageType.Error);
            }
            finally
            {
                // Runs on every path, including errors, so the import step stays locked until new
                // matches are made.
                StpImport.Disable();
                UpdateClassesSummary();
            }
        }

        private void BdrClearSelectedYearGroup_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border ClearSelectedYearGroup is OnPreviewMouseDown");

            // Setting the index to -1 raises the combo's selection handler, which clears the
            // year-group filter.
            CboSimsYearGroups.SelectedIndex = -1;
            CboSimsYearGroups.Text = string.Empty;
        }

        private void BdrImportClassesConfirmation_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border ImportClassesConfirmation is OnPreviewMouseDown");

            new ImportClassesInstructionDialog().ShowModal();
        }

        /// <summary>
        /// A click on a remove button inside the cell unmatches that GalroLinClass from the row's
        /// SimsClass. Any other click, or a removal that leaves some matches, puts the cell into
        /// edit mode and opens its multi-column combo box after 100 ms, giving the editor time to
        /// be created.
        /// </summary>
        private async void BdrGalroLinClasses_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border clickedBorder) return;

            Log.Event("Border GalroLinClasses is OnPreviewMouseDown");

            var parentCell = clickedBorder.ParentOfType<GridViewCell>();
            if (parentCell == null) return;

            try
            {
                try
                {
                    if (e.OriginalSource is FrameworkElement f)
                    {
                        var removeButton = f.FindParentByType<RadButton>();
                        // The tag is checked on the clicked element and on its RadButton ancestor,
                        // but the removal itself needs that ancestor's DataContext to be a
                        // GalroLinClass.
                        if (removeButton?.Tag?.ToString() == "IcoRemoveButton" || f.Tag?.ToString() == "IcoRemoveButton")
                        {
                            // remove item
                            if (parentCell.DataContext is SimsClass simsClass && removeButton?.DataContext is GalroLinClass galroLinClass)
                            {
                                ImportClassViewModel.RemoveMatchedClass(simsClass, galroLinClass);

                                // total selected
                                UpdateSelectedContent(GrdvClasses, ImportClassViewModel.MatchingClasses.Count(c => c.IsMatched).ToString(), "Matched: ");

                                // 3. Import
                                if (ImportClassViewModel.MatchingClasses.All(c => !c.IsMatched))
                                {
                                    StpImport.Disable();
                                    return;
                                }

                                if (_isThirdStepLoaded) StpImport.Enable();
                                UpdateClassesSummary();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Event("Cannot remove matched Admissions+ class", ex, SharedEnums.LogLevel.Error);
                }

                // open matched dropdown
                parentCell.BeginEdit();
                var aplsFrameworkElement = parentCell.GetEditingElement() as FrameworkElement;
                if (aplsFrameworkElement.FindChildByType<RadMultiColumnComboBox>() is not { } cboGalroLinClasses) return;

                await ThreadHelpers.Sleep(100.Milliseconds());
                cboGalroLinClasses.OpenDropDown();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open ComboBox GalroLinClasses", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Rebuilds the "YearGroup" column's distinct filter from the combo. Suspending
        /// notifications applies the clear and the add as one filter change, and with no selection
        /// the filter stays empty, so every year group is shown.
        /// </summary>
        private void CboSimsYearGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ComboBox YearGroups is OnSelectionChanged");

            if (GrdvClasses.Columns["YearGroup"] is not { } column) return;
            var cdf = column.ColumnFilterDescriptor;
            cdf.SuspendNotifications();
            cdf.DistinctFilter.Clear();

            if (CboSimsYearGroups.SelectedIndex >= 0)
                if (CboSimsYearGroups.SelectedItem is SimsYearGroup yearGroup)
                    cdf.DistinctFilter.AddDistinctValue(yearGroup.Description);

            cdf.ResumeNotifications();
        }

        /// <summary>
        /// Replaces the row's matches with every GalroLinClass currently selected in its combo box,
        /// then refreshes the matched count, the import stepper and the summary.
        /// </summary>
        private void CboGalroLinClasses_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sender is not RadMultiColumnComboBox cboGalroLinClasses) return;

            Log.Event("ComboBox GalroLinClasses is OnSelectionChanged");

            if (cboGalroLinClasses.DataContext is not SimsClass simsClass) return;

            try
            {
                var aplsClasses = cboGalroLinClasses.SelectedItems.Cast<GalroLinClass>().ToList();

                ImportClassViewModel.UpdateMatchingClass(simsClass, aplsClasses);

                // total matching
                UpdateSelectedContent(GrdvClasses, ImportClassViewModel.MatchingClasses.Count(c => c.IsMatched).ToString(), "Matched: ");

                // 3. Import
                if (ImportClassViewModel.MatchingClasses.All(c => !c.IsMatched))
                    StpImport.Disable();
                else
                {
                    if (_isThirdStepLoaded) StpImport.Enable();
                    UpdateClassesSummary();
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot update matched Admissions+ class", ex, SharedEnums.LogLevel.Error);
            }
        }

        private void CmnStudents_OnOpening(object sender, RadRoutedEventArgs e)
        {
            Log.Event("Menu Students is OnOpening");

            // Cleared first, so a menu that fails to open leaves nothing for the Closed handler to
            // restore.
            _rightClickedRow = null;
            if (sender is not RadContextMenu conMenu)
            {
                e.Handled = true;
                return;
            }

            if (conMenu.GetClickedElement<GridViewRow>() is not { } clickedRow)
            {
                e.Handled = true;
                return; // don't open
            }

            if (clickedRow.DataContext is not Student s)
            {
                e.Handled = true;
                return;
            }

            _rightClickedRow = clickedRow;
            // Selected rows are drawn with SelectedBackground, so the highlight goes on whichever
            // property is actually visible.
            _isRightClickedRowSelected = GrdvStudents.PersistentSelectedItems().Contains(s);

            if (_isRightClickedRowSelected)
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            else
                _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
        }

        private void CmnStudents_OnClosed(object sender, RoutedEventArgs e)
        {
            Log.Event("Menu Students is OnClosed");

            if (_rightClickedRow == null) return;

            // Restores white on the same property chosen when the menu opened.
            if (_isRightClickedRowSelected)
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            else
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
        }

        /// <summary>
        /// Only checks that the menu was opened on a student row and marks the click handled
        /// otherwise; no other action is taken here.
        /// </summary>
        private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentDetail is OnClick");

            if ((sender as FrameworkElement)?.Parent is not RadContextMenu conMenu)
            {
                e.Handled = true;
                return;
            }

            if (conMenu.GetClickedElement<GridViewRow>() is not { } clickedRow)
            {
                e.Handled = true;
                return; // don't open
            }

            if (clickedRow.DataContext is not Student)
                e.Handled = true;
        }

        /// <summary>
        /// Opens the student's page under Session.SchoolApiUrl using its GalroLinId; if the shell
        /// cannot open it, the error is logged.
        /// </summary>
        private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentOnGalroLin is OnClick");

            if ((sender as FrameworkElement)?.Parent is not RadContextMenu conMenu)
            {
                e.Handled = true;
                return;
            }

            if (conMenu.GetClickedElement<GridViewRow>() is not { } clickedRow)
            {
                e.Handled = true;
                return; // don't open
            }

            if (clickedRow.DataContext is not Student s)
            {
                e.Handled = true;
                return;
            }

            try
            {
                WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}students/{s.GalroLinId}");
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {s.LegalForename} {s.LegalSurname} on Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Stopping and nulling the timer makes it single-shot. If that throws, the timer is set up
        /// again, and LoadData still runs on this tick.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Error);

                InitTimers();
            }

            LoadData();
        }

        // Steppers
        private void Stepper_OnChecked(object sender, RoutedEventArgs e)
        {
            // The stepper's position among GrdSteppers.Children becomes the step index, so the
            // order of children in the grid defines the step order.
            var currentIndex = GrdSteppers.Children.IndexOf((Stepper)sender);
            Log.Event($"Stepper Checked with index {currentIndex}");

            // Animate
            AnimateSteppers(currentIndex);

            // Show page
            ShowStepperContent();
        }

        // Charts
        private void CrtStudentsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Plays once, then waits until a data change clears the flag.
            if (!_isStudentsChartAnimated)
            {
                CrtsStudentsSummary.PlaySeriesAnimation();
                _isStudentsChartAnimated = true;
            }
        }

        private void CrtClassesSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_isClassesChartAnimated)
            {
                CrtsClassesSummary.PlaySeriesAnimation();
                _isClassesChartAnimated = true;
            }
        }

        // GridView
        private void ScvGalroLinClasses_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Turns mouse-wheel input over the horizontal GalroLin-classes scroller into one line
            // of vertical scrolling on the nearest outer ScrollViewer; marking the event handled
            // stops the inner scroller from using it.
            if (sender is not ScrollViewer scrollViewHorizontal) return;

            try
            {
                var scrollViewChild = scrollViewHorizontal.FindParentByType<ScrollViewer>();
                if (scrollViewChild == null) return;

                if (e.Delta < 0)
                    scrollViewChild.LineDown();
                else
                    scrollViewChild.LineUp();

                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot disable horizontal scroll event & emit vertical scroll event", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Focusing the placeholder text box starts editing its cell and, after 100 ms for the
        /// editor to appear, opens the multi-column combo box.
        /// </summary>
        private async void TxtGalroLinClasses_OnGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not RadWatermarkTextBox s) return;
            var parentCell = s.ParentOfType<GridViewCell>(); // check the current focused cell
            if (parentCell == null) return;

            try
            {
                parentCell.BeginEdit(); // edit to open the dropdown
                var editingElement = parentCell.GetEditingElement() as FrameworkElement;
                if (editingElement.FindChildByType<RadMultiColumnComboBox>() is not { } cboGalroLinClasses) return;

                // open dropdown
                await ThreadHelpers.Sleep(100.Milliseconds());
                cboGalroLinClasses.OpenDropDown();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open ComboBox GalroLinClasses ", ex, SharedEnums.LogLevel.Error);
            }
        }

        // Information bar
        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the same help page that the missing-form error dialog links to; a failure is
            // only logged.
            Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                WindowHelpers.OpenWithShell("https://help.example/activate-application-form");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://help.example/activate-application-form", ex, SharedEnums.LogLevel.Error);
            }
        }

        #endregion
    }
}
