/*
 * Drives a dashboard page that loads its data once, pages through application forms and aligns
 * chart legends. After the first Loaded event, a one-second background timer fires once and starts
 * LoadData. LoadData builds the view model on a worker thread, checks that application forms
 * exist, then selects the first form. That selection raises LsbForms_OnSelectionChanged, which
 * loads the form and toggles the overlays. Refresh reuses the same validation step, and the
 * _isDataLoaded and _isRefreshing flags link Refresh, the Loaded handler and the selection
 * handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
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
using Telerik.Windows.Controls.ChartView;
using Control = System.Windows.Controls.Control;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for DashboardPage.xaml
    /// </summary>
    public partial class DashboardPage : BasePage
    {
        #region Properties

        /// <summary>
        /// Null until LoadData builds it on a worker thread, and is then also used as the page's
        /// DataContext.
        /// </summary>
        public ViewModels.DashboardViewModel DashboardViewModel;

        private const string MESSAGE_LOADING = "Loading Dashboard page data";
        /// <summary>
        /// One-shot timer that delays the first LoadData after Loaded; its tick handler stops it
        /// and sets it to null.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Id of the form chosen in the last selection change; a null or blank value makes the
        /// handler treat the form as invalid.
        /// </summary>
        private string _currentFormId = null;
        /// <summary>
        /// Set only after LoadData finds forms; while it is false, Loaded restarts the timer and
        /// Refresh does a full LoadData instead of a refresh.
        /// </summary>
        private bool _isDataLoaded = false;
        /// <summary>
        /// Set by Refresh; a selection change that completes while it is true shows the refresh
        /// notification once and clears it.
        /// </summary>
        private bool _isRefreshing = false;
        private Models.Sims.SimsAcademicYear _currentAcademicYear;

        #endregion

        #region Methods

        /// <summary>
        /// Runs as async void, so callers cannot await it. On success it sets _isDataLoaded; if
        /// validation fails, the flag stays false.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
            BdrFormOverlay.Show();
            BdrInvalidApplicationFormData.Hide();
            BdrNoApplicationFormData.Hide();

            await ThreadHelpers.Sleep();

            // Only a warning: loading carries on once the dialog is closed.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
            {
                new LowComputerMemoryWarningDialog().ShowModal();
            }

            // The field is assigned on the worker thread, and DataContext is set after the await
            // returns to the UI thread.
            await Task.Run(() => DashboardViewModel = new DashboardViewModel());
            DataContext = DashboardViewModel;
            await ThreadHelpers.Sleep();

            // On retry, ValidateApplicationForms starts a new LoadData itself, so this pass simply
            // stops.
            if (!await ValidateApplicationForms()) return;

            // Setting index 0 raises SelectionChanged, which does the per-form loading.
            LsbForms.SelectedIndex = 0;

            _isDataLoaded = true;
            App.MainWindow.OvcLoading.UpdateTitle("Dashboard");

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true only when forms exist. Otherwise it shows the no-data overlays and an error
        /// dialog, and if the user confirms, starts LoadData again without awaiting it. It still
        /// returns false, so the calling pass stops and leaves the work to the new one.
        /// </summary>
        private async Task<bool> ValidateApplicationForms()
        {
            if (DashboardViewModel.ApplicationForms.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                BdrFormOverlay.Hide();
                BdrNoApplicationFormData.Hide();
                return true;
            }

            var exceptionMessage = "We cannot find any active application forms";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, SharedEnums.MessageType.Warning);
            await ThreadHelpers.Sleep();

            Log.Event(exceptionMessage, SharedEnums.LogLevel.Warning);

            BdrFormOverlay.Show();
            BdrNoApplicationFormData.Show();
            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
            App.MainWindow.OvcLoading.UpdateMessageColor();
            var dialog = new ErrorDialog(exceptionMessage, "ERROR", "TRY AGAIN",
                "Please click here to see how to activate your application form.",
                "https://www.loom.com/share/c9910df41c004da9a22145eb608490dc");

            dialog.ShowModal();

            // A declined dialog leaves the page on the no-data overlay.
            if (!dialog.GetResult().ToBoolean()) return false;

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();

            LoadData();

            return false;
        }

        /// <summary>
        /// Before the first successful load, this only starts LoadData and returns false. Later
        /// calls reload years and forms on the UI thread, clear the selection and scroll to the
        /// first form. It returns true after a one-second pause, or false if no forms remain.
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

            _isRefreshing = true;
            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data");
            await ThreadHelpers.Sleep();

            var isValid = await Task.Run(() =>
            {
                // The task of the async lambda is awaited, so the validation ends before the
                // one-second pause below.
                return Dispatcher.Invoke(async () =>
                {
                    DashboardViewModel.LoadAcademicYears(true);
                    DashboardViewModel.ReloadApplicationForms();

                    if (!await ValidateApplicationForms()) return false;

                    // Index -1 raises SelectionChanged with a negative index, and that handler
                    // takes its early-return branch without loading a form.
                    LsbForms.SelectedIndex = -1;

                    if (DashboardViewModel.ApplicationForms.Any())
                    {
                        LsbForms.ScrollIntoView(DashboardViewModel.ApplicationForms.First());
                    }
                    return true;
                });
            });

            // The flag is also reset on failure, so a later selection does not show a stale
            // refresh notification.
            if (!isValid)
            {
                _isRefreshing = false;
                return false;
            }

            await ThreadHelpers.Sleep(1.Seconds());

            _isRefreshing = false;
            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
            NotificationHelpers.ShowNotification("Dashboard", "Refresh successfully");
            return true;
        }

        /// <summary>
        /// Stops any earlier timer before replacing it, so only one pending tick can start
        /// LoadData. Background priority makes the tick wait behind higher-priority dispatcher
        /// work.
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

        /// <summary>
        /// Sizes each legend item to sit under its chart column. The step is the plot width divided
        /// by the status count, and the margin is half a step times the axis GapLength. For
        /// example, width 600 with 4 statuses gives a step of 150, GapLength 0.4 gives a margin of
        /// 30 on each side, and the item width is 150 − 60 = 90.
        /// </summary>
        private void UpdateLegends()
        {
            try
            {
                if (DashboardViewModel?.AdmissionsStatuses is null) return;

                var tickStep = CrtAdmissionsStatuses.PlotAreaClip.Width / DashboardViewModel.AdmissionsStatuses.Count;
                var marginLength = tickStep / 2 * AxsStatus.GapLength;

                ItcAdmissionsStatuses.Width = CrtAdmissionsStatuses.PlotAreaClip.Width;

                // Containers that are not generated yet come back null and are skipped; the method
                // runs again on plot-area changes and after each form selection.
                for (var i = 0; i < ItcAdmissionsStatuses.Items.Count; i++)
                {
                    if (ItcAdmissionsStatuses.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement itemContainer)
                    {
                        itemContainer.Margin = new Thickness(marginLength, 0, marginLength, 0);
                        itemContainer.Width = tickStep - marginLength * 2;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the legend keeps its previous layout.
                Log.Event("Cannot update legends of Chart AdmissionsStatuses", ex, SharedEnums.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Cancelling changes nothing. On confirm, it stores the chosen year, shows its description
        /// and reloads the years on a worker thread. If that reload yields an empty list, it falls
        /// back to the dialog's list.
        /// </summary>
        private async Task OpenAcademicYearsDialog()
        {
            Log.Event("Opening AcademicYearsDialog");

            var selectAcademicYearDialog = new SelectCurrentAcademicYearDialog(DashboardViewModel.AcademicYears.Clone());

            selectAcademicYearDialog.ShowModal();

            if (!selectAcademicYearDialog.GetResult().ToBoolean()) return;

            App.MainWindow.OvcLoading.ShowLoading("Updating SIMS Academic year");

            _currentAcademicYear = selectAcademicYearDialog.GetCurrentAcademicYear();
            Log.Event("Current Academic year " + _currentAcademicYear.Description);

            TxtCurrentAcademicYear.Text = _currentAcademicYear.Description;

            await ThreadHelpers.Sleep();

            // AcademicYears may be reassigned here on the worker thread, not the UI thread.
            await Task.Run(() =>
            {
                DashboardViewModel.LoadAcademicYears(true);

                if (DashboardViewModel.AcademicYears.IsEmpty())
                {
                    DashboardViewModel.AcademicYears = selectAcademicYearDialog.GetAcademicYears();
                }
            });

            await ThreadHelpers.Sleep();

            App.MainWindow.OvcLoading.HideLoading();
            SnbDashboard.ShowMessage($"Change SIMS Academic Year to {_currentAcademicYear.Description} successfully", SharedEnums.MessageType.Success);
        }

        #endregion

        #region Constructor

        public DashboardPage()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        #endregion

        #region Events

        /// <summary>
        /// Once data is loaded, later Loaded events start no timer; before then, each Loaded event
        /// restarts the timer.
        /// </summary>
        private void DashboardPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;

            Log.Event("Loaded");
            InitTimers();
        }

        /// <summary>
        /// Only the snackbar tracking is released; the data and flags survive, so the next Loaded
        /// skips reloading.
        /// </summary>
        private void DashboardPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            SnackbarHelpers.Untrack(SnbDashboard);
        }

        /// <summary>
        /// Per-form loading. The index is read once before any await, so every later step uses the
        /// same value. A negative index clears the error borders, and a blank id shows the
        /// invalid-form state. Otherwise it updates the legends, shows the form's name and reveals
        /// the admissions data.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Forms is OnSelectionChanged");

            var selectedIndex = LsbForms.SelectedIndex;

            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");

            await ThreadHelpers.Sleep();

            BdrFormOverlay.Show();

            DashboardViewModel.UpdateApplicationForm(selectedIndex);
            _currentFormId = DashboardViewModel.GetApplicationFormId(selectedIndex);

            // A negative index comes from a cleared selection, such as the one in Refresh; the
            // form overlay stays shown.
            if (selectedIndex < 0)
            {
                BdrInvalidApplicationFormData.Hide();
                BdrNoApplicationFormData.Hide();
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            await ThreadHelpers.Sleep();

            // A blank id leaves the form overlay and the invalid-data border up after the dialog
            // closes.
            if (_currentFormId.IsNullOrWhiteSpace())
            {
                BdrInvalidApplicationFormData.Show();
                App.MainWindow.OvcLoading.ShowLoading(
                    "The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!", SharedEnums.MessageType.Warning);

                new ErrorDialog("The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!").ShowModal();

                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            await ThreadHelpers.Sleep(300.Milliseconds());

            UpdateLegends();

            // A total of zero or less shows an extra overlay on top of the loaded data.
            if (DashboardViewModel.TotalStudents <= 0)
            {
                BdrGalroLinOverlay.Show();
            }

            if (_isRefreshing)
            {
                _isRefreshing = false;
                NotificationHelpers.ShowNotification("Dashboard", "Refresh successfully");
            }

            SnbDashboard.ShowMessage($"Selected application form: {DashboardViewModel.ApplicationForms[selectedIndex].Name}");

            await ThreadHelpers.Sleep(300.Milliseconds());

            BdrFormOverlay.Hide();
            ScvAdmissionsData.Show();
            App.MainWindow.OvcLoading.HideLoading();
        }

        /// <summary>
        /// Finds the clicked form through its DataContext. A click on the form already selected, or
        /// on one not in the list, is marked handled, so no SelectionChanged fires. When nothing is
        /// selected yet, the click passes through to the ListBox's own handling.
        /// </summary>
        private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box Forms is on Preview Mouse Left Click");

            if (e.OriginalSource is not FrameworkElement element) return;
            if (element.DataContext is not Models.App.ApplicationForm application) return;

            var appIndex = DashboardViewModel.ApplicationForms.IndexOf(application);

            if (appIndex < 0 || appIndex == LsbForms.SelectedIndex)
            {
                e.Handled = true;
                return;
            }

            if (LsbForms.SelectedIndex >= 0)
            {
                LsbForms.SelectedIndex = appIndex;
            }
        }

        /// <summary>
        /// Turns each wheel notch into two horizontal lines of scrolling: a negative delta scrolls
        /// right. The event is not marked handled.
        /// </summary>
        private void LsbForms_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = LsbForms.FindChildByType<ScrollViewer>();

            if (scrollViewer is null) return;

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
        /// Stops and drops the timer before loading, so this tick is not repeated. If stopping
        /// throws, a fresh timer is started, and LoadData still runs right away.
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
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Warning);
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// Keeps the legend aligned whenever the chart's plot area changes size.
        /// </summary>
        private void CrtAdmissionsStatuses_OnPlotAreaClipChanged(object sender, EventArgs e)
        {
            UpdateLegends();
        }

        private async void TxtCurrentAcademicYear_OnClick(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Button AcademicYear is OnClick");

            await OpenAcademicYearsDialog();
        }

        /// <summary>
        /// Opens the help link through the shell; failures are only logged.
        /// </summary>
        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                WindowHelpers.OpenWithShell(
                    "https://www.loom.com/share/c9910df41c004da9a22145eb608490dc");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://www.loom.com/share/c9910df41c004da9a22145eb608490dc", ex, SharedEnums.LogLevel.Warning);
            }
        }

        #endregion
    }
}
