/*
 * Shows a server-generated report in a WebView2 control and lets the user save it as an HTML file.
 * Each constructor copies its source file into one ReportServerFile, so the rest of the page works
 * with a single type. On the first Loaded event, a 300 ms one-shot timer calls LoadData, which
 * points the WebView at the report URL and starts a 30-second watchdog. The navigation handlers
 * and the watchdog then choose between the report view and the error panel. Saving downloads the
 * report to a local folder, asks the user for a destination, and copies the file there.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Common.Shared;
using Humanizer;
using Application = System.Windows.Application;
using Shared = Common.Shared.SharedEnums;

namespace GalroLin.Views.Pages.Processes
{
    public partial class ReportViewerPage
    {
        /// <summary>
        /// Read only in BtnSave_OnClick, where it supplies the proxy for the download client.
        /// </summary>
        private readonly SimsAppSettings _appSettings;
        /// <summary>
        /// One-shot timer: its first tick stops it, nulls it and calls LoadData.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Watchdog started by LoadData. Navigation completion never stops it; instead its single
        /// tick checks whether the report became visible.
        /// </summary>
        private DispatcherTimer _webViewTimer;
        /// <summary>
        /// Set only by the export constructor and null otherwise, so BtnViewLog_OnClick falls back
        /// to Session.SchoolApiUrl.
        /// </summary>
        private readonly ExportApplicationServerFile _exportApplicationReportFile;
        /// <summary>
        /// Url drives the WebView, the download and the help link; Category and CreatedAt build the
        /// suggested save name.
        /// </summary>
        private readonly ReportServerFile _reportFile;

        /// <summary>
        /// Holds the full path of the temporary download, file name included, not just a folder.
        /// </summary>
        private string _downloadPath;
        /// <summary>
        /// The user's chosen absolute path. Path.Combine(_downloadPath, _fileName) therefore
        /// returns this path alone, because the second argument is rooted.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Set by LoadData so that later Loaded events, such as the page re-entering the visual
        /// tree, do not create new timers.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Set when an in-view navigation is cancelled and handed to the shell. The failed
        /// completion that follows then leaves the current view as it is. It is cleared on every
        /// completion.
        /// </summary>
        private bool _isOpeningUrl;

        private void LoadData()
        {
            Log.Event("Loading data");
            // The watchdog starts before Source is assigned, so its 30 seconds cover the whole
            // navigation. The outcome arrives in WvReport_OnNavigationCompleted.
            _webViewTimer.Start();
            Log.Event("Start opening WebView report");
            WvReport.Source = new Uri(_reportFile.Url);
            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");
            // At Background priority, the tick runs only after higher-priority dispatcher work
            // such as layout and rendering, so navigation starts after the page has been drawn.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 300.Milliseconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();

            // Created here but not started; LoadData starts it.
            _webViewTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 30.Seconds()
            };
            _webViewTimer.Tick += WebViewTimer_OnTick;
        }

        /// <summary>
        /// Action callback for the success snackbar; the argument is ignored. A failure to open the
        /// file is only logged.
        /// </summary>
        private void OpenDownloadFile(object o)
        {
            Log.Event($"Open the downloaded file with Path: '{Path.Combine(_downloadPath, _fileName)}'");
            try
            {
                WindowHelpers.OpenWithShell(Path.Combine(_downloadPath, _fileName));
            }
            catch (Exception e)
            {
                Log.Event($"Cannot the downloaded file with Path: '{Path.Combine(_downloadPath, _fileName)}'", e, Shared.LogLevel.Error);
            }
        }

        public ReportViewerPage(ImportApplicationServerFile reportFile)
        {
            InitializeComponent();
            Log.Event("Initialized");

            // Only this constructor ties Save's visibility to Session.IsHosted being false; the
            // other constructors leave the XAML default.
            BtnSave.Visibility = (!Session.IsHosted)
                .ToVisibility();

            _appSettings = SimsAppSettings.Instance;

            _reportFile = new ReportServerFile
            {
                Category = reportFile.Category,
                CreatedAt = reportFile.CreatedAt,
                Group = reportFile.Group,
                Id = reportFile.Id,
                StaffName = reportFile.StaffName,
                Url = reportFile.Url,
                Data = reportFile.Data
            };
        }

        public ReportViewerPage(ExportApplicationServerFile reportFile)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _appSettings = SimsAppSettings.Instance;

            // The original reference is kept because Data.ExportUrl is read again when View Log is
            // clicked.
            _exportApplicationReportFile = reportFile;

            _reportFile = new ReportServerFile
            {
                Category = _exportApplicationReportFile.Category,
                CreatedAt = _exportApplicationReportFile.CreatedAt,
                Group = _exportApplicationReportFile.Group,
                Id = _exportApplicationReportFile.Id,
                StaffName = _exportApplicationReportFile.StaffName,
                Url = _exportApplicationReportFile.Url,
                Data = _exportApplicationReportFile.Data
            };

            // If the file or Data is null, the lifted comparison gives null == false, which is
            // false, so the button keeps its XAML state.
            if (_exportApplicationReportFile?.Data?.ExportUrl.IsNullOrEmpty() == false)
            {
                BtnViewLog.Show();
            }
        }

        public ReportViewerPage(ImportClassServerFile reportFile)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _appSettings = SimsAppSettings.Instance;

            _reportFile = new ReportServerFile
            {
                Category = reportFile.Category,
                CreatedAt = reportFile.CreatedAt,
                Group = reportFile.Group,
                Id = reportFile.Id,
                StaffName = reportFile.StaffName,
                Url = reportFile.Url,
                Data = reportFile.Data
            };
        }

        public ReportViewerPage(ImportTransitionDataServerFile reportFile)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _appSettings = SimsAppSettings.Instance;

            _reportFile = new ReportServerFile
            {
                Category = reportFile.Category,
                CreatedAt = reportFile.CreatedAt,
                Group = reportFile.Group,
                Id = reportFile.Id,
                StaffName = reportFile.StaffName,
                Url = reportFile.Url,
                Data = reportFile.Data
            };
        }

        public ReportViewerPage(AddStudentsToGroupsServerFile reportFile)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _appSettings = SimsAppSettings.Instance;

            _reportFile = new ReportServerFile
            {
                Category = reportFile.Category,
                CreatedAt = reportFile.CreatedAt,
                Group = reportFile.Group,
                Id = reportFile.Id,
                StaffName = reportFile.StaffName,
                Url = reportFile.Url,
                Data = reportFile.Data
            };
        }

        private void ReportViewerPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF raises Loaded each time the page is attached again; once data has loaded,
            // nothing is re-initialised.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");
            InitTimers();
        }

        private void ReportViewerPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            // Timers are not stopped here; each one stops itself on its first tick.
            SnackbarHelpers.Untrack(SnbReportViewer);
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            Close();
        }

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Save is OnClick");
            // The view stays hidden and the loading border stays shown until the download
            // completion handler restores them.
            BdrLoading.Show();
            WvReport.Hide(true);

            try
            {
                var folderPath = WindowHelpers.GetAppDataLocalPath("Download");
                // A failed cleanup only logs a warning, because the new file gets a unique GUID
                // name and cannot collide with leftovers.
                if (!folderPath.DeleteAll(false, true))
                {
                    Log.Event("Cannot delete the existing files", Shared.LogLevel.Warning);
                }

                var fileName = $@"Report_{Guid.NewGuid()}.html";

                _downloadPath = Path.Combine(folderPath, fileName);

                Log.Event($"Downloading report file to path: '{folderPath}'");
                SnbReportViewer.ShowMessage("Downloading report file", Shared.MessageType.Process, Shared.MessageMode.None, default, default, 2.Seconds());
                // DownloadFileAsync returns immediately, so this catch only sees synchronous
                // failures such as a malformed URI. Later results come through
                // DownloadClient_OnDownloadFileCompleted.
                var client = new WebClient { Proxy = _appSettings.GetProxy(false) };
                client.DownloadFileCompleted += DownloadClient_OnDownloadFileCompleted;
                client.DownloadFileAsync(new Uri(_reportFile.Url), _downloadPath);
            }
            catch (Exception exception)
            {
                const string message = "Cannot download HTML report from Admissions+";
                Log.Event(message, exception, Shared.LogLevel.Error);
                SnbReportViewer.ShowMessage(message, Shared.MessageType.Error, default, default,default, 2.Seconds());
                BdrLoading.Hide();
                WvReport.Show();
            }
        }

        private void BtnViewLog_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The fallback applies only when Data or ExportUrl is null; an empty string is
                // passed to the shell as it is.
                var logUrl = _exportApplicationReportFile?.Data?.ExportUrl ?? Session.SchoolApiUrl;
                Log.Event($"Button ViewLog Clicked with url: '{logUrl}'");
                WindowHelpers.OpenWithShell(logUrl);
            }
            catch (Exception exception)
            {
                const string message = "Cannot open export log on Admissions+. Please try again!";
                Log.Event(message, exception, Shared.LogLevel.Error);
                SnbReportViewer.ShowMessage(message, Shared.MessageType.Error);
            }
        }

        /// <summary>
        /// This is async void, so an exception after an await is not returned to a caller; it
        /// surfaces on the dispatcher.
        /// </summary>
        private async void WvReport_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Report is OnInitialized");

            await WvReport.InitCoreWebView();

            await ThreadHelpers.Sleep();

            // Cancels the combined system and app scaling. For example, a system scale of 1.5 and
            // an app scale of 1.0 gives a zoom of 1/1.5 ≈ 0.667.
            WvReport.ZoomFactor = 1.0 / (SharedObjects.SystemScale * SharedObjects.AppScale);

            Session.ActiveWebViewControl = WvReport;
        }


        private void WvReport_OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event($"WebView Report is on OnNavigationStarting to url: '{e.Uri}'");

            try
            {
                // Links into the school API open in the user's browser and the in-view navigation
                // is cancelled. If SchoolApiUrl is null, StartsWith throws and the catch below
                // logs it.
                if (e.Uri.StartsWith(Session.SchoolApiUrl))
                {
                    // Must be set before cancelling, so the resulting unsuccessful completion does
                    // not show the error panel.
                    _isOpeningUrl = true;
                    WindowHelpers.OpenWithShell(e.Uri);
                    e.Cancel = true;
                }
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", exception, Shared.LogLevel.Error);
            }
        }

        private void WvReport_OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Event("WebView Report is on OnNavigationCompleted");
            BdrLoading.Hide();
            // The buttons are re-enabled on every completion, successful or not.
            BtnSave.Enable();
            BtnClose.Enable();
            BtnViewLog.Enable();

            if (e.IsSuccess)
            {
                WvReport.Show();
                BdrWebViewError.Hide();
            }
            else if (!_isOpeningUrl)
            {
                WvReport.Hide();
                BdrWebViewError.Show();
            }

            _isOpeningUrl = false;
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // LoadData below runs whether or not stopping succeeded; on failure, InitTimers is
                // called before it.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("Loading timer crashed. Try to initialize again", exception, Shared.LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        private void WebViewTimer_OnTick(object sender, EventArgs e)
        {
            Log.Event("WebViewTimer is OnTick");

            try
            {
                _webViewTimer.Stop();
                _webViewTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("WebView timer crashed. Try to initialize again", exception, Shared.LogLevel.Error);
            }

            // A successful navigation already made the view visible, so the watchdog has nothing
            // to do.
            if (WvReport.Visibility == Visibility.Visible)
            {
                return;
            }

            // After 30 seconds with no visible report, whether the navigation failed or never
            // completed, the error panel replaces the loading border.
            BdrLoading.Hide();
            WvReport.Hide();
            BdrWebViewError.Show();

            Log.Event($"BdrLoading visibility: {BdrLoading.IsVisible}");
        }

        private void DownloadClient_OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string message;

            // Each of the three early exits, and the end of the method, hide the loading border
            // and show the view again, undoing BtnSave_OnClick.
            if (e.Cancelled)
            {
                message = "File download cancelled";
                Log.Event(message, e.Error, Shared.LogLevel.Error);
                SnbReportViewer.ShowMessage(message, Shared.MessageType.Error, default, default,default, 2.Seconds());
                BdrLoading.Hide();
                WvReport.Show();

                return;
            }

            if (e.Error != null)
            {
                message = "Cannot download HTML report from Admissions+. Please try again!";
                Log.Event(message, e.Error, Shared.LogLevel.Error);
                SnbReportViewer.ShowMessage(message, Shared.MessageType.Error, default, default,default, 2.Seconds());
                BdrLoading.Hide();
                WvReport.Show();

                return;
            }

            try
            {
                Log.Event("File download completed");

                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"{_reportFile.Category} report {_reportFile.CreatedAt:yyyy_MM_dd_HH_mm_ss}.html",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true
                };

                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled saving process");
                    BdrLoading.Hide();
                    WvReport.Show();

                    return;
                }

                string fileName = saveFileDialog.FileName;
                // The check is case-sensitive, so a name chosen as "a.HTML" becomes "a.HTML.html".
                if (!fileName.EndsWith(".html"))
                {
                    fileName += ".html";
                }

                // Overwrite is allowed because the user has already chosen this destination in the
                // dialog; the temporary file stays in the Download folder until the next save
                // clears it.
                File.Copy(_downloadPath, fileName, true);

                _fileName = fileName;

                Log.Event($"Save report file completed to path: '{fileName}'");
                // The Open action calls OpenDownloadFile, which uses the _fileName stored just
                // above.
                SnbReportViewer.ShowMessage("Save report file completed", Shared.MessageType.Success, Shared.MessageMode.None, "Open", OpenDownloadFile);
            }
            catch (Exception exception)
            {
                message = "Cannot download HTML report";
                Log.Event(message, exception, Shared.LogLevel.Error);
                SnbReportViewer.ShowMessage($"{message}. Please try again!", Shared.MessageType.Error, default, default,default, 2.Seconds());
            }

            BdrLoading.Hide();
            WvReport.Show();
        }

        private void TxblHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HelpUrl is OnPreviewMouseLeftButtonDown");
            try
            {
                // Opens the report URL in the user's browser, for example when the in-app view
                // shows the error panel; a failure is only logged.
                WindowHelpers.OpenWithShell(_reportFile.Url);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open HelpUrl :{_reportFile.Url}", exception, Shared.LogLevel.Error);
            }
        }
    }
}
