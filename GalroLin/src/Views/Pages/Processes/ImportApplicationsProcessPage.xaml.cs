/*
 * Runs one Import Applications pass over a list of students, then shows, uploads and lets the user
 * save an HTML report of the outcome. Loading starts from a short one-shot timer that is armed
 * when the page loads. Its tick calls LoadData, which refreshes each student, runs ImportProcess
 * on it off the UI thread, and posts progress and a time estimate back through the dispatcher.
 * After the loop the students feed a ReportProcess. Its HTML is uploaded, shown in the WebView and
 * kept for the Save button, while UploadImportAnalytic posts per-type counts under the same group
 * id. The main window's syncing flag and activity tracking are switched in the constructor and
 * switched back at the end of LoadData.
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
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Analytic = GalroLin.Models.App.Analytic;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Import.Application;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Humanizer;
using Humanizer.Localisation;
using static Common.Shared.SharedEnums;

namespace GalroLin.Views.Pages.Processes
{
    public partial class ImportApplicationsProcessPage
    {
        #region 00. PROPERTIES

        // 01. PUBLIC PROPERTIES

        public StudentProcessViewModel StudentProcessViewModel;

        /// <summary>
        /// Filled after the loop with every student whose SyncResult is not a success. It is set
        /// before the report check, so it holds the failures even when no report can be built.
        /// </summary>
        public List<Student> ReimportStudents;

        #endregion

        #region 00. FIELDS

        // 00. PRIVATE FIELDS

        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Started only just before the report is shown in the WebView. Its single tick, 30 seconds
        /// later, shows the error panel if the WebView has not become visible by then.
        /// </summary>
        private DispatcherTimer _webViewTimer;

        /// <summary>
        /// The students to import, in order. LoadData replaces an entry in place when
        /// GetStudentDetail returns a refreshed copy, and the report and analytics read the list
        /// after the loop.
        /// </summary>
        private readonly List<Student> _syncStudents;
        /// <summary>
        /// Passed unchanged to ImportProcess.Run for every student.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsApplications;
        /// <summary>
        /// Optional; null when the caller leaves it out, and handed to ImportProcess as it is.
        /// </summary>
        private readonly List<CohabitPerson> _cohabitPeople;
        /// <summary>
        /// These three lists, one for each import type, are handed to the ImportProcess
        /// constructor. Their descriptions are logged as JSON when the run starts, and a null list
        /// logs as null.
        /// </summary>
        private readonly List<Common.Helpers.SyncFieldsHelpers.SyncField> _selectedNewApplicationSyncFields;
        private readonly List<Common.Helpers.SyncFieldsHelpers.SyncField> _selectedExistingApplicationSyncFields;
        private readonly List<Common.Helpers.SyncFieldsHelpers.SyncField> _selectedExistingStudentSyncFields;
        /// <summary>
        /// Supplies the GalroLinId used to fetch student details, to tag the report upload and as
        /// the Reference of the analytics post.
        /// </summary>
        private readonly ApplicationForm _applicationForm;
        /// <summary>
        /// Unix-second stamp set in LoadData before the report upload. UploadImportAnalytic reads
        /// it as the analytics Group, so it must be set before that call.
        /// </summary>
        private int _groupId;
        /// <summary>
        /// Report HTML, built once after the loop. It is read by the upload, the WebView, the Save
        /// button and the completion check, and stays empty when report building fails.
        /// </summary>
        private string _htmlContent;
        /// <summary>
        /// Set just before the upload and reused for the Save dialog's suggested name, so the
        /// uploaded and saved names carry the same time stamp.
        /// </summary>
        private DateTime _reportTime;
        /// <summary>
        /// Path from the last successful save, opened by the snackbar's Open action.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Set once LoadData has started, so that a later Loaded event does not rebuild the timers
        /// and start another run.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Raised when a report link is handed to the shell, so that the failed navigation caused
        /// by cancelling it is not shown as a WebView error.
        /// </summary>
        private bool _isOpeningUrl;
        /// <summary>
        /// Sum of the per-student stopwatch times over the run, used for the average in the time
        /// estimate.
        /// </summary>
        private TimeSpan _totalElapsedTime = 0.Seconds();
        /// <summary>
        /// Last estimate shown. It is zero until the first estimate is displayed, which turns off
        /// the no-increase rule for that first estimate.
        /// </summary>
        private TimeSpan _lastRemainingTime = 0.Seconds();
        private string _htmlReportUrl;

        #endregion

        #region 01. CONSTRUCTORS AND DESTRUCTORS

        /// <summary>
        /// Only stores the inputs and prepares the UI. Nothing is imported until the page's Loaded
        /// event arms the loading timer.
        /// </summary>
        public ImportApplicationsProcessPage(
            // ReSharper disable once SuggestBaseTypeForParameter
            ApplicationForm applicationForm, List<Student> syncStudents, List<SimsMatchingPerson> simsApplications,
            List<Common.Helpers.SyncFieldsHelpers.SyncField> selectedNewApplicationSyncFields, List<Common.Helpers.SyncFieldsHelpers.SyncField> selectedExistingApplicationSyncFields,
            List<Common.Helpers.SyncFieldsHelpers.SyncField> selectedExistingStudentSyncFields, List<CohabitPerson> cohabitPeople = null)
        {
            InitializeComponent();
            Log.Event("Initialized");

            // Marks the main window as syncing and stops activity tracking for the run. LoadData
            // restores both on its error path and on its success path.
            App.MainWindow.IsSyncing = true;
            App.MainWindow.UntrackActivity();

            _applicationForm = applicationForm;
            _syncStudents = syncStudents;
            _simsApplications = simsApplications;
            _selectedNewApplicationSyncFields = selectedNewApplicationSyncFields;
            _selectedExistingApplicationSyncFields = selectedExistingApplicationSyncFields;
            _selectedExistingStudentSyncFields = selectedExistingStudentSyncFields;
            _cohabitPeople = cohabitPeople;

            // The Save button is hidden in a hosted session, and its handler also refuses to run
            // there.
            BtnSave.Visibility = (!Session.IsHosted).ToVisibility();
            // Stays hidden until LoadData starts the student loop.
            IcoGender.Hide();
            TxblEstimatedTime.Text = "Calculating remaining time...";
        }

        #endregion

        #region 03. METHODS: BACKGROUND WORKERS

        /// <summary>
        /// Runs the whole import once. The view model is built and the students are processed on
        /// the thread pool, with every control change marshalled back through the dispatcher. It is
        /// async void because it is started from a timer tick, so its exceptions are not returned
        /// to any caller.
        /// </summary>
        private async void LoadData()
        {
            // Starts each run with an empty list, so the Reset SIMS ID button at the end reflects
            // only entries added after this point.
            Session.ResetStudents = new List<Student>();
            
            Log.Event("Loading data");

            Log.Debug(string.Empty);
            Log.Debug("--- IMPORT APPLICATION PROCESS STARTED ---");
            Log.Debug($"Sync Fields New Application: '{Newtonsoft.Json.JsonConvert.SerializeObject(_selectedNewApplicationSyncFields?.Select(x => x.Description).ToList())}'");
            Log.Debug($"Sync Fields Existing Application: '{Newtonsoft.Json.JsonConvert.SerializeObject(_selectedExistingApplicationSyncFields?.Select(x => x.Description).ToList())}'");
            Log.Debug($"Sync Fields Existing Student: '{Newtonsoft.Json.JsonConvert.SerializeObject(_selectedExistingStudentSyncFields?.Select(x => x.Description).ToList())}'");

            // The view model is constructed off the UI thread and only then bound as DataContext,
            // back on the UI thread.
            await Task.Run(() => StudentProcessViewModel = new StudentProcessViewModel());
            DataContext = StudentProcessViewModel;

            var syncProcess = new ImportProcess(
                _selectedNewApplicationSyncFields, _selectedExistingApplicationSyncFields, _selectedExistingStudentSyncFields, _cohabitPeople);

            // Set before the long loop so that a later Loaded event leaves the running import
            // alone.
            _isDataLoaded = true;
            var stopwatch = new Stopwatch();
            var startTime = DateTime.Now;

            IcoGender.Show();

            // The loop, report building and upload all run on one thread-pool task.
            // Dispatcher.Invoke is synchronous, so each UI update finishes before the loop goes
            // on.
            await Task.Run(() =>
            {
                for (var i = 0; i < _syncStudents.Count; i++)
                {
                    stopwatch.Reset();
                    stopwatch.Start();

                    var student = _syncStudents[i];
                    StudentProcessViewModel.CurrentStudent = student;

                    // Progress share of the student at this position. For example, the 3rd of 8
                    // gives (2 + 1) * 100 / 8 = 37.5, shown as 37.50%.
                    var percentage = ((_syncStudents.IndexOf(student) + 1) * 100f) / _syncStudents.Count;
                    TxblImportContent.Dispatcher.Invoke(() =>
                    {
                        // The status line depends on the import type. Any type other than
                        // ExistingStudents and NewApplications is reported as an existing
                        // application. A new application with a positive SimsStudentId is reported
                        // as built from an existing SIMS person.
                        switch (student.ImportType)
                        {
                            case Helpers.Enums.ImportType.ExistingStudents:

                                TxblImportContent.Text = "Updating existing student: " + student.FullName;
                                break;
                            case Helpers.Enums.ImportType.NewApplications:

                                if (student.SimsStudentId != null && student.SimsStudentId > 0)
                                {
                                    TxblImportContent.Text = "Creating new application from existing SIMS person: " + student.FullName;
                                }
                                else
                                {
                                    TxblImportContent.Text = "Creating new application: " + student.FullName;
                                }

                                break;
                            default:

                                TxblImportContent.Text = "Updating existing application: " + student.FullName;
                                break;
                        }

                        Log.Event(TxblImportContent.Text);
                    });

                    // If the student does not have galrolin id, record an error
                    if (student.GalroLinId == null)
                    {
                        // A student without an id gets a fresh SyncResult holding one server error
                        // and is skipped. No sequence or time update is made for it, so the
                        // sequence text moves straight to the next processed student.
                        Log.Event("Something went wrong with the API", LogLevel.Error);
                        student.SyncResult = student.InitSyncResult();
                        student.SyncResult.Errors.Add(new Error($"Cannot get student data from A+ server (student ID is blank)", Helpers.Enums.AnalyticCategories.StudentAspect, Helpers.Enums.AnalyticTypes.ServerError));
                        continue; // continue next student
                    }

                    // Refresh the student's details
                    student = StudentProcessViewModel.GetStudentDetail(student, _applicationForm.GalroLinId, "Import_Applications");

                    // GetStudentDetail reports its failures in SyncResult.Errors. Such a student
                    // is stored back and skipped without running the import or updating progress.
                    if (student.SyncResult.Errors.Any())
                    {
                        _syncStudents[i] = student;
                        continue;
                    }

                    // Nothing is returned. The student object is stored back afterwards, and its
                    // SyncResult is what the report and analytics read.
                    syncProcess.Run(student, _simsApplications);

                    // Stored back before the timing step, so the IndexOf lookup below finds this
                    // refreshed object.
                    _syncStudents[i] = student;

                    TxblSequence.Dispatcher.Invoke(() =>
                    {
                        TxblSequence.Text = $"{i + 1} / {_syncStudents.Count}";
                        TxblPercentage.Text = $"{percentage:F2}%";

                        Log.Event("Sequence: " + TxblSequence.Text + " - Percentage: " + TxblPercentage.Text);
                    });

                    stopwatch.Stop();
                    _totalElapsedTime = _totalElapsedTime.Add(stopwatch.Elapsed);
                    var completedStudentCount = _syncStudents.IndexOf(student) + 1;
                    // Average per processed position and remaining estimate. For example, 12 s
                    // over 3 students gives 4 s each, and with 8 students in all, 4 s * 5 = 20 s
                    // remain.
                    var averageTime = (_totalElapsedTime.Ticks / completedStudentCount).ToTimeSpan();
                    var totalEstimatedTime = (averageTime.Ticks * (_syncStudents.Count - completedStudentCount)).ToTimeSpan();

                    // Keeps the shown estimate from rising once one has been shown. If the new
                    // estimate is larger, it becomes the last value minus a second when students
                    // average over a second, and otherwise holds the last value. For example, last
                    // 20 s, new 24 s and average 4 s show 19 s.
                    if (totalEstimatedTime > _lastRemainingTime && _lastRemainingTime > 0.Seconds())
                    {
                        totalEstimatedTime = averageTime > 1.Seconds() ? _lastRemainingTime.Subtract(1.Seconds()) : _lastRemainingTime;
                    }

                    TxblEstimatedTime.Dispatcher.Invoke(() =>
                    {
                        // Two units with seconds as the smallest unit, so 95 seconds reads as "1
                        // minute, 35 seconds".
                        TxblEstimatedTime.Text = "About " + totalEstimatedTime.Humanize(2, minUnit: TimeUnit.Second) + " remaining";
                        // Updated inside the synchronous dispatcher call, which finishes before
                        // the next student, so the next comparison sees this value.
                        _lastRemainingTime = totalEstimatedTime;

                        Log.Event(new string('-', 50));
                    });
                }

                // The loading overlay covers report building and upload. It is hidden by
                // NavigationCompleted or by the WebView timer.
                Dispatcher.Invoke(() => BdrLoading.Show());

                var htmlTimeNow = DateTime.Now;
                var reportDate = htmlTimeNow.ToString("dddd, dd MMMM yyyy h:mm tt");
                // The report is built from the whole list, including students that were skipped or
                // failed.
                var reportProcess = new ReportProcess(_syncStudents, reportDate, Helpers.Enums.SyncType.ImportApplications, _applicationForm);
                _htmlContent = reportProcess.ToHtmlContent();

                ReimportStudents = _syncStudents.Where(s => !s.SyncResult.IsSuccess).ToList();
                // With no HTML the run ends here: the status turns to a red ERROR, Save is
                // disabled, Close is enabled and the syncing flags are restored. The outer code
                // returns as well, because it repeats the same check.
                if (_htmlContent.IsNullOrWhiteSpace())
                {
                    Log.Event("Cannot generate HTML Report", LogLevel.Error);

                    Dispatcher.Invoke(() =>
                    {
                        TxblEstimatedTime.Text = "ERROR";
                        TxblEstimatedTime.Foreground = SharedConstants.COLOR_RED;
                        TxblEstimatedTime.Opacity = 1;
                        TxblEstimatedTime.FontWeight = FontWeights.Bold;

                        BtnSave.Disable();
                        BtnResetSimsId.Hide();
                        BtnClose.Enable();
                    });
                    NotificationHelpers.ShowNotification("Import Applications", "Import data failed!", NotificationType.Error, 3000);
                    Log.Event("Import data failed!");

                    // Same restore as at the end of LoadData, done here because that code is never
                    // reached on this path.
                    App.AppTracking.IsImportingApplications = false;
                    App.MainWindow.IsSyncing = false;
                    App.MainWindow.TrackActivity();

                    Log.Debug("--- IMPORT APPLICATION PROCESS COMPLETED ---");
                    Log.Event("Import completed with error");
                    return;
                }

                #region UPLOAD REPORT

                Log.Event("Uploading HTML Report to Admissions+");

                // Seconds since the Unix epoch, taken from the local clock reading htmlTimeNow.
                // The same value goes with the report upload and, through _groupId, with the
                // analytics post.
                _groupId = (int)htmlTimeNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                // Form fields sent with the upload. Reference ties the report to this application
                // form.
                var bodyData = new
                {
                    Type = "Import_Applications",
                    Username = Session.UserEmail,
                    GroupId = _groupId,
                    Reference = _applicationForm.GalroLinId
                };

                _reportTime = DateTime.Now;
                // The upload is named from _reportTime followed by _Import_Applications.html, and
                // the HTML is sent as UTF-8 bytes.
                var postFile = new PostFile
                {
                    Key = "file",
                    Name = $"{_reportTime:yyyy_MM_dd_HH_mm_ss}_{"Import_Applications"}{".html"}",
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(_htmlContent))
                };

                // Blocks this pool thread until the upload ends. A missing data object or an empty
                // Url is only logged, which leaves _htmlReportUrl empty, and the run still goes on
                // to analytics and display.
                var result = Task.Run(() => ApiExtensions.PostFile<PostFileResponse>(Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();
                if (result.data == null)
                {
                    Log.Event("Something went wrong with the API", LogLevel.Error);
                }
                else if (result.data.Url.IsNullOrWhiteSpace())
                {
                    Log.Event("Something went wrong with the API - The system can not parse the data", LogLevel.Error);
                }
                else
                {
                    _htmlReportUrl = result.data.Url;
                }

                // Seconds from the start of the run to the moment the report was built, so the
                // upload time is not counted.
                var elapsedTime = (htmlTimeNow - startTime).TotalSeconds;
                // Called after _groupId is set, since the analytics post uses it as its group.
                UploadImportAnalytic(elapsedTime, startTime, _syncStudents);
                #endregion

                // The WebView work is queued on a fresh task that marshals to the UI thread and is
                // not awaited. LoadData therefore goes on to the completion UI while the report
                // loads.
                Task.Run(() => Dispatcher.Invoke(async () =>
                {
                    // The core is normally created by WvReport_OnInitialized; it is created here
                    // only if that has not happened yet.
                    if (WvReport.CoreWebView2 == null)
                    {
                        await WvReport.InitCoreWebView();
                    }

                    try
                    {
                        // Starts the 30-second guard before navigating. If the WebView is still
                        // not visible on its tick, the error panel is shown.
                        _webViewTimer.Start();

                        Log.Event("Start opening WebView report");
                        WvReport.NavigateToString(_htmlContent);
                    }
                    catch (Exception exception)
                    {
                        Log.Event("Cannot load html report", exception, LogLevel.Error);

                        BdrWebViewError.Show();
                        BdrReport.Hide();
                        WvReport.Hide();

                        // With no uploaded report URL the help link text is cleared, leaving
                        // nothing to click.
                        if (_htmlReportUrl.IsNullOrWhiteSpace())
                        {
                            TxblHelpUrl.Text = string.Empty;
                        }
                    }
                }));
            });

            // Same check as inside the task. On the error path the UI is already set, so nothing
            // else runs.
            if (_htmlContent.IsNullOrWhiteSpace())
            {
                return;
            }

            TxblEstimatedTime.Text = "COMPLETED";
            TxblEstimatedTime.Foreground = SharedConstants.COLOR_GREEN;
            TxblEstimatedTime.Opacity = 1;
            TxblEstimatedTime.FontWeight = FontWeights.Bold;

            // The empty case returned above, so the HTML is present here and Save is enabled.
            BtnSave.IsEnabled = _htmlContent.IsNotNullOrWhiteSpace();
            // Shown only when entries were added to Session.ResetStudents during this run.
            BtnResetSimsId.Visibility = ((Session.ResetStudents != null) && (Session.ResetStudents.Count > 0)).ToVisibility();
            BtnClose.Enable();

            // Three outcomes: all succeeded, all failed, or mixed. An empty list counts as all
            // succeeded, because All is true when there are no items.
            if (_syncStudents.All(s => s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Import Applications", "Import data successfully!", NotificationType.Success, 3000);
                Log.Event("Import data successfully!");
            }
            else if (_syncStudents.All(s => !s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification("Import Applications", "Import data failed!", NotificationType.Error, 3000);
                Log.Event("Import data failed!");
            }
            else
            {
                NotificationHelpers.ShowNotification("Import Applications", "Import data completed!", NotificationType.Information, 3000);
                Log.Event("Import data completed!");
            }

            // The log upload is awaited before the syncing flags are cleared.
            await Task.Run(() => { new LogProcess().Upload(); });

            App.AppTracking.IsImportingApplications = false;
            App.MainWindow.IsSyncing = false;
            App.MainWindow.TrackActivity();

            Log.Debug("--- IMPORT APPLICATION PROCESS COMPLETED ---");
            Log.Event("Import completed");
        }

        /// <summary>
        /// Builds one analytics record for the run and posts it without waiting. Students whose
        /// SyncResult is null count toward TotalSynced but not toward success or fail, since the
        /// property patterns need a non-null result. Errors and warnings are summed only over
        /// non-null lists.
        /// </summary>
        private void UploadImportAnalytic(double elapsedTime, DateTime startTime, List<Student> syncStudents)
        {
            Log.Event("Uploading Analytic data to Admissions+");

            // Each of the three ImportApplication items repeats the same counts, filtered to one
            // ImportType.
            var analyticImportApplicationItem = new AnalyticImportApplicationData
            {
                ApplicationFormId = _applicationForm.GalroLinId,
                AnalyticType = "import_application",
                GalroLinUsername = Session.UserEmail,
                SimsUsername = Session.SimsLoginUsername,
                AppName = "Admissions+ SIMS App",
                CurrentAppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                SchoolUrl = Session.SchoolApiUrl,
                SchoolName = Session.SimsSchoolName,
                ElapsedTime = Convert.ToInt32(elapsedTime),
                SyncedAt = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                TotalApiCount = Session.TotalApiCount,
                UseLatestVersion = Session.UseLatestVersion,
                ImportApplication = new AnalyticImportApplication
                {
                    NewApplication = new AnalyticImportApplicationItem
                    {
                        Name = "import_new_application",
                        TotalSynced = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.NewApplications),
                        SyncedSuccessCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.NewApplications && s.SyncResult is { IsSuccess: true }),
                        SyncedFailCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.NewApplications && s.SyncResult is { IsSuccess: false }),
                        ErrorCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.NewApplications && s.SyncResult?.Errors != null).Sum(s => s.SyncResult.Errors.Count),
                        WarningCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.NewApplications && s.SyncResult?.Warnings != null).Sum(s => s.SyncResult.Warnings.Count)
                    },
                    ExistingApplication = new AnalyticImportApplicationItem
                    {
                        Name = "import_existing_application",
                        TotalSynced = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications),
                        SyncedSuccessCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications && s.SyncResult is { IsSuccess: true }),
                        SyncedFailCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications && s.SyncResult is { IsSuccess: false }),
                        ErrorCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications && s.SyncResult?.Errors != null).Sum(s => s.SyncResult.Errors.Count),
                        WarningCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications && s.SyncResult?.Warnings != null).Sum(s => s.SyncResult.Warnings.Count)
                    },
                    ExistingStudent = new AnalyticImportApplicationItem
                    {
                        Name = "import_existing_student",
                        TotalSynced = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents),
                        SyncedSuccessCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents && s.SyncResult is { IsSuccess: true }),
                        SyncedFailCount = syncStudents.Count(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents && s.SyncResult is { IsSuccess: false }),
                        ErrorCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents && s.SyncResult?.Errors != null).Sum(s => s.SyncResult.Errors.Count),
                        WarningCount = syncStudents.Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents && s.SyncResult?.Warnings != null).Sum(s => s.SyncResult.Warnings.Count)
                    }
                },
                SyncedSuccessCount = syncStudents.Count(s => s.SyncResult is { IsSuccess: true }),
                SyncedFailCount = syncStudents.Count(s => s.SyncResult is { IsSuccess: false }),
                TotalSynced = syncStudents.Count,
                TotalErrorCount = syncStudents.Where(s => s.SyncResult?.Errors != null).Sum(s => s.SyncResult.Errors.Count),
                TotalWarningCount = syncStudents.Where(s => s.SyncResult?.Warnings != null).Sum(s => s.SyncResult.Warnings.Count),
            };

            // Each entry is one student's whole error or warning list; the lists are flattened per
            // category below.
            var listError = syncStudents.Where(s => s.SyncResult?.Errors != null).Select(s => s.SyncResult.Errors).ToList();
            var listWarning = syncStudents.Where(s => s.SyncResult?.Warnings != null).Select(s => s.SyncResult.Warnings).ToList();

            var analyticApplicationMessageCategory = new AnalyticApplicationMessageCategory();

            // One pass per AnalyticCategories name, skipping None. Errors and warnings of that
            // category are counted together into five type counters, so 2 validation errors plus 1
            // validation warning give ValidationError = 3.
            foreach (var category in Enum.GetNames(typeof(Helpers.Enums.AnalyticCategories)))
            {
                switch (category)
                {
                    case nameof(Helpers.Enums.AnalyticCategories.None):

                        continue;
                    default:
                        var analyticMessageType = new AnalyticMessageType();
                        var countValidationError = 0;
                        var countLookupError = 0;
                        var countObjectNotFound = 0;
                        var countProgrammingError = 0;
                        var countServerError = 0;

                        // Category and Type are compared as strings against enum names. A type
                        // outside the five listed is not counted.
                        foreach (var item in listError.SelectMany(error => error).Where(a => a.Category == category).Select(a => a))
                        {
                            if (item.Type == Helpers.Enums.AnalyticTypes.ValidationError.ToString()) { countValidationError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.LookupError.ToString()) { countLookupError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString()) { countObjectNotFound++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ProgrammingError.ToString()) { countProgrammingError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ServerError.ToString()) { countServerError++; }
                        }

                        foreach (var item in listWarning.SelectMany(warning => warning.Where(item => item.Category == category)))
                        {
                            if (item.Type == Helpers.Enums.AnalyticTypes.ValidationError.ToString()) { countValidationError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.LookupError.ToString()) { countLookupError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString()) { countObjectNotFound++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ProgrammingError.ToString()) { countProgrammingError++; }
                            if (item.Type == Helpers.Enums.AnalyticTypes.ServerError.ToString()) { countServerError++; }
                        }

                        analyticMessageType.ValidationError = countValidationError;
                        analyticMessageType.LookupError = countLookupError;
                        analyticMessageType.ObjectNotFoundOrDeleted = countObjectNotFound;
                        analyticMessageType.ProgrammingError = countProgrammingError;
                        analyticMessageType.ServerError = countServerError;
                        // The counts land on the property whose name equals the category name. If
                        // AnalyticApplicationMessageCategory has no such property, the ?. skips
                        // the call and those counts are dropped.
                        analyticApplicationMessageCategory.GetType().GetProperty(category)?.SetValue(analyticApplicationMessageCategory, analyticMessageType);
                        break;
                }
            }

            // Set error analytic message
            analyticImportApplicationItem.MessageCategory = analyticApplicationMessageCategory;

            // Posted under the same group id as the report upload and not awaited, so a failure
            // here does not reach LoadData.
            var bodyData = new Analytic
            {
                Data = analyticImportApplicationItem,
                Group = _groupId
            };
            var queryParams = new { Reference = _applicationForm.GalroLinId };
            Task.Run(() => ApiExtensions.Post<AnalyticResponse>(Session.SchoolApiUrl, "analytics", bodyData, queryParams));
        }

        #endregion

        #region 01. METHODS: INITIALIZATIONS

        /// <summary>
        /// Starts the one-shot loading timer at once but only creates the WebView timer. LoadData
        /// starts the WebView timer later, just before navigation.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // At background priority the tick is handled after input and render work queued at
            // higher priority.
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

        #endregion

        #region 01. METHODS: OTHERS

        /// <summary>
        /// Snackbar action for the saved report. The argument is not used, and open failures are
        /// only logged.
        /// </summary>
        private void OpenDownloadFile(object o)
        {
            Log.Event("Opening the downloaded file: " + _fileName);

            try
            {
                WindowHelpers.OpenWithShell(_fileName);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open save file", exception, LogLevel.Error);
            }
        }

        #endregion

        #region 02. EVENT ACTIONS: WINDOW

        /// <summary>
        /// Loaded can fire again when the page is shown anew. The _isDataLoaded check keeps that
        /// from arming a second run once LoadData has started.
        /// </summary>
        private void ImportApplicationsProcessPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }
            
            Log.Event("Loaded");
            
            // Init timers
            InitTimers();
        }

        private void ImportApplicationsProcessPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            // Stops snackbar tracking for this page's snackbar when the page leaves the visual
            // tree.
            SnackbarHelpers.Untrack(SnbImportProcess);
        }
        #endregion

        #region 02. EVENT ACTIONS: BUTTONS

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            Close();
        }

        /// <summary>
        /// Writes the kept report HTML to a file the user chooses and is blocked in hosted
        /// sessions. The loading overlay is hidden on cancel, success and failure alike.
        /// </summary>
        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Save is OnClick");

            if (Session.IsHosted)
            {
                SnbImportProcess.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
                return;
            }
            
            BdrLoading.Show();

            try
            {
                var saveFile = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"{"Import_Applications"} report {_reportTime:yyyy_MM_dd_HH_mm_ss}{".html"}",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true
                };
                if (saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled saving process");

                    BdrLoading.Hide();
                    return;
                }

                _fileName = saveFile.FileName;
                // The text is written through the dialog's own file stream. _fileName is kept for
                // the snackbar's Open action and gets .html added when the chosen name lacks it.
                if (!_fileName.EndsWith(".html"))
                {
                    _fileName += ".html";
                }

                using (var writer = new StreamWriter(saveFile.OpenFile()))
                {
                    writer.Write(_htmlContent);
                }

                Log.Event("Saved report file");
                SnbImportProcess.ShowMessage("Save report file completed", MessageType.Success, default, "Open", OpenDownloadFile);
            }
            catch (Exception exception)
            {
                const string message = "Cannot save HTML report. Please try again!";

                Log.Event(message, exception, LogLevel.Error);
                SnbImportProcess.ShowMessage(message, MessageType.Error, default, default, default, 2.Seconds());
            }

            BdrLoading.Hide();
        }

        /// <summary>
        /// Asks for confirmation and closes the page only on a confirmed result; nothing is
        /// reimported here.
        /// </summary>
        private void BtnReimport_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Reimport is OnClick");
            
            // The WebView is hidden and an overlay shown while the modal is open, since WebView2
            // content draws above WPF elements placed over it.
            WvReport.Hide(true);
            BdrWebViewOverlay.Show();
            
            const string message = "Please ensure that you have already resolved the issues in your SIMS or Admissions before reimporting the data.";
            var confirmDialog = new ConfirmDialog(message, "Confirm", "Confirm", "", false);
            confirmDialog.ShowModal();
            
            WvReport.Show();
            BdrWebViewOverlay.Hide();

            if (!confirmDialog.GetResult().ToBoolean()) { return; }

            Close();
        }

        /// <summary>
        /// Opens the reset dialog. On a true result the button is hidden; otherwise only the
        /// completion message is logged.
        /// </summary>
        private void BtnResetSimsId_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ResetSimsId is OnClick");
            
            WvReport.Hide();
            BdrWebViewOverlay.Show();
            
            Log.Debug("Start Reset SIMS Application IDs");
            
            var message = "Some applications on Admissions+ that have SIMS IDs cannot be found in SIMS. This is likely because they have been manually deleted in SIMS.";
            var message2 = "Resetting their Application IDs on Admissions+ will enable you to import the application into SIMS.net again.";
            var message3 = "Do you want to reset Application ID for these applications?";
            var dialog = new ResetSimsIdsDialog(message, message2, message3);
            dialog.ShowModal();
            
            WvReport.Show();
            BdrWebViewOverlay.Hide();

            if (dialog.GetResult().ToBoolean())
            {
                BtnResetSimsId.Hide();
            }
            else
            {
                Log.Debug("Completed Reset SIMS Application IDs");
            }
        }

        #endregion

        #region 02. EVENT ACTIONS: OTHER CONTROLS

        /// <summary>
        /// Creates the WebView core as soon as the control is initialized and sets the zoom to undo
        /// display and app scaling. A system scale of 1.25 and an app scale of 1.2 give 1 / 1.5 ≈
        /// 0.67.
        /// </summary>
        private async void WvReport_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Report is OnInitialized");
            await WvReport.InitCoreWebView();
            await Common.Helpers.ThreadHelpers.Sleep();

            WvReport.ZoomFactor = 1d / (SharedObjects.SystemScale * SharedObjects.AppScale);
            Session.ActiveWebViewControl = WvReport;
        }

        /// <summary>
        /// Links into the school API are opened in the default browser and the in-view navigation
        /// is cancelled. Other navigations, including the HTML string load, go ahead.
        /// </summary>
        private void WvReport_OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event("WebView Report is On Navigation Starting to url");

            try
            {

                if (!e.Uri.StartsWith(Session.SchoolApiUrl)) { return; }

                // Set before cancelling, so that NavigationCompleted treats the resulting failure
                // as expected.
                _isOpeningUrl = true;

                WindowHelpers.OpenWithShell(e.Uri);
                e.Cancel = true;
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// A successful navigation reveals the report, which also makes the WebView timer's later
        /// tick do nothing. A failure shows the error panel unless it came from a cancelled link.
        /// </summary>
        private void WvReport_OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Event($"WebView Report is On Navigation Completed Completed with status: '{e.WebErrorStatus}'");

            if (e.IsSuccess)
            {
                BdrReport.Show();
                WvReport.Show();
            }
            else
            {
                if (!_isOpeningUrl)
                {
                    BdrWebViewError.Show();
                }
            }

            // Cleared after every completion, so only the navigation right after a link click is
            // excused.
            _isOpeningUrl = false;
            BdrLoading.Hide();
        }

        #endregion

        #region 02. EVENT ACTIONS: TIMERS

        /// <summary>
        /// Fires once: the timer is stopped and dropped. If stopping throws, the timers are
        /// rebuilt, and LoadData is called in either case.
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
                Log.Event("Loading timer crashed. Try to initialize again", exception, LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// One-shot guard. After stopping itself, it does nothing if the report is visible;
        /// otherwise it swaps the loading overlay and the report for the error panel.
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
                Log.Event("WebView timer crashed. Try to initialize again", exception, LogLevel.Error);
            }

            if (WvReport.Visibility == Visibility.Visible)
            {
                return;
            }

            BdrLoading.Hide();
            BdrReport.Hide();
            WvReport.Hide();
            BdrWebViewError.Show();
            Log.Event($"BdrLoading visibility: {BdrLoading.IsVisible}");
        }

        /// <summary>
        /// Opens the uploaded report URL in the shell; failures are only logged.
        /// </summary>
        private void TxblHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HelpUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                WindowHelpers.OpenWithShell(_htmlReportUrl);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open HelpUrl :" + _htmlReportUrl, exception, LogLevel.Error);
            }
        }

        #endregion
    }
}
