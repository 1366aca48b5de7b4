/*
 * Drives start-up through a splash screen. On Loaded it starts a one-second background dispatcher
 * timer, and the timer's first tick discards the timer and awaits LoadData. LoadData runs on a
 * worker thread. It loads external libraries through SimsDllHelper, saves the directory it finds,
 * configures the proxy and asks App.CheckForUpdates for a response code, posting progress text to
 * TxblMessages through the Dispatcher. Whatever happens, LoadData then sets _isDataLoaded and
 * closes the window. The Closing handler reads _updaterResponseCodes and _isInvalidProxy to open
 * the next window: reinstall (or main in a debug folder), updater, or sign-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Settings;
using Common.Shared;
using GalroLin.Sims;
using GalroLin.Views.Dialogs;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace GalroLin.Views.Windows
{
    public partial class SplashWindow : Common.Controls.BaseWindow
    {
        private System.Windows.Threading.DispatcherTimer _loadingTimer;
        /// <summary>
        /// Shared SimsAppSettings.Instance taken in the constructor; here it only supplies the
        /// proxy configured before the update check.
        /// </summary>
        private readonly SimsAppSettings _appSettings;
        private bool _isDataLoaded;                                     // if data loaded successfully, it won't start again from loading timer and SplashWindow Loaded event
        private bool _isInvalidProxy;                                   // indicates if BaseUri.Proxy parameters is wrong.
        private SharedEnums.UpdaterResponseCodes _updaterResponseCodes; // if there's a new version of the app, or its missing
                                                                        // something, this variable says that the UpdaterWindow
                                                                        // should be opened.

        #region Initializes

        private void InitTimers()
        {
            Log.Event("Initializing timers", CurrentFilePath);

            _loadingTimer = new(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// The body runs inside Task.Run so its sleeps don't freeze the UI, and each change to
        /// TxblMessages goes through Dispatcher.Invoke because the control belongs to the UI
        /// thread. The short sleeps keep each status message visible.
        /// </summary>
        private async Task LoadData()
        {
            Log.Event("Loading data", CurrentFilePath);

            try
            {
                await Task.Run(() =>
                {
                    Log.Event("Checking system requirements...", CurrentFilePath);
                    Dispatcher.Invoke(() => TxblMessages.Text = "Checking system requirements...");
                    Thread.Sleep(500.Milliseconds());

                    Log.Event("Loading SIMS.net libraries...", CurrentFilePath);
                    Dispatcher.Invoke(() => TxblMessages.Text = "Loading SIMS.net libraries...");
                    Thread.Sleep(500.Milliseconds());

                    // Load necessary DLLs.
                    SimsDllHelper.LoadSimsDlls(App.AppSettings.SimsDirectory);

                    // An outdated library version shows a modal ErrorDialog and requests
                    // application shutdown, both on the UI thread.
                    if (SimsDllHelper.IsOldSimsVersion)
                    {
                        var message = $"I've identified that your SIMS .net version is outdated, currently at {SimsDllHelper.SimsVersion}. " + Environment.NewLine +
                            "To ensure the application's functionality, I recommend reaching out to your IT Manager to initiate an update process. " + Environment.NewLine +
                            "After the update is completed, you can try using it again seamlessly.";

                        Dispatcher.Invoke(() =>
                        {
                            new ErrorDialog(message, "SIMS .net is outdated", "CLOSE A+ SIMS APP", "", "", true).ShowModal();
                            Application.Current.Shutdown();
                        });
                    }

                    // Save the updated settings only if we obtained a directory from a DLL's path.
                    if (SimsDllHelper.SimsDotNetDirectory.IsNotNullOrWhiteSpace())
                    {
                        // The directory found from a loaded DLL's path replaces the configured one
                        // and is saved, so the next start loads from it.
                        App.AppSettings.SimsDirectory = SimsDllHelper.SimsDotNetDirectory;
                        App.AppSettings.Save();
                    }

                    Log.Event("Checking for updates", CurrentFilePath);
                    Dispatcher.Invoke(() => TxblMessages.Text = "Checking for updates...");
                    // The proxy is configured before the update check. A UriFormatException raised
                    // anywhere in this block is handled by the first catch as invalid proxy
                    // settings.
                    _appSettings.GetProxy(false).ConfigureProxy(true);

                    // Stored in a field rather than acted on here, because SplashWindow_OnClosing
                    // picks the next window from it.
                    _updaterResponseCodes = App.CheckForUpdates();

                    // Each case only sets the status text and pause length; navigation happens on
                    // Closing. NoRemoteFile and NoLocalFile share one message and one pause.
                    switch (_updaterResponseCodes)
                    {
                        case SharedEnums.UpdaterResponseCodes.IsDisabled:
                            Thread.Sleep(500.Milliseconds());

                            Log.Event("Auto-Updater has been disabled!", CurrentFilePath);
                            Log.Event("Starting Admissions+ SIMS App", CurrentFilePath);
                            Dispatcher.Invoke(() => TxblMessages.Text = "Starting Admissions+ SIMS App");

                            Thread.Sleep(500.Milliseconds());
                            break;

                        case SharedEnums.UpdaterResponseCodes.HasNewVersion:
                            Log.Event("New version of A+ SIMS App found...", CurrentFilePath);
                            Dispatcher.Invoke(() => TxblMessages.Text = "New version of A+ SIMS App found...");

                            Thread.Sleep(1.Seconds());

                            Log.Event("Starting Admissions+ SIMS Updater", CurrentFilePath);
                            Dispatcher.Invoke(() => TxblMessages.Text = "Starting Admissions+ SIMS Updater");

                            Thread.Sleep(1.Seconds());
                            break;

                        case SharedEnums.UpdaterResponseCodes.NoRemoteFile:
                        case SharedEnums.UpdaterResponseCodes.NoLocalFile:
                            Log.Event("Missing system files...", CurrentFilePath);
                            Dispatcher.Invoke(() => TxblMessages.Text = "Missing system files...");

                            Thread.Sleep(1.Seconds());
                            break;

                        default:
                            Thread.Sleep(500.Milliseconds());

                            Log.Event("Starting Admissions+ SIMS App", CurrentFilePath);
                            Dispatcher.Invoke(() => TxblMessages.Text = "Starting Admissions+ SIMS App");

                            Thread.Sleep(500.Milliseconds());
                            break;
                    }
            });
                Log.Event("Loaded data", CurrentFilePath);
            }
            catch (UriFormatException uriFormatEx)
            {
                // Setting InvalidProxy and _isInvalidProxy sends Closing to its default branch,
                // which passes the flag on to SignInWindow.
                Log.All("Invalid proxy settings...", uriFormatEx, SharedEnums.LogLevel.Critical);

                Thread.Sleep(1.Seconds());
                Dispatcher.Invoke(() => TxblMessages.Text = "Invalid proxy settings...");

                Thread.Sleep(1.Seconds());
                _updaterResponseCodes = SharedEnums.UpdaterResponseCodes.InvalidProxy;
                _isInvalidProxy = true;
            }
            catch (Exception ex)
            {
                // Other failures are only logged; _updaterResponseCodes keeps whatever value it
                // already held, and the window still closes below.
                Log.All("Cannot load Splash screen properly.", ex, SharedEnums.LogLevel.Critical);
            }

            // The flag must be set before Close. Closing opens no follow-up window while the flag
            // is false, and Loaded checks it to avoid starting another load.
            _isDataLoaded = true;
            Close();
        }

        /// <summary>
        /// Treats the running assembly's folder as a debug build if it holds any .pdb file, or if
        /// it or its parent is named Debug, ignoring case. For example, for a folder at
        /// bin\Debug\net6 the loop checks net6, then Debug, and returns true. For a\b\c it checks c
        /// and b, then maxLts reaches 2 and it returns false, so the grandparent is never checked.
        /// </summary>
        private bool IsDebugFolder()
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (folder == null)
            {
                // GetDirectoryName gives null for a root path, which counts as not a debug folder.
                return false;
            }

            var pdbFiles = Directory.GetFiles(folder, "*.pdb");

            if (pdbFiles.Any())
            {
                return true;
            }

            var dirInfo = new DirectoryInfo(folder);
            var maxLts = 0;

            while (dirInfo != null)
            {
                if (string.Equals(dirInfo.Name, "Debug", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                dirInfo = dirInfo.Parent;
                maxLts += 1;

                if (maxLts == 2)
                {
                    return false;
                }
            }

            // Reached only when the walk hits the filesystem root within two levels; pdbFiles is
            // empty by now, so this returns false.
            return pdbFiles.Any();
        }

        #endregion

        #region Contructors

        public SplashWindow()
        {
            InitializeComponent();
            Log.Event("Initialized", CurrentFilePath);
            _appSettings = SimsAppSettings.Instance;
        }

        #endregion

        #region Events

        private void SplashWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Once data has loaded, a repeated Loaded event does nothing, so LoadData is not run a
            // second time.
            if (_isDataLoaded)
            {
                return;
            }

            // if I delete this the method gets executed twice for some reason.
            Log.Event("Loaded", CurrentFilePath);
            InitTimers();
        }

        private void SplashWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.Event("Closing", CurrentFilePath);

            // A close that happens before loading finishes, such as the user closing the splash,
            // opens no next window.
            if (!_isDataLoaded)
            {
                return;
            }
            
            switch (_updaterResponseCodes)
            {
                case SharedEnums.UpdaterResponseCodes.NoRemoteFile:
                case SharedEnums.UpdaterResponseCodes.NoLocalFile:
                    Log.Event("Opening Reinstall screen", CurrentFilePath);
                    Log.Event("Closed", CurrentFilePath);

                    // In a debug folder, missing files are tolerated and the main window opens
                    // instead of the reinstall screen.
                    if (IsDebugFolder())
                    {
                        Log.Event("Opening the debug main app", CurrentFilePath);
                        Log.Event("Closed", CurrentFilePath);
                        var mainWindow = new MainWindow();
                        // Each branch hides the splash before showing the next window. Closing
                        // goes ahead because e.Cancel is never set.
                        Hide();
                        mainWindow.Show();
                        break;
                    }

                    var reinstallWindow = new ReinstallWindow();
                    Hide();
                    reinstallWindow.Show();
                    break;

                case SharedEnums.UpdaterResponseCodes.HasNewVersion:
                    Log.Event("Opening Updater screen", CurrentFilePath);
                    Log.Event("Closed", CurrentFilePath);
                    var updaterWindow = new UpdaterWindow();
                    Hide();
                    updaterWindow.Show();
                    break;
                
                default:
                    Log.Event("Opening Sign in screen", CurrentFilePath);
                    Log.Event("Closed", CurrentFilePath);
                    // The default covers IsDisabled, InvalidProxy and every other code not matched
                    // above.
                    var signInWindow = new SignInWindow(false, _isInvalidProxy);
                    Hide();
                    signInWindow.Show();
                    break;
            }
        }

        /// <summary>
        /// async void because it is an event handler. LoadData catches its own exceptions, so
        /// little escapes this await.
        /// </summary>
        private async void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and discarding the timer makes the tick one-shot, so LoadData starts
                // about one second after load.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Critical);
                InitTimers();
            }

            // Called outside the try, so LoadData runs even when the timer cleanup above fails.
            await LoadData();
        }

        #endregion
    }
}
