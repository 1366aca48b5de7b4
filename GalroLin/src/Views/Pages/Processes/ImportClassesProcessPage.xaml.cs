/*
 * Runs the class-option import for a list of students inside a dialog and then builds, uploads and
 * displays an HTML report. On load, a short timer defers the work in LoadData. Each student is
 * processed on a background thread, and progress and remaining-time text are marshalled back to
 * the UI thread. After the loop, course membership and SIMS ids are synced, and the report HTML is
 * generated, uploaded, shown in the WebView and summarised as analytics. The report fields
 * (_htmlContent, _reportTime, _groupId, _htmlReportUrl) are set during LoadData and later read by
 * the save, help-link and analytic code, so InitTimers must run before LoadData, which starts
 * _webViewTimer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
using Analytic = GalroLin.Models.App.Analytic;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Import.Class;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Humanizer;
using Humanizer.Localisation;

namespace GalroLin.Views.Pages.Processes
{
    public partial class ImportClassesProcessPage : BaseDialog
    {
        #region Public properties

        /// <summary>
        /// Assigned on a thread-pool thread in LoadData and then set as the page's DataContext; the
        /// import loop sets CurrentStudent on it for each student.
        /// </summary>
        public StudentProcessViewModel StudentProcessViewModel;

        #endregion Public properties

        #region Private properties

        /// <summary>
        /// One-shot timer that delays LoadData by 300 ms after the page loads; its tick stops the
        /// timer and nulls this field.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Watchdog that is started just before the report HTML is navigated to; if the WebView is
        /// still not visible after 30 seconds, its tick shows the error panel.
        /// </summary>
        private DispatcherTimer _webViewTimer;
        private readonly List<Student> _syncStudents;
        private readonly List<SimsClass> _matchingClasses;
        private readonly ObservableCollection<GalroLinClass> _galroLinClasses;
        private ImportClassProcess _classProcess;
        private readonly ApplicationForm _applicationForm;
        private readonly SimsAcademicYear _currentAcademicYear;
        /// <summary>
        /// Unix-epoch seconds of the report time, shared by the report upload and the analytic post
        /// so both carry the same group.
        /// </summary>
        private int _groupId;
        /// <summary>
        /// Generated report HTML, used for the upload, the WebView display and the Save button.
        /// </summary>
        private string _htmlContent;
        /// <summary>
        /// Set just before the upload; it formats both the uploaded file name and the default name
        /// in the save dialog.
        /// </summary>
        private DateTime _reportTime;
        private string _fileName;
        /// <summary>
        /// Set at the start of LoadData so a later Loaded event does not start the timers and the
        /// import a second time.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Marks a navigation that was cancelled so the link could open in the external browser, so
        /// its failed completion is not shown as an error.
        /// </summary>
        private bool _isOpeningUrl;
        /// <summary>
        /// Stays unset unless the upload response carries a non-blank URL.
        /// </summary>
        private string _htmlReportUrl;
        /// <summary>
        /// Running sum of per-student processing time, used to average the time per student.
        /// </summary>
        private TimeSpan _totalElapsedTime = 0.Seconds();
        /// <summary>
        /// Last remaining-time estimate shown; it stops a new estimate from rising above what the
        /// user has already seen.
        /// </summary>
        private TimeSpan _lastRemainingTime = 0.Seconds();

        #endregion Private properties

        #region Constructor

        public ImportClassesProcessPage(
            ApplicationForm applicationForm,
            List<Student> syncStudents,
            List<SimsClass> matchingClasses,
            ImportClassProcess classProcess,
            ObservableCollection<GalroLinClass> galroLinClasses,
            SimsAcademicYear currentAcademicYear)
        {
            InitializeComponent();
            Log.Event("Initialized");

            // Marks the main window as syncing and stops activity tracking for the whole import;
            // both are reversed at the end of LoadData.
            App.MainWindow.IsSyncing = true;
            App.MainWindow.UntrackActivity();
            _applicationForm = applicationForm;
            _syncStudents = syncStudents;
            _matchingClasses = matchingClasses;
            _classProcess = classProcess;
            _galroLinClasses = galroLinClasses;
            _currentAcademicYear = currentAcademicYear;

            // Saving to disk is hidden in hosted sessions, and the Save handler also rejects it
            // there.
            BtnSave.Visibility = (!Session.IsHosted).ToVisibility();

            // The gender icon stays hidden until LoadData starts processing.
            IcoGender.Hide();

            TxblEstimatedTime.Text = "Calculating remaining time...";
        }

        #endregion Constructor

        #region Event handlers

        private void ImportClassesProcessPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once; after data loading has begun, a repeat Loaded
            // event does nothing.
            if (_isDataLoaded) return;

            Log.Event("Loaded");

            InitTimers();
        }

        private void ImportClassesProcessPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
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

            if (Session.IsHosted)
            {
                SnbImportProcess.ShowMessage("Cannot execute in hosted environment", SharedEnums.MessageType.Exception);
                return;
            }

            // The loading overlay is hidden on every path: on cancel inside the branch, and after
            // success or a caught exception at the end.
            BdrLoading.Show();

            try
            {
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"Import_Class_Options report {_reportTime:yyyy_MM_dd_HH_mm_ss}.html",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true
                };

                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled saving process");
                    BdrLoading.Hide();
                    return;
                }

                _fileName = saveFileDialog.FileName;
                // _fileName is the path that OpenDownloadFile later opens; the content itself is
                // written through the stream the dialog opens.
                if (!_fileName.EndsWith(".html")) _fileName += ".html";

                using var fileStream = new StreamWriter(saveFileDialog.OpenFile());
                fileStream.Write(_htmlContent);

                Log.Event("Saved report file");

                // The snackbar's Open action calls OpenDownloadFile with the saved path.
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

            // Zoom is the inverse of the combined scaling, so the report is not enlarged twice;
            // for example, a system scale of 1.25 and an app scale of 1.0 give 0.8.
            WvReport.ZoomFactor = 1 / (SharedObjects.SystemScale * SharedObjects.AppScale);

            Session.ActiveWebViewControl = WvReport;
        }

        private void WvReport_OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event($"WebView Report is On Navigation Starting to url");

            try
            {
                // Links that start with the school API URL open in the user's browser, and their
                // navigation is cancelled so the report stays on screen.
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

        private void WvReport_OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Event($"WebView Report is On Navigation Completed Completed with status: '{e.WebErrorStatus}'");

            // A successful navigation reveals the report, and a failed one shows the error panel
            // only when it was not our own cancellation; the flag is reset after every completion.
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
            // Hides the overlay that the report phase shows before it uploads and navigates.
            BdrLoading.Hide();
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping the timer makes the load run only once; if stopping fails, both timers
                // are recreated and LoadData still runs below.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event($"Loading timer crashed. Try to initialize again", exception);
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
                Log.Event($"WebView timer crashed. Try to initialize again", exception);
            }

            // If the report became visible within the 30 seconds, nothing changes; otherwise the
            // loading and report views are replaced by the error panel.
            if (WvReport.Visibility == Visibility.Visible) return;

            BdrLoading.Hide();
            BdrReport.Hide();
            WvReport.Hide();
            BdrWebViewError.Show();

            Log.Event($"BdrLoading visibility: {BdrLoading.IsVisible}");
        }

        private void TxblHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                // _htmlReportUrl is unset when the upload failed; any exception from opening it is
                // logged and swallowed.
                WindowHelpers.OpenWithShell(_htmlReportUrl);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open HelpUrl :" + _htmlReportUrl, exception);
            }
        }

        #endregion Event handlers

        /// <summary>
        /// Runs three awaited background phases: the per-student import, then the sync, report,
        /// upload and analytics, then the log upload. The completion UI between them runs back on
        /// the UI thread.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");
            Log.Debug();
            Log.Debug("--- IMPORT CLASS PROCESS STARTED ---");

            // The view model is built on the thread pool, and DataContext is assigned only after
            // the await returns to the UI thread.
            await Task.Run(() => StudentProcessViewModel = new StudentProcessViewModel());

            DataContext = StudentProcessViewModel;

            // A process object is created only if the caller did not pass one in.
            _classProcess ??= new ImportClassProcess();

            _isDataLoaded = true;
            var stopwatch = new Stopwatch();
            var startTime = DateTime.Now;

            IcoGender.Show();

            // The loop runs on the thread pool; each Dispatcher.Invoke blocks the loop until the
            // UI thread has applied the update.
            await Task.Run(() =>
            {
                for (var i = 0; i < _syncStudents.Count; i++)
                {
                    var student = _syncStudents[i];

                    stopwatch.Reset();
                    stopwatch.Start();

                    StudentProcessViewModel.CurrentStudent = student;

                    // IndexOf returns the first match, so for distinct students this is i + 1; for
                    // example, student 3 of 8 gives 37.5%.
                    double percentage = (_syncStudents.IndexOf(student) + 1) * 100f / _syncStudents.Count;
                    Dispatcher.Invoke(() =>
                    {
                        var content = $"Importing class options for student: {student.FullName}";

                        Log.Event(content);
                        TxblImportContent.Text = content;
                    });

                    // A student without an id is not run; its result is initialised with a server
                    // error, and progress and timing are not updated for it.
                    if (student.GalroLinId is null)
                    {
                        Log.Event("Something went wrong with the API", SharedEnums.LogLevel.Error);

                        student.SyncResult = student.InitSyncResult();

                        student.SyncResult.Errors.Add(new Error(
                            "Cannot get student data from A+ server (student ID is blank)",
                            Enums.AnalyticCategories.StudentAspect,
                            Enums.AnalyticTypes.ServerError));
                    }
                    else
                    {
                        _classProcess.Run(student, _matchingClasses);

                        // The loop index is copied into a local so the dispatcher closure uses
                        // this iteration's value in the sequence label.
                        var index = i;
                        Dispatcher.Invoke(() =>
                        {
                            TxblSequence.Text = $"{index + 1} / {_syncStudents.Count}";
                            TxblPercentage.Text = $"{percentage:F2}%";
                            PgbPercentage.Value = percentage;
                            Log.Event("Sequence: " + TxblSequence.Text + " - Percentage: " + TxblPercentage.Text);
                        });

                        stopwatch.Stop();

                        // Example: after 4 students totalling 20 s, the average is 5 s, and with
                        // 10 students the remaining 6 give an estimate of 30 s.
                        _totalElapsedTime = _totalElapsedTime.Add(stopwatch.Elapsed);
                        var average = _syncStudents.IndexOf(student) + 1;
                        var averageTimeSpan = (_totalElapsedTime.Ticks / average).ToTimeSpan();
                        var totalEstimatedTime = (averageTimeSpan.Ticks * (_syncStudents.Count - average)).ToTimeSpan();

                        // Keeps the shown estimate from rising. If the new value exceeds a
                        // previous non-zero one, the previous value minus 1 s is used when the
                        // average exceeds 1 s, otherwise the previous value unchanged; for
                        // example, a previous 30 s, a new 35 s and a 5 s average show 29 s.
                        if (totalEstimatedTime > _lastRemainingTime && _lastRemainingTime > 0.Seconds())
                            totalEstimatedTime = averageTimeSpan > 1.Seconds()
                                                     ? _lastRemainingTime.Subtract(1.Seconds())
                                                     : _lastRemainingTime;

                        Dispatcher.Invoke(() =>
                        {
                            TxblEstimatedTime.Text = $"About {totalEstimatedTime.Humanize(2, minUnit: TimeUnit.Second)} remaining";
                            // The last estimate is stored on the UI thread at the moment it is
                            // displayed.
                            _lastRemainingTime = totalEstimatedTime;
                        });
                    }
                }
            });

            await ThreadHelpers.Sleep();

            await Task.Run(() =>
            {
                // The overlay stays up during sync, report generation and upload, and is hidden
                // when the WebView navigation completes.
                Dispatcher.Invoke(() => BdrLoading.Show());

                try
                {
                    // Each sync step has its own try, so a failed membership update still lets the
                    // id sync and the report go ahead.
                    _classProcess.UpdateCourseMemberShip();
                }
                catch (Exception exception)
                {
                    Log.All("Cannot update course membership", exception);
                }

                try
                {
                    _classProcess.SyncSimsIdsBackToAdmissionPlus(_matchingClasses, _galroLinClasses);
                }
                catch (Exception exception)
                {
                    Log.All("Cannot sync Sims Ids back to Admissions+", exception);
                }

                // Captures the end of processing; it feeds the report text, the group id and the
                // elapsed time sent as analytics.
                var reportTime = DateTime.Now;
                var reportTimeContent = reportTime.ToString("dddd, dd MMMM yyyy h:mm tt");
                var reportProcess = new ReportProcess(
                    _syncStudents,
                    reportTimeContent,
                    Enums.SyncType.ImportClasses,
                    _applicationForm,
                    _currentAcademicYear.Description);

                _htmlContent = reportProcess.ToHtmlContent();
                if (_htmlContent.IsNullOrWhiteSpace()) Log.Event("Cannot generate HTML Report", SharedEnums.LogLevel.Error);

                Log.Event("Uploading HTML Report to Admissions+");
                // Seconds between the local report time and 1970-01-01, truncated to int.
                _groupId = (int)reportTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                var bodyData = new
                {
                    account_type = "Import_Class_Options",
                    email = Session.UserEmail,
                    group = _groupId,
                    formid = _applicationForm.GalroLinId
                };

                // Taken slightly after reportTime; used only to name the uploaded file and the
                // saved file.
                _reportTime = DateTime.Now;

                var postFile = new PostFile
                {
                    Key = "file",
                    Name =
                        $@"{_reportTime:yyyy_MM_dd_HH_mm_ss}_Import_Class_Options.html",
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(_htmlContent))
                };

                // Blocks this background thread until the upload finishes; only the response
                // object from the returned tuple is used.
                var (postFileResponse, _, _, _) = Task.Run(() =>
                    Session.SchoolApiUrl.PostFile<PostFileResponse>(postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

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

                // Elapsed seconds from the start of the import to the report time, passed as the
                // analytic's elapsed time.
                var totalApiCount = (reportTime - startTime).TotalSeconds;

                // Must run after _groupId is set, because the analytic carries the same group.
                UploadImportAnalytic(totalApiCount, startTime, _syncStudents);

                // Not awaited, so the completion UI below can run before the report is navigated;
                // the WebView work itself is marshalled to the UI thread.
                Task.Run(() => Dispatcher.Invoke(async () =>
                {
                    if (WvReport.CoreWebView2 is null)
                    {
                        await WvReport.InitCoreWebView(3);
                    }

                    try
                    {
                        // Starts the 30-second watchdog that shows the error panel if the report
                        // never becomes visible.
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

                        // Without an uploaded URL, the help link text is cleared so no dead link
                        // is offered.
                        if (_htmlReportUrl.IsNullOrWhiteSpace()) TxblHelpUrl.Text = string.Empty;
                    }
                }));
            });

            // Runs on the UI thread once the report phase has returned.
            TxblEstimatedTime.Text = "COMPLETED";
            TxblEstimatedTime.Foreground = SharedConstants.COLOR_GREEN;
            TxblEstimatedTime.Opacity = 1.0;
            TxblEstimatedTime.FontWeight = FontWeights.Bold;

            // Save is enabled only when report HTML was produced.
            BtnSave.IsEnabled = _htmlContent.IsNotNullOrWhiteSpace();
            BtnClose.Enable();

            // All succeeded gives a success notice, all failed a warning, and a mix an info
            // notice; an empty list matches the first case.
            if (_syncStudents.All(s => s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Import Class Options", "Import data successfully!", SharedEnums.NotificationType.Success);
                Log.Event("Import data successfully!");
            }
            else if (_syncStudents.All(s => !s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Import Class Options", "Import data completed!", SharedEnums.NotificationType.Warning);
                Log.Event("Import data completed!");
            }
            else
            {
                NotificationHelpers.ShowNotification("Import Class Options", "Import data completed!", SharedEnums.NotificationType.Info);
                Log.Event("Import data completed!");
            }

            // Uploads the application log in the background before the syncing flags are cleared.
            await Task.Run(() =>
            {
                var logProcess = new LogProcess();
                logProcess.Upload();
            });

            // Restores the flags and activity tracking that were changed for the import.
            App.AppTracking.IsImportingClasses = false;
            App.MainWindow.IsSyncing = false;
            App.MainWindow.TrackActivity();

            Log.Debug("--- IMPORT CLASS PROCESS COMPLETED ---");
            Log.Event("Import completed");
        }

        /// <summary>
        /// Builds an import summary from the students' sync results, tallies the message types of
        /// all errors and warnings into five counters, and posts it with the report's group id.
        /// </summary>
        private void UploadImportAnalytic(double elapsedTime, DateTime startTime, List<Student> syncStudents)
        {
            Log.Event("Uploading Analytic data to Admissions+");

            var bodyData = new AnalyticImportClassData
            {
                ApplicationFormId = _applicationForm.GalroLinId,
                AnalyticType = "import_class",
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
                SyncedSuccessCount = syncStudents.Count(s => s.SyncResult is not null && s.SyncResult.IsSuccess),
                SyncedFailCount = syncStudents.Count(s => s.SyncResult is not null && !s.SyncResult.IsSuccess),
                TotalSynced = syncStudents.Count,
                TotalErrorCount = syncStudents.Where(s => s.SyncResult?.Errors is not null).Sum(s => s.SyncResult.Errors.Count),
                TotalWarningCount = syncStudents.Where(s => s.SyncResult?.Warnings is not null).Sum(s => s.SyncResult.Warnings.Count)
            };

            var errors = syncStudents.Where(s => s.SyncResult?.Errors is not null).Select(s => s.SyncResult.Errors).ToList();
            var warnings = syncStudents.Where(s => s.SyncResult?.Warnings is not null).Select(s => s.SyncResult.Warnings).ToList();
            var analyticMessageCategory = new AnalyticClassMessageCategory();
            var analyticMessageType = new AnalyticMessageType();

            var validationError = 0;
            var lookupError = 0;
            var objectNotFoundOrDeleted = 0;
            var programmingError = 0;
            var serverError = 0;

            // Types are compared with the enum member names as strings; any type outside these
            // five is not counted, and the checks are independent ifs.
            foreach (var error in errors.SelectMany(error => error))
            {
                if (error.Type == Enums.AnalyticTypes.ValidationError.ToString())
                    validationError++;

                if (error.Type == Enums.AnalyticTypes.LookupError.ToString())
                    lookupError++;

                if (error.Type == Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString())
                    objectNotFoundOrDeleted++;

                if (error.Type == Enums.AnalyticTypes.ProgrammingError.ToString())
                    programmingError++;

                if (error.Type == Enums.AnalyticTypes.ServerError.ToString())
                    serverError++;
            }

            // Warnings add to the same counters as errors, so each total covers both kinds of
            // message.
            foreach (var warning in warnings.SelectMany(warning => warning))
            {
                if (warning.Type == Enums.AnalyticTypes.ValidationError.ToString())
                    validationError++;

                if (warning.Type == Enums.AnalyticTypes.LookupError.ToString())
                    lookupError++;

                if (warning.Type == Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString())
                    objectNotFoundOrDeleted++;

                if (warning.Type == Enums.AnalyticTypes.ProgrammingError.ToString())
                    programmingError++;

                if (warning.Type == Enums.AnalyticTypes.ServerError.ToString())
                    serverError++;
            }

            analyticMessageType.ValidationError = validationError;
            analyticMessageType.LookupError = lookupError;
            analyticMessageType.ObjectNotFoundOrDeleted = objectNotFoundOrDeleted;
            analyticMessageType.ProgrammingError = programmingError;
            analyticMessageType.ServerError = serverError;
            analyticMessageCategory.ImportClass = analyticMessageType;
            bodyData.MessageCategory = analyticMessageCategory;

            var queryParams = new
            {
                formid = _applicationForm.GalroLinId
            };

            // Group ties this analytic to the report uploaded in LoadData.
            var analytic = new Analytic
            {
                Data = bodyData,
                Group = _groupId
            };

            // Fire-and-forget: the post is not awaited, and its result or failure is not observed
            // here.
            Task.Run(() => Session.SchoolApiUrl.Post<AnalyticResponse>("analytics", analytic, queryParams));
        }

        /// <summary>
        /// Invoked from the snackbar's Open action after a save; errors from the shell are logged
        /// only.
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
        /// The loading timer starts at once, while the WebView timer is only created here and is
        /// started later in LoadData; both tick at Background priority.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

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
