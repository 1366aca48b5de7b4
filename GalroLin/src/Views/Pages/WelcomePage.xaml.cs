/*
 * Defers loading the welcome data until the page has been shown. The first Loaded event starts a
 * one-second background-priority timer. Its first tick discards the timer, builds the view model
 * on a worker thread, binds it, starts the main window's activity tracking if needed, and hides
 * the loading overlays. Refresh reruns the same load behind the page overlay and then shows a
 * success notification. Mouse-wheel turns become horizontal scrolling, and clicking a feature
 * selects the matching sidebar entry.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Pages
{
    public partial class WelcomePage
    {
        #region Fields

        public WelcomeViewModel WelcomeViewModel;
        private const string MESSAGE_LOADING = "Loading Welcome page data";
        /// <summary>
        /// Non-null only between InitTimers and the first tick; together with _isDataLoaded it
        /// keeps a repeated Loaded event from scheduling a second load.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        private bool _isDataLoaded;

        #endregion

        #region Private Methods

        private async Task LoadData()
        {
            Log.Event("Loading data");

            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
            await ThreadHelpers.Sleep();

            #region Other initializations

            // Construction runs on a thread-pool thread so it doesn't block the UI; the
            // DataContext assignment after the await runs back on the UI thread.
            await Task.Run(() => WelcomeViewModel = new WelcomeViewModel());
            DataContext = WelcomeViewModel;

            #endregion

            _isDataLoaded = true;

            #region Start activity timer

            // Starting the timer and tracking only when it isn't already running keeps a Refresh
            // from restarting activity tracking.
            if (!(App.MainWindow.ActivityTimer?.IsEnabled).ToBoolean())
            {
                App.MainWindow.ActivityTimer?.Start();
                App.MainWindow.TrackActivity();
            }

            #endregion

            #region Disable overlay

            BdrMainOverlay.Hide(false);

            #endregion

            App.MainWindow.OvcLoading.UpdateTitle("Welcome");
            // The short pause leaves the "Welcome" title visible before the loading overlay
            // closes.
            await ThreadHelpers.Sleep(300.Milliseconds());
            App.MainWindow.OvcLoading.HideLoading();

            Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reports true once the load has finished; the loading overlay is hidden again after
        /// LoadData returns.
        /// </summary>
        public async Task<bool> Refresh()
        {
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
            BdrMainOverlay.Show();
            await ThreadHelpers.Sleep(300.Milliseconds());

            await LoadData();

            App.MainWindow.OvcLoading.HideLoading();

            NotificationHelpers.ShowNotification("Welcome", "Refresh successfully", SharedEnums.NotificationType.Success, 3000);

            return true;
        }

        #endregion

        #region Constructors

        public WelcomePage()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        #endregion

        #region Event Handlers

        private void WelcomePage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the page is re-shown, so it is skipped once data is
            // loaded or while a load is already scheduled.
            if (_isDataLoaded || _loadingTimer != null)
                return;

            Log.Event("Loaded");

            InitTimers();
        }

        private void WelcomePage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            SnackbarHelpers.Untrack(SnbWelcome);
        }

        private void LsbFeatures_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not FrameworkElement elem)
                return;
            if (elem.DataContext is not AppFeature feature)
                return;
            Log.Event($"ListBox Features On OnPreviewMouseLeftButtonDown with title: '{feature.Title}'");

            var items = App.MainWindow.NvSidebar.Items.Cast<RadNavigationViewItem>().ToList();
            // Picks the sidebar item whose content is a TextBlock, or contains one, with text
            // equal to the feature name; if nothing matches, the selection becomes null.
            App.MainWindow.NvSidebar.SelectedItem = items.FirstOrDefault(i => i.Content is DependencyObject dobj && (dobj is TextBlock tb ? tb.Text == feature.Feature : dobj.FindChildByType<TextBlock>() is TextBlock child && child.Text == feature.Feature));
        }

        private async void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and clearing the timer makes it a one-shot trigger for LoadData; if
                // that throws, a fresh timer is started instead.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.FATAL);
                InitTimers();
            }

            await LoadData();
        }

        private void ScvWelcome_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scv)
                return;
            // A negative delta, from the wheel turned toward the user, scrolls two lines right,
            // and any other delta scrolls two lines left.
            if (e.Delta < 0)
            {
                scv.LineRight();
                scv.LineRight();
            }
            else
            {
                scv.LineLeft();
                scv.LineLeft();
            }
        }

        #endregion
    }
}
