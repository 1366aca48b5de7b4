/*
 * Starts and runs the WPF application. OnStartup calls InitializeApplication, which fills the
 * SharedObjects statics, starts logging, records machine and screen details into AppTracking,
 * hooks both unhandled-exception events, loads settings, registers a per-user URL protocol,
 * installs class-wide tooltip and input handlers, picks the school API URL, removes debug
 * leftovers and starts a one-second tooltip timer. Both exception events lead to HandleException,
 * which shows one error dialog and shuts the app down. The class handlers hide active snackbars on
 * most clicks, focus changes, key presses and text or selection changes, and rescale tooltips and
 * context menus. CheckForUpdates and LaunchUpdater run an updater executable that sits beside the
 * app and report the outcome through AppTracking.CanUseUpdater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Windows;

using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;

using Common.Shared;

using Humanizer;
using MaterialDesignThemes.Wpf;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Telerik.Windows.Controls;
using static Common.Shared.SharedEnums;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Forms.Cursors;
using TextBox = System.Windows.Controls.TextBox;

namespace GalroLin
{
    public partial class App
    {
        public static MainWindow MainWindow;
        public static SimsAppSettings AppSettings;
        public static DateTime ServerTime;
        /// <summary>
        /// Filled during startup with version, machine and resolution details, and updated by the
        /// updater methods through CanUseUpdater.
        /// </summary>
        public static AppTracking AppTracking;
        public static bool IsShowedDllMismatch;
        /// <summary>
        /// Background-priority timer built by InitTimers. If a tick throws, the tick handler builds
        /// a new one.
        /// </summary>
        private DispatcherTimer _toolTipTimer;
        /// <summary>
        /// Becomes true just before the error dialog opens, so any further unhandled exception
        /// returns early instead of opening a second dialog.
        /// </summary>
        private bool _isExceptionHandled;
        /// <summary>
        /// The Forms Restart starts a new instance, and Current.Shutdown ends this WPF application.
        /// </summary>
        public static void Restart()
        {
            System.Windows.Forms.Application.Restart();
            Current.Shutdown();
        }
        public static ulong AvailableRam()
        {
            var info = new ComputerInfo();
            // Integer division truncates at each step. For example, 3,221,225,472 bytes gives
            // 3,145,728 KB, which gives 3072 MB, and any fraction of a megabyte is dropped.
            ulong availableMb = info.AvailablePhysicalMemory / 1024 /* KB */ / 1024 /* MB */;

            return availableMb;
        }
        /// <summary>
        /// Order matters here. Logging starts before any Log.Event call, AppSettings is loaded
        /// before the registry, culture and session setup, and HandleException later reads
        /// AppSettings.SchoolSettings.
        /// </summary>
        private void InitializeApplication()
        {
            AppTracking = new AppTracking();
            _isExceptionHandled = false;
            // Runs before the assignments below, which then set the shared version, API path, data
            // folder and name.
            SharedObjects.Initialize();
            SharedObjects.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            SharedObjects.ApiUrlPath = "api/sims_apis/v2/sims_app";
            SharedObjects.AppDataFolder = "Admissions+ SIMS App";
            SharedObjects.AppName = "Admissions+ SIMS App";
            SharedObjects.IsSimsApp = true;
            // Every Log.Event call in this method comes after this line.
            Common.Log.Initialize();
            Common.Log.Event("App Started");
            Common.Log.Event("App directory: " + AppDomain.CurrentDomain.BaseDirectory);
            Common.Log.Event("Log initialized");
            NotificationHelpers.Initialize();
            Common.Log.Event("Notification initialized");
            Common.Log.All($"Application version: {Assembly.GetExecutingAssembly().GetName().Version}");
            AppTracking.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Common.Log.Event($"Current Windows user: " + Environment.UserName);
            ComputerInfo cInfo = WindowHelpers.GetComputerInfo();

            // When no ComputerInfo is returned, the machine and memory details are not logged and
            // AppTracking.MachineInformation is left unset.
            if (cInfo != null)
            {
                string machineProcessor = WindowHelpers.GetMachineProcessor();
                AppTracking.MachineInformation = $"{cInfo.OSFullName}({cInfo.OSVersion})";
                Common.Log.Event($"Machine name: {Environment.MachineName}");
                Common.Log.Event($"Machine information: {cInfo.OSFullName}({cInfo.OSVersion})");

                if (!machineProcessor.IsNullOrWhiteSpace())
                {
                    Common.Log.Event($"Machine processor: {machineProcessor}");
                }

                // Used memory is total minus available. For example, 16 GB total with 6 GB
                // available logs about 10 GB of 16 GB, in humanized form.
                Common.Log.Event($"Memory: {(cInfo.TotalPhysicalMemory - cInfo.AvailablePhysicalMemory).ToHumanizedMemory()} / {cInfo.TotalPhysicalMemory.ToHumanizedMemory()}");
            }

            WindowHelpers.GetScreenInformation();

            AppTracking.Resolution = $"{WindowHelpers.PhysicalScreenWidth} x {WindowHelpers.PhysicalScreenHeight}";
            Common.Log.Event($"Physical screen width: {WindowHelpers.PhysicalScreenWidth}");
            Common.Log.Event($"Physical screen height: {WindowHelpers.PhysicalScreenHeight}");
            Common.Log.Event($"Logical screen width: {WindowHelpers.LogicalScreenWidth}");
            Common.Log.Event($"Logical screen height: {WindowHelpers.LogicalScreenHeight}");
            // The handlers are attached only at this point, so an exception thrown earlier in this
            // method does not reach HandleException.
            AppDomain.CurrentDomain.UnhandledException += App_OnUnhandledException;
            DispatcherUnhandledException += App_OnDispatcherUnhandledException;
            // SystemDefault lets the operating system choose the TLS versions for
            // ServicePointManager-based web requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            Common.Log.Event("Security protocol configured");
            AppSettings = SimsAppSettings.Instance;
            Current.ConfigCulture();
            Common.Log.Event("Culture configured");
            ConfigRegistry();
            Common.Log.Event("Registry configured");
            ConfigApp();
            Common.Log.Event("Application configured");
            Session.Initialize();
            Common.Log.Event("Session initialized");
            AppModeHelpers.Initialize();
            Common.Log.Event($"App mode: {SharedObjects.AppMode}");

            // Clears a proxy with one specific host and saves the change, but only while a
            // debugger is attached.
            if (AppSettings.Proxy != null && Debugger.IsAttached && AppSettings.Proxy.Host == "ppcgivciswsa00.altanix.local")
            {
                AppSettings.Proxy = null;
                AppSettings.Save();
            }

            // Uses the first active school's Url, else the first school's Url, else an empty
            // string. The null-conditional chain means missing settings or an empty list also give
            // the empty string.
            Session.SchoolApiUrl = AppSettings?.SchoolSettings?.FirstOrDefault(s => s.IsActive)?.Url ?? AppSettings?.SchoolSettings?.FirstOrDefault()?.Url ?? string.Empty;
            // The staging suffix is chosen only when IsStaging converts to true. Otherwise the
            // production suffix is used.
            Session.ApiUrlSuffix = (AppSettings?.IsStaging).ToBoolean() ? ".pelvaniastaging.co/" : ".pelvania.com/";
            // Cleanup and the tooltip timer run last, after settings and session are ready.
            CleanDumpFiles();
            InitTimers();
        }
        /// <summary>
        /// Registers a custom URL scheme for the current user only, so no elevation is needed. The
        /// default value and the empty "URL Protocol" value mark the key as a protocol handler,
        /// DefaultIcon points at icon index 1 of the assembly, and shell\open\command launches the
        /// assembly with the clicked link as the quoted %1 argument. CreateSubKey opens the key if
        /// it already exists, so each start rewrites these values. Failures are only logged and
        /// never stop startup.
        /// </summary>
        private void ConfigRegistry()
        {
            try
            {
                using (RegistryKey appRegistry = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\galrolin-sims-app"))
                {
                    if (appRegistry == null)
                    {
                        Common.Log.Event("Cannot create Registry: 'SOFTWARE\\Classes\\galrolin-sims-app'", LogLevel.Warning);
                        return;
                    }

                    string applicationLocation = typeof(App).Assembly.Location;
                    appRegistry.SetValue(string.Empty, "URL:Admissions+ SIMS App");
                    appRegistry.SetValue("URL Protocol", string.Empty);

                    using (RegistryKey defaultIconRegistry = appRegistry.CreateSubKey("DefaultIcon"))
                    {
                        if (defaultIconRegistry != null)
                        {
                            defaultIconRegistry.SetValue(string.Empty, applicationLocation + ",1");
                        }
                        else
                        {
                            Common.Log.Event("Cannot create SubKey for: 'DefaultIcon'", LogLevel.Warning);
                        }
                    }

                    using (RegistryKey shellWriteCommand = appRegistry.CreateSubKey("shell\\open\\command"))
                    {
                        if (shellWriteCommand != null)
                        {
                            // Quoting both the path and %1 keeps paths and links that contain
                            // spaces as single arguments.
                            shellWriteCommand.SetValue(string.Empty, "\"" + applicationLocation + "\" \"%1\"");
                        }
                        else
                        {
                            Common.Log.Event("Cannot create SubKey for: 'shell\\open\\command'", LogLevel.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot configure Registry for application", ex, LogLevel.Error);
            }
        }
        private void ConfigApp()
        {
            // Replaces the global Telerik localization manager for all Telerik controls.
            Telerik.Windows.Controls.LocalizationManager.Manager = new HsLocalizationManager();

            // These overrides on DependencyObject apply to every element. Tooltips stay up to
            // 60000 ms (60 s), appear after 100 ms, reopen with no delay when moving between
            // elements, and also show on disabled controls.
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(60000));
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(100));
            ToolTipService.BetweenShowDelayProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(0));
            ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(true));

            // Class handlers fire for every instance of the type in the process. They are
            // registered without handledEventsToo, so events already marked handled do not reach
            // them.
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(Button_OnEventHandle));
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.GotFocusEvent, new RoutedEventHandler(Button_OnEventHandle));

            // GotFocus and PreviewKeyDown from any UIElement, plus the text and selection changes
            // below, go to Control_OnEventHandle. That handler ignores events that come from
            // buttons, leaving them to Button_OnEventHandle.
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.GotFocusEvent, new RoutedEventHandler(Control_OnEventHandle));
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewKeyDownEvent, new RoutedEventHandler(Control_OnEventHandle));

            EventManager.RegisterClassHandler(typeof(TextBoxBase), TextBoxBase.TextChangedEvent, new RoutedEventHandler(Control_OnEventHandle));
            EventManager.RegisterClassHandler(typeof(TextBoxBase), TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(Control_OnEventHandle));
            EventManager.RegisterClassHandler(typeof(Selector), Selector.SelectionChangedEvent, new RoutedEventHandler(Control_OnEventHandle));

            // Both the standard WPF and the Telerik context-menu Opened events share one handler.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), System.Windows.Controls.ContextMenu.OpenedEvent, new RoutedEventHandler(FrameworkElement_OnContextMenuOpenedHandle));
            EventManager.RegisterClassHandler(typeof(FrameworkElement), RadContextMenu.OpenedEvent, new RoutedEventHandler(FrameworkElement_OnContextMenuOpenedHandle));
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent, new RoutedEventHandler(FrameworkElement_OnToolTipOpeningHandle));
        }
        /// <summary>
        /// Does nothing under a debugger. Otherwise it deletes the roaming Backup folder, then
        /// every .pdb file under the executing location, including subfolders. Each step has its
        /// own try, so a failure in the first still lets the second run.
        /// </summary>
        private void CleanDumpFiles()
        {
            if (Debugger.IsAttached)
            {
                return;
            }

            Common.Log.Event("Cleaning dump files");

            try
            {
                string appDataBackupFolder = WindowHelpers.GetAppDataRoamingPath("Backup");

                if (Directory.Exists(appDataBackupFolder))
                {
                    FileExtensions.DeleteAll(appDataBackupFolder, true, true);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot delete 'Backup' folder", ex, LogLevel.Error);
            }

            try
            {
                if (Session.ExecutingLocation.IsNullOrWhiteSpace())
                {
                    return;
                }

                if (Debugger.IsAttached)
                {
                    return;
                }

                // A single file that cannot be deleted throws, ends this loop and is logged below,
                // so later files are left in place.
                string[] pdbFiles = Directory.GetFiles(Session.ExecutingLocation, "*.pdb", SearchOption.AllDirectories);

                foreach (string file in pdbFiles)
                {
                    var fileInfo = new FileInfo(file);
                    fileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot delete .pdb files", ex, LogLevel.Error);
            }

            Common.Log.Event("Cleaned dump files");
        }
        private void InitTimers()
        {
            Common.Log.Event("Initializing timers");
            // Background priority puts the ticks behind input and rendering work. Humanizer's
            // 1.Seconds() gives a TimeSpan of one second.
            _toolTipTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _toolTipTimer.Tick += ToolTipTimer_OnTick;
            _toolTipTimer.Start();
        }
        /// <summary>
        /// Uploads logs when a user token is present, then builds diagnostic context and turns the
        /// exception into an error number, message, log and title. After that it shows a modal
        /// error dialog and shuts the application down once the dialog closes.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (_isExceptionHandled)
            {
                return;
            }

            if (Session.UserToken != null && Session.UserToken.IsNotNullOrWhiteSpace())
            {
                var logProcess = new LogProcess();
                logProcess.Upload();
            }

            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string schoolUrl = SharedObjects.ActiveSchoolUrl;
            string email = SharedObjects.ActiveEmail;

            // With no active school, every configured school URL is joined. For example, two
            // schools "a" and "b" give "a || b".
            if (schoolUrl.IsNullOrWhiteSpace() && AppSettings.SchoolSettings.IsNotEmpty())
            {
                schoolUrl = string.Join(" || ", AppSettings.SchoolSettings.Select(s => s.Url));
            }

            if (email.IsNullOrWhiteSpace() && AppSettings.SchoolSettings.IsNotEmpty())
            {
                // A school without a credential adds an empty entry to the joined list.
                email = string.Join(" || ", AppSettings.SchoolSettings.Select(s => s.GalroLinCredential?.Email??string.Empty));
            }

            // Appends the Windows user name. For example, "x@y" with user "u" becomes "x@y && u".
            email = $"{email} && {Environment.UserName}";
            var tuple = ex.ProcessUnhandledException("A+ SIMS App", appVersion, schoolUrl, email);
            string errNoDefault = tuple.Item1;
            string message = tuple.Item2;
            string log = tuple.Item3;
            string title = tuple.Item4;
            // Set before the modal dialog so that exceptions raised while it is open return early.
            _isExceptionHandled = true;
            new ErrorDialog(message, errNoDefault, "CLOSE A+ SIMS APP", log, title).ShowModal();
            Current.Shutdown();
        }
        /// <summary>
        /// This is async void, so callers do not wait for it. Exceptions are caught and logged here
        /// because, uncaught, they would reach the dispatcher.
        /// </summary>
        public static async void HideSnackBars()
        {
            try
            {
                List<Snackbar> allActiveSnackBars = Session.ActiveSnackbars;

                // Walks the list from the end, because awaiting HideMessage may let the list
                // change between steps.
                for (int i = allActiveSnackBars.Count - 1; i >= 0; i--)
                {
                    // Guards against an index that falls past the end once the list has shrunk.
                    if (i >= allActiveSnackBars.Count)
                    {
                        i--;
                        continue;
                    }

                    var s = allActiveSnackBars[i];

                    if (allActiveSnackBars.Contains(s))
                    {
                        await s.HideMessage();
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("App: Cannot hide all snackbars", ex, LogLevel.Error);
            }
        }
        /// <summary>
        /// Maps the updater's results to UpdaterResponseCodes. Under a debugger no updater runs and
        /// AlreadyUpdated is returned. Otherwise both the updater exe and its ini must exist in the
        /// executing location.
        /// </summary>
        public static UpdaterResponseCodes CheckForUpdates()
        {
            AppTracking.CanUseUpdater = true;

            if (Debugger.IsAttached)
            {
                AppTracking.CanUseUpdater = true;
                return UpdaterResponseCodes.AlreadyUpdated;
            }

            if (Session.ExecutingLocation.IsNullOrWhiteSpace())
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("CheckForUpdates: cannot find Executing Location", LogLevel.Critical);

                if (Debugger.IsAttached)
                {
                    return UpdaterResponseCodes.ExecutableMissingWhenDebug;
                }

                return UpdaterResponseCodes.ExecutableMissing;
            }

            string executablePath = Path.Combine(Session.ExecutingLocation, "A+ SIMS App Updater.exe");
            string configurationPath = Path.Combine(Session.ExecutingLocation, "A+ SIMS App Updater.ini");

            if (!File.Exists(executablePath) || !File.Exists(configurationPath))
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("CheckForUpdates: Cannot find Updater files", LogLevel.Critical);

                if (Debugger.IsAttached)
                {
                    return UpdaterResponseCodes.ExecutableMissingWhenDebug;
                }

                return UpdaterResponseCodes.UpdaterFilesMissing;
            }

            try
            {
                // Runs three updater processes one after another: two /set configuration commands,
                // each waited on for up to 30 seconds, and then the check itself.
                Process process = Process.Start(executablePath, "/set retryattempts 1");
                process?.WaitForExit(30 * 1000);
                process = Process.Start(executablePath, "/set loglevel \"Error|Trace|Debug\"");
                process?.WaitForExit(30 * 1000);
                process = Process.Start(executablePath, "/justcheck -critical");

                if (process == null)
                {
                    AppTracking.CanUseUpdater = false;
                    Common.Log.Event("CheckForUpdates: Unexpected error occurred while starting Updater process", LogLevel.Error);
                    return UpdaterResponseCodes.ProcessCannotStarted;
                }

                process.WaitForExit(30 * 1000);
                // If the check is still running after the 30-second wait, reading ExitCode throws
                // InvalidOperationException. The catch below then reports ProcessCannotStarted.
                int result = process.ExitCode;

                if (result == 0)
                {
                    AppTracking.CanUseUpdater = true;
                    Common.Log.Event("CheckForUpdates: Updates found");
                    return UpdaterResponseCodes.UpdateAvailable;
                }

                // This specific exit code is treated as up to date. Any other nonzero code falls
                // through to WasNotTested, with CanUseUpdater set to false.
                if (result == -536870895)
                {
                    AppTracking.CanUseUpdater = true;
                    Common.Log.Event("CheckForUpdates: The current version is up to date");
                    return UpdaterResponseCodes.AlreadyUpdated;
                }
            }
            catch (Exception ex)
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("CheckForUpdates: Unexpected error occurred while starting Updater process", ex, LogLevel.Error);
                return UpdaterResponseCodes.ProcessCannotStarted;
            }

            AppTracking.CanUseUpdater = false;
            Common.Log.Event("CheckForUpdates: Unknown error occurred while starting Updater process", LogLevel.Error);
            return UpdaterResponseCodes.WasNotTested;
        }
        /// <summary>
        /// Requires the same exe and ini files as CheckForUpdates. It sets retryattempts to 3, then
        /// runs a silent, no-GUI critical update and waits up to 600 s (10 minutes). It returns
        /// true once the process has started, whether it exits in time or not.
        /// </summary>
        public static bool LaunchUpdater()
        {
            AppTracking.CanUseUpdater = true;

            if (Session.ExecutingLocation.IsNullOrWhiteSpace())
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("LaunchUpdater: cannot find Executing Location", LogLevel.Critical);
                return false;
            }

            string executablePath = Path.Combine(Session.ExecutingLocation, "A+ SIMS App Updater.exe");
            string configurationPath = Path.Combine(Session.ExecutingLocation, "A+ SIMS App Updater.ini");

            if (!File.Exists(executablePath) || !File.Exists(configurationPath))
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("LaunchUpdater: Cannot find Updater files", LogLevel.Critical);
                return false;
            }

            try
            {
                string args = "/silentcritical -nogui";
                Process process = Process.Start(executablePath, "/set retryattempts 3");
                process?.WaitForExit(30 * 1000);
                process = Process.Start(executablePath, args);

                if (process == null)
                {
                    AppTracking.CanUseUpdater = false;
                    Common.Log.Event("LaunchUpdater: Unexpected error occurred while starting Updater process", LogLevel.Error);
                    return false;
                }

                process.WaitForExit(600 * 1000);
                AppTracking.CanUseUpdater = true;
                return true;
            }
            catch (Exception ex)
            {
                AppTracking.CanUseUpdater = false;
                Common.Log.Event("LaunchUpdater: Unexpected error occurred while starting Updater process", ex, LogLevel.Error);
                return false;
            }
        }
        /// <summary>
        /// Only logs that the app is closing.
        /// </summary>
        private void App_OnExit(object sender, ExitEventArgs e)
        {
            Common.Log.Event("App closed");
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // base.OnStartup raises the Startup event, so Startup handlers run before
            // InitializeApplication.
            base.OnStartup(e);
            InitializeApplication();
        }
        private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Common.Log.Event("App is OnDispatcherUnhandledException event", LogLevel.Trace);
            HandleException(e.Exception);
        }
        /// <summary>
        /// ExceptionObject can be something other than an Exception. Such objects are ignored.
        /// </summary>
        private void App_OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Common.Log.Event("App is OnUnhandledException event", LogLevel.Trace);
            var ex = args.ExceptionObject as Exception;

            if (ex == null)
            {
                return;
            }

            HandleException(ex);
        }
        /// <summary>
        /// Finds open popups by taking each HwndSource's root visual and checking whether its
        /// Parent is a Popup. A ToolTip whose content Tag holds a DateTime (stamped by the
        /// tooltip-opening handler) is closed once 60 s have passed. One without a DateTime is
        /// closed right away. Each tick closes at most one tooltip, because it returns after
        /// closing. For example, a tooltip stamped at 10:00:00 stays open at 10:00:59 and closes on
        /// the tick at 10:01:00.
        /// </summary>
        private void ToolTipTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                List<Popup> popups = PresentationSource.CurrentSources.OfType<HwndSource>().Select(h => h.RootVisual).OfType<FrameworkElement>().ToList().Select(f => f.Parent).OfType<Popup>().ToList();

                foreach (Popup popup in popups)
                {
                    var tooltip = popup.Child as ToolTip;

                    if (tooltip == null)
                    {
                        continue;
                    }

                    // Content that is not a FrameworkElement gives null here, so the else branch
                    // closes that tooltip right away.
                    object tooltipContent = (tooltip.Content as FrameworkElement)?.Tag;
                    if (tooltipContent is DateTime dt)
                    {
                        if (DateTime.Now.Subtract(dt).TotalSeconds >= 60)
                        {
                            // Clearing both Tags lets the opening handler stamp a fresh time the
                            // next time this tooltip is shown.
                            tooltip.Tag = null;
                            ((FrameworkElement)tooltip.Content).Tag = null;
                            popup.Visibility = Visibility.Hidden;
                            popup.StaysOpen = false;
                            popup.IsOpen = false;
                            tooltip.IsOpen = false;
                            tooltip.StaysOpen = false;
                            tooltip.Width = 0;
                            tooltip.Height = 0;
                            tooltip.Visibility = Visibility.Hidden;
                            return;
                        }
                    }
                    else
                    {
                        popup.Visibility = Visibility.Hidden;
                        popup.StaysOpen = false;
                        popup.IsOpen = false;
                        tooltip.IsOpen = false;
                        tooltip.StaysOpen = false;
                        tooltip.Width = 0;
                        tooltip.Height = 0;
                        tooltip.Visibility = Visibility.Hidden;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Builds a fresh timer so that tooltip cleanup keeps running after a failure.
                Common.Log.Event("ToolTip timer crashed. Try to initialize again", ex, LogLevel.Error);
                InitTimers();
            }
        }
        private void FrameworkElement_OnContextMenuOpenedHandle(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only Telerik context menus are rescaled. Other menus pass through unchanged.
                if (e.OriginalSource is RadContextMenu ctxMenu)
                {
                    UpdateElementScaling(ctxMenu);
                    return;
                }

                if (e.OriginalSource is RadContextMenu menu)
                {
                    UpdateElementScaling(menu);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot handle ContextMenuOpened event", ex, LogLevel.Error);
            }
        }
        /// <summary>
        /// A string tooltip is replaced with a styled TextBlock stamped with the current time. A
        /// FrameworkElement tooltip keeps an existing DateTime Tag, so its 60-second clock is not
        /// reset when it reopens, and a non-DateTime Tag is overwritten. Both kinds are then
        /// scaled. Any other tooltip type is only logged.
        /// </summary>
        private void FrameworkElement_OnToolTipOpeningHandle(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is FrameworkElement element))
                {
                    return;
                }

                object toolTip = element.ToolTip;

                if (toolTip == null)
                {
                    return;
                }

                DateTime now = DateTime.Now;

                if (toolTip is string)
                {
                    var textBlock = new TextBlock
                    {
                        Text = toolTip.ToString(),
                        Style = SharedConstants.STYLE_TEXT_BLOCK,
                        Tag = now
                    };

                    element.ToolTip = textBlock;
                    UpdateElementScaling(textBlock);
                }
                else if (toolTip is FrameworkElement c)
                {
                    if (c.Tag == null)
                    {
                        c.Tag = now;
                        UpdateElementScaling(c);
                        return;
                    }
                    if (!(c.Tag is DateTime))
                    {
                        c.Tag = now;
                    }

                    UpdateElementScaling(c);
                }
                else
                {
                    Common.Log.Event("Try to catch this scenario first");
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot handle ToolTipOpening event", ex, LogLevel.Error);
            }
        }
        /// <summary>
        /// Cancels the system and app scale so that popups, which live in their own window, render
        /// at the intended size. A MinHeight above 0 marks the element as already scaled, so an
        /// element given its own MinHeight is never scaled. For example, SystemScale 1.5 and
        /// AppScale 1.25 give a factor of 1/1.875, about 0.533, and MinHeight becomes 1.875, which
        /// makes later calls return early.
        /// </summary>
        private void UpdateElementScaling(FrameworkElement element)
        {
            if (element.MinHeight > 0)
            {
                return;
            }

            element.LayoutTransform = new ScaleTransform
            {
                CenterX = 0,
                CenterY = 0,
                ScaleX = 1 / SharedObjects.SystemScale / SharedObjects.AppScale,
                ScaleY = 1 / SharedObjects.SystemScale / SharedObjects.AppScale
            };

            element.MinHeight = SharedObjects.SystemScale * SharedObjects.AppScale;
        }
        /// <summary>
        /// Buttons inside a Snackbar leave the snackbars alone, so a snackbar's own action button
        /// still works. Any other sender hides all active snackbars.
        /// </summary>
        private void Button_OnEventHandle(object sender, RoutedEventArgs e)
        {
            if (!(sender is ButtonBase b))
            {
                HideSnackBars();
                return;
            }

            if (b.FindParentByType<Snackbar>() != null)
            {
                return;
            }

            HideSnackBars();
        }
        /// <summary>
        /// Events that come from a button are skipped because Button_OnEventHandle already covers
        /// them. Any other focus, key, text or selection event hides all snackbars.
        /// </summary>
        private void Control_OnEventHandle(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is ButtonBase)
            {
                return;
            }

            HideSnackBars();
        }
    }
}
