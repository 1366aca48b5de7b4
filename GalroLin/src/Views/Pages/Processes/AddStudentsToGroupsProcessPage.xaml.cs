/*
 * Adds each chosen student to their groups one at a time, showing progress and a remaining-time
 * estimate, then builds an HTML report, uploads it with an analytics record, and shows it in an
 * embedded web view. The constructor marks the main window as syncing. Loaded calls InitTimers,
 * whose short loading timer fires once and calls LoadData. LoadData creates the view model off the
 * UI thread and runs the students on a worker, sending every UI update through Dispatcher.Invoke.
 * It then does the post-run work and navigates the web view to the HTML while a 30-second timer
 * watches for the report not appearing. Afterwards, Save writes the same HTML to a file the user
 * picks, and report links under the school API URL open in the shell browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using SIMS.Processes;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Humanizer;
using Humanizer.Localisation;
using Analytic = GalroLin.Models.App.Analytic;

namespace GalroLin.Views.Pages.Processes
{
    /// <summary>
    /// Interaction logic for AddStudentsToGroupsProcessPage.xaml
    /// </summary>
    public partial class AddStudentsToGroupsProcessPage : BaseDialog
    {
        #region Public properties

        /// <summary>
        /// Stays null until LoadData creates it on a worker thread; it then becomes the DataContext
        /// and runs each student.
        /// </summary>
        public AddStudentsToGroupsProcessViewModel AddStudentsToGroupsProcessViewModel;

        #endregion Public properties

        #region Private properties

        /// <summary>
        /// One-shot delay between Loaded and LoadData; its tick stops it and sets it to null so the
        /// run starts once.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Watchdog for the report view: started just before NavigateToString, and its tick shows
        /// the error panel if the web view is still not visible.
        /// </summary>
        private DispatcherTimer _webViewTimer;
        /// <summary>
        /// Processed in list order; after the run each student's SyncResult feeds the notification
        /// choice and the analytics totals.
        /// </summary>
        private readonly List<Student> _syncStudents;
        private readonly AddStudentsToGroupsProcess _addStudentsToGroupsProcess;
        private readonly ApplicationForm _applicationForm;
        private readonly SimsAcademicYear _academicYear;
        /// <summary>
        /// Whole seconds from 1970-01-01 to the report time, so a report time of 1970-01-02 00:00
        /// gives 86400.
        /// </summary>
        private int _groupId;
        /// <summary>
        /// HTML from ReportProcess; the same string is shown in the web view, uploaded, and written
        /// by Save.
        /// </summary>
        private string _htmlContent;
        /// <summary>
        /// Set just before the upload and used in both the uploaded and the suggested save file
        /// names; until then it holds the default DateTime.
        /// </summary>
        private DateTime _reportTime;
        private string _fileName;
        /// <summary>
        /// Checked by the Loaded handler; LoadData sets it once the view model exists.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Set when a navigation is handed to the shell, so the completion event of that cancelled
        /// navigation does not show the error panel.
        /// </summary>
        private bool _isOpeningUrl;
        /// <summary>
        /// Upload response URL; stays null when the upload fails or returns no URL, and is opened
        /// by the help link.
        /// </summary>
        private string _htmlReportUrl;
        /// <summary>
        /// Sum of the per-student stopwatch times, used for the average in the estimate.
        /// </summary>
        private TimeSpan _totalElapsedTime = 0.Seconds();
        /// <summary>
        /// Last estimate shown; zero means none has been shown yet, which turns off the no-increase
        /// rule.
        /// </summary>
        private TimeSpan _lastRemainingTime = 0.Seconds();

        #endregion Private properties

        #region Constructor

        /// <summary>
        /// Only stores the inputs and prepares the UI; the processing itself starts from the Loaded
        /// handler through the timers.
        /// </summary>
        public AddStudentsToGroupsProcessPage(
            ApplicationForm applicationForm,
            List<Student> syncStudents,
            AddStudentsToGroupsProcess addStudentsToGroupsProcess,
            SimsAcademicYear academicYear)
        {
            InitializeComponent();
            Log.Event("Initialized");

            // Marks the app as busy and stops activity tracking for the whole run. Both are
            // restored at the end of LoadData.
            App.MainWindow.IsSyncing = true;
            App.MainWindow.UntrackActivity();
            _applicationForm = applicationForm;
            _syncStudents = syncStudents;
            _addStudentsToGroupsProcess = addStudentsToGroupsProcess;
            _academicYear = academicYear;

            // Save is hidden in a hosted session; BtnSave_OnClick repeats the check in case the
            // button is reached anyway.
            BtnSave.Visibility = (!Session.IsHosted).ToVisibility();

            // Kept hidden until LoadData starts the run and shows it.
            IcoGender.Hide();

            TxblEstimatedTime.Text = "Calculating remaining time...";
        }

        #endregion Constructor

        #region Event handlers

        private void AddStudentsToGroupsProcessPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the dialog is re-shown. The run must happen only once.
            if (_isDataLoaded) return;

            Log.Event("Loaded");

            // Starts the 300 ms loading timer, so LoadData runs after the page has had a chance to
            // render.
            InitTimers();
        }

        private void AddStudentsToGroupsProcessPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            // Releases the snackbar registration for this page when it leaves the visual tree.
            SnackbarHelpers.Untrack(SnbImportProcess);
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            Close();
        }

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Save is OnClick");

            // Second guard behind the hidden button.
            if (Session.IsHosted)
            {
                SnbImportProcess.ShowMessage("Cannot execute in hosted environment", SharedEnums.MessageType.Exception);
                return;
            }

            // The overlay is hidden again on every path: directly on cancel, and by the last line
            // after success or an exception.
            BdrLoading.Show();

            try
            {
                // Windows Forms dialog; the default name embeds _reportTime as
                // year_month_day_hour_minute_second.
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"Add_Students_To_Groups report {_reportTime:yyyy_MM_dd_HH_mm_ss}.html",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true
                };

                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled saving process");
                    BdrLoading.Hide();
                    return;
                }

                // Kept for the snackbar's Open action; the file itself is opened through the
                // dialog's OpenFile below.
                _fileName = saveFileDialog.FileName;
                // Ensures OpenDownloadFile gets a path ending in .html even if the chosen name
                // lacks it.
                if (!_fileName.EndsWith(".html")) _fileName += ".html";

                // The writer is disposed, and so flushed, when the try block ends.
                using var fileStream = new StreamWriter(saveFileDialog.OpenFile());
                fileStream.Write(_htmlContent);

                Log.Event("Saved report file");

                // The Open action calls OpenDownloadFile with the saved path.
                SnbImportProcess.ShowMessage("Save report file completed", SharedEnums.MessageType.Success, SharedEnums.MessageMode.Add, "Open", OpenDownloadFile);
            }
            catch (Exception exception)
            {
                var message = "Cannot save HTML report. Please try again!";

                Log.Event(message, exception);
                SnbImportProcess.ShowMessage(message, SharedEnums.MessageType.Exception, duration: 2.Seconds());
            }

            BdrLoading.Hide();
        }

        private async void WvReport_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Report is OnInitialized");

            await WvReport.InitCoreWebView(3);
            await ThreadHelpers.Sleep(TimeSpan.Zero);

            // Cancels out system and app scaling so the report appears at its natural size.
            WvReport.ZoomFactor = 1 / (SharedObjects.SystemScale * SharedObjects.AppScale);

            // Shares this control through Session while the page is open.
            Session.ActiveWebViewControl = WvReport;
        }

        /// <summary>
        /// Navigations whose URL starts with the school API URL open in the shell and are cancelled
        /// here; all others, including the NavigateToString content, go ahead in the web view.
        /// </summary>
        private void WvReport_OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event("WebView Report is On Navigation Starting to url");

            try
            {
                if (e.Uri.StartsWith(Session.SchoolApiUrl))
                {
                    _isOpeningUrl = true;
                    WindowHelpers.OpenWithShell(e.Uri);

                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", ex);
            }
        }

        /// <summary>
        /// Success shows the report; a failure shows the error panel unless it came from a link
        /// handed to the shell. The flag and the overlay are reset in both cases.
        /// </summary>
        private void WvReport_OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Event($"WebView Report is On Navigation Completed Completed with status: '{e.WebErrorStatus}'");

            if (e.IsSuccess)
            {
                BdrReport.Show();
                WvReport.Show();
            }
            else if (!_isOpeningUrl)
            {
                BdrWebViewError.Show();
            }

            _isOpeningUrl = false;
            BdrLoading.Hide();
        }

        /// <summary>
        /// Stopping and clearing the timer before LoadData keeps a second tick from starting
        /// another run.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("Loading timer crashed. Try to initialize again", exception);
                // On failure the timers are rebuilt, which also creates a fresh watchdog timer,
                // and LoadData still runs below.
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// Fires 30 seconds after navigation starts unless something else stops it.
        /// </summary>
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
                Log.Event("WebView timer crashed. Try to initialize again", exception);
            }

            // The report was shown by the navigation handler, so there is nothing to fix.
            if (WvReport.Visibility == Visibility.Visible) return;

            BdrLoading.Hide();
            BdrReport.Hide();
            WvReport.Hide();
            BdrWebViewError.Show();
        }

        /// <summary>
        /// Offers the uploaded report in the user's browser, for when the embedded view failed.
        /// </summary>
        private void TxblHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                // When the upload gave no URL this value is null and the failure is only logged.
                WindowHelpers.OpenWithShell(_htmlReportUrl);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open HelpUrl :" + _htmlReportUrl, exception);
            }
        }

        #endregion Event handlers

        /// <summary>
        /// Puts each selected student into their group, then sends the group ids back, builds and
        /// uploads the report and the analytics, and shows the report.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");
            Log.Debug();
            Log.Debug("--- ADD STUDENTS TO GROUPS PROCESS STARTED ---");

            // Built on the thread pool so the UI thread stays responsive while it initialises.
            await Task.Run(() => AddStudentsToGroupsProcessViewModel = new AddStudentsToGroupsProcessViewModel(_addStudentsToGroupsProcess));

            DataContext = AddStudentsToGroupsProcessViewModel;

            // Set before the long loop so that a Loaded event during the run does not start it
            // again.
            _isDataLoaded = true;
            // One stopwatch, reset at the start of each student, measures only that student's
            // time.
            var stopwatch = new Stopwatch();
            // Start of the run; later gives the analytics elapsed time and the SyncedAt value.
            var startTime = DateTime.Now;

            IcoGender.Show();

            // The student loop runs on a worker thread; each Dispatcher.Invoke blocks until the UI
            // update is done, so the screen follows the loop step by step.
            await Task.Run(() =>
            {
                for (var i = 0; i < _syncStudents.Count; i++)
                {
                    var student = _syncStudents[i];

                    stopwatch.Reset();
                    stopwatch.Start();

                    // Gives the view model the student being processed before Run is called.
                    AddStudentsToGroupsProcessViewModel.CurrentStudent = student;

                    // Progress after finishing this student, for example the 3rd of 8 gives 3 ×
                    // 100 / 8 = 37.5, shown as "37.50%".
                    double percentage = (i + 1) * 100f / _syncStudents.Count;
                    Dispatcher.Invoke(() =>
                    {
                        var content = $"Adding student to groups: {student.FullName}";

                        Log.Event(content);
                        TxblImportContent.Text = content;
                    });

                    // Does the group additions for one student on the worker thread and blocks
                    // until done.
                    AddStudentsToGroupsProcessViewModel.Run(student, _academicYear);

                    // Per-iteration copy of the counter for the lambda below.
                    var index = i;
                    Dispatcher.Invoke(() =>
                    {
                        TxblSequence.Text = $"{index + 1} / {_syncStudents.Count}";
                        TxblPercentage.Text = $"{percentage:F2}%";
                        PgbPercentage.Value = percentage;
                        Log.Event("Sequence: " + TxblSequence.Text + " - Percentage: " + TxblPercentage.Text);
                    });

                    stopwatch.Stop();

                    // Remaining-time estimate: average time per student so far times the students
                    // left. Once shown, the estimate never goes up, as on the other process pages.
                    _totalElapsedTime = _totalElapsedTime.Add(stopwatch.Elapsed);
                    var done = i + 1;
                    // Example: two students took 10 s in total, so the average is 5 s; with 10
                    // students, 8 remain, giving 40 s.
                    var averageTimeSpan = (_totalElapsedTime.Ticks / done).ToTimeSpan();
                    var totalEstimatedTime = (averageTimeSpan.Ticks * (_syncStudents.Count - done)).ToTimeSpan();

                    // If 40 s follows a shown 35 s and the average is above one second, 34 s is
                    // shown instead; with an average of a second or less the last value is
                    // repeated.
                    if (totalEstimatedTime > _lastRemainingTime && _lastRemainingTime > 0.Seconds())
                        totalEstimatedTime = averageTimeSpan > 1.Seconds()
                                                 ? _lastRemainingTime.Subtract(1.Seconds())
                                                 : _lastRemainingTime;

                    // _lastRemainingTime is written inside this synchronous Invoke, so the next
                    // iteration reads the value just shown.
                    Dispatcher.Invoke(() =>
                    {
                        // Humanize with precision 2 shows the two largest units, such as "1
                        // minute, 5 seconds".
                        TxblEstimatedTime.Text = $"About {totalEstimatedTime.Humanize(2, minUnit: TimeUnit.Second)} remaining";
                        _lastRemainingTime = totalEstimatedTime;
                    });
                }
            });

            await ThreadHelpers.Sleep();

            // Post-run work on a worker: group id sync, report, upload, analytics, then starting
            // the web view.
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() => BdrLoading.Show());

                try
                {
                    // A failure here is logged and does not stop the report or uploads.
                    AddStudentsToGroupsProcessViewModel.SyncSimsGroupIdBackToGalroLin();
                }
                catch (Exception exception)
                {
                    Log.All("Cannot sync Sims group Ids back to Admissions+", exception);
                }

                var reportTime = DateTime.Now;
                var reportTimeContent = reportTime.ToString("dddd, dd MMMM yyyy h:mm tt");
                // The academic year may be null, in which case a null description is passed.
                var reportProcess = new ReportProcess(
                    _syncStudents,
                    reportTimeContent,
                    Enums.SyncType.AddStudentsToGroups,
                    _applicationForm,
                    _academicYear?.Description);

                _htmlContent = reportProcess.ToHtmlContent();
                // Empty HTML is only logged; the upload still goes ahead, and Save is disabled
                // later.
                if (_htmlContent.IsNullOrWhiteSpace()) Log.Event("Cannot generate HTML Report", SharedEnums.LogLevel.Error);

                Log.Event("Uploading HTML Report to Admissions+");
                // The same group id goes with the report upload and the analytics record, so the
                // two can be matched on the server.
                _groupId = (int)reportTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                // Form fields sent with the uploaded file.
                var bodyData = new
                {
                    account_type = "Add_Students_To_Groups",
                    email = Session.UserEmail,
                    group = _groupId,
                    formid = _applicationForm.GalroLinId
                };

                _reportTime = DateTime.Now;

                // The report's UTF-8 bytes become the uploaded file.
                var postFile = new PostFile
                {
                    Key = "file",
                    Name = $@"{_reportTime:yyyy_MM_dd_HH_mm_ss}_Add_Students_To_Groups.html",
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(_htmlContent))
                };

                // Blocks this worker until the upload returns; only the first element of the
                // returned tuple is used.
                var (postFileResponse, _, _, _) = Task.Run(() =>
                    Session.SchoolApiUrl.PostFile<PostFileResponse>(postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

                // Three outcomes: no response, a response without a URL, or a URL kept for the
                // help link.
                if (postFileResponse is null)
                {
                    Log.Event("Something went wrong with the API", SharedEnums.LogLevel.Error);
                }
                else if (postFileResponse.Url.IsNullOrWhiteSpace())
                {
                    Log.Event("Something went wrong with the API - The system can not parse the data", SharedEnums.LogLevel.Error);
                }
                else
                {
                    _htmlReportUrl = postFileResponse.Url;
                }

                // Elapsed time runs from the start of the run to the report time, in seconds.
                UploadAnalytic((reportTime - startTime).TotalSeconds, startTime);

                // This dispatch is not awaited, so the completed state below can appear before the
                // report finishes loading.
                Task.Run(() => Dispatcher.Invoke(async () =>
                {
                    // Creates the web view core if the Initialized handler has not done so yet.
                    if (WvReport.CoreWebView2 is null)
                    {
                        await WvReport.InitCoreWebView(3);
                    }

                    try
                    {
                        // Watchdog starts first, so a navigation that never completes still ends
                        // in the error panel.
                        _webViewTimer.Start();

                        Log.Event("Start opening WebView report");
                        WvReport.NavigateToString(_htmlContent);
                    }
                    catch (Exception exception)
                    {
                        Log.Event("Cannot load html report", exception, SharedEnums.LogLevel.Error);

                        BdrWebViewError.Show();
                        BdrReport.Hide();
                        WvReport.Hide();

                        // With no uploaded URL the help link text is cleared, since there is
                        // nothing for it to open.
                        if (_htmlReportUrl.IsNullOrWhiteSpace()) TxblHelpUrl.Text = string.Empty;
                    }
                }));
            });

            // Reached once the post-run worker returns.
            TxblEstimatedTime.Text = "COMPLETED";
            TxblEstimatedTime.Foreground = SharedConstants.COLOR_GREEN;
            TxblEstimatedTime.Opacity = 1.0;
            TxblEstimatedTime.FontWeight = FontWeights.Bold;

            // Save is only useful when report HTML exists.
            BtnSave.IsEnabled = _htmlContent.IsNotNullOrWhiteSpace();
            BtnClose.Enable();

            // All succeeded gives Success, none succeeded gives Warning, and a mix gives Info;
            // with no students the first test passes.
            if (_syncStudents.All(s => s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Add Students To Groups", "Import data successfully!", SharedEnums.NotificationType.Success);
                Log.Event("Import data successfully!");
            }
            else if (_syncStudents.All(s => !s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Add Students To Groups", "Import data completed!", SharedEnums.NotificationType.Warning);
                Log.Event("Import data completed!");
            }
            else
            {
                NotificationHelpers.ShowNotification("Add Students To Groups", "Import data completed!", SharedEnums.NotificationType.Info);
                Log.Event("Import data completed!");
            }

            // The log upload is awaited before the busy flags are cleared.
            await Task.Run(() =>
            {
                var logProcess = new LogProcess();
                logProcess.Upload();
            });

            // Clears the app's adding-to-groups flag and restores the syncing flag and activity
            // tracking set in the constructor.
            App.AppTracking.IsAddingStudentsToGroups = false;
            App.MainWindow.IsSyncing = false;
            App.MainWindow.TrackActivity();

            Log.Debug("--- ADD STUDENTS TO GROUPS PROCESS COMPLETED ---");
            Log.Event("Import completed");
        }

        /// <summary>
        /// Builds the per-run analytics: success, failure, error and warning totals, plus counts by
        /// message type, errors and warnings together. The post is not awaited.
        /// </summary>
        private void UploadAnalytic(double elapsedTime, DateTime startTime)
        {
            Log.Event("Uploading Analytic data to Admissions+");

            // Students without a SyncResult are left out, so with 5 students and one missing
            // result, success plus fail is 4 while TotalSynced is 5.
            var results = _syncStudents.Where(s => s.SyncResult is not null).Select(s => s.SyncResult).ToList();
            // Errors are cast to SyncMessage and joined with warnings, so each type count below
            // covers both.
            var messages = results.Where(r => r.Errors is not null).SelectMany(r => r.Errors.Cast<SyncMessage>())
                .Concat(results.Where(r => r.Warnings is not null).SelectMany(r => r.Warnings)).ToList();
            // Matches a message's Type string against the enum member name.
            int Count(Enums.AnalyticTypes type) => messages.Count(m => m.Type == type.ToString());

            var bodyData = new AnalyticAddStudentsToGroupsData
            {
                ApplicationFormId = _applicationForm.GalroLinId,
                AnalyticType = "add_students_to_groups",
                GalroLinUsername = Session.UserEmail,
                SimsUsername = Session.SimsLoginUsername,
                AppName = "Admissions+ SIMS App",
                CurrentAppVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}",
                SchoolUrl = Session.SchoolApiUrl,
                SchoolName = Session.SimsSchoolName,
                ElapsedTime = Convert.ToInt32(elapsedTime),
                SyncedAt = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                TotalApiCount = Session.TotalApiCount,
                UseLatestVersion = Session.UseLatestVersion,
                SyncedSuccessCount = results.Count(r => r.IsSuccess),
                SyncedFailCount = results.Count(r => !r.IsSuccess),
                TotalSynced = _syncStudents.Count,
                TotalErrorCount = results.Where(r => r.Errors is not null).Sum(r => r.Errors.Count),
                TotalWarningCount = results.Where(r => r.Warnings is not null).Sum(r => r.Warnings.Count),
                MessageCategory = new AnalyticAddStudentsToGroupsMessageCategory
                {
                    AddStudentsToGroups = new AnalyticMessageType
                    {
                        ValidationError = Count(Enums.AnalyticTypes.ValidationError),
                        LookupError = Count(Enums.AnalyticTypes.LookupError),
                        ObjectNotFoundOrDeleted = Count(Enums.AnalyticTypes.ObjectNotFoundOrDeleted),
                        ProgrammingError = Count(Enums.AnalyticTypes.ProgrammingError),
                        ServerError = Count(Enums.AnalyticTypes.ServerError)
                    }
                }
            };

            // Sent with the same _groupId as the report upload.
            var analytic = new Analytic
            {
                Data = bodyData,
                Group = _groupId
            };

            // The response is neither awaited nor checked.
            Task.Run(() => Session.SchoolApiUrl.Post<AnalyticResponse>("analytics", analytic, new { formid = _applicationForm.GalroLinId }));
        }

        /// <summary>
        /// Action for the snackbar shown after a successful save.
        /// </summary>
        private void OpenDownloadFile(object o)
        {
            Log.Event($"Opening the downloaded file: {_fileName}");

            try
            {
                WindowHelpers.OpenWithShell(_fileName);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open the downloaded file: {_fileName}", exception);
            }
        }

        /// <summary>
        /// Only the loading timer is started here; the watchdog waits for LoadData to start it.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Background priority lets pending rendering run before the tick.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 300.Milliseconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();

            _webViewTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 30.Seconds()
            };
            _webViewTimer.Tick += WebViewTimer_OnTick;
        }
    }
}
