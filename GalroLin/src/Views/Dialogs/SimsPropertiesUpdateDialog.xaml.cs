/*
 * Lists the lookup, UDF and agency changes held by three process objects and lets the user upload
 * them. The constructor sets the first layout from Session.IsLookupImported. OnLoaded shows a
 * loading overlay and starts a one-second timer whose first tick stops it and calls LoadData.
 * LoadData builds the view model on a worker thread, binds it, then sets panel, overlay and button
 * visibility from the change lists. Update uploads all three change sets on a worker thread, shows
 * the success or failure panel, and then hides Update and shows Close whatever the outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Processes.Common;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for SimsPropertiesUpdateDialog.xaml
	/// </summary>
	public partial class SimsPropertiesUpdateDialog
	{
		/// <summary>
		/// Assigned only inside LoadData; Update stays hidden until LoadData has built it, so the
		/// click handler can use it.
		/// </summary>
		public SimsPropertiesNotificationViewModel SimsPropertiesNotificationViewModel;

		private readonly LookupProcess _lookupProcess;
		private readonly UdfProcess _udfProcess;
		private readonly AgencyProcess _agencyProcess;
		private readonly bool _isShowAllChanges;

		private DispatcherTimer _loadingTimer;
		/// <summary>
		/// Set at the end of LoadData so a later Loaded event does not start the timer and load
		/// again.
		/// </summary>
		private bool _isDataLoaded;

		private async void LoadData()
		{
			Log.Event("Loading data");

			// Read before the view model is built, so the branch further down uses the import
			// state as it was when loading began.
			var isLookupImported = Session.IsLookupImported;

			// Building runs off the UI thread; the await returns here before DataContext is
			// assigned.
			await Task.Run(() => SimsPropertiesNotificationViewModel = new SimsPropertiesNotificationViewModel(_lookupProcess, _udfProcess, _agencyProcess));

			DataContext = SimsPropertiesNotificationViewModel;

			await ThreadHelpers.Sleep();

			// A list showing a vertical scroll bar gets its header shifted 17 units from the right
			// edge.
			if (LsbRecentlyLookupChanges?.FindChildByType<ScrollViewer>()?.ComputedVerticalScrollBarVisibility.ToBoolean() == true)
			{
				BdrRecentlyLookupsHeader.Margin = new Thickness(0, 0, 17, 0);
			}

			if (LsbAllLookupChanges?.FindChildByType<ScrollViewer>()?.ComputedVerticalScrollBarVisibility.ToBoolean() == true)
			{
				BdrLookupsHeader.Margin = new Thickness(0, 0, 17, 0);
			}

			TglShowAllChanges.IsChecked = _isShowAllChanges;

			BtnClose.Visibility = _isShowAllChanges.ToVisibility();

			GrdRecentlyLookupChanges.Visibility = (!_isShowAllChanges).ToVisibility();
			GrdLookupChanges.Visibility = _isShowAllChanges.ToVisibility();

			OvcLoading.HideLoading();

			// Each overlay is visible only when its list is empty; with no UDF changes, for
			// example, the UDF overlay shows.
			BdrLookupsOverlay.Visibility = _lookupProcess.RecentlyLookupChangeGroups.IsEmpty().ToVisibility();
			BdrUdfsOverlay.Visibility = _udfProcess.UdfChanges.IsEmpty().ToVisibility();
			BdrAgenciesOverlay.Visibility = _agencyProcess.AgencyChanges.IsEmpty().ToVisibility();

			// In show-all mode the full lookup list decides instead, so entries there hide the
			// overlay even if the recent list is empty.
			if (_isShowAllChanges && _lookupProcess.AllLookupChangeGroups.IsNotEmpty())
			{
				BdrLookupsOverlay.Hide();
			}

			BdrMainOverlay.Hide();

			// In the not-imported case, the upload result panel replaces the importing message
			// that the constructor showed.
			if (isLookupImported == false)
			{
				if (SimsPropertiesNotificationViewModel.IsUploadedSuccessfully)
				{
					SpnUploadSuccess.Show();
					SpnUploadFailed.Hide();
				}
				else
				{
					SpnUploadSuccess.Hide();
					SpnUploadFailed.Show();
				}

				BdrImportingSimsProperties.Hide();
				BtnClose.Show();
			}

			// Update appears if any one of the three lists has entries; a single UDF change with
			// no other changes is enough.
			BtnUpdate.Visibility = (!_lookupProcess.RecentlyLookupChangeGroups.IsEmpty() || !_udfProcess.UdfChanges.IsEmpty() || !_agencyProcess.AgencyChanges.IsEmpty()).ToVisibility();

			BtnUpdate.Enable();

			_isDataLoaded = true;

			Log.Event("Loaded data");
		}

		private void InitTimers()
		{
			Log.Event("Initializing timers");

			// At Background priority the tick runs after higher-priority dispatcher work, so the
			// loading overlay can render before LoadData begins.
			_loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval = NumberToTimeSpanExtensions.Seconds(1)
			};

			_loadingTimer.Tick += LoadingTimer_OnTick;

			_loadingTimer.Start();
		}

		public SimsPropertiesUpdateDialog(LookupProcess lookupProcess, UdfProcess udfProcess, AgencyProcess agencyProcess, bool isShowAllChanges = false)
		{
			InitializeComponent();

			Log.Event("Initialized");

			_lookupProcess = lookupProcess;
			_udfProcess = udfProcess;
			_agencyProcess = agencyProcess;
			_isShowAllChanges = isShowAllChanges;

			// Not imported: the message and importing panel show, Update is hidden, Close stays
			// available and the loading overlay is transparent. Otherwise everything starts hidden
			// and the overlay is opaque until LoadData.
			if (Session.IsLookupImported == false)
			{
				BdrMessage.Show();
				BtnUpdate.Hide();
				BtnClose.Show();
				OvcLoading.Opacity = 0;
				BdrImportingSimsProperties.Show();

				return;
			}

			BdrMessage.Hide();
			BtnUpdate.Hide();
			BtnClose.Hide();
			OvcLoading.Opacity = 1;
			BdrImportingSimsProperties.Hide();
		}

		private void SimsPropertiesUpdateDialog_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_isDataLoaded)
			{
				return;
			}

			Log.Event("Loaded");

			OvcLoading.ShowLoading();

			InitTimers();
		}

		private async void BtnUpdate_OnClick(object sender, RoutedEventArgs e)
		{
			Log.Event("Button Update is OnClick");

			try
			{
				Cursor = Cursors.Wait;

				BdrMessage.Show();

				BdrImportingSimsProperties.Show();

				BtnUpdate.Disable();

				await ThreadHelpers.Sleep();

				#region Upload UDF and Lookup and Agency

				// Sends the full lookup list rather than the recent one, together with all UDF and
				// agency changes.
				await Task.Run(() => SimsPropertiesNotificationViewModel.UploadSimsProperties(_lookupProcess.AllLookupChangeGroups, _udfProcess.UdfChanges, _agencyProcess.AgencyChanges));

				#endregion

				await ThreadHelpers.Sleep();

				BdrImportingSimsProperties.Hide();

				if (SimsPropertiesNotificationViewModel.IsUploadedSuccessfully)
				{
					SpnUploadSuccess.Show();
					SpnUploadFailed.Hide();
				}
				else
				{
					SpnUploadSuccess.Hide();
					SpnUploadFailed.Show();
				}
			}
			catch (Exception exception)
			{
				// Failures are only logged; the finally block still restores the cursor, swaps
				// Update for Close and hides loading.
				Log.Event("Cannot update SIMS properties to A+", exception, Common.Shared.SharedEnums.LogLevel.Error);
			}
			finally
			{
				Cursor = Cursors.Arrow;

				BtnUpdate.Hide();
				BtnClose.Show();

				OvcLoading.HideLoading();
			}
		}

		private void BtnClose_OnClick(object sender, RoutedEventArgs e)
		{
			Log.Event("Button Close is OnClick");

			Close();
		}

		private void LoadingTimer_OnTick(object sender, EventArgs e)
		{
			try
			{
				// Stopping on the first tick makes the timer fire once; if stopping throws, the
				// timers are re-created, yet LoadData still runs on this tick.
				_loadingTimer.Stop();
				_loadingTimer = null;
			}
			catch (Exception exception)
			{
				Log.Event("Loading timer crashed. Try to initialize again", exception, Common.Shared.SharedEnums.LogLevel.Error);
				InitTimers();
			}

			LoadData();
		}

		private void TglShowAllChanges_OnChecked(object sender, RoutedEventArgs e)
		{
			Log.Event("Toggle ShowAllChanges is OnChecked");

			// Setting IsChecked in LoadData can also raise these handlers, which switch between
			// the recent and full lookup grids.
			GrdRecentlyLookupChanges.Hide();
			GrdLookupChanges.Show();
		}

		private void TglShowAllChanges_OnUnchecked(object sender, RoutedEventArgs e)
		{
			Log.Event("Toggle ShowAllChanges is OnUnchecked");

			GrdRecentlyLookupChanges.Show();
			GrdLookupChanges.Hide();
		}

        private void TxblUdfInstructionMessage_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock UdfInstructionMessage is OnPreviewMouseLeftButtonDown.");

            // A failure to open the instruction link is logged rather than thrown, so the dialog
            // keeps running.
            try
            {
                WindowHelpers.OpenWithShell("https://www.loom.com/share/9ec54dced4ed441d8e99e343fe959870");
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open UDF instruction url :https://www.loom.com/share/9ec54dced4ed441d8e99e343fe959870", exception, Common.Shared.SharedEnums.LogLevel.Error);
            }
        }
    }
}
