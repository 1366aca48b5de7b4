/*
 * Runs a one-shot export of prepared students or applications to the service at
 * Session.SchoolApiUrl, then shows the result. After the page loads, a 300 ms timer calls LoadData
 * once. LoadData builds each record on a worker thread, sends it with Export, uploads its photos
 * and collects every outcome in _syncStudents. When the loop ends, those results become an HTML
 * report that is uploaded, posted as an export log, summarised as analytics and shown in a
 * WebView. A second timer starts just before the report is shown and swaps in an error panel if
 * the WebView is still hidden 30 seconds later.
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
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.Models.App;
using Analytic = GalroLin.Models.App.Analytic;
using GalroLin.Processes.Common;
using GalroLin.Processes.Export;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Models;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using Humanizer.Localisation;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Error = GalroLin.Processes.Common.Error;
using Process = System.Diagnostics.Process;

namespace GalroLin.Views.Pages.Processes
{
    public partial class ExportApplicationsProcessPage : BaseDialog
    {
        /// <summary>
        /// Created on a worker thread at the start of LoadData and then used as the page's
        /// DataContext. Export sets CurrentStudent on it for every record that reaches the service.
        /// </summary>
        public StudentProcessViewModel StudentProcessViewModel;

        /// <summary>
        /// One-shot timer that delays LoadData until 300 ms after the page has loaded. Its tick
        /// handler stops it and clears this reference.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Created in InitTimers but started only when LoadData hands the report to the WebView.
        /// After 30 seconds it shows the error panel unless the report has become visible.
        /// </summary>
        private DispatcherTimer _webViewTimer;
        /// <summary>
        /// Times a single item. It is reset and started before the item's data is generated and
        /// stopped in Export, and its elapsed time feeds the remaining-time estimate.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// Holds the outcome of every item processed, whether it failed during generation or went
        /// through Export. The report, export log, analytics and final notification are all built
        /// from it. The worker task fills it, and it is read only after that task has finished.
        /// </summary>
        private readonly List<Student> _syncStudents;
        private readonly List<SyncField> _selectedSyncFields;

        /// <summary>
        /// Source items when the export type is Student; _exportApplications plays the same role
        /// when it is Application.
        /// </summary>
        private readonly List<ExportableStudent> _exportStudents;
        private readonly List<ExportableApplication> _exportApplications;
        /// <summary>
        /// Passed unchanged to both data generators; this page does not read it itself.
        /// </summary>
        private readonly List<Student> _criteriaStudents;
        private readonly ExportType _exportType;

        /// <summary>
        /// Set when the export loop throws outside its per-item handler. It forces the final
        /// notification to report failure whatever the per-record results are.
        /// </summary>
        private bool _isUnexpectedError;
        /// <summary>
        /// Set once the view model exists, so a later Loaded event does not start the timers, and
        /// with them the export, a second time.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Marks that the current navigation was cancelled so a link could open outside the app.
        /// The failed completion that follows then does not show the error panel.
        /// </summary>
        private bool _isOpeningUrl;
        /// <summary>
        /// Its GalroLinId is sent as Application_Form_ID with every API call and is also stored in
        /// the report, export log and analytics.
        /// </summary>
        private readonly ApplicationForm _applicationForm;

        /// <summary>
        /// Seconds since 1970-01-01 at the end of the export. The same value groups the report
        /// upload and the analytics record.
        /// </summary>
        private int _groupId;
        /// <summary>
        /// HTML built from _syncStudents. It is uploaded, shown in the WebView and written to disk
        /// by the Save button.
        /// </summary>
        private string _htmlContent;
        /// <summary>
        /// Time stamp used both in the uploaded report's file name and in the default name offered
        /// by the save dialog, so the two names carry the same value.
        /// </summary>
        private DateTime _reportTime;
        /// <summary>
        /// Path chosen in the save dialog, kept for the Open action on the confirmation snackbar.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Link returned by the export log post. BtnViewLog is enabled only once this is set.
        /// </summary>
        private string _exportLogUrl;
        /// <summary>
        /// Link to the uploaded report, opened from the help text when the WebView cannot show the
        /// report.
        /// </summary>
        private string _htmlReportUrl;

        /// <summary>
        /// Only stores its inputs and prepares the display; the export itself starts from the
        /// Loaded handler through the loading timer. The main window is flagged as syncing and
        /// activity tracking is paused here, and LoadData reverses both when it finishes.
        /// </summary>
        public ExportApplicationsProcessPage(
            ApplicationForm applicationForm,
            List<ExportableStudent> exportStudents,
            List<ExportableApplication> exportApplications,
            List<SyncField> selectedSyncFields,
            ExportType exportType,
            List<Student> criteriaStudents)
        {
            InitializeComponent();
            Log.Event("Initialized");

            App.MainWindow.IsSyncing = true;
            App.MainWindow.UntrackActivity();

            _syncStudents = new List<Student>();
            _applicationForm = applicationForm;
            _exportStudents = exportStudents;
            _exportApplications = exportApplications;
            _selectedSyncFields = selectedSyncFields;
            _exportType = exportType;
            _criteriaStudents = criteriaStudents;

            Title = $"Export {_exportType} process";

            // Saving to a local file is offered only outside a hosted session, and BtnSave_OnClick
            // repeats the check.
            BtnSave.Visibility = (!Session.IsHosted).ToVisibility();

            IcoGender.Hide();
            // This placeholder stays until Export has timed the first record.
            TxblEstimatedTime.Text = @"Calculating remaining time...";
        }

        /// <summary>
        /// Drives the whole export and everything after it. It is called on the UI thread from the
        /// loading timer tick and pushes the per-record loop onto a worker task. After each await
        /// it resumes on the UI thread, which is why later steps set controls directly. The order
        /// of steps matters: the report needs every result, the export log must set _exportLogUrl
        /// before the analytics step reads it, and _groupId is fixed before either upload uses it.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");
            Log.Event($"Export type: {_exportType}");

            #region Debug Logs

            Log.Debug();
            Log.Debug("--- EXPORT PROCESS STARTED ---");
            Log.Debug($"Sync Fields: '{JsonConvert.SerializeObject(_selectedSyncFields?.Select(x => x.Description).ToList())}'");

            #endregion

            // The view model is built off the UI thread. The assignment finishes before
            // DataContext is set and before Export writes CurrentStudent.
            await Task.Run(() => StudentProcessViewModel = new StudentProcessViewModel());

            DataContext = StudentProcessViewModel;

            _isDataLoaded = true;
            _stopwatch = new Stopwatch();

            // Start of the whole run; the gap between this and endTime becomes the analytics
            // ElapsedTime.
            var startTime = DateTime.Now;

            switch (_exportType)
            {
                case ExportType.Student:
                {
                    // The loop runs on a worker thread, so Export routes every control change
                    // through the Dispatcher. Each item has its own try, so a failing record adds
                    // a failed entry and the loop moves on to the next item.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            var process = new ExportStudentProcess();
                            var applicationProcess = new ExportApplicationProcess();
                            // Fetched once before the loop and passed to every student's
                            // generation, so the lookup is not repeated per record.
                            var simsApplications = applicationProcess.GetSimsApplications(ApplicationBrowserMode.AnyIncludeAdmitted);

                            foreach (var exportStudent in _exportStudents)
                            {
                                try
                                {
                                    Log.Event($"Start exporting student '{exportStudent.Forename} {exportStudent.Surname}'");

                                    // The stopwatch covers generation and export of this item
                                    // only. Export stops it and adds its time to the running
                                    // total.
                                    _stopwatch.Reset();
                                    _stopwatch.Start();

                                    var student = process.GenerateStudentData(exportStudent, _selectedSyncFields, simsApplications, _criteriaStudents);
                                    Log.Event($"Generated student '{exportStudent.Forename} {exportStudent.Surname}' data");

                                    // A null result is recorded as an empty failed entry carrying
                                    // the PersonID, so the item still appears in the report.
                                    if (student is null)
                                    {
                                        Log.Event($"Export Student: Unexpected error occurred while generate student data with PersonID: '{exportStudent.PersonID}'", logLevel: LogLevel.Error);
                                        _syncStudents.Add(CreateEmptyStudent("student", exportStudent.PersonID, "Export Student: Unexpected error occurred while generate student data"));
                                        continue;
                                    }

                                    // A record that already has errors from generation is kept as
                                    // it is and never sent. It goes into the results without a
                                    // progress update.
                                    if (student.SyncResult != null && !student.SyncResult.IsSuccess && student.SyncResult.Errors.Any())
                                    {
                                        _syncStudents.Add(student);
                                        continue;
                                    }

                                    // IndexOf returns the first equal entry, and Export receives
                                    // that position. In a list of 4 with this item at index 1,
                                    // Export shows 2 / 4 and 50.00%.
                                    await Export(student, _exportStudents.IndexOf(exportStudent), _exportStudents.Count);
                                }
                                catch (Exception e)
                                {
                                    const string errorMessage = "Export Student: Unexpected error occurred";
                                    Log.All(errorMessage, e, LogLevel.Error);
                                    _syncStudents.Add(CreateEmptyStudent("student", exportStudent.PersonID, errorMessage));
                                }
                                finally
                                {
                                    // Separator between items in the event log, written whether
                                    // the item succeeded, was skipped or threw.
                                    Log.Event(new string('-', 50));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Reached only when something outside the per-item handler throws,
                            // such as the shared setup before the loop. Any items not yet reached
                            // are then not processed.
                            _isUnexpectedError = true;
                            Log.All("An exception occurred", e, LogLevel.Error);
                        }
                    });

                    break;
                }
                case ExportType.Application:
                {
                    await Task.Run(async () =>
                    {
                        try
                        {
                            var process = new ExportApplicationProcess();

                            // Same flow as the student branch, but each item is keyed by its
                            // application ID, which CreateEmptyStudent stores in SimsStudentId.
                            foreach (var exportApplication in _exportApplications)
                            {
                                try
                                {
                                    Log.Event($"Start exporting application '{exportApplication.Applicant?.Forename} {exportApplication.Applicant?.LegalSurname}'");

                                    _stopwatch.Reset();
                                    _stopwatch.Start();

                                    var student = process.GenerateStudentData(exportApplication, _selectedSyncFields, _criteriaStudents);
                                    Log.Event($"Generated application '{exportApplication.Applicant?.Forename} {exportApplication.Applicant?.LegalSurname}' data");

                                    if (student is null)
                                    {
                                        Log.Event($"Export Application: Unexpected error occurred while generate student data with PersonID: $'{exportApplication.ID}'", logLevel: LogLevel.Error);
                                        _syncStudents.Add(CreateEmptyStudent("application", exportApplication.ID, "Export Application: Unexpected error occurred while generate student data"));
                                        continue;
                                    }

                                    if (student.SyncResult != null && !student.SyncResult.IsSuccess && student.SyncResult.Errors.Any())
                                    {
                                        _syncStudents.Add(student);
                                        continue;
                                    }

                                    await Export(student, _exportApplications.IndexOf(exportApplication), _exportApplications.Count);
                                }
                                catch (Exception e)
                                {
                                    const string errorMessage = "Export Application: Unexpected error occurred";
                                    Log.All(errorMessage, e, LogLevel.Error);
                                    _syncStudents.Add(CreateEmptyStudent("application", exportApplication.ID, errorMessage));
                                }
                                finally
                                {
                                    Log.Event(new string('-', 50));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _isUnexpectedError = true;
                            Log.All("An exception occurred", e, LogLevel.Error);
                        }
                    });

                    break;
                }
            }

            // Shows the loading overlay through the Dispatcher. It stays up until the WebView
            // finishes navigating or the 30 second timer fires.
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    BdrLoading.Show();
                });
            });

            var endTime = DateTime.Now;
            // Readable form of the end time, passed to ReportProcess.
            var endTimeString = endTime.ToString("dddd, dd MMMM yyyy h:mm tt");

            foreach (var student in _syncStudents)
            {
                // A success line is added only to records that succeeded and have a Successes
                // list. Entries built by CreateEmptyStudent have IsSuccess false and get none.
                if (student.SyncResult?.Successes != null && student.SyncResult.IsSuccess)
                {
                    student.SyncResult.Successes.Add($"Student '{student.LegalForename} {student.LegalSurname}' imported to Admissions+ successfully");
                }

                LogWriter.PrintStudentResult(student, SyncType.ExportApplications, CategorySyncType.Application);
            }

            Log.Event("Generating HTML Report");

            var reportProcess = new ReportProcess(_syncStudents, endTimeString, SyncType.ExportApplications, _applicationForm);
            _htmlContent = reportProcess.ToHtmlContent();

            // An empty report is only logged, and the upload and later steps still run.
            if (_htmlContent.IsNullOrWhiteSpace())
            {
                Log.Event("Cannot generate HTML Report", logLevel: LogLevel.Error);
            }

            Log.Event("Uploading HTML Report to Admissions+");

            // Whole seconds from 1970-01-01 to the end time on the local clock, with the fraction
            // dropped by the cast. An end time of 1970-01-02 00:00:30 gives 86430.
            _groupId = ((int) endTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

            // Payload sent with the report upload. Sync_Errors is a string flag, not a bool.
            var bodyData = new {
                Log_Name = "Export_Applications",
                Teacher_Email = Session.UserEmail,
                Group_ID = _groupId,
                Application_Form_ID = _applicationForm.GalroLinId,
                Sync_Errors = "false"
            };

            // Any record with taken-email errors or imported-email warnings switches the flag to
            // "true". The replacement has the same property names, order and types, so C# treats
            // it as the same anonymous type and the assignment compiles.
            if (_syncStudents.Any(s =>
                s.TakenEmailErrors.IsNotEmpty() ||
                s.ImportedEmailWarnings.IsNotEmpty()))
            {
                bodyData = new
                {
                    Log_Name = "Export_Applications",
                    Teacher_Email = Session.UserEmail,
                    Group_ID = _groupId,
                    Application_Form_ID = _applicationForm.GalroLinId,
                    Sync_Errors = "true"
                };
            }

            _reportTime = DateTime.Now;

            // The file name is _reportTime formatted as yyyy_MM_dd_HH_mm_ss followed by
            // _Export_Applications.html. The HTML is sent as UTF-8 bytes.
            var postFile = new PostFile()
            {
                Key = "file",
                Name = $"{_reportTime:yyyy_MM_dd_HH_mm_ss}_{"Export_Applications"}{".html"}",
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(_htmlContent))
            };

            // The upload runs on a worker, but the UI thread waits on it until it returns.
            var postFileResponse =
                Task.Run(() => ApiExtensions.PostFile<PostFileResponse>(Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData))
                    .GetAwaiter().GetResult();

            // A missing body or an empty Url is only logged. _htmlReportUrl then stays unset, and
            // the help link has nothing to open.
            if (postFileResponse.Item1 is null)
            {
                Log.Event("Something went wrong with the API", logLevel: LogLevel.Error);
            }
            else if (postFileResponse.Item1.Url.IsNullOrWhiteSpace())
            {
                Log.Event("Something went wrong with the API - The system can not parse the data", logLevel: LogLevel.Error);
            }
            else
            {
                _htmlReportUrl = postFileResponse.Item1.Url;
            }

            // The elapsed seconds cover the loop from startTime to endTime, not the uploads that
            // follow it.
            var elapsedTime = (endTime - startTime).TotalSeconds;
            // GenerateExportLog must run first because it sets _exportLogUrl, which
            // UploadExportAnalytic sends as ExportUrl.
            GenerateExportLog(_syncStudents);
            UploadExportAnalytic(elapsedTime, startTime, _syncStudents);

            TxblEstimatedTime.Text = "COMPLETED";
            TxblEstimatedTime.Foreground = SharedConstants.COLOR_GREEN;
            TxblEstimatedTime.Opacity = 1;
            TxblEstimatedTime.FontWeight = FontWeights.Bold;

            // Save is enabled only when there is HTML to write.
            BtnSave.IsEnabled = _htmlContent.IsNotNullOrWhiteSpace();
            BtnClose.Enable();

            // Task.Run unwraps the Task returned by the async lambda, so this await lasts until
            // navigation has been started on the UI thread.
            await Task.Run(() =>
            {
                return Dispatcher.Invoke(async () =>
                {
                    // The WebView is initialised here if its OnInitialized handler has not already
                    // done so.
                    if (WvReport.CoreWebView2 == null)
                    {
                        await WvReport.InitCoreWebView();
                    }

                    try
                    {
                        // The 30 second fallback starts before navigation, so a report that never
                        // renders still ends with the error panel.
                        _webViewTimer.Start();
                        Log.Event("Start opening WebView report");
                        WvReport.NavigateToString(_htmlContent);
                    }
                    catch (Exception e)
                    {
                        Log.Event("Cannot load html report", e, LogLevel.Error);
                        BdrWebViewError.Show();
                        BdrReport.Hide();
                        WvReport.Hide();

                        // Without an uploaded report link the help text is cleared, because there
                        // is nothing for it to open.
                        if (_htmlReportUrl.IsNullOrWhiteSpace())
                        {
                            TxblHelpUrl.Text = string.Empty;
                        }
                    }
                });
            });

            // The checks run in order, and an unexpected loop error takes priority. Otherwise the
            // message depends on every record. All returns true on an empty list, so a run with no
            // records reports success. A mix of successes and failures falls through to the
            // neutral "completed" message.
            if (_isUnexpectedError)
            {
                NotificationHelpers.ShowNotification($@"Export {_exportType}", @"Export data failed!", NotificationType.Error);
                Log.Event("Export data failed!");
            }
            else if (_syncStudents.All(s => s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification($@"Export {_exportType}", @"Export data successfully!");
                Log.Event("Export data successfully!");
            }
            else if (_syncStudents.All(s => !s.SyncResult.IsSuccess))
            {
                NotificationHelpers.ShowNotification($@"Export {_exportType}", @"Export data failed!", NotificationType.Error);
                Log.Event("Export data failed!");
            }
            else
            {
                NotificationHelpers.ShowNotification($@"Export {_exportType}", @"Export data completed!", NotificationType.Info);
                Log.Event("Export data completed!");
            }

            // The event log is uploaded off the UI thread before the syncing flags are reset.
            await Task.Run(() =>
            {
                var process = new LogProcess();
                process.Upload();
            });

            // Clears the flags set by the constructor so the main window resumes tracking
            // activity.
            App.AppTracking.IsExportingApplications = false;
            App.MainWindow.IsSyncing = false;
            App.MainWindow.TrackActivity();

            #region Debug Logs

            Log.Debug("--- EXPORT PROCESS COMPLETED ---");

            #endregion

            Log.Event("Export completed");
        }

        /// <summary>
        /// Builds a per-record summary and posts it to import_report, blocking until the reply
        /// arrives. Only a reply with status "success" and a well-formed URL, relative or absolute,
        /// sets _exportLogUrl and enables the View Log button. Any other outcome is logged and
        /// leaves both unchanged.
        /// </summary>
        private void GenerateExportLog(List<Student> syncStudents)
        {
            Log.Event("Generate export log");

            // Type is the export type's name in lower case, "student" or "application".
            var exportLog = new ExportLog
            {
                ApplicationFormId = _applicationForm.GalroLinId,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                TeacherEmail = Session.UserEmail,
                Type = _exportType.ToString().ToLower(),
                Students = new List<ExportLog.Student>()
            };

            foreach (var student in syncStudents)
            {
                // An empty error list is sent as null rather than as an empty array.
                var log = new ExportLog.Student
                {
                    GalroLinId = student.GalroLinId,
                    SimsApplicationId = student.SimsApplicationId,
                    SimsStudentId = student.SimsStudentId,
                    IsSuccess = student.IsExportSuccess,
                    LegalForename = student.LegalForename,
                    LegalSurname = student.LegalSurname,
                    Errors = student.ExportErrors.IsEmpty() ? null : student.ExportErrors,
                };

                // Parents stays unset on entries whose student has no parents.
                if (student.Parents.IsNotEmpty())
                {
                    log.Parents = new List<ExportLog.Parent>();
                    foreach (var parent in student.Parents)
                    {
                        log.Parents.Add(new ExportLog.Parent
                        {
                            GalroLinId = parent.GalroLinId,
                            SimsContactId = parent.SimsContactId,
                            Forename = parent.Forename,
                            Surname = parent.Surname
                        });
                    }
                }

                exportLog.Students.Add(log);
            }

            var queryParams = new
            {
                Application_Form_ID = _applicationForm.GalroLinId,
            };
            
            // Blocks the calling thread, here the UI thread, until the post completes.
            var result = Task.Run(() => ApiExtensions.Post<ExportLogResponse>(Session.SchoolApiUrl, "import_report", exportLog, queryParams)).Result;
            if (result.Item2 == ApiStatus.Error)
            {
                Log.All($"API error - Cannot generate export log to Admissions+ with status '{result.Item2}' and message '{result.Item3}'", result.Item4, LogLevel.Error);

                return;
            }

            var response = result.Item1;
            
            if (response is null || response.Status != "success")
            {
                Log.All($"Cannot parse {"import_report"} response with status '{result.Item2}' and message '{result.Item3}'", result.Item4, LogLevel.Error);

                return;
            }

            if (Uri.IsWellFormedUriString(response.Url, UriKind.RelativeOrAbsolute))
            {
                _exportLogUrl = response.Url;
                BtnViewLog.Enable();
            }
        }
        
        /// <summary>
        /// Builds the result for an item whose data could not be produced. It is a Student with
        /// only its type and ID set and a failed SyncResult holding one error. The ID goes into
        /// SimsStudentId for both types, so for applications that field holds the application ID.
        /// Such entries count as failures in the report, analytics and notification.
        /// </summary>
        private Student CreateEmptyStudent(string type, int id, string errorMessage)
        {
            return new Student
            {
                ExportType = type,
                SimsStudentId = id,
                SyncResult = new SyncResult
                {
                    IsSuccess = false,
                    Errors = new List<Error>
                    {
                        new Error(errorMessage)
                    },
                    Warnings = new List<SyncMessage>(),
                    Successes = new List<string>(),
                    Info = new List<string>()
                }
            };
        }

        /// <summary>
        /// Posts a summary of the run to analytics under the same _groupId as the report upload.
        /// The post is started on a worker and not awaited, so the method returns at once and the
        /// reply is never checked.
        /// </summary>
        private void UploadExportAnalytic(double elapsedTime, DateTime startTime, List<Student> syncStudents)
        {
            Log.Event("Uploading Analytic data to Admissions+");

            var queryParams = new
            {
                Application_Form_ID = _applicationForm.GalroLinId,
            };

            // The success and fail counts skip records whose SyncResult is null, so together they
            // can come to less than TotalSynced. The warning total adds SyncResult warnings and
            // imported-email warnings. ElapsedTime uses Convert.ToInt32, which rounds halves to
            // even: 2.5 seconds gives 2 and 3.5 gives 4. ExportType is taken from the first record
            // and is null for an empty run.
            var analyticData = new AnalyticExportApplicationData
            {
                ApplicationFormId = _applicationForm.GalroLinId,
                AnalyticType = "export_application",
                GalroLinUsername = Session.UserEmail,
                SimsUsername = Session.SimsLoginUsername,
                AppName = "Admissions+ SIMS App",
                CurrentAppVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}",
                SchoolUrl = Session.SchoolApiUrl,
                SchoolName = Session.SimsSchoolName,
                ElapsedTime = Convert.ToInt32(elapsedTime),
                SyncedAt = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                UseLatestVersion = Session.UseLatestVersion,
                SyncedSuccessCount = syncStudents.Count(s => s.SyncResult != null && s.SyncResult.IsSuccess),
                SyncedFailCount = syncStudents.Count(s => s.SyncResult != null && !s.SyncResult.IsSuccess),
                TotalSynced = syncStudents.Count,
                TotalErrorCount = syncStudents.Where(s => s.SyncResult?.Errors != null).Sum(s => s.SyncResult.Errors.Count),
                TotalWarningCount = syncStudents.Where(s => s.SyncResult?.Warnings != null).Sum(s => s.SyncResult.Warnings.Count)
                                    + syncStudents.Where(s => s.ImportedEmailWarnings != null).Sum(s => s.ImportedEmailWarnings.Count),
                TotalSimsCount = Session.TotalSimsCount,
                ExportType = syncStudents.FirstOrDefault()?.ExportType,
                ExportUrl = _exportLogUrl
            };

            var bodyData = new Analytic
            {
                Data = analyticData,
                Group = _groupId
            };

            Task.Run(() => ApiExtensions.Post<AnalyticResponse>(Session.SchoolApiUrl, "analytics", bodyData, queryParams));
        }

        /// <summary>
        /// Sends one record to the service, then uploads its photo and its contacts' photos, then
        /// updates progress and the remaining-time text. Every path that reaches the service adds
        /// the record to _syncStudents exactly once. An exception after the service call is logged,
        /// and the record is added as failed if it is not already in the results.
        /// </summary>
        async Task Export(Student student, int studentIndex, int totalItems)
        {
            try
            {
                // Used only to fill in the error texts below.
                var exportTypeName = _exportType == ExportType.Student ? "student" : "application";

                // Sets the bound current record before the display block reads its photo and name.
                StudentProcessViewModel.CurrentStudent = student;

                // The float cast comes before the multiply and divide, so fractions are kept. The
                // first of 3 items gives 33.333..., shown as 33.33%.
                var percentage = (float)(studentIndex + 1) * 100 / totalItems;

                #region Display

                // Export runs on a worker thread, so control updates go through the Dispatcher. A
                // missing photo, or one that cannot be converted, falls back to the default image.
                Dispatcher.Invoke(() =>
                {
                    var defaultUserImageUrl = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
                    if (StudentProcessViewModel.CurrentStudent.Photo == null)
                    {
                        ImgStudentPhoto.ImageSource = new BitmapImage(defaultUserImageUrl);
                    }
                    else
                    {
                        ImgStudentPhoto.ImageSource = StudentProcessViewModel.CurrentStudent.Photo.ToBitmapImage() ?? new BitmapImage(defaultUserImageUrl);
                    }

                    BdrGender.Show();

                    Log.Event($"Exporting {_exportType}: {StudentProcessViewModel.CurrentStudent.FullName} to Admissions+");
                    TxblExportContent.Text = "Exporting student: " + StudentProcessViewModel.CurrentStudent.FullName + " to Admissions+";
                });

                #endregion

                await ThreadHelpers.Sleep(100.Milliseconds());

                var queryParams = new
                {
                    Application_Form_ID = _applicationForm.GalroLinId,
                };

                #region Import

                // The service takes a list under data, so the single record is wrapped in a
                // one-item list.
                var studentData = new { data = new List<Student>(new[] { student }) };

                // Blocking call: the worker waits here for the service's reply.
                var result = Task.Run(() => ApiExtensions.Post<ExportStudentResponse>(Session.SchoolApiUrl, "import_students", studentData, queryParams)).Result;
                // On an API error the record is stored and the method returns early. No photo is
                // sent, and the progress text and remaining-time estimate are not updated for this
                // item.
                if (result.Item2 == ApiStatus.Error)
                {
                    const string errorMessage = "API error - Cannot export {0} to Admissions+ with status '{1}'";

                    Log.Event($"{string.Format(errorMessage, exportTypeName, result.Item2)} and message '{result.Item3}'", logLevel: LogLevel.Error);
                    student.SyncResult.Errors.Add(new Error($"{string.Format(errorMessage, exportTypeName, result.Item2)}"));

                    _syncStudents.Add(student);

                    return;
                }

                // Only the first item of the reply is used, matching the single record sent.
                var response = result.Item1.Data.FirstOrDefault();

                if (response is null)
                {
                    const string errorMessage = "API error - Cannot export {0} to Admissions+";

                    Log.Event(string.Format(errorMessage, exportTypeName), logLevel: LogLevel.Error);
                    student.SyncResult.Errors.Add(new Error($"{string.Format(errorMessage, exportTypeName)}"));

                    _syncStudents.Add(student);

                    return;
                }
                
                // Replaces the record's SyncResult with one built from the reply, so any messages
                // it held before the post are dropped.
                student = UpdateStudentResult(student, response);

                var canImportPhoto = true;

                // The ID check depends on the export type: a student export needs SimsStudentId
                // back, and an application export needs SimsApplicationId. If the ID is missing,
                // or the service reports failure, the record's own photo is not uploaded.
                if ((_exportType == ExportType.Student && !response.SimsStudentId.HasValue) ||
                    (_exportType == ExportType.Application && !response.SimsApplicationId.HasValue))
                {
                    const string errorMessage = "API error - Cannot export {0} to Admissions+. SIMS {0} ID is nothing";
                    var formatErrorMessage = string.Format(errorMessage, exportTypeName);

                    Log.Event(formatErrorMessage, logLevel: LogLevel.Error);
                    student.SyncResult.Errors.Add(new Error(formatErrorMessage));
                    canImportPhoto = false;
                }
                else if (!student.SyncResult.IsSuccess)
                {
                    const string errorMessage = "Cannot export {0} to Admissions+.{1}{2}";

                    var formatErrorMessage = string.Format(errorMessage, exportTypeName, Environment.NewLine, student.Message);

                    Log.Event(formatErrorMessage, logLevel: LogLevel.Error);
                    student.SyncResult.Errors.Add(new Error(formatErrorMessage));
                    canImportPhoto = false;
                }
                
                #endregion

                #region Import photo

                // The record's photo is sent only when the post succeeded and the Photo field was
                // selected.
                if (canImportPhoto && _selectedSyncFields.Any(x => x.Code == Field.Photo))
                {
                    if (student.Photo == null)
                    {
                        student.SyncResult.Debugs.Add($"Student '{student.LegalForename} {student.LegalSurname}' has no photo to import");
                    }
                    else
                    {
                        await UploadPhoto(student);
                    }
                }

                // Contact photos do not depend on canImportPhoto or the field selection. Every
                // parent with a photo is uploaded, and a parent without one only adds a debug
                // note.
                if (student.Parents != null)
                {
                    foreach (var parent in student.Parents)
                    {
                        if (parent.Photo == null)
                        {
                            student.SyncResult.Debugs.Add($"Contact '{parent.Forename} {parent.Surname}' has no photo to import");
                            continue;
                        }

                        // UploadPhoto works synchronously and returns a completed task, so each
                        // await finishes before the next parent is handled.
                        await UploadPhoto(student, parent);
                    }
                }
                
                #endregion

                // Added after the uploads so that photo warnings and errors are part of the stored
                // result.
                _syncStudents.Add(student);

                // Progress shows the one-based position: index 2 of 5 gives 3 / 5 and 60.00%.
                Dispatcher.Invoke(() =>
                {
                    TxblSequence.Text = $"{studentIndex + 1} / {totalItems}";
                    TxblPercentage.Text = $"{percentage:F2}%";
                    PgbPercentage.Value = percentage;
                    Log.Event("Sequence: " + TxblSequence.Text + " - Percentage: " + TxblPercentage.Text);
                });

                #region Remaining process times calculating

                // TOTAL_ELAPSED_TIME
                _stopwatch.Stop();
                _totalElapsedTime = _totalElapsedTime.Add(_stopwatch.Elapsed);
                // Average ticks per item over the items counted so far. After index 1 with 10 s in
                // total, the average is 5 s; with 5 items in all, 3 remain and the estimate is 15
                // s.
                var averageProcessingTime = _totalElapsedTime.Ticks / (studentIndex + 1);
                var std1 = averageProcessingTime.ToTimeSpan();
                var totalEstimatedTime = (averageProcessingTime * (totalItems - (studentIndex + 1))).ToTimeSpan();

                // After the first value is shown, the estimate may not rise. A larger figure is
                // replaced by the last shown time, minus one second when items average more than
                // one second. Last shown 20 s, new figure 25 s and an average of 5 s give 19 s.
                if (totalEstimatedTime > _lastRemainingTime && _lastRemainingTime > 0.Seconds())
                {
                    totalEstimatedTime = std1 > 1.Seconds() ? _lastRemainingTime.Subtract(1.Seconds()) : _lastRemainingTime;
                }

                Dispatcher.Invoke(() =>
                {
                    // Humanize with precision 2 and a minimum unit of seconds prints at most the
                    // two largest units, such as 1 minute, 5 seconds. _lastRemainingTime is
                    // updated here, on the UI thread, with the value just shown.
                    TxblEstimatedTime.Text = @"About " + totalEstimatedTime.Humanize(2, minUnit: TimeUnit.Second) + @" remaining";
                    _lastRemainingTime = totalEstimatedTime;
                    Log.Event(TxblEstimatedTime.Text);
                });

                #endregion
            }
            catch (Exception e)
            {
                // Any throw inside the block lands here. A record already in the results is left
                // alone; otherwise it is marked failed with a generic error.
                Log.Event("Cannot export student data to A+", e, LogLevel.Error);

                if (!_syncStudents.Contains(student))
                {
                    student.SyncResult.IsSuccess = false;
                    student.SyncResult.Errors.Add(new Error("Cannot export student data to A+"));
                    _syncStudents.Add(student);
                }
            }
        }

        /// <summary>
        /// Sends one contact's photo to save_avatars under the name avatar_contact_ followed by the
        /// contact ID as an int. Unreadable photo data fails the whole record with an error, while
        /// an upload problem only adds a warning and leaves IsSuccess alone. Runs synchronously and
        /// returns a completed task; exceptions are logged and swallowed.
        /// </summary>
        private Task UploadPhoto(Student student, Parent parent)
        {
            try
            {
                Log.Event($"Uploading photo of contact '{parent.Forename} {parent.Surname}' for exporting to Admissions+");

                var isWarning = false;

                var photoName = $"avatar_contact_{parent.SimsContactId.ToInt()}";

                var photoBytes = parent.Photo.ToBytes();
                if (photoBytes == null)
                {
                    const string message = @"Could not get photo data of contact '{0} {1}' for exporting to Admissions+";
                    var errorMessage = string.Format(message, parent.Forename, parent.Surname);
                    Log.Event(errorMessage, logLevel: LogLevel.Error);

                    student.SyncResult.IsSuccess = false;
                    student.SyncResult.Errors.Add(new Error(errorMessage));

                    return Task.CompletedTask;
                }

                var photoFile = new PostFile()
                {
                    Key = photoName,
                    Name = $"{photoName}{".png"}",
                    Stream = new MemoryStream(photoBytes)
                };

                var responses = Task.Run(() => ApiExtensions.PostFile<ExportFilesResponse>(Session.SchoolApiUrl, photoFile, "save_avatars")).GetAwaiter().GetResult();

                var isSuccess = responses.Item2 == ApiStatus.Success;

                // Success needs both an OK status and a non-empty Data list. Each failed item in
                // Data becomes a warning carrying its message, and any other reply adds one
                // generic warning. A reply with OK status but no Data therefore counts as a failed
                // upload here.
                if (isSuccess && responses.Item1?.Data != null && responses.Item1.Data.Any())
                {
                    foreach (var responseItem in responses.Item1.Data.Where(responseItem => !responseItem.Success))
                    {
                        isWarning = true;

                        const string message = @"Cannot upload photo '{0}' for contact '{1} {2}' to Admissions+ with message '{3}'";
                        var warningMessage = string.Format(message, photoName, parent.Forename, parent.Surname, responseItem.Message);
                        Log.Event(warningMessage, logLevel: LogLevel.Warning);

                        student.SyncResult.Warnings.Add(new SyncMessage(warningMessage, AnalyticCategories.Photo, AnalyticTypes.ObjectNotFoundOrDeleted));
                    }
                }
                else
                {
                    isWarning = true;

                    const string message = @"Cannot upload photo '{0}' for contact '{1} {2}' to Admissions+";
                    var warningMessage = string.Format(message, photoName, parent.Forename, parent.Surname);
                    Log.Event(warningMessage, logLevel: LogLevel.Warning);

                    student.SyncResult.Warnings.Add(new SyncMessage(warningMessage, AnalyticCategories.Photo, AnalyticTypes.ObjectNotFoundOrDeleted));
                }

                if (!isWarning)
                {
                    Log.Event($"Uploaded photo of contact '{parent.Forename} {parent.Surname}' for exporting to Admissions+ successfully");
                }

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Log.Event("Cannot upload photo to A+", e, LogLevel.Error);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same upload for the record's own photo. It is named avatar_student_ plus SimsStudentId
        /// for student exports, or avatar_application_ plus SimsApplicationId otherwise. It has no
        /// catch of its own, so exceptions reach the handler in Export.
        /// </summary>
        private Task UploadPhoto(Student student)
        {
            Log.Event($"Uploading photo of student '{student.LegalForename} {student.LegalSurname}' for exporting to Admissions+");

            var isWarning = false;

            var photoName = $"{(_exportType == ExportType.Student ? $"avatar_student_{student.SimsStudentId.ToInt()}" : $"avatar_application_{student.SimsApplicationId.ToInt()}")}";

            var photoBytes = student.Photo.ToBytes();
            if (photoBytes == null)
            {
                const string message = @"Could not get photo data of student '{0} {1}' for exporting to Admissions+";
                var errorMessage = string.Format(message, student.LegalForename, student.LegalSurname);
                Log.Event(errorMessage, logLevel: LogLevel.Error);

                student.SyncResult.IsSuccess = false;
                student.SyncResult.Errors.Add(new Error(errorMessage));

                return Task.CompletedTask;
            }

            var photoFile = new PostFile()
            {
                Key = photoName,
                Name = $"{photoName}{".png"}",
                Stream = new MemoryStream(photoBytes)
            };

            var responses = Task.Run(() => ApiExtensions.PostFile<ExportFilesResponse>(Session.SchoolApiUrl, photoFile, "save_avatars")).GetAwaiter().GetResult();

            var isSuccess = responses.Item2 == ApiStatus.Success;

            // Unlike the contact version, an OK status with no Data adds no warning and is logged
            // as a successful upload. Only failed items or a non-OK status produce warnings.
            if (isSuccess)
            {
                if (responses.Item1?.Data != null && responses.Item1.Data.Any())
                {
                    foreach (var responseItem in responses.Item1.Data)
                    {
                        if (responseItem.Success)
                        {
                            continue;
                        }

                        isWarning = true;

                        const string message = @"Cannot upload photo '{0}' for student '{1} {2}' to Admissions+ with message '{3}'";
                        var warningMessage = string.Format(message, photoName, student.LegalForename, student.LegalSurname, responseItem.Message);
                        Log.Event(warningMessage, logLevel: LogLevel.Warning);

                        student.SyncResult.Warnings.Add(new SyncMessage(warningMessage, AnalyticCategories.Photo, AnalyticTypes.ObjectNotFoundOrDeleted));
                    }
                }
            }
            else
            {
                isWarning = true;

                const string message = @"Cannot upload photo '{0}' for student '{1} {2}' to Admissions+";
                var warningMessage = string.Format(message, photoName, student.LegalForename, student.LegalSurname);
                Log.Event(warningMessage, logLevel: LogLevel.Warning);

                student.SyncResult.Warnings.Add(new SyncMessage(warningMessage, AnalyticCategories.Photo, AnalyticTypes.ObjectNotFoundOrDeleted));
            }

            if (!isWarning)
            {
                Log.Event($"Uploaded photo of student '{student.LegalForename} {student.LegalSurname}' for exporting to Admissions+ successfully");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the service's reply onto the sent record and rebuilds its SyncResult from
        /// IsExportSuccess. On success Errors is empty and Info holds the reply's Message. On
        /// failure Errors holds one Error per ExportErrors entry and Info is empty. Returns the
        /// same instance it was given.
        /// </summary>
        private Student UpdateStudentResult(Student student, Student studentResult)
        {
            student.GalroLinId = studentResult.GalroLinId;
            student.Url = studentResult.Url;
            student.IsExportSuccess = studentResult.IsExportSuccess;
            student.Message = studentResult.Message;
            student.ExportErrors = studentResult.ExportErrors;
            student.TakenEmailErrors = studentResult.TakenEmailErrors;
            student.ImportedEmailWarnings = studentResult.ImportedEmailWarnings;
            // The Info check reads student.IsExportSuccess, which was copied from the reply just
            // above, so it always agrees with IsSuccess.
            student.SyncResult = new SyncResult
            {
                IsSuccess = studentResult.IsExportSuccess.ToBoolean(), 
                Errors = studentResult.IsExportSuccess.ToBoolean() ? new List<Error>() : studentResult.ExportErrors.Select(e => new Error(e)).ToList(),
                Warnings = new List<SyncMessage>(), 
                Info = (student.IsExportSuccess.ToBoolean() ? new List<string> { studentResult.Message } : new List<string>()),
                Debugs = new List<string>(), 
                Successes = new List<string>()
            };

            return student;
        }

        /// <summary>
        /// Both timers use Background priority, so their ticks wait behind input and rendering work
        /// on the dispatcher. Only the loading timer is started here.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 300.Milliseconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();

            _webViewTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 30.Seconds() };
            _webViewTimer.Tick += WebViewTimer_OnTick;
        }

        /// <summary>
        /// Running total of per-item time and the last estimate shown. Export uses both to keep the
        /// remaining-time text from rising.
        /// </summary>
        TimeSpan _totalElapsedTime = 0.Seconds();
        TimeSpan _lastRemainingTime = 0.Seconds();

        /// <summary>
        /// Starts the export only on the first load. _isDataLoaded stops a later Loaded event, once
        /// the view model exists, from starting the timers again.
        /// </summary>
        private void ExportApplicationsProcessPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            InitTimers();
        }

        /// <summary>
        /// Stops SnackbarHelpers from tracking the page's snackbar once the page leaves the visual
        /// tree.
        /// </summary>
        private void ExportApplicationsProcessPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            SnackbarHelpers.Untrack(SnbExportProcess);
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");

            Close();
        }

        /// <summary>
        /// Writes _htmlContent to a file the user picks, starting on the desktop with a name built
        /// from _reportTime. The loading overlay covers the dialog and is hidden on cancel, on
        /// success and after an error. The file is written through the dialog's own stream;
        /// _fileName, with .html added when missing, is kept only for the Open action.
        /// </summary>
        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Save is OnClick");

            if (Session.IsHosted)
            {
                SnbExportProcess.ShowMessage("Cannot execute in hosted environment", MessageType.Error);

                return;
            }

            BdrLoading.Show();

            try
            {
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = $"{"Export_Applications"} report {_reportTime:yyyy_MM_dd_HH_mm_ss}{".html"}",
                    Filter = "HTML File (*.html)|*.html",
                    AddExtension = true,
                };

                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event($"User cancelled saving process");
                    BdrLoading.Hide();

                    return;
                }

                _fileName = saveFileDialog.FileName;
                if (!_fileName.EndsWith(".html"))
                {
                    _fileName += ".html";
                }

                using (var streamWriter = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    streamWriter.Write(_htmlContent);
                }

                Log.Event($"Saved report file");

                SnbExportProcess.ShowMessage("Saved report file", MessageType.Confirm, actionContent: "Open", action: OpenDownloadFile);
            }
            catch (Exception exception)
            {
                var errorMessage = "Cannot save HTML report. Please try again!";
                Log.Event(errorMessage, exception, LogLevel.Error);
                // Error snackbar shown for 2 seconds.
                SnbExportProcess.ShowMessage(errorMessage, MessageType.Error, default, null, null, 2.Seconds());
            }

            BdrLoading.Hide();
        }

        /// <summary>
        /// Opens the saved report with the shell's default program for its type; a failure is only
        /// logged.
        /// </summary>
        private void OpenDownloadFile(object o)
        {
            Log.Event("Opening the downloaded file: " + _fileName);

            try
            {
                WindowHelpers.OpenWithShell(_fileName);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open the downloaded file: " + _fileName, ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// This page enables BtnViewLog only after GenerateExportLog has stored a well-formed link,
        /// so _exportLogUrl is set when this runs from the button.
        /// </summary>
        private void BtnViewLog_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ViewLog is OnClick");

            try
            {
                WindowHelpers.OpenWithShell(_exportLogUrl);
            }
            catch (Exception exception)
            {
                var errorMessage = "Cannot open export log on Admissions+. Please try again!";
                Log.Event(errorMessage, exception, LogLevel.Error);
                SnbExportProcess.ShowMessage(errorMessage, MessageType.Error);
            }
        }

        /// <summary>
        /// Prepares the WebView as soon as the control is initialised. The zoom undoes the combined
        /// system and app scaling: a system scale of 1.25 with an app scale of 1.0 gives 0.8. The
        /// control is also registered as Session.ActiveWebViewControl.
        /// </summary>
        private async void WvReport_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Report is OnInitialized");

            await WvReport.InitCoreWebView();
            await ThreadHelpers.Sleep();
            WvReport.ZoomFactor = 1.0 / (SharedObjects.SystemScale * SharedObjects.AppScale);
            Session.ActiveWebViewControl = WvReport;
        }

        /// <summary>
        /// Links into the school API are opened in the user's browser and the in-page navigation is
        /// cancelled. _isOpeningUrl tells the completed handler that the failure which follows is
        /// expected. Other navigations, including the NavigateToString call, go ahead.
        /// </summary>
        private void WvReport_OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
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
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// A successful navigation reveals the report; a failed one shows the error panel unless it
        /// came from a cancelled link. In every case the flag is reset and the loading overlay is
        /// hidden.
        /// </summary>
        private void WvReport_OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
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
        /// Stopping and clearing the timer makes it fire once, so LoadData runs a single time from
        /// a normal start.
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
        /// Fallback that runs 30 seconds after the report was handed to the WebView. If the WebView
        /// is still not visible, the report panels and overlay are hidden and the error panel is
        /// shown. Stopping and clearing the timer keeps this to one run.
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
        /// Opens the uploaded copy of the report in the browser. LoadData clears this text when
        /// there is no upload link and the WebView could not load the report.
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
    }
}
