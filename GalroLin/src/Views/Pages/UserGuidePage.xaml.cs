/*
 * Builds the User Guide page's view model on a worker thread a short while after the page first
 * loads, then binds it and hides the loading overlays. Loading runs from the Loaded event to
 * InitTimers, then to the timer tick, then to LoadData. The _isDataLoaded flag keeps later Loaded
 * events from starting it again. Refresh reruns LoadData on demand and shows a success
 * notification. Pressing on a list item opens its URL through the shell, and any failure is shown
 * in the page's snackbar.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using SharedEnums = Common.Shared.SharedEnums;

namespace GalroLin.Views.Pages
{
	/// <summary>
	/// Interaction logic for UserGuidePage.xaml
	/// </summary>
	public partial class UserGuidePage : BasePage
	{
		#region Fields

		public UserGuideViewModel UserGuideViewModel;
		private const string MESSAGE_LOADING = "Loading User Guide page data";
		private DispatcherTimer _loadingTimer;
		/// <summary>
		/// Set only at the end of LoadData and checked by the Loaded handler, so a page that loads
		/// again does not start another load.
		/// </summary>
		private bool _isDataLoaded;

		#endregion

		#region Private methods

		private async Task LoadData()
		{
			Log.Event("Loading data");

			// Show loading
			App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, SharedEnums.MessageType.Success);

			await ThreadHelpers.Sleep(TimeSpan.Zero);
			// The view model is built on a thread-pool thread so the UI thread stays free. The
			// await then resumes on the UI thread, where DataContext can be set.
			await Task.Run(() => UserGuideViewModel = new UserGuideViewModel());

			// Assign viewmodel for binding
			DataContext = UserGuideViewModel;

			// UX
			BdrMainOverlay.Hide();
			App.MainWindow.OvcLoading.UpdateTitle("User Guide");
			await 300.Milliseconds().Sleep();

			// Hide loading
			App.MainWindow.OvcLoading.HideLoading();
			_isDataLoaded = true;

			Log.Event("Loaded data");
		}

		private void InitTimers()
		{
			Log.Event("Initializing timers");

			// Init loading timer
			_loadingTimer?.Stop();
			// Background priority and a one-second interval let the page render before the first
			// tick starts the load.
			_loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
			_loadingTimer.Tick += LoadingTimer_OnTick;
			_loadingTimer.Start();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Refreshes page.
		/// </summary>
		public async Task<bool> Refresh()
		{
			// Show loading
			App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, SharedEnums.MessageType.Success);
			BdrMainOverlay.Show();
			// The brief pause lets the overlay appear before LoadData rebuilds the view model.
			await 300.Milliseconds().Sleep();

			await LoadData();

			// Hide loading
			App.MainWindow.OvcLoading.HideLoading();

			NotificationHelpers.ShowNotification("User Guide", "Refresh successfully", Common.Shared.SharedEnums.NotificationType.Success, 3000);
			return true;
		}

		#endregion

		#region Constructor

		public UserGuidePage()
		{
			InitializeComponent();
			Log.Event("Initialized");
		}

		#endregion

		#region Handles events

		private void UserGuidePage_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_isDataLoaded)
			{
				return;
			}

			Log.Event("Loaded");

			// Timers
			InitTimers();
		}

		private void UserGuidePage_OnUnloaded(object sender, RoutedEventArgs e)
		{
			Log.Event("Unloaded");

			// Untrack snackbar
			SnackbarHelpers.Untrack(SnbUserGuide);
		}

		private async void LoadingTimer_OnTick(object sender, EventArgs e)
		{
			try
			{
				// Stop timer
				_loadingTimer.Stop();
				// Stopping and dropping the timer makes it fire once. If this throws, the timers
				// are created again, and the data load below still runs.
				_loadingTimer = null;
			}
			catch (Exception exception)
			{
				Log.Event("Loading timer crashed. Try to initialize again", exception, SharedEnums.LogLevel.Error);

				// Re-init timers when one timer crashed
				InitTimers();
			}

			await LoadData();
		}

		private void LsbUserGuide_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Only presses on an element bound to a UserGuide item go on. Presses on anything else
			// return here.
			if (!(e.OriginalSource is FrameworkElement frameworkElement)) { return; }
			if (!(frameworkElement.DataContext is Models.App.UserGuide userGuide)) { return; }

			Log.Event($"ListBox UserGuide is OnPreviewMouseLeftButtonDown with url: '{userGuide.Url}'");

			try
			{
				// OpenWithShell hands the URL to the shell, which opens it in the default browser;
				// any failure is caught below and shown in the snackbar.
				WindowHelpers.OpenWithShell(userGuide.Url);
			}
			catch (Exception exception)
			{
				var message = "Cannot open User guide URL. Please try again!";

				Log.Event(message, exception, SharedEnums.LogLevel.Error);
				SnbUserGuide.ShowMessage(message, SharedEnums.MessageType.Error);
			}
		}

		#endregion
	}
}
