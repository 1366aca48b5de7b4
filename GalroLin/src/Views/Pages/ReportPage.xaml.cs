/*
 * Page behind the report screen: a list of application forms, and for the selected form five grids
 * of report files. On first load a one-second timer calls LoadData, which builds ReportViewModel
 * on a worker thread and checks that at least one form exists. Picking a form in LsbForms loads
 * that form's report lists, and the radio buttons decide which grid is visible. Clicking a row
 * opens ReportViewerPage as a modal. Clicking the row's download border stores the file in
 * _reportFile, downloads it to a temporary path in _downloadPath, and copies it to a place the
 * user picks in a save dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using WindowHelpers = Common.Helpers.WindowHelpers;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ReportPage.xaml
    /// </summary>
    public partial class ReportPage
    {
        #region Constants

        /// <summary>
        /// Loading text shared by LoadData, Refresh and the retry path of ValidateApplicationForms.
        /// </summary>
        private const string MESSAGE_LOADING = "Loading Report page data";

        /// <summary>
        /// Help target opened by the error dialog in ValidateApplicationForms and by the help text
        /// block handler.
        /// </summary>
        private const string HELP_VIDEO_URL = "https://www.loom.com/share/c9910df41c004da9a22145eb608490dc";

        #endregion

        #region Variables

        /// <summary>
        /// Null until the first LoadData finishes its worker step. Each LoadData replaces it and
        /// makes it the DataContext, while Refresh keeps the same instance and only reloads its
        /// forms.
        /// </summary>
        public ReportViewModel ReportViewModel;

        /// <summary>
        /// Used only to supply the proxy for the download client.
        /// </summary>
        private readonly SimsAppSettings _appSettings;

        /// <summary>
        /// One-shot timer. InitTimers creates it and its first tick stops and clears it.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// File picked from the last download click. DownloadHtmlReport reads its Url, and the
        /// completion handler reads Category and CreatedAt to build the suggested file name.
        /// </summary>
        private ServerFile _reportFile;

        /// <summary>
        /// Id of the selected form, or empty when nothing is selected. Refresh reads it to reselect
        /// the same form after reloading.
        /// </summary>
        private string _currentFormId;

        /// <summary>
        /// Full path of the temporary download, including its generated name. It is the source of
        /// the copy made after the save dialog.
        /// </summary>
        private string _downloadPath;

        /// <summary>
        /// Holds the full destination path chosen in the save dialog, not just a name.
        /// </summary>
        private string _fileName;

        /// <summary>
        /// Set once LoadData has built the view model. It stops the Loaded handler from restarting
        /// the timer and sends Refresh down the reload path instead of a full load.
        /// </summary>
        private bool _isDataLoaded;

        #endregion

        #region Constructors

        public ReportPage()
        {
            InitializeComponent();

            Log.Event("Initialized");

            _appSettings = SimsAppSettings.Instance;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Full load, started by the timer tick, by Refresh before data exists, and by the retry
        /// choice in the error dialog. It is async void, so callers never wait for it. The view
        /// model is built inside Task.Run so its constructor work stays off the UI thread, and the
        /// code after the await runs back on the UI thread, where DataContext can be set.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();

            // Await a delay for non-blocking process and UI loading bar
            await ThreadHelpers.Sleep();

            // Await for delay of validating data counts
            await Task.Run(() => ReportViewModel = new ReportViewModel());

            // Set before validation, so a later Refresh reloads the forms even when this run found
            // none.
            _isDataLoaded = true;
            DataContext = ReportViewModel;

            // False means either the user closed the error dialog or a new LoadData was already
            // started by the retry. In both cases this run stops here and leaves the rest of the
            // setup to a successful run.
            if (!await ValidateApplicationForms())
            {
                return;
            }

            App.MainWindow.OvcLoading.UpdateTitle("Reports");

            // No form is selected yet, so the id is cleared until LsbForms_OnSelectionChanged sets
            // it.
            _currentFormId = string.Empty;

            BdrMainOverlay.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnInstructions.Show();
            RbtnImportApplications.Check();

            App.MainWindow.OvcLoading.HideLoading();

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true only when the view model holds at least one form. With no forms it shows
        /// the empty state, logs the error and opens a modal error dialog. Choosing the retry
        /// button shows the loading overlay and starts LoadData again. Because LoadData is async
        /// void, that call returns at once and this method still returns false, so the caller does
        /// not finish the page setup twice.
        /// </summary>
        private async Task<bool> ValidateApplicationForms()
        {
            if (ReportViewModel.ApplicationForms.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                SpnNoApplicationFormData.Hide();
                SpnInstructions.Show();
                return true;
            }

            #region Error process

            const string exceptionMessage = "We cannot find any active application forms";

            // Notification extensions
            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, MessageType.Error);
            // Gives the error-coloured message time to render before the overlay is hidden below.
            await ThreadHelpers.Sleep();

            Log.Event(exceptionMessage, LogLevel.Error);

            SpnInstructions.Hide();
            SpnNoApplicationFormData.Show();

            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading(); // Got to be under Dispatcher to make sure the UI is loaded
            App.MainWindow.OvcLoading.UpdateMessageColor();

            var errorDialog = new ErrorDialog(exceptionMessage, "ERROR", "TRY AGAIN",
                "Please click here to see how to activate your application form.", HELP_VIDEO_URL);
            errorDialog.ShowModal();

            // A false or missing dialog result means the user closed the dialog without choosing
            // retry, so the page stays in its empty state.
            if (!errorDialog.GetResult().ToBoolean())
            {
                return false;
            }

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();

            // Not awaited, because LoadData is async void. The retried load runs on its own.
            LoadData();

            return false;

            #endregion
        }

        /// <summary>
        /// Public entry point. It returns true only when the forms were reloaded and at least one
        /// exists. Before the first load it just starts LoadData and returns false. Otherwise
        /// Task.Run wraps a Dispatcher.Invoke of an async lambda: the lambda runs on the UI thread,
        /// and Task.Run unwraps the Task&lt;bool&gt; it returns, so isValid is the lambda's own
        /// bool.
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

            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data");
            BdrMainOverlay.Show();

            await 1.Seconds().Sleep();
            var isValid = await Task.Run(() =>
            {
                return Dispatcher.Invoke(async () =>
                {
                    #region Start refreshing process

                    // Copied first because clearing the list selection below can run the selection
                    // handler, which recomputes _currentFormId from index -1.
                    var currentFormId = _currentFormId;

                    ResetPageStatus();
                    // Forms are re-read before validation, so forms added or removed since the
                    // last load are taken into account.
                    ReportViewModel.ReloadApplicationForms();

                    if (!await ValidateApplicationForms())
                    {
                        return false;
                    }

                    // Clears the selection so that selecting the same form again below counts as a
                    // change and reloads its reports.
                    LsbForms.SelectedIndex = -1;

                    // The previous form is reselected only if it is still active and not archived.
                    // Otherwise the page falls back to the instructions with the form overlay
                    // shown.
                    var form = ReportViewModel.ApplicationForms.FirstOrDefault(f =>
                        f.GalroLinId == currentFormId && f.IsActive && !f.IsArchived);

                    if (form == null)
                    {
                        if (ReportViewModel.ApplicationForms.Any())
                        {
                            LsbForms.ScrollIntoView(ReportViewModel.ApplicationForms.First());
                        }

                        SpnInstructions.Show();
                        BdrFormOverlay.Show();
                    }
                    else
                    {
                        // Only containers the list has already generated are checked.
                        // ContainerFromIndex returns null for items that are not realized, and
                        // those items are skipped. Setting SelectedIndex lets the selection
                        // handler load that form's reports.
                        for (var i = 0; i < LsbForms.Items.Count; i++)
                        {
                            if (LsbForms.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement child)
                            {
                                continue;
                            }

                            if (child.DataContext is not ApplicationForm f 
                                || f.GalroLinId != currentFormId)
                            {
                                continue;
                            }

                            LsbForms.SelectedIndex = i;
                            LsbForms.ScrollIntoView(f);
                            break;
                        }
                    }

                    #endregion
                    return true;
                });
            });

            // The validation step has already arranged the empty-state UI and any retry, so
            // nothing more is done here.
            if (!isValid)
            {
                return false;
            }

            await 1.Seconds().Sleep();

            BdrMainOverlay.Hide();

            await ThreadHelpers.Sleep();
            App.MainWindow.OvcLoading.HideLoading(); // Got to be under Dispatcher to make sure the UI is loaded

            NotificationHelpers.ShowNotification("Reports", "Refresh successfully");

            return true;
        }

        /// <summary>
        /// Stops any earlier timer before replacing it, so only one tick can start the load.
        /// Background priority makes the tick wait behind layout and rendering work, which lets the
        /// page appear before loading begins.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer?.Stop();
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// LoadReports runs on a worker thread, and the lines after the await run on the calling
        /// thread. The selection handler calls this through Dispatcher.Invoke, so that thread is
        /// the UI thread and the Visibility updates are allowed. Each "no data" border follows
        /// whether its own list came back empty.
        /// </summary>
        private async Task LoadReportData(string selectedFormId)
        {
            Log.Event("Loading report data of application form ID: " + selectedFormId);

            // Make sure to load everything
            await Task.Run(() => { ReportViewModel.LoadReports(selectedFormId); });

            // Update the NoDataOverlay visibility
            BdrNoImportApplicationsData.Visibility =
                ReportViewModel.ImportApplicationsFiles.IsEmpty().ToVisibility(false);
            BdrNoExportApplicationsData.Visibility =
                ReportViewModel.ExportApplicationsFiles.IsEmpty().ToVisibility(false);
            BdrNoImportClassesData.Visibility = ReportViewModel.ImportClassesFiles.IsEmpty().ToVisibility(false);
            BdrNoImportTransitionData.Visibility =
                ReportViewModel.ImportTransitionDataFiles.IsEmpty().ToVisibility(false);
            BdrNoAddStudentsToGroupsData.Visibility =
                ReportViewModel.AddStudentsToGroupsFiles.IsEmpty().ToVisibility(false);

            Log.Event("Loaded report data of application form ID: " + selectedFormId);
        }

        /// <summary>
        /// Polls for the grid's search panel, which may not exist yet when visibility changes. Each
        /// try adds 0.1 to timeout and then waits 100 ms, so after about ten tries (roughly one
        /// second) the loop gives up. If no panel or text box is found, the watermark is left
        /// unchanged.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            GridViewSearchPanel searchPanel = null;
            var timeout = 0f;

            while (searchPanel == null)
            {
                if (timeout >= 1) // 1s time-out to avoid infinity loop
                {
                    Log.Event("Cannot find search bar until time out", LogLevel.Error);
                    break;
                }

                searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
                timeout += 0.1f;

                await 100.Milliseconds().Sleep();
            }

            var textBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();

            if (textBox == null)
            {
                return;
            }

            textBox.WatermarkContent = watermarkContent.CreateWaterMarkContent();
            Log.Event("Loaded extra UI");
        }

        /// <summary>
        /// Requires _reportFile to be set first, as BdrDownload_OnPreviewMouseLeftButtonDown does.
        /// It clears the Download folder, builds a new unique temporary path, and starts an
        /// asynchronous download through the configured proxy. The result is handled in
        /// DownloadClient_OnDownloadFileCompleted.
        /// </summary>
        private void DownloadHtmlReport()
        {
            try
            {
                App.MainWindow.OvcLoading.ShowLoading("Downloading report file from A+ server");

                var localPath = WindowHelpers.GetAppDataLocalPath("Download");

                // Always delete the old files before downloading new one
                if (!FileExtensions.DeleteAll(localPath, false, true))
                {
                    Log.Event("Cannot delete the existing files", LogLevel.Warning);
                }

                // A new GUID per download gives names such as Report_<guid>.html, so a file left
                // behind by a failed delete never collides with the new one.
                var fileName = string.Format("Report_{0}{1}", Guid.NewGuid(), ".html");
                _downloadPath = Path.Combine(localPath, fileName);
                Log.Event("Downloading report file to path: '" + localPath + "'");

                SnbReport.ShowMessage("Downloading report file", MessageType.Loading, duration: 2.Seconds());

                var client = new WebClient { Proxy = _appSettings.GetProxy() };
                client.DownloadFileCompleted += DownloadClient_OnDownloadFileCompleted;
                // The download runs asynchronously. DownloadClient_OnDownloadFileCompleted hides
                // the loading overlay on every path. The catch here covers failures raised before
                // the download starts, such as a malformed URL, and hides the overlay itself.
                client.DownloadFileAsync(new Uri(_reportFile.Url), _downloadPath);
            }
            catch (Exception e)
            {
                const string exceptionMessage = "Cannot download HTML report from Admissions+";

                Log.Event(exceptionMessage, e, LogLevel.Error);

                App.MainWindow.OvcLoading.HideLoading();

                SnbReport.ShowMessage(exceptionMessage, MessageType.Error, duration: 2.Seconds());
            }
        }

        /// <summary>
        /// Returns the page to its state with no form picked: clears the tracked form, puts the
        /// report type selector back on import applications, clears the filters and selections on
        /// the import and export application grids, and hides every not-found and no-data overlay.
        /// </summary>
        private void ResetPageStatus()
        {
            Log.Event("Reset page status");

            App.AppTracking.CurrentApplicationForm = string.Empty;

            RbtnImportApplications.Check();
            GrdvImportApplications.OnClearFilters();
            GrdvImportApplications.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvImportApplications);

            GrdvExportApplications.OnClearFilters();
            GrdvExportApplications.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvExportApplications);

            // Not found overlay out of GridViews
            BdrReportOverlay.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            BdrImportApplicationsNotFound.Hide();
            BdrExportApplicationsNotFound.Hide();
            BdrImportClassesNotFound.Hide();
            BdrImportTransitionDataNotFound.Hide();
            BdrAddStudentsToGroupsNotFound.Hide();

            BdrNoImportApplicationsData.Hide();
            BdrNoExportApplicationsData.Hide();
            BdrNoImportClassesData.Hide();
            BdrNoImportTransitionData.Hide();
            BdrNoAddStudentsToGroupsData.Hide();
        }

        /// <summary>
        /// Action behind the snackbar's Open button; its argument is not used. _fileName holds the
        /// rooted path from the save dialog, and Path.Combine returns a rooted second argument
        /// unchanged. So the combined path is the saved copy, not the temporary download.
        /// </summary>
        private void OpenDownloadFile(object o)
        {
            Log.Event("Open the downloaded file with Path: '" + Path.Combine(_downloadPath, _fileName) + "'");

            try
            {
                WindowHelpers.OpenWithShell(Path.Combine(_downloadPath, _fileName));
            }
            catch (Exception e)
            {
                Log.Event("Cannot open the downloaded file", e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Finds the overlay for a grid by comparing the grid with each border's Tag, which is a
        /// reference comparison. The matching overlay is shown when the grid has no items after
        /// filtering or searching. A grid that matches no Tag changes nothing.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (gridView == BdrImportApplicationsNotFound.Tag)
            {
                BdrImportApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
                return;
            }

            if (gridView == BdrExportApplicationsNotFound.Tag)
            {
                BdrExportApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
                return;
            }

            if (gridView == BdrImportClassesNotFound.Tag)
            {
                BdrImportClassesNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
                return;
            }

            if (gridView == BdrImportTransitionDataNotFound.Tag)
            {
                BdrImportTransitionDataNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
                return;
            }

            if (gridView == BdrAddStudentsToGroupsNotFound.Tag)
            {
                BdrAddStudentsToGroupsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
            }
        }

        #endregion

        #region Page Event Handlers

        /// <summary>
        /// Loaded can fire again when the page is shown again. Once data is loaded the timer is not
        /// restarted, so the data is not rebuilt.
        /// </summary>
        private void ReportPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            InitTimers();
        }

        private void ReportPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Untracks the page's snackbar while the page is unloaded.
            SnackbarHelpers.Untrack(SnbReport);
        }

        #endregion

        #region Control Event Handlers

        #region Button

        /// <summary>
        /// The button's Tag must hold the target grid; other senders are ignored. After clearing
        /// the filters, the not-found overlay is updated and the search box text is emptied as
        /// well.
        /// </summary>
        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ClearGridViewFilter is OnClick");

            if (sender is not Button { Tag: RadGridView gridView })
            {
                return;
            }

            gridView.OnClearFilters();
            UpdateNotFoundOverlay(gridView);

            var searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
            var watermarkTextBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();

            if (watermarkTextBox == null)
            {
                return;
            }

            watermarkTextBox.Text = string.Empty;
        }

        #endregion

        #region GridView

        /// <summary>
        /// Passing true for handledEventsToo makes the cursor update even when the grid's own parts
        /// mark the mouse move as handled.
        /// </summary>
        private void GridView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            Log.Event("GridView " + gridView.Name + " Loaded");

            gridView.AddHandler(MouseMoveEvent, new MouseEventHandler(GridView_OnMouseMove), true);
        }

        /// <summary>
        /// Runs on every size change. It hides the grid's Download column in hosted sessions, where
        /// the download handler refuses to run anyway.
        /// </summary>
        private void GrdvImportApplications_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            var downloadColumn = gridView.Columns.Cast<GridViewColumn>()
                .FirstOrDefault(c => c.UniqueName == "Download");

            if (downloadColumn == null)
            {
                return;
            }

            downloadColumn.IsVisible = !Session.IsHosted;
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application: a hand over any grid row, an
        /// arrow elsewhere.
        /// </summary>
        private void GridView_OnMouseMove(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = (e.OriginalSource as FrameworkElement)?.ParentOfType<GridViewRow>() == null
                ? Cursors.Arrow
                : Cursors.Hand;
        }

        private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            e.OnFilterOperatorsLoading();
        }

        /// <summary>
        /// Filtering logic is shared through extension methods so every grid behaves the same.
        /// </summary>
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

            // Updated after filtering, so the not-found overlay reflects the rows that are left.
            gridView.OnFiltered();
            UpdateNotFoundOverlay(gridView);
        }

        /// <summary>
        /// Searching can empty a grid just as filtering can, so it updates the same overlay.
        /// </summary>
        private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            UpdateNotFoundOverlay(gridView);
        }

        #endregion

        #region Import applications

        /// <summary>
        /// The preview event runs before the grid handles the click. A click inside the BdrDownload
        /// border is ignored here so that only the download starts. Any other click on a row
        /// holding an ImportApplicationServerFile opens that file in ReportViewerPage as a modal.
        /// </summary>
        private void GrdvImportApplications_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("GridView ImportApplications is on PreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            #region Block clicking events

            if (parent is Border { Name: "BdrDownload" } ||
                parent.FindParentByName<Border>("BdrDownload") != null)
            {
                return;
            }

            var row = parent.FindParentByType<GridViewRow>();
            if (row?.DataContext is not ImportApplicationServerFile file)
            {
                return;
            }

            // Open AP report modal
            new ReportViewerPage(file).ShowModal();

            #endregion
        }

        /// <summary>
        /// IsVisibleChanged fires both when the grid is shown and when it is hidden. Each time, the
        /// search watermark is applied again once the panel can be found.
        /// </summary>
        private async void GrdvImportApplications_OnIsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search reports");
        }

        /// <summary>
        /// Same watermark setup for the export applications grid.
        /// </summary>
        private async void GrdvExportApplications_OnIsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search reports");
        }

        /// <summary>
        /// Same click rule as the import applications grid, but only for rows holding an
        /// ExportApplicationServerFile.
        /// </summary>
        private void GrdvExportApplications_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("GridView ExportApplications is on PreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            #region Block clicking events

            if (parent is Border { Name: "BdrDownload" } ||
                parent.FindParentByName<Border>("BdrDownload") != null)
            {
                return;
            }

            var row = parent.FindParentByType<GridViewRow>();
            if (row?.DataContext is not ExportApplicationServerFile file)
            {
                return;
            }

            // Open AP report modal
            new ReportViewerPage(file).ShowModal();

            #endregion
        }

        #endregion

        #region Import classes

        /// <summary>
        /// Same watermark setup for the import classes grid.
        /// </summary>
        private async void GrdvImportClasses_OnIsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search reports");
        }

        /// <summary>
        /// Same click rule, but only for rows holding an ImportClassServerFile.
        /// </summary>
        private void GrdvImportClasses_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("GridView ImportClasses is on PreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            #region Block clicking events

            if (parent is Border { Name: "BdrDownload" } ||
                parent.FindParentByName<Border>("BdrDownload") != null)
            {
                return;
            }

            var row = parent.FindParentByType<GridViewRow>();
            if (row?.DataContext is not ImportClassServerFile file)
            {
                return;
            }

            // Open AP report modal
            new ReportViewerPage(file).ShowModal();

            #endregion
        }

        #endregion

        #region Import transition data

        /// <summary>
        /// Same watermark setup for the import transition data grid.
        /// </summary>
        private async void GrdvImportTransitionData_OnIsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search reports");
        }

        /// <summary>
        /// Same click rule, but only for rows holding an ImportTransitionDataServerFile.
        /// </summary>
        private void GrdvImportTransitionData_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("GridView ImportTransitionData is on PreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            #region Block clicking events

            if (parent is Border { Name: "BdrDownload" } ||
                parent.FindParentByName<Border>("BdrDownload") != null)
            {
                return;
            }

            var row = parent.FindParentByType<GridViewRow>();
            if (row?.DataContext is not ImportTransitionDataServerFile file)
            {
                return;
            }

            // Open AP report modal
            new ReportViewerPage(file).ShowModal();

            #endregion
        }

        #endregion

        #region Add students to groups

        /// <summary>
        /// Same watermark setup for the add students to groups grid.
        /// </summary>
        private async void GrdvAddStudentsToGroups_OnIsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is not RadGridView gridView)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search reports");
        }

        /// <summary>
        /// Same click rule, but only for rows holding an AddStudentsToGroupsServerFile.
        /// </summary>
        private void GrdvAddStudentsToGroups_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("GridView AddStudentsToGroups is on PreviewMouseLeftButtonDown");

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            #region Block clicking events

            if (parent is Border { Name: "BdrDownload" } ||
                parent.FindParentByName<Border>("BdrDownload") != null)
            {
                return;
            }

            var row = parent.FindParentByType<GridViewRow>();
            if (row?.DataContext is not AddStudentsToGroupsServerFile file)
            {
                return;
            }

            // Open AP report modal
            new ReportViewerPage(file).ShowModal();

            #endregion
        }

        #endregion

        #region ListBox

        /// <summary>
        /// Main flow once a form is picked. It resets the overlays, stores the form id, and stops
        /// early for index -1. It shows an error dialog for a blank id, then resets the grid scroll
        /// positions and loads the form's reports. Finally it hides the overlays and names the
        /// selected form in a snackbar.
        /// </summary>
        private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Forms is OnSelectionChanged");

            // Read once here. The final snackbar also uses this value, even after the awaits.
            var index = LsbForms.SelectedIndex;

            #region Status resetting

            BdrFormOverlay.Show();
            BdrMainOverlay.Hide();

            SpnNoApplicationFormData.Hide();
            SpnInvalidApplicationFormData.Hide();
            SpnInstructions.Hide();

            ReportViewModel.UpdateApplicationForm(index);

            _currentFormId = ReportViewModel.GetApplicationFormId(index);

            // Index -1 appears when the selection is cleared, for example by Refresh. Nothing is
            // loaded in that case.
            if (index < 0)
            {
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            #endregion

            #region Check for invalid Admissions+ ID

            App.MainWindow.OvcLoading.ShowLoading("Loading application form data");

            // 1s sleep to make sure that the UI is hidden
            await 1.Seconds().Sleep();

            // A form without an id cannot have reports loaded, so the user is told and the page
            // stays on the invalid-data panel.
            if (_currentFormId.IsNullOrWhiteSpace())
            {
                SpnInvalidApplicationFormData.Show();
                App.MainWindow.OvcLoading.ShowLoading("Loading application form data", MessageType.Error);

                new ErrorDialog("The application form you chose has an invalid ID.\r\n" +
                                "Please contact the support team and try again!").ShowModal();

                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            #endregion

            await 300.Milliseconds().Sleep();

            App.MainWindow.OvcLoading.ShowLoading("Loading report data from A+ server");

            // The id and the view model's current form are set again after the delays, from the
            // same captured index.
            _currentFormId = ReportViewModel.GetApplicationFormId(index);
            ReportViewModel.UpdateApplicationForm(index);

            // Clear scroll on reload
            GrdvImportApplications.ScrollIndexIntoView(0);
            GrdvExportApplications.ScrollIndexIntoView(0);
            GrdvImportClasses.ScrollIndexIntoView(0);
            GrdvAddStudentsToGroups.ScrollIndexIntoView(0);
            GrdvImportTransitionData.ScrollIndexIntoView(0);

            await ThreadHelpers.Sleep(); // Await to make sure every overlay is hidden

            // Second check on the re-read id. It leaves the page on the invalid-data panel instead
            // of loading.
            if (_currentFormId.IsNullOrWhiteSpace())
            {
                App.MainWindow.OvcLoading.HideLoading(); // Got to be under Dispatcher to make sure the UI is loaded

                SpnInstructions.Hide();
                SpnInvalidApplicationFormData.Show();
                BdrFormOverlay.Show();
                return;
            }

            BdrReportOverlay.Show();
            SpnInstructions.Hide();
            BdrFormOverlay.Hide();

            #region Start loading report data

            // Dispatcher.Invoke returns the Task produced by LoadReportData, and Task.Run unwraps
            // it. Awaiting here therefore waits for the whole report load, including its worker
            // step.
            await Task.Run(() => { return Dispatcher.Invoke(() => LoadReportData(_currentFormId)); });

            #endregion

            // Delay a really bit to make sure everything in the report page is loaded on UI
            await 300.Milliseconds().Sleep();
            BdrReportOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading(); // Got to be under Dispatcher to make sure the UI is loaded

            // Show notification to let user know which application form is selected
            SnbReport.ShowMessage("Selected application form: " + ReportViewModel.ApplicationForms[index].Name);
        }

        #endregion

        #region Normal event handlers

        /// <summary>
        /// Runs once. The timer is stopped and cleared before loading. If stopping throws, a new
        /// timer is started, and LoadData below runs in either case.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            // Stop the timer and start load data
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        #endregion

        #region RadioButtons

        /// <summary>
        /// The report type comes from the position of the checked button among
        /// SpnReportTypesHeader's children. Positions 0 to 4 each show exactly one of the five
        /// grids. Any other position leaves visibility as it is.
        /// </summary>
        private void RbtnReportType_OnChecked(object sender, RoutedEventArgs e)
        {
            var index = SpnReportTypesHeader.Children.IndexOf((RadioButton)sender);

            Log.Event($"RadioButton ReportType is OnChecked with index: {index}");

            switch (index)
            {
                case 0:
                    GrdImportApplications.Show();
                    GrdExportApplications.Hide();
                    GrdImportClasses.Hide();
                    GrdImportTransitionData.Hide();
                    GrdAddStudentsToGroups.Hide();
                    break;
                case 1:
                    GrdImportApplications.Hide();
                    GrdExportApplications.Show();
                    GrdImportClasses.Hide();
                    GrdImportTransitionData.Hide();
                    GrdAddStudentsToGroups.Hide();
                    break;
                case 2:
                    GrdImportApplications.Hide();
                    GrdExportApplications.Hide();
                    GrdImportClasses.Show();
                    GrdImportTransitionData.Hide();
                    GrdAddStudentsToGroups.Hide();
                    break;
                case 3:
                    GrdImportApplications.Hide();
                    GrdExportApplications.Hide();
                    GrdImportClasses.Hide();
                    GrdImportTransitionData.Show();
                    GrdAddStudentsToGroups.Hide();
                    break;
                case 4:
                    GrdImportApplications.Hide();
                    GrdExportApplications.Hide();
                    GrdImportClasses.Hide();
                    GrdImportTransitionData.Hide();
                    GrdAddStudentsToGroups.Show();
                    break;
            }
        }

        #endregion

        #region Downloader

        /// <summary>
        /// Refused in hosted sessions. Otherwise it takes the ServerFile of the clicked row, of any
        /// subtype. Earlier snackbars are hidden first so download messages are not stacked behind
        /// them. The file must be stored before DownloadHtmlReport runs, because that method reads
        /// its Url.
        /// </summary>
        private void BdrDownload_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border Download is OnPreviewMouseLeftButtonDown");

            if (Session.IsHosted)
            {
                SnbReport.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
                return;
            }

            if (e.OriginalSource is not FrameworkElement parent)
            {
                return;
            }

            App.HideSnackBars();

            if (parent.FindParentByType<GridViewRow>()?.DataContext is not ServerFile formFile)
            {
                return;
            }

            _reportFile = formFile;
            DownloadHtmlReport();
        }

        /// <summary>
        /// WebClient raises this event through the synchronization context captured when the
        /// download started, here the UI thread, so UI elements and dialogs can be used directly. A
        /// cancelled download, a failed one, or a declined save each hide the loading overlay and
        /// return early.
        /// </summary>
        private void DownloadClient_OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (Session.IsHosted)
            {
                SnbReport.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            string exceptionMessage;

            if (e.Cancelled)
            {
                exceptionMessage = "File download cancelled";
                Log.Event(exceptionMessage, e.Error, LogLevel.Error);
                SnbReport.ShowMessage(exceptionMessage, MessageType.Error, duration: 2.Seconds());
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            if (e.Error != null)
            {
                exceptionMessage = "Cannot download HTML report from Admissions+. Please try again!";
                Log.Event(exceptionMessage, e.Error, LogLevel.Error);
                SnbReport.ShowMessage(exceptionMessage, MessageType.Error, duration: 2.Seconds());
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            try
            {
                Log.Event("File download completed");

                // The suggested name combines the file's category with its creation time formatted
                // as yyyy_MM_dd_HH_mm_ss. The dialog opens on the desktop.
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"{_reportFile.Category} report {_reportFile.CreatedAt:yyyy_MM_dd_HH_mm_ss}" +
                               ".html",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true
                };

                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled saving process");
                    App.MainWindow.OvcLoading.HideLoading();
                    return;
                }

                var destination = saveFileDialog.FileName;

                // The check is case-sensitive, so only a name that does not end in exactly ".html"
                // gets the extension added.
                if (!destination.EndsWith(".html"))
                {
                    destination += ".html";
                }

                // The last argument allows an existing file at the destination to be overwritten.
                File.Copy(_downloadPath, destination, true);
                _fileName = destination;

                Log.Event("Save report file completed to path: '" + destination + "'");

                // The snackbar's Open action calls OpenDownloadFile, which relies on _fileName
                // being set on the line above.
                SnbReport.ShowMessage("Download report file completed", MessageType.Success, MessageMode.Normal,
                    "Open", OpenDownloadFile);
            }
            catch (Exception ex)
            {
                exceptionMessage = "Cannot export HTML report. Please try again!";
                Log.Event(exceptionMessage, ex, LogLevel.Error);
                SnbReport.ShowMessage(exceptionMessage, MessageType.Error, duration: 2.Seconds());
            }

            // Reached after a successful save and after a caught export error. The other exits
            // hide the overlay themselves.
            App.MainWindow.OvcLoading.HideLoading();
        }

        #endregion

        #region TextBlocks

        /// <summary>
        /// Opens the help target through the shell. A failure is only logged, and the page is left
        /// as it is.
        /// </summary>
        private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                WindowHelpers.OpenWithShell(HELP_VIDEO_URL);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :" + HELP_VIDEO_URL, ex, LogLevel.Error);
            }
        }

        #endregion

        #endregion
    }
}
