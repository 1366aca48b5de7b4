/*
 * Runs the main shell window: a sidebar that builds a new page into its content on each selection,
 * header buttons that toggle overlay panels, a notification list, and the session's idle timeout,
 * sign-out and close handling. Loaded starts a one-second, one-shot timer whose tick runs
 * LoadData. LoadData fills in the header details, runs the startup checks and dialogs, builds
 * MainViewModel off the UI thread, starts the one-minute tracking timer and selects the first
 * sidebar item. A 100 ms timer keeps the sidebar pane open only while the mouse is over it. Once
 * tracking is on, input restarts the idle timer, and when that timer fires a dialog either resumes
 * tracking or signs the user out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Windows
{
    public partial class MainWindow : BaseWindow
    {
        /* Attributes */
        public MainViewModel MainViewModel;
        /// <summary>
        /// True while the current page holds unfinished work. While it is true, closing and
        /// refreshing show a stronger warning, and leaving one of the five transfer pages asks for
        /// confirmation at all. This window never sets it to true; it clears it each time a new
        /// page is shown.
        /// </summary>
        public bool IsInProgress;
        /// <summary>
        /// Only read by the idle-timeout tick: while true, a timeout shows no session dialog and
        /// leaves the timer stopped.
        /// </summary>
        public bool IsSyncing;
        public SharedEnums.LoadingMode LoadingMode;
        public string LoadingTitle;
        /// <summary>
        /// Idle timer with an interval of Session.AppTimeOut minutes. InitTimers creates it
        /// stopped; each qualifying input stops and restarts it, which also starts it the first
        /// time. Sign-out paths set it to null, so the input hook and the tick stop using it.
        /// </summary>
        public DispatcherTimer ActivityTimer;
        /// <summary>
        /// Mouse position captured when the idle timeout fires. A later mouse event with no buttons
        /// pressed at exactly this position is not counted as activity.
        /// </summary>
        private Point _inactiveMousePosition = new Point(0, 0);
        /// <summary>
        /// One-shot timer that delays LoadData by one second after Loaded; its tick stops the timer
        /// and sets the field to null.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Started only at the end of LoadData, after the view model exists; each minute it pushes
        /// tracking data from a background task.
        /// </summary>
        private DispatcherTimer _appTrackingTimer;
        /// <summary>
        /// Polls every 100 ms to open the sidebar pane while the mouse is over it and close it
        /// otherwise.
        /// </summary>
        private DispatcherTimer _sidebarAnimationTimer;
        /// <summary>
        /// Name of the shown sidebar menu. Reselecting the same name does nothing, and the name
        /// decides whether leaving needs confirmation. It starts empty, so the first named
        /// selection always builds a page.
        /// </summary>
        private string _currentMenu = string.Empty;

        /// <summary>
        /// Snapshot of each top-level sidebar item and whether it was expanded. It is taken after a
        /// key-initiated expand or collapse and reapplied whenever the pane opens.
        /// </summary>
        private List<(RadNavigationViewItem, bool)> _menuStates;
        /// <summary>
        /// Mirrors the unread-only toggle; it is passed to the notification dialogs and to
        /// MainViewModel.LoadData on refresh.
        /// </summary>
        private bool _onlyShowUnread;
        /// <summary>
        /// Handshake with LsbNotifications_OnSelectionChanged: a selection opens the notification
        /// dialog only while this is true, so programmatic resets of the selected index are
        /// ignored. A mouse press on the list sets it, as does LoadData when an unread important
        /// item exists; it is cleared once the dialog opens.
        /// </summary>
        private bool _isSelectingNotification;
        /// <summary>
        /// Set by any key press in the sidebar and cleared after the menu states are recorded.
        /// Expand and collapse events update the snapshot only while it is true.
        /// </summary>
        private bool _isMenuClicking;
        /// <summary>
        /// When true, MainWindow_OnClosing skips every prompt and only stops the timers, so the
        /// sign-out paths close the window silently.
        /// </summary>
        private bool _isSignOut;
        private bool _isDataLoaded;
        /// <summary>
        /// Set by LaunchUpdater so the next close offers to run the updater instead of asking to
        /// close the application; it is reset if the user declines.
        /// </summary>
        private bool _needRelaunchApp;

        public MainWindow()
        {
            InitializeComponent();
            Log.Event("Initialized");
            // The public LoadingMode and LoadingTitle fields keep the same mode and title that are
            // given to the overlay here.
            OvcLoading.SwitchMode(SharedEnums.LoadingMode.OverlayWithBackground, true);
            LoadingMode = SharedEnums.LoadingMode.OverlayWithBackground;
            LoadingTitle = "Admissions+ SIMS App";

            // In a hosted session the notification button is hidden, and the notification button,
            // list and view-all handlers also return early.
            if (Session.IsHosted)
            {
                BtnNotifications.Hide();
            }
        }

        /* Methods */
        private async void LoadData()
        {
            // Runs once, from the loading timer's tick, on the UI thread, behind the loading
            // overlay. The steps run in this order: header and tracking details, memory check,
            // WebView2 check, library version check, view model, build-mode banner, staging check,
            // notifications. Only after that does it set _isDataLoaded, start tracking, upload
            // logs and select the first page. The staging check can sign out and return before any
            // of those.
            Log.Event("Loading data");
            Log.All($"Application version: {Assembly.GetExecutingAssembly().GetName().Version}");
            // Reset here because UpdateMenuItemsStatus clears it. NvSidebar_OnPaneOpened creates
            // it itself if the pane opens before this point.
            _menuStates = new List<(RadNavigationViewItem, bool)>();

            // Welcome
            TxblAppVersion.Text = TxblSmallAppVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToShortForm();
            TxblUserEmail.Text = Session.UserEmail;
            TxblSimsUser.Text = Session.SimsLoginUsername;
            TxblSchoolName.Text = Session.SimsSchoolName;
            GrdOpenWebsite.ToolTip = Session.SchoolApiUrl;
            OvcLoading.UpdateMessage("Loading school information");

            // The logo and the school identifiers for tracking are set only when the cached school
            // has a bitmap logo; without one they keep their previous values.
            if (SIMS.Entities.Cache.CurrentSchool?.SchoolLogo != null && SIMS.Entities.Cache.CurrentSchool?.SchoolLogo.Value is System.Drawing.Bitmap schoolLogo)
            {
                var bitmapImage = schoolLogo.ToBitmapImage();
                ImgSchoolLogo.ImageSource = bitmapImage;
                ImgSmallSchoolLogo.ImageSource = bitmapImage;
                App.AppTracking.SchoolName = Session.SimsSchoolName;
                App.AppTracking.SchoolNumber = SIMS.Entities.Cache.CurrentSchool?.SchoolNumber;
                App.AppTracking.SchoolLeaNumber = SIMS.Entities.Cache.CurrentSchool?.LEANumber;
                // The DfE number is the LEA number followed by the school number, each treated as
                // empty when missing. For example, "123" and "4567" give "1234567", and a missing
                // LEA number gives just "4567".
                App.AppTracking.SchoolDfeNumber = (SIMS.Entities.Cache.CurrentSchool?.LEANumber ?? string.Empty) + (SIMS.Entities.Cache.CurrentSchool?.SchoolNumber ?? string.Empty);
                Log.Event("Updated school logo");
            }

            try
            {
                App.AppTracking.IsTesting = SharedObjects.IsTestingSchool;
                // Taken from the file version of the executable in the configured SIMS directory.
                // Any failure, such as a missing file, is only logged and loading continues.
                App.AppTracking.SimsVersion = FileVersionInfo.GetVersionInfo(Path.Combine(App.AppSettings.SimsDirectory, "Pulsar.exe")).FileVersion;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get the SIMS version", ex);
            }

            try
            {
                SIMS.Processes.MaintainHomeSchool maintainHomeSchool = new SIMS.Processes.MaintainHomeSchool();
                maintainHomeSchool.Load(0, !SIMS.Entities.UserOptionsCache.UserOptions.NarrowbandConnection, SIMS.Entities.UDFSubEntityType.SCHOOL_HOME_CODE);
                // The address stays null when the home school has no main site or the main site's
                // AddressID is 0; in that case no address or postcode is tracked.
                var address = maintainHomeSchool.HomeSchool.SchoolSites.MainSite == null ||
                              maintainHomeSchool.HomeSchool.SchoolSites.MainSite.AddressID == 0
                    ? null : maintainHomeSchool.HomeSchool.SchoolSites.MainSite.SiteAddress;

                // Any exception while loading the home school is logged and loading continues
                // without address data.
                if (address != null)
                {
                    App.AppTracking.SchoolAddress = address.SingleLineAddress;
                    App.AppTracking.SchoolPostcode = address.Postcode;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get SIMS address", ex);
            }

            BtnUserInfo.ToolTip = Session.UserEmail;
            await ThreadHelpers.Sleep();

            // Memory
            OvcLoading.UpdateMessage("Checking available memory");
            await ThreadHelpers.Sleep();

            // Low memory only warns; loading continues once the dialog is closed.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
            {
                new LowComputerMemoryWarningDialog().ShowModal();
            }

            await ThreadHelpers.Sleep();

            // Pre-requisite
            OvcLoading.UpdateMessage("Checking prerequisites");
            var isPrerequisiteInstalled = false;

            // Loops until the WebView2 runtime reports a version. Each miss logs, shows the
            // prerequisite dialog modally and tries again, so loading cannot move on without the
            // runtime. Only the runtime-not-found exception is caught here.
            while (!isPrerequisiteInstalled)
            {
                try
                {
                    var version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                    isPrerequisiteInstalled = true;
                    Log.Event($"WebView2 version: {version}");
                }
                catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex)
                {
                    Log.Event("Cannot find WebView 2 runtime", ex);
                    new PrerequisiteDialog().ShowModal();
                    await ThreadHelpers.Sleep();
                }
            }

            await ThreadHelpers.Sleep();

            // Check used library data
            OvcLoading.UpdateMessage("Checking SIMS dll file versions");
            // The return value is not used; a mismatch is only logged and recorded in
            // App.IsShowedDllMismatch.
            CheckSimsDllFileVersions();
            await ThreadHelpers.Sleep();

            // Main
            await Task.Run(() => MainViewModel = new MainViewModel());
            DataContext = MainViewModel;
            // Clearing the selection keeps binding from opening a notification; the selection
            // handler also requires _isSelectingNotification.
            LsbNotifications.SelectedIndex = -1;

            // The outdated-version banner and dialog appear only outside hosted sessions.
            if (MainViewModel.IsAppOutDated && !Session.IsHosted)
            {
                BdrOutDatedBanner.Show();
                new NewVersionAvailableDialog(MainViewModel.AppVersions).ShowModal();
            }

            // Building mode

            AppModeHelpers.Initialize();

            // Set Background build mode
            if (Debugger.IsAttached)
            {
                // With a debugger attached the banner is always shown, its colours and text chosen
                // by AppMode; any mode not listed falls to the default style.
                switch (SharedObjects.AppMode)
                {
                    case SharedEnums.AppMode.Investigate:
                        BdrBuildMode.Background = SharedConstants.COLOR_RED;
                        TxblBuildMode.Text = "INVESTIGATE MODE";
                        TxblBuildMode.Foreground = SharedConstants.COLOR_LIGHT_GRAY;
                        break;

                    case SharedEnums.AppMode.Dev:
                        BdrBuildMode.Background = SharedConstants.COLOR_PRIMARY;
                        TxblBuildMode.Text = "DEV MODE";
                        TxblBuildMode.Foreground = SharedConstants.COLOR_ACCENT;
                        break;

                    case SharedEnums.AppMode.TestDemo:
                        BdrBuildMode.Background = SharedConstants.COLOR_ACCENT;
                        TxblBuildMode.Text = "INVESTIGATE MODE";
                        TxblBuildMode.Foreground = SharedConstants.COLOR_RED;
                        break;

                    default:
                        BdrBuildMode.Background = SharedConstants.COLOR_TEXT;
                        TxblBuildMode.Text = "TEST MODE";
                        TxblBuildMode.Foreground = SharedConstants.COLOR_LIGHT_GRAY;
                        break;
                }

                BdrBuildMode.Show();
            }
            else if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
            {
                // Without a debugger, Investigate is the only mode that hides the banner; every
                // other mode shows it.
                BdrBuildMode.Hide();
            }
            else if (SharedObjects.AppMode == SharedEnums.AppMode.Dev)
            {
                BdrBuildMode.Background = SharedConstants.COLOR_ACCENT;
                TxblBuildMode.Text = "INVESTIGATE MODE";
                TxblBuildMode.Foreground = SharedConstants.COLOR_RED;
                BdrBuildMode.Show();
            }
            else if (SharedObjects.AppMode == SharedEnums.AppMode.TestDemo)
            {
                BdrBuildMode.Background = SharedConstants.COLOR_ACCENT;
                TxblBuildMode.Text = "INVESTIGATE MODE";
                TxblBuildMode.Foreground = SharedConstants.COLOR_RED;
                BdrBuildMode.Show();
            }
            else
            {
                BdrBuildMode.Background = SharedConstants.COLOR_TEXT;
                TxblBuildMode.Text = "TEST MODE";
                TxblBuildMode.Foreground = SharedConstants.COLOR_LIGHT_GRAY;
                BdrBuildMode.Show();
            }

            // Check live A+ SIMS App
            var isSchoolInStaging = SharedObjects.PelvaniaStaffEmails is not null &&
                                    SharedObjects.PelvaniaStaffEmails.Any(e => e.ToLowerTrim() == Session.UserEmail.ToLowerTrim());

            // The user counts as staging staff when their e-mail, lower-cased and trimmed, matches
            // an entry in PelvaniaStaffEmails; a null list means not staff. When that disagrees
            // with IsTestingSchool a warning is shown. A staff user in a non-testing school only
            // sees the warning. A non-staff user in a testing school is then signed out and
            // loading stops.
            if (SharedObjects.IsTestingSchool != isSchoolInStaging)
            {
                new LiveEnvironmentWarningDialog(isSchoolInStaging).ShowModal();

                if (SharedObjects.IsTestingSchool)
                {
                    Log.Event("A teacher signed in to the Staging school");
                    Log.Event("Sign out!");
                    // Set before Close so MainWindow_OnClosing stops the timers and closes without
                    // a prompt. _appTrackingTimer exists here but has not been started.
                    _isSignOut = true;
                    ActivityTimer?.Stop();
                    ActivityTimer = null;
                    // Same sign-out order as the idle timeout and the sign-out button: discard the
                    // idle timer, dispose the web view, log out of SIMS, unload the SIMS libraries
                    // when hosted, switch the log folder, then open the sign-in window.
                    Session.ActiveWebViewControl?.Dispose();
                    SimsLoginHelper.Logout();

                    if (Session.IsHosted)
                    {
                        SimsDllHelper.UnloadSimsDlls();
                    }

                    Log.SwitchLogFolder();
                    new SignInWindow(true).Show();
                    Close();
                    return;
                }
            }

            // With no notifications at all, the empty banner is shown and the view-all link and
            // unread toggle are hidden.
            if (MainViewModel.AllNotificationItems.IsEmpty())
            {
                BdrNoUnreadMessages.Show();
                TxblViewAllNotifications.Hide();
                SpnOnlyShowUnread.Hide();
            }

            // The badge has to be updated by hand here because it is looked up in the button's
            // template rather than bound.
            UpdateUnreadIndicator();

            // The properties dialog is skipped whenever the staging warning applied, that is, when
            // IsTestingSchool and the staff check disagree.
            if (MainViewModel.NeedShowSimsPropertiesDialog && SharedObjects.IsTestingSchool == isSchoolInStaging)
            {
                new SimsPropertiesUpdateDialog(MainViewModel.LookupProcess, MainViewModel.UdfProcess, MainViewModel.AgencyProcess).ShowModal();
            }

            await ThreadHelpers.Sleep();

            // Selecting the first unread important notification opens it: the flag lets
            // LsbNotifications_OnSelectionChanged act, and the index is found in
            // LatestNotificationItems by GalroLinId. If the item is not in that list, FindIndex
            // gives -1 and nothing opens. In a hosted session the handler ignores the selection.
            if (MainViewModel.AllNotificationItems.Any(n => !n.IsRead.ToBoolean() && n.Important.ToBoolean()))
            {
                _isSelectingNotification = true;

                var importantNotification = MainViewModel.AllNotificationItems.First(n => !n.IsRead.ToBoolean() && n.Important.ToBoolean());
                LsbNotifications.SelectedIndex = MainViewModel.LatestNotificationItems.ToList().FindIndex(n => n.GalroLinId == importantNotification.GalroLinId);
            }

            // Set before the first page is chosen, so a later Loaded event returns early. The
            // tracking timer starts here, one update runs at once on the UI thread, and pending
            // logs are then uploaded on a worker thread.
            _isDataLoaded = true;
            _appTrackingTimer.Start();
            MainViewModel.UpdateAppTrackingData();
            await Task.Run(() =>
            {
                LogProcess logProcess = new LogProcess();
                logProcess.Upload();
            });

            // Selecting the first sidebar item raises NvSidebar_OnSelectionChanged, which builds
            // and shows that page.
            NvSidebar.SelectedIndex = 0;
            GrdNotificationsOverlay.Hide();
            GrdNotificationsOverlay.Opacity = 1.0;

            HideOverlayPanels();
            Log.Event("Loaded data");
        }

        /// <summary>
        /// Check current installed SIMS dll files
        /// </summary>
        /// <returns>If found any dll file version that does not match</returns>
        public bool CheckSimsDllFileVersions()
        {
            // Returns true without checking once a mismatch has been recorded, so the library
            // listing is logged on each call only until the first mismatch.
            if (App.IsShowedDllMismatch)
            {
                return true;
            }

            try
            {
                // Prepare caches
                SimsHelpers.PopulateCaches();
                Log.Event("SIMS Database version: " + SIMS.Entities.SystemConfigurationCache.DatabaseVersion);

                // 1. Print out
                Log.Event("All used library data:");
                // File version of the SIMS executable; each SIMS library's assembly major and
                // minor version is compared with it below.
                var simsAppVersion = FileVersionInfo.GetVersionInfo(Path.Combine(App.AppSettings.SimsDirectory, "Pulsar.exe"));
                var appDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
                var assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
                var simsLibraries = new List<AppLibrary>();
                var otherLibraries = new List<AppLibrary>();

                foreach (AssemblyName assemblyName in assemblies)
                {
                    var fullName = assemblyName.FullName.Substring(0, assemblyName.FullName.IndexOf(",", StringComparison.Ordinal));
                    var simsDotNetPath = Path.Combine(SimsDllHelper.SimsDotNetDirectory, $"{fullName}.dll");

                    var appLibrary = new AppLibrary
                    {
                        Name = assemblyName.Name,
                        FullName = fullName,
                        Path = null,
                        Version = assemblyName.Version
                    };

                    // A reference counts as a SIMS library when a dll of that name exists in the
                    // SIMS directory and the name does not start with Telerik or Microsoft,
                    // compared case-insensitively. Everything else is listed as another library,
                    // and gets a path only if its dll sits beside the entry assembly.
                    if (File.Exists(simsDotNetPath) &&
                        !fullName.ToLower().StartsWith("Telerik".ToLower()) &&
                        !fullName.ToLower().StartsWith("Microsoft".ToLower()))
                    {
                        appLibrary.Path = simsDotNetPath;
                        simsLibraries.Add(appLibrary);
                    }
                    else
                    {
                        if (File.Exists(Path.Combine(appDirectory, fullName + ".dll")))
                        {
                            appLibrary.Path = Path.Combine(appDirectory, fullName + ".dll");
                        }

                        otherLibraries.Add(appLibrary);
                    }
                }

                Log.Event("SIMS version: " + simsAppVersion.FileVersion);
                // Sorting by name lists each group alphabetically in the log.
                simsLibraries = simsLibraries.OrderBy(x => x.Name).ToList();
                otherLibraries = otherLibraries.OrderBy(x => x.Name).ToList();

                // Write in alphabet
                Log.Event(new string('-', 50));
                Log.Event("SIMS library data:");

                foreach (var simsAppLibrary in simsLibraries)
                {
                    Log.Event($"{simsAppLibrary.Name} ({simsAppLibrary.Version})");
                }

                Log.Event(new string('-', 50));
                Log.Event("Other library data:");

                foreach (var simsAppLibrary in otherLibraries)
                {
                    Log.Event($"{simsAppLibrary.Name} ({simsAppLibrary.Version})");
                }

                Log.Event(new string('-', 50));

                if (simsLibraries.Where(a => a.Version.Major != simsAppVersion.FileMajorPart ||
                                             a.Version.Minor != simsAppVersion.FileMinorPart).ToList().IsNotEmpty())
                {
                    Log.All("SIMS dll files mismatching found!", SharedEnums.LogLevel.Warning);
                    // After this flag is set, later calls return true at once instead of checking
                    // again.
                    App.IsShowedDllMismatch = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable executable version, is logged and ends in the
                // no-mismatch result.
                Log.Event("Cannot check SIMS dll versions", ex);
            }

            return true;
        }

        /// <summary>
        /// Read states from the dialog are copied back onto matching items by GalroLinId.
        /// Items with no match are left unchanged.
        /// </summary>
        private void UpdateNotificationData(NotificationCenterDialog notificationCenterDialog)
        {
            foreach (var updatedNotificationItem in notificationCenterDialog.GetNotificationItems())
            {
                var notification = MainViewModel.AllNotificationItems.FirstOrDefault(n => n.GalroLinId == updatedNotificationItem.GalroLinId);

                if (notification != null)
                {
                    notification.IsRead = updatedNotificationItem.IsRead;
                }
            }

            // Setting IsChecked raises the toggle's Checked or Unchecked handler when the value
            // changes, which updates _onlyShowUnread and filters. The explicit FilterNotifications
            // call also covers an unchanged value, so the list reflects the read states just
            // copied.
            TglOnlyShowUnread.IsChecked = notificationCenterDialog.GetOnlyShowUnread();
            MainViewModel.FilterNotifications(TglOnlyShowUnread.IsChecked.ToBoolean());
            UpdateUnreadIndicator();
            // Clears the selection so the item last opened is not left selected.
            LsbNotifications.SelectedIndex = -1;
        }

        /// <summary>
        /// Init the loading timer to request the data.
        /// </summary>
        private void InitTimers()
        {
            // Called from Loaded, and again if stopping the loading timer throws. Only the loading
            // and sidebar timers start here; the tracking timer waits for LoadData and the idle
            // timer waits for input. Background priority ranks the ticks below input and rendering
            // work.
            Log.Event("Initializing timers");
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background);
            _loadingTimer.Interval = TimeSpan.FromSeconds(1);
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
            _sidebarAnimationTimer = new DispatcherTimer(DispatcherPriority.Background);
            _sidebarAnimationTimer.Interval = TimeSpan.FromMilliseconds(100);
            _sidebarAnimationTimer.Tick += SidebarAnimationTimer_OnTick;
            _sidebarAnimationTimer.Start();
            _appTrackingTimer = new DispatcherTimer(DispatcherPriority.Background);
            _appTrackingTimer.Interval = TimeSpan.FromMinutes(1);
            _appTrackingTimer.Tick += AppTrackingTimer_OnTick;
            ActivityTimer = new DispatcherTimer(DispatcherPriority.Background);
            // Session.AppTimeOut is read as minutes; a value of 20 gives a 20-minute idle period.
            ActivityTimer.Interval = TimeSpan.FromMinutes(Session.AppTimeOut);
            ActivityTimer.Tick += ActivityTimer_OnTick;
        }

        /// <summary>
        /// Update menu items status
        /// </summary>
        private void UpdateMenuItemsStatus()
        {
            // Rebuilds the snapshot from scratch, recording only RadNavigationViewItem entries. It
            // then clears _isMenuClicking, so expansion changes not caused by a key press, such as
            // those applied by NvSidebar_OnPaneOpened, leave the snapshot alone.
            _menuStates.Clear();

            foreach (var item in NvSidebar.Items)
            {
                if (item is RadNavigationViewItem menuItem)
                {
                    _menuStates.Add((menuItem, menuItem.IsExpanded));
                }
            }

            _isMenuClicking = false;
        }

        /// <summary>
        /// Open Sims properties dialog
        /// </summary>
        public void OpenSimsPropertiesDialog()
        {
            try
            {
                // Any exception while creating or showing the dialog is logged and otherwise
                // ignored.
                var simsPropertiesDialog = new SimsPropertiesUpdateDialog(MainViewModel.LookupProcess, MainViewModel.UdfProcess, MainViewModel.AgencyProcess, true);
                simsPropertiesDialog.ShowModal();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open SimsPropertiesUpdateDialog", ex);
            }
        }

        /// <summary>
        /// Launch Updater
        /// </summary>
        public void LaunchUpdater()
        {
            // Close runs MainWindow_OnClosing, which sees the flag and asks for confirmation. If
            // the user accepts, it hides this window and shows the updater without shutting the
            // application down.
            _needRelaunchApp = true;
            Close();
        }

        /// <summary>
        /// Resets every header button to the inactive tag and hides each visible overlay except the
        /// one passed in, so a caller can open one panel while the rest close. With no argument
        /// every panel closes; snackbars are hidden in both cases.
        /// </summary>
        private void HideOverlayPanels(Grid grid = null)
        {
            BtnRefresh.Tag = "HeaderItemInactive";
            BtnKnowledgeBase.Tag = "HeaderItemInactive";
            BtnFeedback.Tag = "HeaderItemInactive";
            BtnNotifications.Tag = "HeaderItemInactive";
            BtnUserInfo.Tag = "HeaderItemInactive";

            if (!Equals(GrdFeedbackOverlay, grid) && GrdFeedbackOverlay.IsVisible)
            {
                Log.Event("Hide FeedbackOverlay panel");
                GrdFeedbackOverlay.Hide();
            }

            if (!Equals(GrdUserInfoOverlay, grid) && GrdUserInfoOverlay.IsVisible)
            {
                Log.Event("Hide UserInfoOverlay panel");
                GrdUserInfoOverlay.Hide();
            }

            if (!Equals(GrdNotificationsOverlay, grid) && GrdNotificationsOverlay.IsVisible)
            {
                Log.Event("Hide NotificationsOverlay panel");
                GrdNotificationsOverlay.Hide();
            }

            App.HideSnackBars();
        }

        public void UpdateUnreadIndicator()
        {
            // The badge is found by tag inside the notification button's visual tree; if it is not
            // there, the method does nothing.
            var unreadIndicatorBorder = BtnNotifications.FindChildByTag<Border>("BdrUnreadNotifications");

            if (unreadIndicatorBorder is null)
            {
                return;
            }

            var unreadNumber = MainViewModel.AllNotificationItems.Count(n => !n.IsRead.ToBoolean());
            unreadIndicatorBorder.Visibility = (unreadNumber > 0).ToVisibility(false);

            if (unreadNumber == 0)
            {
                return;
            }

            var unreadNumberTextBlock = unreadIndicatorBorder.FindChildByType<TextBlock>();

            if (unreadNumberTextBlock is null)
            {
                return;
            }

            // Counts above nine are capped: 3 unread shows "3", 12 shows "9+". With no unread
            // items the badge is collapsed and the text is left as it was.
            unreadNumberTextBlock.Text = unreadNumber < 10 ? unreadNumber.ToString() : "9+";
        }

        /* Input */
        public void TrackActivity()
        {
            // Subscribes to every input event in the application before it is handled. Each call
            // adds another subscription, so the idle tick calls UntrackActivity before its dialog
            // and TrackActivity again only when the user stays.
            InputManager.Current.PreProcessInput += MainWindow_OnPreProcessInput;
        }

        public void UntrackActivity()
        {
            InputManager.Current.PreProcessInput -= MainWindow_OnPreProcessInput;
        }

        /* Events */
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Once data has loaded, a repeated Loaded event returns here, so the timers and the
            // loading sequence are not started twice.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");
            // This window reads App.MainWindow in closing and refresh, and the sign-out paths set
            // it back to null.
            App.MainWindow = this;
            OvcLoading.ShowLoading("Admissions+ SIMS App", "Loading data");
            InitTimers();
        }

        private void MainWindow_OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            try
            {
                // Only mouse, keyboard and touch input count as activity; any other input is
                // ignored.
                var inputEventArgs = e.StagingItem.Input;

                // Do not track permanent events
                if (!(inputEventArgs is MouseEventArgs) && !(inputEventArgs is KeyboardEventArgs) &&
                    !(inputEventArgs is TouchEventArgs))
                {
                    return;
                }

                // Skip first mouse event as it could be a permanent mouse event
                if (inputEventArgs is MouseEventArgs mouseEventArgs &&
                    mouseEventArgs.LeftButton.Equals(MouseButtonState.Released) &&
                    mouseEventArgs.RightButton.Equals(MouseButtonState.Released) &&
                    mouseEventArgs.MiddleButton.Equals(MouseButtonState.Released) &&
                    mouseEventArgs.XButton1.Equals(MouseButtonState.Released) &&
                    mouseEventArgs.XButton2.Equals(MouseButtonState.Released) &&
                    _inactiveMousePosition == mouseEventArgs.GetPosition(this))
                {
                    return;
                }

                // After sign-out the timer is null and input is ignored.
                if (ActivityTimer == null)
                {
                    return;
                }

                // Stop then Start restarts the full interval, and starts the timer if it was not
                // running.
                ActivityTimer.Stop();
                ActivityTimer.Start();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot detect user input", ex);
            }
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Sign-out paths, and a window no longer registered as App.MainWindow, close without
            // prompting after both timers are stopped.
            if (_isSignOut || App.MainWindow is null)
            {
                ActivityTimer?.Stop();
                _appTrackingTimer.Stop();
                ActivityTimer = null;
                _appTrackingTimer = null;
                return;
            }

            // Declining the updater cancels the close and clears the flag. Accepting hides this
            // window and shows the updater, and the close goes ahead without shutting the
            // application down.
            if (_needRelaunchApp)
            {
                ConfirmDialog confirmDialog = new ConfirmDialog("Do you want to launch A+ SIMS App Updater?", "Confirm", "UPDATE");
                confirmDialog.ShowModal();

                if (!confirmDialog.GetResult().ToBoolean())
                {
                    _needRelaunchApp = false;
                    e.Cancel = true;
                    return;
                }

                Log.Event("Closing main application");
                Log.Event("Opening Auto Updater");
                UpdaterWindow updaterWindow = new UpdaterWindow();
                Hide();
                updaterWindow.Show();
                return;
            }

            // The prompt is stronger while IsInProgress is true. Declining cancels the close;
            // accepting stops the timers and shuts down the whole application.
            var confirmDialogClose = App.MainWindow.IsInProgress
                ? new ConfirmDialog("You are in the process of choosing which data to transfer. Are you sure you want to close application?", "Confirm", "CONFIRM", "CANCEL", false)
                : new ConfirmDialog("Do you want to close application?", "Confirm", "CLOSE");

            confirmDialogClose.ShowModal();

            if (!confirmDialogClose.GetResult().ToBoolean())
            {
                e.Cancel = true;
                return;
            }

            ActivityTimer?.Stop();
            _appTrackingTimer.Stop();
            Log.Event("Closing application");
            Application.Current.Shutdown();
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            // Removes this window from the shared window layer list if it is there.
            if (SharedObjects.WindowLayers.Contains(this))
            {
                SharedObjects.WindowLayers.Remove(this);
            }
        }

        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Swallows every key while the loading overlay is shown, so keyboard input cannot
            // reach the controls beneath it.
            if (OvcLoading.IsShowing)
            {
                e.Handled = true;
            }
        }

        private async void BtnRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Refresh is OnClick.");
            HideOverlayPanels();

            // The page is the second child of the sidebar content grid, after the title border
            // that NvSidebar_OnSelectionChanged adds first. With any other layout the button does
            // nothing.
            if (NvSidebar.Content is not Grid grid)
            {
                return;
            }

            if (grid.Children.Count < 2)
            {
                return;
            }

            var currentPageFrame = grid.Children[1];

            if (currentPageFrame is not UserControl currentPage)
            {
                return;
            }

            var isRefreshed = false;
            Log.Event($"{currentPage.Tag}");
            // The refresh prompt is stronger while IsInProgress is true; declining returns before
            // any data is reloaded.
            var confirmDialog = App.MainWindow.IsInProgress
                ? new ConfirmDialog("You are in the process of choosing which data to transfer. Are you sure you want to refresh the current page?", "Confirm", "REFRESH", "CANCEL", false)
                : new ConfirmDialog("Do you want to refresh the current page?", "Confirm", "REFRESH");
            confirmDialog.ShowModal();

            if (!confirmDialog.GetResult().ToBoolean())
            {
                return;
            }

            try
            {
                // Reloads the view model data on a worker thread with the current unread-only
                // setting, then repeats the startup follow-ups. It shows the properties dialog
                // when the staging check agrees and, outside hosted sessions, opens the first
                // unread important notification in the notification center.
                OvcLoading.ShowLoading("Admissions+ SIMS App", "Fetching A+ data");

                // Load data
                await Task.Run(() => MainViewModel.LoadData(_onlyShowUnread));
                var isSchoolInStaging = SharedObjects.PelvaniaStaffEmails is not null &&
                                        SharedObjects.PelvaniaStaffEmails.Any(se => se.ToLowerTrim() == Session.UserEmail.ToLowerTrim());

                if (MainViewModel.NeedShowSimsPropertiesDialog && SharedObjects.IsTestingSchool == isSchoolInStaging)
                {
                    new SimsPropertiesUpdateDialog(MainViewModel.LookupProcess, MainViewModel.UdfProcess, MainViewModel.AgencyProcess).ShowModal();
                }

                if (!Session.IsHosted)
                {
                    if (MainViewModel.AllNotificationItems.Any(n => !n.IsRead.ToBoolean() && n.Important.ToBoolean()))
                    {
                        var importantNotification = MainViewModel.AllNotificationItems.First(n => !n.IsRead.ToBoolean() && n.Important.ToBoolean());
                        var importantNotificationDialog = new NotificationCenterDialog(MainViewModel.AllNotificationItems, importantNotification);
                        importantNotificationDialog.ShowModal();
                        UpdateNotificationData(importantNotificationDialog);
                    }
                }

                // The empty banner, unread toggle and view-all link follow whether any
                // notifications exist.
                BdrNoUnreadMessages.Visibility = MainViewModel.AllNotificationItems.IsEmpty().ToVisibility();
                SpnOnlyShowUnread.Visibility = MainViewModel.AllNotificationItems.Any().ToVisibility();
                TxblViewAllNotifications.Visibility = MainViewModel.AllNotificationItems.Any().ToVisibility();
                UpdateUnreadIndicator();
            }
            catch (Exception ex)
            {
                // A failure in these steps is logged as an error, and the page refresh below still
                // runs.
                Log.All("Cannot upload lookups, UDFs & Agencies when refreshing", ex, SharedEnums.LogLevel.Error);
            }
            finally
            {
                await ThreadHelpers.Sleep();
                // The message changes whether the data reload succeeded or not, since the page
                // refresh follows in both cases.
                LoadingHelpers.UpdateMessage($"Refreshing {currentPage.Tag} page");
            }

            // The page's Tag, set when the page was built, chooses its type. If the tag and type
            // disagree the method returns at once, skipping the result log and the selection
            // reset. An unknown tag hides the overlay after a short message and reports the
            // refresh as failed.
            switch (currentPage.Tag as string)
            {
                // Overview
                case "Welcome":
                    if (!(currentPageFrame is WelcomePage currentWelcomePage))
                    {
                        return;
                    }

                    isRefreshed = await currentWelcomePage.Refresh();
                    break;

                case "Dashboard":
                    if (!(currentPageFrame is DashboardPage currentDashboardPage))
                    {
                        return;
                    }

                    isRefreshed = await currentDashboardPage.Refresh();
                    break;

                // Menu
                case "Import Applications":
                    if (!(currentPageFrame is ImportApplicationsPage currentImportApplicationsPage))
                    {
                        return;
                    }

                    isRefreshed = await currentImportApplicationsPage.Refresh();
                    break;

                case "Export Applications":
                    if (!(currentPageFrame is ExportApplicationsPage currentExportApplicationsPage))
                    {
                        return;
                    }

                    isRefreshed = await currentExportApplicationsPage.Refresh();
                    break;

                case "Import Class Options":
                    if (!(currentPageFrame is ImportClassesPage currentImportClassesPage))
                    {
                        return;
                    }

                    isRefreshed = await currentImportClassesPage.Refresh();
                    break;

                case "Import Transition Data":
                    if (!(currentPageFrame is ImportTransitionDataPage currentImportTransitionDataPage))
                    {
                        return;
                    }

                    isRefreshed = await currentImportTransitionDataPage.Refresh();
                    break;

                case "Add Students to Groups":
                    if (!(currentPageFrame is AddStudentsToGroupsPage currentAddStudentsToGroupsPage))
                    {
                        return;
                    }

                    isRefreshed = await currentAddStudentsToGroupsPage.Refresh();
                    break;

                // Bottom

                case "Reports":
                    if (!(currentPageFrame is ReportPage currentReportPage))
                    {
                        return;
                    }

                    isRefreshed = await currentReportPage.Refresh();
                    break;

                case "Settings":
                    if (!(currentPageFrame is SettingsPage currentSettingsPage))
                    {
                        return;
                    }

                    isRefreshed = await currentSettingsPage.Refresh();
                    break;

                case "User Guide":
                    if (!(currentPageFrame is UserGuidePage currentAboutPage))
                    {
                        return;
                    }

                    isRefreshed = await currentAboutPage.Refresh();
                    break;

                default:
                    App.MainWindow.OvcLoading.UpdateMessage("Unexpected error");
                    await ThreadHelpers.Sleep(300.Milliseconds());
                    App.MainWindow.OvcLoading.HideLoading();
                    NotificationHelpers.ShowNotification("Admissions+ SIMS App", "Refresh failed", SharedEnums.NotificationType.Error);
                    break;
            }

            // isRefreshed stays false for unknown tags, so they are logged as failures.
            if (isRefreshed)
            {
                Log.Event("Refreshed data successfully.");
            }
            else
            {
                Log.Event("Refreshed data failed.", SharedEnums.LogLevel.Error);
            }

            LsbNotifications.SelectedIndex = -1;
            OvcLoading.UpdateTitle("Admissions+ SIMS App");
        }

        private void BtnReferral_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Referral clicked.");
            HideOverlayPanels();
            // Passing true opens the feedback dialog in a different mode from the feedback
            // overlay's items.
            new ShareFeedbackDialog(true).ShowModal();
        }

        private void BtnUserInfo_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button UserInfo clicked.");

            // Pressing again while its panel is visible closes every panel. Otherwise the other
            // panels close, its button is marked active and its panel opens; the notifications and
            // feedback buttons work the same way.
            if (GrdUserInfoOverlay.IsVisible)
            {
                HideOverlayPanels();
                return;
            }

            HideOverlayPanels(GrdUserInfoOverlay);
            BtnUserInfo.Tag = "HeaderItemActive";
            GrdUserInfoOverlay.Show();
        }

        private void BtnNotifications_OnClick(object sender, RoutedEventArgs e)
        {
                if (Session.IsHosted)
                {
                return;
                }

            Log.Event("Button Notifications clicked.");

                if (GrdNotificationsOverlay.IsVisible)
                {
                HideOverlayPanels();
                    return;
                }

                HideOverlayPanels(GrdNotificationsOverlay);
            BtnNotifications.Tag = "HeaderItemActive";
            GrdNotificationsOverlay.Show();
            // Clears any selection so that opening the panel does not open a notification.
            LsbNotifications.SelectedIndex = -1;
        }

        private void BtnKnowledgeBase_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button KnowledgeBase clicked.");
            HideOverlayPanels();

            try
            {
                Log.Event("Opened Admissions+ SIMS App knowledge base url.");
                // Opens a fixed address through the shell; failures are only logged.
                WindowHelpers.OpenWithShell("https://api.vendor.example/api/sims_apis_v2/sims_app_knowledge_base_url");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open Admissions+ SIMS App knowledge base url.", ex);
            }
        }

        private void BtnFeedback_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Feedback clicked.");

            if (GrdFeedbackOverlay.IsVisible)
            {
                HideOverlayPanels();
                return;
            }

            HideOverlayPanels(GrdFeedbackOverlay);
            BtnFeedback.Tag = "HeaderItemActive";
            GrdFeedbackOverlay.Show();
        }

        private void NvSidebar_OnPaneOpened(object sender, RoutedEventArgs e)
        {
            Log.Event("Side bar opened.");

            if (_menuStates == null)
            {
                _menuStates = new List<(RadNavigationViewItem, bool)>();
            }

            foreach (var item in NvSidebar.Items)
            {
                if (item is RadNavigationViewItem menuItem)
                {
                    // FirstOrDefault on a tuple list gives (null, false) when an item has no
                    // snapshot, so items never recorded are collapsed when the pane opens.
                    menuItem.IsExpanded = _menuStates.FirstOrDefault(mi => mi.Item1 == menuItem).Item2;
                }
            }
        }

        private void NvSidebar_OnPaneClosed(object sender, RoutedEventArgs e)
        {
            Log.Event("Side bar close.");
            // Shows the compact version text and logo that the sidebar timer hides while the pane
            // is open.
            TxblSmallAppVersion.Show();
            BdrSmallSchoolLogo.Show();
        }

        private void NvSidebar_OnItemExpanded(object sender, RoutedEventArgs e)
        {
            Log.Event("Side bar item expanded.");

            // Only expansions that follow a key press in the sidebar update the snapshot; others,
            // including the ones applied by NvSidebar_OnPaneOpened, leave it unchanged.
            if (!_isMenuClicking)
            {
                return;
            }

            UpdateMenuItemsStatus();
        }

        private void NvSidebar_OnItemCollapsed(object sender, RoutedEventArgs e)
        {
            Log.Event("Side bar item collapsed.");

            // Same rule as expanding: a collapse records states only after a sidebar key press.
            if (!_isMenuClicking)
            {
                return;
            }

            UpdateMenuItemsStatus();
        }

        private void NvSidebar_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            _isMenuClicking = true;

            // && binds tighter than ||, so Escape is always swallowed, while Space is swallowed
            // only when it comes from a navigation item or the navigation view itself.
            if (e.Key == Key.Escape || e.Key == Key.Space && (e.OriginalSource is RadNavigationViewItem || e.OriginalSource is RadNavigationView))
            {
                e.Handled = true;
            }
        }

        private void NvSidebar_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            // The press is traced to its menu item; presses outside a top-level item are left to
            // normal selection.
            var menuItem = originalSource as RadNavigationViewItem ?? originalSource.ParentOfType<RadNavigationViewItem>();

            if (menuItem is null)
            {
                return;
            }

            if (!NvSidebar.Items.Contains(menuItem))
            {
                return;
            }

            if (!(menuItem.Content is DependencyObject content))
            {
                return;
            }

            // The menu text is the content itself when that is a TextBlock, otherwise the first
            // TextBlock inside it. Pressing the menu already shown does nothing.
            var menuTextBlockContent = content as TextBlock ?? content.FindChildByType<TextBlock>();

            if (_currentMenu == menuTextBlockContent.Text)
            {
                return;
            }

            // Leaving one of the five transfer pages while IsInProgress is true asks first.
            // Cancelling marks the press handled so the selection does not change; confirming
            // selects the pressed item directly. From any other menu, or with nothing in progress,
            // the press goes on normally.
            switch (_currentMenu)
            {
                case "Import Applications":
                case "Export Applications":
                case "Import Class Options":
                case "Import Transition Data":
                case "Add Students to Groups":
                    if (!IsInProgress)
                    {
                        return;
                    }

                    Log.Event("Switching to menu " + menuTextBlockContent.Text + " while working in progress on menu " + _currentMenu);
                    var confirmDialog = new ConfirmDialog("You are in the process of choosing which data to transfer. Are you sure you want to leave?", "Confirm", "Confirm", "Cancel", false);
                    confirmDialog.ShowModal();

                    if (!confirmDialog.GetResult().ToBoolean())
                    {
                        e.Handled = true;
                        return;
                    }

                    NvSidebar.SelectedIndex = NvSidebar.Items.IndexOf(menuItem);
                    break;
            }
        }

        private async void NvSidebar_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change with no added item, such as a cleared selection, is ignored.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            if (!(e.AddedItems[0] is RadNavigationViewItem menuItem))
            {
                e.Handled = true;
                return;
            }

            var currentMenu = string.Empty;

            // A top-level item is named by its TextBlock tagged "MenuItem", and a child item found
            // under a top-level item uses its Content's string form. An item found neither way
            // leaves the name empty.
            if (NvSidebar.Items.Contains(menuItem))
            {
                var menuTextBlock = menuItem.FindChildByTag<TextBlock>("MenuItem");

                if (menuTextBlock != null)
                {
                    currentMenu = menuTextBlock.Text;
                }
            }
            else
            {
                foreach (var item in NvSidebar.Items)
                {
                    if (item is RadNavigationViewItem rootMenu)
                    {
                        if (rootMenu.Items.Count == 0)
                        {
                            continue;
                        }

                        if (rootMenu.Items.Contains(menuItem))
                        {
                            currentMenu = menuItem.Content.ToString();
                        }
                    }
                }
            }

            // Reselecting the shown menu does nothing; otherwise the name is stored before the
            // page is built.
            if (currentMenu == _currentMenu)
            {
                return;
            }

            _currentMenu = currentMenu;
            OvcLoading.ShowLoading("Admissions+ SIMS App", "Opening " + _currentMenu + " screen");
            Log.Event("Side bar menu selected item changed: " + _currentMenu + ".");
            await ThreadHelpers.Sleep();

            // Each selection builds a new grid with a 64-pixel title row and a star-sized row for
            // the page. The page is created fresh, so the previous page is not reused.
            Grid newGrid = new Grid
            {
                Background = SharedConstants.COLOR_BACKGROUND
            };
            newGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            newGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Star) });

            TextBlock currentContentTextBlock = new TextBlock
            {
                Margin = new Thickness(32, 0, 32, 0),
                FontSize = 20,
                Style = SharedConstants.STYLE_TITLE_TEXT_BLOCK
            };

            Border bdrTitle = new Border
            {
                Background = SharedConstants.COLOR_WHITE,
                BorderBrush = SharedConstants.COLOR_SEPARATOR,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Child = currentContentTextBlock
            };

            // The title border gets z-index 99 and each page 9999, so a page draws above the title
            // wherever the two overlap.
            Panel.SetZIndex(bdrTitle, 99);
            newGrid.Children.Add(bdrTitle);
            Grid.SetRow(bdrTitle, 0);

            switch (_currentMenu)
            {
                // Overview
                case "Welcome":
                    currentContentTextBlock.Text = "Welcome";
                    // Page height is the sidebar height minus the 64-pixel title row; a 900-pixel
                    // sidebar gives an 836-pixel page. The Tag is the name BtnRefresh_OnClick
                    // switches on.
                    var welcomePage = new WelcomePage{Tag = "Welcome", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(welcomePage);
                    Panel.SetZIndex(welcomePage, 9999);
                    Grid.SetRow(welcomePage, 1);
                    break;

                case "Dashboard":
                    currentContentTextBlock.Text = "Dashboard";
                    var dashboardPage = new DashboardPage{Tag = "Dashboard", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(dashboardPage);
                    Panel.SetZIndex(dashboardPage, 9999);
                    Grid.SetRow(dashboardPage, 1);
                    break;

                case "Import Applications":
                    currentContentTextBlock.Text = "Import Applications  (Admissions⁺  →  SIMS)";
                    var importApplicationsPage = new ImportApplicationsPage {Tag = "Import Applications", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(importApplicationsPage);
                    Panel.SetZIndex(importApplicationsPage, 9999);
                    Grid.SetRow(importApplicationsPage, 1);
                    break;

                case "Export Applications":
                    currentContentTextBlock.Text = "Export Applications  (SIMS  →  Admissions⁺)";
                    var exportApplicationsPage = new ExportApplicationsPage {Tag = "Export Applications", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(exportApplicationsPage);
                    Panel.SetZIndex(exportApplicationsPage, 9999);
                    Grid.SetRow(exportApplicationsPage, 1);
                    break;

                case "Import Class Options":
                    currentContentTextBlock.Text = "Import Class Options  (Admissions⁺  →  SIMS)";
                    var importClassesPage = new ImportClassesPage {Tag = "Import Class Options", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(importClassesPage);
                    Panel.SetZIndex(importClassesPage, 9999);
                    Grid.SetRow(importClassesPage, 1);
                    break;

                case "Import Transition Data":
                    currentContentTextBlock.Text = "Import Transition Data  (Admissions⁺  →  SIMS)";
                    var importTransitionDataPage = new ImportTransitionDataPage() { Tag = "Import Transition Data", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(importTransitionDataPage);
                    Panel.SetZIndex(importTransitionDataPage, 9999);
                    Grid.SetRow(importTransitionDataPage, 1);
                    break;

                case "Add Students to Groups":
                    currentContentTextBlock.Text = "Add Students to Groups  (Admissions⁺  →  SIMS)";
                    var addStudentsToGroupsPage = new AddStudentsToGroupsPage() { Tag = "Add Students to Groups", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(addStudentsToGroupsPage);
                    Panel.SetZIndex(addStudentsToGroupsPage, 9999);
                    Grid.SetRow(addStudentsToGroupsPage, 1);
                    break;

                case "Reports":
                    currentContentTextBlock.Text = "Reports";
                    var reportPage = new ReportPage{Tag = "Reports", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(reportPage);
                    Panel.SetZIndex(reportPage, 9999);
                    Grid.SetRow(reportPage, 1);
                    break;

                case "Settings":
                    currentContentTextBlock.Text = "Settings";
                    var settingsPage = new SettingsPage{Tag = "Settings", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(settingsPage);
                    Panel.SetZIndex(settingsPage, 9999);
                    Grid.SetRow(settingsPage, 1);
                    break;

                case "User Guide":
                    currentContentTextBlock.Text = "User Guide";
                    var userGuidePage = new UserGuidePage { Tag = "User Guide", Height = NvSidebar.Height - 64};
                    newGrid.Children.Add(userGuidePage);
                    Panel.SetZIndex(userGuidePage, 9999);
                    Grid.SetRow(userGuidePage, 1);
                    break;

                // An unrecognised name hides the loading overlay and keeps the previous content on
                // screen.
                default:
                    OvcLoading.HideLoading();
                    return;
            }

            // The tracking screen is updated, the new grid is shown, and IsInProgress is cleared
            // because the new page has no work in progress yet.
            App.AppTracking.CurrentApplicationForm = string.Empty;
            App.AppTracking.CurrentScreen = _currentMenu;
            NvSidebar.Content = newGrid;
            IsInProgress = false;
            Log.Event("Opening " + _currentMenu + " screen.");
        }

        private void GrdMain_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;

            // Any press in the main grid closes the overlay panels, except a press inside a
            // snackbar, which leaves them open.
            if (originalSource is null)
            {
                HideOverlayPanels();
                return;
            }

            if (originalSource.FindParentByType<Snackbar>() != null)
            {
                return;
            }

            HideOverlayPanels();
        }

        private void GrdReportProblem_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid ReportProblem is OnPreviewMouseLeftButtonDown.");
            HideOverlayPanels();
            new RaiseTicketDialog(SharedEnums.FeedbackType.ReportAProblem).ShowModal();
        }

        private void GrdSuggestFeature_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid SuggestFeature is OnPreviewMouseLeftButtonDown.");
            HideOverlayPanels();
            new RaiseTicketDialog(SharedEnums.FeedbackType.SuggestAFeature).ShowModal();
        }

        private void GrdOpenSimsApp_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid OpenSimsApp is OnPreviewMouseLeftButtonDown.");
            HideOverlayPanels();

            // SwitchApp receives the process name and the executable path. On failure the error
            // goes to the window's snackbar if one exists, otherwise to a critical notification.
            if (WindowHelpers.SwitchApp("Pulsar", Path.Combine(App.AppSettings.SimsDirectory, "Pulsar.exe"), true))
            {
                Log.Event("Opened SIMS App.");
            }
            else
            {
                Log.Event("Cannot open SIMS App.", SharedEnums.LogLevel.Error);
                var snackBar = this.FindChildByType<Snackbar>();

                if (snackBar != null)
                {
                    snackBar.ShowMessage("Cannot open SIMS.net application!", SharedEnums.MessageType.Error);
                }
                else
                {
                    NotificationHelpers.ShowNotification("ERROR", "Cannot open SIMS.net application!", SharedEnums.NotificationType.Critical);
                }
            }
        }

        private void GrdAbout_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideOverlayPanels();
            Log.Event("Grid About is OnPreviewMouseLeftButtonDown.");

            try
            {
                Log.Event("Opened About A+ SIMS App dialog.");
                // A failure to create or show the dialog is only logged.
                new AboutDialog().ShowModal();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open About A+ SIMS App dialog", ex);
            }
        }

        private void GrdOpenWebsite_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideOverlayPanels();
            Log.Event("Grid OpenWebsite is OnPreviewMouseLeftButtonDown.");

            try
            {
                Log.Event("Opened Admissions+ website.");
                // Opens the school API address through the shell, the same address shown as this
                // item's tooltip.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open Admissions+ website", ex);
            }
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and discarding the timer makes this a one-shot call of LoadData; if
                // stopping throws, the timers are created again before loading goes ahead.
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

        private void SidebarAnimationTimer_OnTick(object sender, EventArgs e)
        {
            // Finds the pane's root border inside the template by name; until it exists each tick
            // does nothing.
            var paneRoot = NvSidebar.FindChildByName<Border>("PART_PaneRoot");

            if (paneRoot == null)
            {
                return;
            }

            // The pane is open exactly while the mouse is over it. The compact version and logo
            // are hidden while it is open, and NvSidebar_OnPaneClosed shows them again.
            NvSidebar.IsPaneOpen = paneRoot.IsMouseOver;

            if (NvSidebar.IsPaneOpen)
            {
                TxblSmallAppVersion.Hide(true);
                BdrSmallSchoolLogo.Hide(true);
            }
        }

        private async void AppTrackingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Skipped while App.AppTracking is null. The update runs on a worker thread, and
                // errors are logged so the timer keeps ticking.
                if (App.AppTracking is null)
                {
                    return;
                }

                await Task.Run(() => MainViewModel.UpdateAppTrackingData());
            }
            catch (Exception ex)
            {
                Log.Event("App Tracking timer crashed!", ex);
            }
        }

        private void ActivityTimer_OnTick(object sender, EventArgs e)
        {
            // If the window is no longer shown or loaded, the timer is discarded and no dialog
            // appears.
            if (PresentationSource.FromVisual(this) == null || !IsLoaded)
            {
                ActivityTimer?.Stop();
                ActivityTimer = null;
                return;
            }
 
            // Records the mouse position for the input hook's filter, then stops both the timer
            // and input tracking while the dialog is open.
            _inactiveMousePosition = Mouse.GetPosition(this);
            Log.Event("Show expire dialog due to inactivity");
            ActivityTimer?.Stop();
            UntrackActivity();

            // During a sync no dialog appears, and the timer and input tracking stay stopped.
            if (IsSyncing)
            {
                return;
            }

            SessionTimeoutDialog sessionTimeoutDialog = new SessionTimeoutDialog();
            sessionTimeoutDialog.ShowModal();

            // Staying signed in resumes input tracking and restarts the full interval. Otherwise
            // the sign-out steps run, with App.MainWindow cleared and the window hidden before it
            // closes, so MainWindow_OnClosing closes without a prompt.
            if (sessionTimeoutDialog.GetResult().ToBoolean())
            {
                Log.Event("User selects to stay signed in");
                TrackActivity();
                ActivityTimer?.Start();
            }
            else
            {
                Log.Event($"App idles for {Session.AppTimeOut} minutes");
                Log.Event("App signs out automatically");
                _isSignOut = true;
                ActivityTimer?.Stop();
                ActivityTimer = null;
                Session.ActiveWebViewControl?.Dispose();
                SimsLoginHelper.Logout();

                if (Session.IsHosted)
                {
                    SimsDllHelper.UnloadSimsDlls();
                }

                Log.SwitchLogFolder();
                new SignInWindow(true).Show();
                App.MainWindow = null;
                Hide();
                Close();
            }
        }

        private void BdrSignOut_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border SignOut clicked.");
            HideOverlayPanels();
            ConfirmDialog confirmDialog = new ConfirmDialog("Do you want to sign out?", "Confirm", "Sign out");
            confirmDialog.ShowModal();

            if (!confirmDialog.GetResult().ToBoolean())
            {
                return;
            }

            // After confirmation the session is reset first, then the same sign-out steps as the
            // idle timeout run.
            Session.Initialize();
            Log.Event("Signed out.");
            Log.Event("Opening Sign in screen.");
            _isSignOut = true;
            ActivityTimer?.Stop();
            ActivityTimer = null;
            Session.ActiveWebViewControl?.Dispose();
            SimsLoginHelper.Logout();

            if (Session.IsHosted)
            {
                SimsDllHelper.UnloadSimsDlls();
            }

            Log.SwitchLogFolder();
            new SignInWindow(true).Show();
            App.MainWindow = null;
            Close();
        }

        private void TxblViewAllNotifications_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock ViewAllNotifications is OnPreviewMouseLeftButtonDown.");

                if (Session.IsHosted)
                {
                return;
            }

            HideOverlayPanels();
            // Opens the notification center on all items with the current unread-only setting,
            // then copies read states and the toggle back.
            var notificationCenterDialog = new NotificationCenterDialog(MainViewModel.AllNotificationItems, onlyShowUnread: _onlyShowUnread);
            notificationCenterDialog.ShowModal();
            UpdateNotificationData(notificationCenterDialog);
        }

        private void TglOnlyShowUnread_OnChecked(object sender, RoutedEventArgs e)
        {
            _onlyShowUnread = true;
            MainViewModel.FilterNotifications(true);
            LsbNotifications.SelectedIndex = -1;

            // The empty banner is shown when the filtered list is empty, but it is not hidden here
            // otherwise; unchecking sets it from whether any notifications exist at all.
            if (MainViewModel.LatestNotificationItems.IsEmpty())
            {
                BdrNoUnreadMessages.Show();
            }
        }

        private void TglOnlyShowUnread_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _onlyShowUnread = false;
            MainViewModel.FilterNotifications(false);
            LsbNotifications.SelectedIndex = -1;

            // With the filter off, the banner shows only when there are no notifications at all.
            BdrNoUnreadMessages.Visibility = MainViewModel.AllNotificationItems.IsEmpty().ToVisibility();
        }

        private void LsbNotifications_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("List box Notifications is OnPreviewMouseLeftButtonDown");

                if (Session.IsHosted)
                {
                return;
            }

                // Arms the selection handler so the selection this press causes opens the item.
                _isSelectingNotification = true;
        }

        private void LsbNotifications_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Notifications is OnSelectionChanged");

                if (Session.IsHosted)
                {
                return;
            }

            // Cleared selections, including the -1 resets done here and elsewhere, are ignored, as
            // are selections not armed by a press or by LoadData.
            if (LsbNotifications.SelectedIndex < 0 || !_isSelectingNotification)
            {
                e.Handled = true;
                return;
            }

            if (!(LsbNotifications.SelectedItem is NotificationItem notificationItem))
            {
                LsbNotifications.SelectedIndex = -1;
                return;
            }

            // Disarms first, closes the notification panel and opens the dialog on the chosen
            // item. It then copies the results back and clears the selection so the same item can
            // be chosen again.
            _isSelectingNotification = false;
            HideOverlayPanels(GrdNotificationsOverlay);
            GrdNotificationsOverlay.Hide();
            var notificationCenterDialog = new NotificationCenterDialog(MainViewModel.AllNotificationItems, notificationItem, _onlyShowUnread);
            notificationCenterDialog.ShowModal();
            UpdateNotificationData(notificationCenterDialog);
            LsbNotifications.SelectedIndex = -1;
        }

        private void TxblDownloadUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock DownloadUrl is OnPreviewMouseLeftButtonDown");

            try
            {
                // Opens a fixed download page through the shell; failures are only logged.
                WindowHelpers.OpenWithShell("https://home.vendor.example/en-gb/admissions-sims-app");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://home.vendor.example/en-gb/admissions-sims-app", ex);
            }
        }

        private void IcoOutDatedBanner_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Icon OutDatedBanner is OnPreviewMouseLeftButtonDown");
            // Dismisses the outdated-version banner shown by LoadData.
            BdrOutDatedBanner.Hide();
        }
    }
}
