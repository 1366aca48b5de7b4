/*
 * Runs an import of transition data into SIMS for one application form and a list of students,
 * shows progress while it runs, then builds an HTML report, uploads the report and analytics, and
 * shows the report in a WebView2. The constructor stores the inputs and marks the main window as
 * syncing. Loaded starts a one-shot 300 ms timer whose tick calls LoadData. LoadData runs each
 * stage in Task.Run and sends UI updates back through the Dispatcher. LoadData also sets
 * _htmlContent, _reportTime, _groupId and _htmlReportUrl, which the save button, the help link and
 * the analytic upload read later. A 30 s WebView timer is started just before navigation and shows
 * an error panel if the report is still hidden when it fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Analytic = GalroLin.Models.App.Analytic;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using MaterialDesignThemes.Wpf;
using Application = System.Windows.Application;
using GalroLin.Processes.Common;
using Humanizer;
using TimeUnit = Humanizer.Localisation.TimeUnit;
using static Common.Shared.SharedEnums;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Views.Pages.Processes
{
	/// <summary>
	/// Interaction logic for ImportTransactionDataProcessPage.xaml
	/// </summary>
	public  partial class ImportTransactionDataProcessPage: BaseDialog
	{
		// Private properties
		private TimeSpan _totalElapsedTime = 0.Seconds();
		/// <summary>
		/// Last remaining-time estimate shown to the user; zero means none has been shown yet. The
		/// student loop uses it to stop the estimate from going up.
		/// </summary>
		private TimeSpan _lastRemainingTime = 0.Seconds();

		/// <summary>
		/// Null until LoadData creates it on a background thread, so the fix-aspects click and the
		/// completion checks need LoadData to have run first.
		/// </summary>
		public ImportTransactionDataProcessViewModel ImportTransactionDataProcessViewModel;

		/// <summary>
		/// One-shot timer that delays LoadData until the page has loaded; it is stopped and set to
		/// null on its first tick.
		/// </summary>
		private DispatcherTimer _loadingTimer;
		/// <summary>
		/// Watchdog for the report navigation; it is created in InitTimers but started only in
		/// LoadData, right before NavigateToString.
		/// </summary>
		private DispatcherTimer _webViewTimer;

		private readonly List<Student> _syncStudents;
		private readonly List<TransitionDataItem> _transitionData;
		/// <summary>
		/// Passed with _transitionData into the view model; only _transitionData goes into the
		/// report.
		/// </summary>
		private readonly List<TransitionDataItem> _allTransitionData;

		private readonly ApplicationForm _applicationForm;
		/// <summary>
		/// Whole seconds from 1970-01-01 to the local end time. It is set before
		/// UploadImportAnalytic runs so that the report upload and the analytic share one group
		/// value.
		/// </summary>
		private int _groupId;
		private string _htmlContent;
		private DateTime _reportTime;
		private string _fileName;
		/// <summary>
		/// Set only after the SIMS load stage finishes; a later Loaded event then returns early
		/// instead of starting the import again.
		/// </summary>
		private bool _isDataLoaded;
		/// <summary>
		/// Set when a navigation is cancelled so the link can open in the shell; the cancelled
		/// navigation then fails, and this flag stops that failure from showing the error panel.
		/// </summary>
		private bool _isOpeningUrl;
		private string _htmlReportUrl;

		public ImportTransactionDataProcessPage( ApplicationForm applicationForm, List<Student> syncStudents, List<TransitionDataItem> transitionData, List<TransitionDataItem> allTransitionData )
		{
			InitializeComponent();
			Log.Event("Initialized");
			
			// Reversed at the end of LoadData, after the log upload.
			App.MainWindow.IsSyncing = true;
			App.MainWindow.UntrackActivity();
			
			_applicationForm = applicationForm;
			_syncStudents = syncStudents;
			_transitionData = transitionData;
			_allTransitionData = allTransitionData;
			
			// Hidden in hosted sessions; BtnSave_OnClick checks Session.IsHosted again as a second
			// guard.
			BtnSave.Visibility = (!Session.IsHosted).ToVisibility();

			IcoGender.Hide();

			TxblEstimatedTime.Text = "Calculating remaining time...";
		}

		// Event method
		private void ImportTransactionDataProcessPage_OnLoaded( object sender, RoutedEventArgs e )
		{
			// Loaded can fire more than once, for example when the element re-enters the visual
			// tree; this check stops a second import run.
			if ( _isDataLoaded )
			{
				return;
			}
			
			Log.Event("Loaded");

			InitTimers();
		}

		private void ImportTransactionDataProcessPage_OnUnloaded( object sender, RoutedEventArgs e )
		{
			Log.Event("Unloaded");
			
			SnackbarHelpers.Untrack(SnbImportTransitionDataProcess);
		}

		private void BtnClose_OnClick( object sender, RoutedEventArgs e )
		{
			Log.Event("Button Close is OnClick");
			
			Close();
		}

		private void BtnFixAspectsNotFound_OnClick( object sender, System.Windows.RoutedEventArgs e )
		{
			Log.Event("Button FixAspectsNotFound is OnClick");
			
			// The WebView is hidden while the modal dialog is open and an overlay takes its place;
			// both are switched back once the dialog closes.
			WvReport.Hide();
			
			BdrWebViewOverlay.Show();

			Log.Debug("Start Reset SIMS Aspect IDs");
			var resetSimsIdsDialog = new ResetSimsIdsDialog(ImportTransactionDataProcessViewModel.GetImportTransitionDataProcess());

			resetSimsIdsDialog.ShowModal();
			
			WvReport.Show();
			BdrWebViewOverlay.Hide();
			
			// A true result hides the button and returns early, so the completion debug line is
			// written only when the dialog does not return true.
			if ( resetSimsIdsDialog.GetResult().ToBoolean() )
			{
				BtnFixAspectsNotFound.Hide();
				return;
			}

			Log.Debug("Completed Reset SIMS Aspect IDs");
		}

		private void BtnSave_OnClick( object sender, RoutedEventArgs e )
		{
			Log.Event("Button Save is OnClick");
			
			if ( Session.IsHosted )
			{
				SnbImportTransitionDataProcess.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
				return;
			}

			BdrLoading.Show();
			
			try
			{
				// The default name uses _reportTime, which LoadData sets just before the upload;
				// before that it holds DateTime's default value.
				var saveFileDialog = new System.Windows.Forms.SaveFileDialog
									   {
										   InitialDirectory = Environment.GetFolderPath( Environment.SpecialFolder.Desktop ),
										   FileName = $"{nameof(ReportType.Import_Transition_Data)} report {_reportTime:yyyy_MM_dd_HH_mm_ss}{".html"}",
										   Filter = "HTML File (*.html)|*.html",
										   AddExtension = true
									   };
												
				if ( saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				{
					Log.Event("User cancelled saving process");
					
					BdrLoading.Hide();
					return;
				}
					
				_fileName = saveFileDialog.FileName;

				// _fileName is the path OpenDownloadFile opens later; the content itself is
				// written through the dialog's OpenFile stream.
				if ( !_fileName.EndsWith( ".html" ) )
				{
					_fileName += ".html";
				}

				using ( StreamWriter writer = new StreamWriter( saveFileDialog.OpenFile() ) )
				{
					writer.Write( _htmlContent );
				}

				Log.Event("Saved report file");
					
				// The snackbar's Open action calls OpenDownloadFile.
				SnbImportTransitionDataProcess.ShowMessage("Save report file completed", MessageType.Success, MessageMode.Action, "Open", OpenDownloadFile );
			}
			catch ( Exception exception )
			{
				Log.Event("Cannot save HTML report. Please try again!", exception, LogLevel.Error );
				SnbImportTransitionDataProcess.ShowMessage("Cannot save HTML report. Please try again!", MessageType.Error, duration: 2.Seconds());
			}

			// Runs after both a successful save and a caught exception; the cancel path hides the
			// overlay on its own.
			BdrLoading.Hide();
		}

		private async void WvReport_OnInitialized(object sender, EventArgs e)
		{
			Log.Event("WebView Report is OnInitialized");
			
			await WvReport.InitCoreWebView(3);

			await ThreadHelpers.Sleep();

			// Reverses the combined display scaling. For example, system scale 1.25 and app scale
			// 1.0 give a zoom of 0.8.
			WvReport.ZoomFactor = 1d / (SharedObjects.SystemScale * SharedObjects.AppScale);

			Session.ActiveWebViewControl = WvReport;
		}

		private void WvReport_OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			Log.Event("WebView Report is On Navigation Starting to url");
												
			try
			{
				// Links under the school API URL open in the user's shell browser and the in-view
				// navigation is cancelled.
				if ( e.Uri.StartsWith( Session.SchoolApiUrl ) )
				{
					_isOpeningUrl = true;
					WindowHelpers.OpenWithShell( e.Uri );
					e.Cancel = true;
				}
			}
			catch ( Exception exception )
			{
				Log.Event($"Cannot view student {e.Uri} on user browser", exception, LogLevel.Error );
			}
		}

		private void WvReport_OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			Log.Event($"WebView Report is On Navigation Completed Completed with status: '{e.WebErrorStatus}'");

			// A successful navigation makes the report visible; WebViewTimer_OnTick checks that
			// visibility.
			if ( e.IsSuccess )
			{
				BdrReport.Show();				
				WvReport.Show();
			}
			else if ( !_isOpeningUrl )
			{
				BdrWebViewError.Show();
			}

			// Reset after every completion so that only the one cancelled navigation is ignored.
			_isOpeningUrl = false;
			BdrLoading.Hide();
		}

		/// <summary>
		/// One-shot: the tick stops and drops the timer before calling LoadData. If stopping
		/// throws, InitTimers builds new timers, and LoadData still runs once from this tick.
		/// </summary>
		private void LoadingTimer_OnTick(object sender, EventArgs e)
		{
			try
			{
				_loadingTimer.Stop();
				_loadingTimer = null;
			}
			catch ( Exception exception )
			{
				Log.Event("Loading timer crashed. Try to initialize again", exception, LogLevel.Error);
				InitTimers();
			}

			LoadData();
		}

		/// <summary>
		/// Fires 30 s after navigation starts. If the WebView is visible by then, navigation has
		/// succeeded and nothing changes; otherwise the loading overlay and report are hidden and
		/// the error panel is shown.
		/// </summary>
		private void WebViewTimer_OnTick(object sender, EventArgs e)
		{
			Log.Event("WebViewTimer is OnTick");
			
			try
			{
				_webViewTimer.Stop();
				_webViewTimer = null;
			}
			catch ( Exception exception )
			{
				Log.Event("WebView timer crashed. Try to initialize again", exception, LogLevel.Error);
			}

			if ( WvReport.Visibility == Visibility.Visible )
			{
				return;
			}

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
				// _htmlReportUrl is set only when the upload returned a non-blank URL; otherwise
				// it stays null.
				WindowHelpers.OpenWithShell( _htmlReportUrl );
			}
			catch ( Exception exception )
			{
				Log.Event($"Cannot open HelpUrl :{_htmlReportUrl}", exception, LogLevel.Error );
			}
		}

		// Private methods 
		private async void LoadData()
		{
			// Runs the whole import in order: load SIMS aspect, student and application data; sync
			// each active transition item; write aspect IDs back; sync each student; write student
			// aspect IDs back; then build, upload and show the report. Every stage is awaited
			// before the next one starts.
			Log.Event("Loading data");

			Log.DebugSeparator();
			Log.Debug("--- IMPORT TRANSITION DATA PROCESS STARTED ---");
			Log.Debug( "Selected application form: " + _applicationForm.Name + " || ID: " + _applicationForm.GalroLinId );

			TxblName.Text = "Loading SIMS data...";
			TxblPercentage.Hide(false);

			TxblImportContent.Text = "Loading SIMS aspect data...";
			await Task.Run(() => Dispatcher?.Invoke(() => ThreadHelpers.Sleep(300.Milliseconds())));

			// Starting estimate is 14 s plus 2 s per student. For 10 students that is 34 s; the
			// three load steps then subtract 3, 5 and 4 s, leaving 22 s.
			var totalEstimatedTime = 12.Seconds() + 2.Seconds() + (_syncStudents.Count * 2).Seconds();

			TxblEstimatedTime.Text = $"About {totalEstimatedTime.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining";
			await Task.Run( () =>
			{
				// The view model is built on the background thread, but DataContext belongs to a
				// UI element and is therefore set through the Dispatcher.
				ImportTransactionDataProcessViewModel = new ImportTransactionDataProcessViewModel
														{
															TransitionData = _transitionData,
															AllTransitionData = _allTransitionData
														};

				Dispatcher?.Invoke(() => DataContext = ImportTransactionDataProcessViewModel);
				// A placeholder student that has only the SIMS logo image; it is the current
				// student while SIMS data loads.
				ImportTransactionDataProcessViewModel.CurrentStudent = CreateSimsStudent();
				ImportTransactionDataProcessViewModel.LoadSimsAspectData();
				
				totalEstimatedTime -= 3.Seconds();
				var estimatedTimeLocal = totalEstimatedTime;
				Dispatcher?.Invoke(() => TxblEstimatedTime.Text = $"About {estimatedTimeLocal.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining");

				Dispatcher?.Invoke(() => TxblImportContent.Text = "Loading SIMS student data...");
				Thread.Sleep(300.Milliseconds());
				ImportTransactionDataProcessViewModel.LoadSimsStudentData();

				totalEstimatedTime -= 5.Seconds();
				var estimatedTimeLocal1 = totalEstimatedTime;
				Dispatcher?.Invoke(() => TxblEstimatedTime.Text = $"About {estimatedTimeLocal1.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining");
				
				Dispatcher?.Invoke(() => TxblImportContent.Text = "Loading SIMS application data...");
				Thread.Sleep(800.Milliseconds());
				ImportTransactionDataProcessViewModel.LoadSimsApplicationData();
				
				totalEstimatedTime -= 4.Seconds();
				Dispatcher?.Invoke(() => TxblEstimatedTime.Text = $"About {totalEstimatedTime.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining");
			} );
			
			// Shown again on the UI thread after the background task ends, with the total reduced
			// by all three load steps.
			TxblEstimatedTime.Text = $"About {totalEstimatedTime.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining";
			_isDataLoaded = true;

			// Sync general Transition Data
			TxblName.Text = "Updating aspect data from A+ to SIMS";
			
			var stopwatch = new Stopwatch();

			// Elapsed time for the analytic is measured from here, so the SIMS load stage is not
			// counted.
			var startTime = DateTime.Now;
			await Task.Run( () =>
			{
				Thread.Sleep(500.Milliseconds());

				foreach ( var transitionDataItem in ImportTransactionDataProcessViewModel.TransitionData )
				{
					// Inactive items are skipped completely; they get no placeholder student,
					// status text or result log.
					if ( !transitionDataItem.Active.ToBoolean() )
					{
						continue;
					}

					// Each transition item is shown as a placeholder student named after its
					// column heading.
					ImportTransactionDataProcessViewModel.CurrentStudent = CreateGeneralStudent( transitionDataItem );
					
					// Invoke is synchronous, so the status text is updated before this item's sync
					// begins.
					Dispatcher?.Invoke(() =>
					{
						Log.Event("Importing Transition Data : " + transitionDataItem.ColumnHeading);

						TxblImportContent.Text = "Importing Transition Data: " + transitionDataItem.ColumnHeading;
					} );

					ImportTransactionDataProcessViewModel.SyncTransitionQuestions( transitionDataItem );

					LogWriter.PrintTransitionDataResult( transitionDataItem );
				}
				
			} );
			await ThreadHelpers.Sleep();
			
			await Task.Run( () =>
			{
				// Runs only after every transition item has been synced.
				ImportTransactionDataProcessViewModel.SyncSimsAspectIdBackToGalroLin();
			} );
			await ThreadHelpers.Sleep();
			
			Log.Debug( new string('-', 100) );
			Log.Debug( string.Empty );
			
			await Task.Run( () =>
			{
				Dispatcher?.Invoke(() =>
			   	{
			   		IcoGender.Show();			   		
			   		TxblPercentage.Show();
			   		TxblSequence.Show();
			   	} );

				foreach ( var syncStudent in _syncStudents )
				{
					// The stopwatch is reset for each student, and each run is added to
					// _totalElapsedTime for the average.
					stopwatch.Reset();
					stopwatch.Start();
					
					ImportTransactionDataProcessViewModel.CurrentStudent = syncStudent;

					// Position is counted from one. For example, the 3rd of 8 students gives 37.5,
					// shown as "37.50%". IndexOf returns the first match, so a repeated student
					// object reports its first position.
					var percentage = (_syncStudents.IndexOf( syncStudent ) + 1) * 100f / _syncStudents.Count;

					// Invoke runs this async lambda as a void delegate and returns once the lambda
					// first yields, so the loop does not wait for the whole delay.
					Dispatcher?.Invoke(async () =>
					{
						Log.Event("Importing Transition Data for student: " + syncStudent.FullName);
						TxblName.Text = syncStudent.FullName;
						TxblImportContent.Text = "Importing Transition Data for student: " + syncStudent.FullName;
						await ThreadHelpers.Sleep(3.Seconds());
					} );

					ImportTransactionDataProcessViewModel.SyncStudentTransitionData(syncStudent, _applicationForm.GalroLinId);

					Dispatcher?.Invoke(() =>
					{
						TxblSequence.Text = $"{_syncStudents.IndexOf( syncStudent ) + 1} / {_syncStudents.Count}";
						TxblPercentage.Text = $"{percentage:F2}%";
						Log.Event("Sequence: " + TxblSequence.Text + " - Percentage: " + TxblPercentage.Text);
					} );
					
					stopwatch.Stop();
					_totalElapsedTime += stopwatch.Elapsed;
					var mentionedCustomersCount = _syncStudents.IndexOf(syncStudent) + 1;
					// Average time per finished student times the number left. For example, 20 s
					// in total after 4 of 10 gives 5 s each and 30 s remaining.
					var avgTimeComplete = (_totalElapsedTime.Ticks / mentionedCustomersCount).ToTimeSpan();
					var remainingTime = (avgTimeComplete.Ticks * (_syncStudents.Count - mentionedCustomersCount)).ToTimeSpan();

					// The estimate is not allowed to rise. If the new value is above the last
					// shown non-zero value, it drops by 1 s when the average is over 1 s, or else
					// stays the same. For example, last 30 s, new 36 s, average 6 s: 29 s is
					// shown.
					if ( remainingTime > _lastRemainingTime && _lastRemainingTime > 0.Seconds() )
					{
						remainingTime = avgTimeComplete > 1.Seconds() ? _lastRemainingTime.Subtract(1.Seconds()) : _lastRemainingTime;
					}

					Dispatcher?.Invoke( () =>
					{
						TxblEstimatedTime.Text = $"About {remainingTime.Humanize(2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second)} remaining";
						// Written inside a synchronous Invoke, so the next iteration reads the
						// updated value.
						_lastRemainingTime = remainingTime;
					} );

					LogWriter.PrintTransitionDataResult(syncStudent);
				}
			} );
			await ThreadHelpers.Sleep();
			
			await Task.Run( () =>
			{
				Dispatcher?.Invoke( () => BdrLoading.Show() );
				ImportTransactionDataProcessViewModel.SyncSimsStudentAspectIdBackToGalroLin();

				var endTime = DateTime.Now;
				var endTimeString = endTime.ToString("dddd, dd MMMM yyyy h:mm tt");
				
				// The report covers the view model's students and _transitionData, labelled with
				// the formatted end time.
				var reportProcess = new ReportProcess( ImportTransactionDataProcessViewModel.Students, endTimeString, 
																		 SyncType.ImportTransitionData, _applicationForm, _transitionData );
				
				_htmlContent = reportProcess.ToHtmlContent();
				
				// A blank report is only logged; the upload still runs, and BtnSave is disabled
				// later when the content is blank.
				if ( _htmlContent.IsNullOrWhiteSpace() )
				{
					Log.Event("Cannot generate HTML Report", LogLevel.Error );
				}

				Log.Event("Uploading HTML Report to Admissions+");
				
				_groupId = (int) endTime.Subtract( new DateTime( 1970, 1, 1 ) ).TotalSeconds;

				var bodyData = new
							   {
								   eventType = ReportType.Import_Transition_Data.ToString(),
								   email = Session.UserEmail,
								   group = _groupId,
								   applicationFormId = _applicationForm.GalroLinId,
							   };
				
				// Sets both the uploaded file name and the default name in the save dialog.
				_reportTime = DateTime.Now;
				
				var postFile = new PostFile
							   {
								   Key = "file",
								   Name = $"{_reportTime:yyyy_MM_dd_HH_mm_ss}_{nameof(ReportType.Import_Transition_Data)}.html",
								   Stream = new MemoryStream( Encoding.UTF8.GetBytes( _htmlContent ) )
							   };
				
				// Blocks this background thread until the upload finishes; only the response
				// element of the returned tuple is used.
				var (response, _, _, _) = Task.Run(async () => await Session.SchoolApiUrl.PostFile<PostFileResponse>(postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();
				
				if ( response == null )
				{
					Log.Event("Something went wrong with the API", LogLevel.Error );
				}
				else if ( response.Url.IsNullOrWhiteSpace() )
				{
					Log.Event("Something went wrong with the API - The system can not parse the data", LogLevel.Error );
				}
				else
				{
					_htmlReportUrl = response.Url;
				}
				
				var elapsedTime = ( endTime - startTime ).TotalSeconds;
				
				// Must run after _groupId is set, because the analytic reads it as its Group.
				UploadImportAnalytic( elapsedTime, startTime );

				// Not awaited, so the outer task and the completion UI below can finish before the
				// report has loaded. The watchdog timer is started before navigation so that a
				// navigation that never completes still ends on the error panel.
				Task.Run(async () => await Dispatcher?.Invoke( async () =>
										   {
											   if ( WvReport.CoreWebView2 == null )
											   {
												   await WvReport.InitCoreWebView(3);
											   }

											   try
											   {
												   _webViewTimer.Start();
												   Log.Event("Start opening WebView report");
												   WvReport.NavigateToString( _htmlContent );
											   }
											   catch ( Exception exception )
											   {
												   Log.Event( "Cannot load html report", exception, LogLevel.Error );
													   
												   BdrWebViewError.Show();
												   BdrReport.Hide();
												   WvReport.Hide();

												   // With no uploaded URL there is no link to offer, so
												   // the help text is cleared.
												   if ( _htmlReportUrl.IsNullOrWhiteSpace() )
												   {
													   TxblHelpUrl.Text = string.Empty;
												   }
											   }
											   finally
											   {
												   Log.Debug( string.Empty );
												   Log.Debug("--- IMPORT TRANSITION DATA  PROCESS COMPLETED ---");
												   Log.DebugSeparator();
											   }
										   }
										 
									) );
			} );

			TxblEstimatedTime.Text = "COMPLETED";
			TxblEstimatedTime.Foreground = SharedConstants.COLOR_GREEN;
			TxblEstimatedTime.Opacity = 1;
			TxblEstimatedTime.FontWeight = FontWeights.Bold;

			// Saving is allowed only when report content was generated.
			BtnSave.IsEnabled = _htmlContent.IsNotNullOrWhiteSpace();
			BtnClose.Enable();
			BtnFixAspectsNotFound.Visibility = ImportTransactionDataProcessViewModel.IsInvalidAspectData().ToVisibility( false );

			// Success when every student and every transition item succeeded, warning when every
			// one failed, and the plain notification otherwise. All is true for an empty list, so
			// with no students and no items the success branch runs.
			if ( ImportTransactionDataProcessViewModel.Students.All( s => s.SyncResult.IsSuccess ) && ImportTransactionDataProcessViewModel.TransitionData.All( s => s.SyncResult.IsSuccess ) )
			{
				NotificationHelpers.ShowNotification("Import Transition Data", "Import data successfully!", NotificationType.Success, 3000);
				
				Log.Event("Import data successfully!");
			}
			else if ( ImportTransactionDataProcessViewModel.Students.All( s => !s.SyncResult.IsSuccess ) && ImportTransactionDataProcessViewModel.TransitionData.All( s => !s.SyncResult.IsSuccess ) )
			{
				NotificationHelpers.ShowNotification("Import Transition Data", "Import data completed!", NotificationType.Warning );
			
				Log.Event( "Import data completed!" );
			}
			else
			{
				NotificationHelpers.ShowNotification("Import Transition Data", "Import data completed!");
				
				Log.Event("Import data completed!");
			}
			
			await Task.Run(() =>
			{
				var logProcess = new LogProcess();
				logProcess.Upload();
			} );
			
			// Clears the syncing state set in the constructor only after the log upload finishes.
			App.AppTracking.IsImportingTransitionData = false;
			App.MainWindow.IsSyncing = false;
			App.MainWindow.TrackActivity();
			Log.Event("Import completed");
		}

		/// <summary>
		/// Placeholder shown while a transition item syncs: the small logo plus the item's column
		/// heading as the forename.
		/// </summary>
		private Student CreateGeneralStudent( TransitionDataItem transitionDataItem ) =>
			new Student
			{
				ImageUrl = "pack://application:,,,/Assets/Logos/Logo-Small.png",
				LegalForename = transitionDataItem.ColumnHeading
			};

		private Student CreateSimsStudent() =>
			new()
			{
				ImageUrl = "pack://application:,,,/Assets/Images/SIMS-Logo.jpg"
			};
		
		/// <summary>
		/// Builds an analytic from the view model's students and transition data and posts it
		/// without waiting for the response.
		/// </summary>
		private void UploadImportAnalytic(double elapsedTime, DateTime startTime )
		{
			var students = ImportTransactionDataProcessViewModel.Students;
			var transitionData = ImportTransactionDataProcessViewModel.TransitionData;
			
			Log.Event("Uploading Analytic data to Admissions+");
			var analyticData = new AnalyticImportTransitionData
							   {
								   ApplicationFormId = _applicationForm.GalroLinId,
								   AnalyticType = "import_transition_data",
								   GalroLinUsername = Session.UserEmail,
								   SimsUsername = Session.SimsLoginUsername,
								   AppName = "Admissions+ SIMS App",
								   CurrentAppVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}",
								   SchoolUrl = Session.SchoolApiUrl,
								   SchoolName = Session.SimsSchoolName,
								   ElapsedTime = Convert.ToInt32( elapsedTime ),
								   SyncedAt = startTime.ToString( "yyyy-MM-dd HH:mm:ss" ),
								   TotalApiCount = Session.TotalApiCount,
								   UseLatestVersion = Session.UseLatestVersion,
								   SyncedSuccessCount = students.Count( s => s.SyncResult != null && s.SyncResult.IsSuccess ) + transitionData.Count( s => s.SyncResult != null && s.SyncResult.IsSuccess ),
								   SyncedFailCount = students.Count( s => s.SyncResult != null && !s.SyncResult.IsSuccess ),
								   TotalSynced = students.Count + transitionData.Count,
								   TotalErrorCount = students.Where( s => s.SyncResult?.Errors != null ).Sum( s => s.SyncResult.Errors.Count ) +
													 transitionData.Where( s => s.SyncResult?.Errors != null ).Sum( s => s.SyncResult.Errors.Count ),
								   TotalWarningCount = students.Where( s => s.SyncResult?.Warnings != null ).Sum( s => s.SyncResult.Warnings.Count ) +
													   transitionData.Where( s => s.SyncResult?.Warnings != null ).Sum( s => s.SyncResult.Warnings.Count )
							   };

			// A list of per-item error lists, flattened by SelectMany in the loop below.
			var errors = students.Where( s => s.SyncResult?.Errors != null ).Select( s => s.SyncResult.Errors ).ToList();
			errors.AddRange( transitionData.Where( s => s.SyncResult?.Errors != null ).Select( s => s.SyncResult.Errors ).ToList() );

			var warnings = students.Where( s => s.SyncResult?.Warnings != null ).Select( s => s.SyncResult.Warnings ).ToList();
			warnings.AddRange( transitionData.Where( s => s.SyncResult?.Warnings != null ).Select( s => s.SyncResult.Warnings ).ToList() );
			
			var importTransitionDataAnalytic = new AnalyticTransitionDataMessageCategory();

			// Errors
			var errorValidationError = 0;
			var errorLookupError = 0;
			var errorObjectNotFoundOrDeleted = 0;
			var errorProgrammingError = 0;
			var errorServerError = 0;

			// Each error is counted by comparing its Type string with the enum member names; a
			// type matching none of the five names is not counted.
			foreach ( var error in errors.SelectMany( error => error ) )
			{
				if ( error.Type == GalroLin.Helpers.Enums.AnalyticTypes.ValidationError.ToString() )
				{
					errorValidationError++;
				}

				if ( error.Type == GalroLin.Helpers.Enums.AnalyticTypes.LookupError.ToString() )
				{
					errorLookupError++;
				}

				if ( error.Type == GalroLin.Helpers.Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString() )
				{
					errorObjectNotFoundOrDeleted++;
				}

				if ( error.Type == GalroLin.Helpers.Enums.AnalyticTypes.ProgrammingError.ToString() )
				{
					errorProgrammingError++;
				}

				if ( error.Type == GalroLin.Helpers.Enums.AnalyticTypes.ServerError.ToString() )
				{
					errorServerError++;
				}
			}

			// Warnings
			var warningValidationError = 0;
			var warningLookupError = 0;
			var warningObjectNotFoundOrDeleted = 0;
			var warningProgrammingError = 0;
			var warningServerError = 0;

			foreach ( var warning in warnings.SelectMany( warning => warning ) )
			{
				if ( warning.Type == GalroLin.Helpers.Enums.AnalyticTypes.ValidationError.ToString() )
				{
					warningValidationError++;
				}

				if ( warning.Type == GalroLin.Helpers.Enums.AnalyticTypes.LookupError.ToString() )
				{
					warningLookupError++;
				}

				if ( warning.Type == GalroLin.Helpers.Enums.AnalyticTypes.ObjectNotFoundOrDeleted.ToString() )
				{
					warningObjectNotFoundOrDeleted++;
				}

				if ( warning.Type == GalroLin.Helpers.Enums.AnalyticTypes.ProgrammingError.ToString() )
				{
					warningProgrammingError++;
				}

				if ( warning.Type == GalroLin.Helpers.Enums.AnalyticTypes.ServerError.ToString() )
				{
					warningServerError++;
				}
			}

			// Errors and warnings are added together for each category, so the analytic does not
			// tell them apart.
			importTransitionDataAnalytic.ImportTransitionData = new AnalyticMessageType
																{
																	ValidationError = errorValidationError + warningValidationError,
																	LookupError = errorLookupError + warningLookupError,
																	ObjectNotFoundOrDeleted = errorObjectNotFoundOrDeleted + warningObjectNotFoundOrDeleted,
																	ProgrammingError = errorProgrammingError + warningProgrammingError,
																	ServerError = errorServerError + warningServerError
																};
			analyticData.MessageCategory = importTransitionDataAnalytic;

			var analytic = new Analytic
						   {
							   Data = analyticData,
							   Group = _groupId
						   };

			var queryParams = new
							  {
								  galroLinId = _applicationForm.GalroLinId
							  };

			// Fire-and-forget: the response and any failure are not observed here.
			Task.Run(async () => await Session.SchoolApiUrl.Post<AnalyticResponse>( "analytics", analytic, queryParams ) );
		}

		private void InitTimers()
		{
			Log.Event("Initializing timers");
			
			// Background priority lets the first tick wait until higher-priority UI work such as
			// layout and rendering is done.
			_loadingTimer = new DispatcherTimer( DispatcherPriority.Background ) { Interval = 300.Milliseconds() };
			_loadingTimer.Tick += LoadingTimer_OnTick;
			_loadingTimer.Start();

			// Started only in LoadData, just before the report navigation.
			_webViewTimer = new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval = 30.Seconds()
			};
			_webViewTimer.Tick += WebViewTimer_OnTick;
		}
		
		/// <summary>
		/// The parameter is required by the snackbar action but is not used; the path comes from
		/// the last save.
		/// </summary>
		private void OpenDownloadFile(object o)
		{
			Log.Event("Opening the downloaded file: " + _fileName);

			try
			{
				WindowHelpers.OpenWithShell( _fileName );
			}
			catch ( Exception exception )
			{
				Log.Event("Cannot open the downloaded file: " + _fileName, exception, LogLevel.Error);
			}
		}
	}
}
