/*
 * Shows a list of notifications and renders the selected one's message in a WebView by putting it
 * into an HTML template read from a resource. The constructor stores the inputs. The Loaded
 * handler shows the loading overlay and starts a one-second timer, whose tick stops it and calls
 * LoadData. LoadData reads the template, builds the view model on a worker thread, binds it and
 * preselects the requested notification. After that, list selection renders a message and the
 * toggle filters the list. GetNotificationItems hands read flags back to the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using Microsoft.Web.WebView2.Wpf;

namespace GalroLin.Views.Dialogs
{
	public partial class NotificationCenterDialog : BaseDialog
	{
		/// <summary>
		/// Stays null until LoadData assigns it; GetNotificationItems returns an empty collection
		/// in that case.
		/// </summary>
		public NotificationCenterViewModel NotificationCenterViewModel;
		private const string NOTIFICATION_TEMPLATE = "templates/html/notification.html";
		/// <summary>
		/// Stays null if the resource is missing or reading it fails, and LoadData then shows the
		/// WebView error panel.
		/// </summary>
		private string _htmlTemplate;
		private readonly ObservableCollection<NotificationItem> _notificationItems;
		private NotificationItem _selectedNotification;
		private readonly bool _onlyShowUnread;
		/// <summary>
		/// One-shot timer that delays LoadData; it is stopped and cleared on its first tick.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer _loadingTimer;
		/// <summary>
		/// Blocks the selection handler until loading is done and stops a repeated Loaded event
		/// from starting the timer again.
		/// </summary>
		private bool _isDataLoaded;

		private async void LoadData()
		{
			Log.Event("Loading data");

			LoadHtmlTemplate();

			// The view model constructor runs off the UI thread; it is bound to DataContext only
			// after it finishes.
			await Task.Run(() =>
				NotificationCenterViewModel =
					new NotificationCenterViewModel(_notificationItems, _selectedNotification, _onlyShowUnread));

			DataContext = NotificationCenterViewModel;
			TglOnlyShowUnread.IsChecked = _onlyShowUnread;
			// Clears any selection while _isDataLoaded is still false, so the selection handler
			// returns without rendering.
			LsbNotifications.SelectedIndex = -1;

			if (_selectedNotification != null)
			{
				// Matched by GalroLinId rather than by reference, because the stored selection is
				// the value returned by Clone.
				var selectedNotification = NotificationCenterViewModel.NotificationItems.FirstOrDefault(n =>
					n.GalroLinId == _selectedNotification.GalroLinId);

				if (selectedNotification == null)
				{
					// The requested item is not in the list, for example when the unread-only
					// filter excludes it; only the loading overlay is removed.
					await ThreadHelpers.Sleep();
					OvcLoading.HideLoading();
				}
				else
				{
					try
					{
						// The WebView core is initialized before the selection is set, because
						// setting it makes the selection handler call NavigateToString.
						await WvMessage.InitCoreWebView();
						await ThreadHelpers.Sleep();

						// Set before SelectedIndex so the selection handler below renders the
						// message instead of returning early.
						_isDataLoaded = true;

						LsbNotifications.SelectedIndex = NotificationCenterViewModel.NotificationItems.IndexOf(selectedNotification);
						LsbNotifications.ScrollIntoView(selectedNotification);
					}
					catch (Exception ex)
					{
						Log.Event("Cannot load notification on WebView control", ex);

						WvMessage.Hide(false);
						BdrMainOverlay.Hide(false);
						OvcLoading.HideLoading();
						BdrCurrentNotificationItemOverlay.Show();
						SpnWebViewError.Show();
					}
				}
			}

			else
			{
				await ThreadHelpers.Sleep();
				OvcLoading.HideLoading();
			}

			if (_htmlTemplate.IsNullOrWhiteSpace())
			{
				Log.Event("Cannot load HTML template");

				WvMessage.Hide(false);
				BdrMainOverlay.Hide(false);
				OvcLoading.HideLoading();
				BdrCurrentNotificationItemOverlay.Show();
				SpnWebViewError.Show();
			}

			UpdateUnreadIndicator();
			_isDataLoaded = true;

			Log.Event("Loaded data");
		}

		private void InitTimers()
		{
			Log.Event("Initializing timers");

			// Background priority lets the tick run after higher-priority dispatcher work, once a
			// second until stopped.
			_loadingTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
			{
				Interval = 1.Seconds()
			};
			_loadingTimer.Tick += LoadingTimer_OnTick;
			_loadingTimer.Start();
		}
		
		private void LoadHtmlTemplate()
		{
			try
			{
				// A null stream returns early and leaves the template unset.
				var fileStream = NOTIFICATION_TEMPLATE.GetResourceStream();
				if (fileStream == null) return;

				using (var reader = new StreamReader(fileStream))
				{
		            _htmlTemplate = reader.ReadToEnd();
		        }
			}
			catch (Exception ex)
			{
				Log.Event("Cannot load HTML template file", ex);
			}
		}

		public void UpdateUnreadIndicator()
		{
			// Counts unread items in the filtered list the dialog shows, not in
			// AllNotificationItems.
			var unreadNotificationItems = NotificationCenterViewModel.NotificationItems.Count(n => !n.IsRead.ToBoolean());
			BdrUnreadNotifications.Visibility = (unreadNotificationItems > 0).ToVisibility();
			// For example, 3 unread shows "3", 12 shows "9+", and 0 hides the badge.
			TxblUnreadNotifications.Text = unreadNotificationItems < 10 ? unreadNotificationItems.ToString() : "9+";

			App.MainWindow.UpdateUnreadIndicator();
		}
		
		public bool GetOnlyShowUnread()
		{
			return TglOnlyShowUnread.IsChecked.ToBoolean();
		}

		public ObservableCollection<NotificationItem> GetNotificationItems()
		{
			if (NotificationCenterViewModel == null)
				return new ObservableCollection<NotificationItem>();

			// Copies each shown item's IsRead onto the item with the same GalroLinId in the full
			// list, so the returned list carries flags changed while the dialog was open.
			foreach (var notificationItem in NotificationCenterViewModel.NotificationItems)
			{
				var foundNotificationItem = NotificationCenterViewModel.AllNotificationItems.FirstOrDefault(n =>
					n.GalroLinId == notificationItem.GalroLinId);

				if (foundNotificationItem != null)
					foundNotificationItem.IsRead = notificationItem.IsRead;
			}

			return NotificationCenterViewModel.AllNotificationItems;
		}
		
		public NotificationCenterDialog(ObservableCollection<NotificationItem> notificationItems, NotificationItem selectedNotification = null,
			bool onlyShowUnread = false)
		{
			InitializeComponent();
			Log.Event("Initialized");

			// The dialog works on the values returned by Clone, and read flags go back to the
			// caller through GetNotificationItems.
			_notificationItems = notificationItems.Clone();
			_selectedNotification = selectedNotification.Clone();
			_onlyShowUnread = onlyShowUnread;
		}

		private void NotificationCenterDialog_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_isDataLoaded)
				return;

			Log.Event("Loaded");

			OvcLoading.ShowLoading();
			InitTimers();
		}

		private void BtnClose_OnClick(object sender, RoutedEventArgs e)
		{
			Log.Event("Button Close is OnClick");

			Close();
		}

		/// <summary>
		/// The NewWindowRequested hook needs CoreWebView2, so it is attached only after
		/// InitCoreWebView completes.
		/// </summary>
		private async void WvMessage_OnInitialized(object sender, EventArgs e)
		{
			Log.Event("WebView Message Initialized");

			await WvMessage.InitCoreWebView();
			await ThreadHelpers.Sleep();

			try
			{
				WvMessage.CoreWebView2.NewWindowRequested += WvMessage_OnNewWindowRequested;
			}
			catch (Exception ex)
			{
				Log.Event("Cannot handle event WvMessage_OnNewWindowRequested", ex);
			}

			Session.ActiveWebViewControl = WvMessage;
		}

		private void WvMessage_OnNewWindowRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
		{
			Log.Event("WebView Message is OnNewWindowRequested");

			try
			{
				WindowHelpers.OpenWithShell(e.Uri);
				// Handled tells the WebView not to open its own window, since the link has already
				// gone to the shell.
				e.Handled = true;
			}
			catch (Exception ex)
			{
				Log.Event($"Cannot view student {e.Uri} on user browser", ex);
			}
		}

		private void WvMessage_OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
		{
			Log.Event("WebView Message is On Navigation Starting to url");

			try
			{
				// Navigation to a valid URI, such as a link clicked in a message, goes to the
				// shell and is cancelled, so the WebView keeps showing the rendered message.
				if (e.Uri.IsValidUri())
				{
					WindowHelpers.OpenWithShell(e.Uri);
					e.Cancel = true;
				}
			}
			catch (Exception ex)
			{
				Log.Event($"Cannot view student {e.Uri} on user browser", ex);
			}
		}

		private async void LsbNotifications_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_isDataLoaded)
				return;

			// A negative index comes from code that clears the selection, such as the toggle
			// handlers.
			if (LsbNotifications.SelectedIndex < 0)
			{
				e.Handled = true;
				return;
			}

			if (!(LsbNotifications.SelectedItem is NotificationItem selectedNotification))
				return;

			try
			{
				_selectedNotification = selectedNotification;
				WvMessage.Hide(false);
				BdrMainOverlay.Show();
				OvcLoading.ShowLoading();
				// Hides the WebView and shows the overlays before rendering.
				await ThreadHelpers.Sleep();

				NotificationCenterViewModel.UpdateCurrentNotificationItem(_selectedNotification);

				var html = _htmlTemplate.Replace("$$$data$$$", _selectedNotification.Message);
				html = html.Replace("src=\"//www.", "src=\"http://www.");

				WvMessage.NavigateToString(html);
				UpdateUnreadIndicator();

				await ThreadHelpers.Sleep();
				BdrMainOverlay.Hide(false);
				OvcLoading.HideLoading();
				BdrCurrentNotificationItemOverlay.Hide(false);

				// The WebView is shown 100 ms after the overlays are hidden.
				await ThreadHelpers.Sleep(100.Milliseconds());
				WvMessage.Show();
			}
			catch (Exception ex)
			{
				Log.Event("Cannot load notification on WebView control", ex);

				WvMessage.Hide(false);
				BdrMainOverlay.Hide(false);
				OvcLoading.HideLoading();
				BdrCurrentNotificationItemOverlay.Show();
				SpnWebViewError.Show();
			}
		}
		
		private void LoadingTimer_OnTick(object sender, EventArgs e)
		{
			try
			{
				// Stopping and clearing the timer makes LoadData run once; if stopping throws, a
				// new timer is started and LoadData is still called.
				_loadingTimer.Stop();
				_loadingTimer = null;
			}
			catch (Exception ex)
			{
				Log.Event("Loading timer crashed. Try to initialize again", ex);
				InitTimers();
			}

			LoadData();
		}

		private void TglOnlyShowUnread_OnChecked(object sender, RoutedEventArgs e)
		{
			// Clears the current item and the selection, and the -1 index makes the selection
			// handler return early.
			NotificationCenterViewModel.FilterNotifications(true);
			NotificationCenterViewModel.UpdateCurrentNotificationItem(null);
			WvMessage.Hide(false);
			BdrCurrentNotificationItemOverlay.Show();
			LsbNotifications.SelectedIndex = -1;
		}

		private async void TglOnlyShowUnread_OnUnchecked(object sender, RoutedEventArgs e)
		{
			// With the filter off, the last viewed item is selected and scrolled to again, and its
			// message is rendered here in the same steps as the selection handler.
			NotificationCenterViewModel.FilterNotifications(false);

			if (_selectedNotification == null)
			{
				WvMessage.Hide(false);
				BdrCurrentNotificationItemOverlay.Show();
				LsbNotifications.SelectedIndex = -1;
				return;
			}

			LsbNotifications.SelectedIndex = NotificationCenterViewModel.NotificationItems.IndexOf(_selectedNotification);
			LsbNotifications.ScrollIntoView(_selectedNotification);

			NotificationCenterViewModel.UpdateCurrentNotificationItem(_selectedNotification);
			var html = _htmlTemplate.Replace("$$$data$$$", _selectedNotification.Message);
			html = html.Replace("src=\"//www.", "src=\"http://www.");

			WvMessage.NavigateToString(html);

			await ThreadHelpers.Sleep();
			BdrMainOverlay.Hide(false);
			OvcLoading.HideLoading();
			BdrCurrentNotificationItemOverlay.Hide(false);

			await ThreadHelpers.Sleep(100.Milliseconds());
			WvMessage.Show();
		}
	}
}
