/*
 * Code-behind for the Settings page. The first Loaded event starts a one-second background
 * DispatcherTimer. Its first tick stops and discards that timer and runs LoadData. LoadData builds
 * a SettingsViewModel on a pool thread, binds it, sets the update banner by comparing the first
 * listed app version with the running assembly, and then hides the overlays. Refresh runs LoadData
 * again inside its own overlay and notification. The buttons open the log folder, start the
 * updater, export lookups to a chosen CSV file, or open a properties dialog. The header radio
 * buttons switch among three grids by their child index.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using GalroLin.Helpers;
using GalroLin.Processes.Common;
using GalroLin.ViewModels;
using static Common.Shared.SharedEnums;

#nullable enable
namespace GalroLin.Views.Pages
{
    public partial class SettingsPage : BasePage
    {
        #region Members

        /// <summary>
        /// Used by both LoadData and Refresh, so the loading overlay shows the same text on either
        /// path.
        /// </summary>
        private const string MESSAGE_LOADING = "Loading Settings page data";

        /// <summary>
        /// Replaced on every LoadData run and holds no model until the first build finishes.
        /// </summary>
        public SettingsViewModel SettingsViewModel;

        /// <summary>
        /// Nullable because the tick handler sets it to null after stopping it, and InitTimers
        /// replaces it.
        /// </summary>
        private DispatcherTimer? _loadingTimer;

        /// <summary>
        /// Set only at the end of LoadData. A later Loaded event, such as returning to the page,
        /// then skips starting another load.
        /// </summary>
        private bool _isDataLoaded;

        /// <summary>
        /// Starts at -1, which matches no child index, so the first Checked event always passes the
        /// duplicate check.
        /// </summary>
        private int _lastStepIndex = -1;

        /// <summary>
        /// Set by the export handler once the user picks a file. OpenExportedFile reads it when the
        /// snackbar's Open action is clicked.
        /// </summary>
        private string _exportFilePath;

        #endregion

        #region Methods

        #region Load data methods

        private async Task LoadData()
        {
            Log.Event("Loading data");
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);

            await ThreadHelpers.Sleep();

            // Resets the header selection to the general section on every load, including loads
            // started by Refresh.
            RbtnGeneralSettings.Check();

            // Builds the model off the UI thread. The await resumes on the UI thread before
            // DataContext is assigned.
            await Task.Run(() =>
            {
                SettingsViewModel = new SettingsViewModel();
            });

            DataContext = SettingsViewModel;
            
            // The pattern matches only when a first version exists. For example, a first version
            // of 2.1 against a running 2.3 shows up to date, while 2.4 shows the update button. An
            // empty list falls to the else branch.
            if (SettingsViewModel.AppVersions.FirstOrDefault() is { AssemblyVersion: var assemblyVersion } && assemblyVersion <= Assembly.GetExecutingAssembly().GetName().Version)
            {
                TxblNewUpdate.Text = "The A+ SIMS App is up to date";
                BtnCheckForUpdates.Hide();
                IcoUpToDate.Show();
            }
            else
            {
                TxblNewUpdate.Text = "A new update is available";
                BtnCheckForUpdates.Show();
                IcoUpToDate.Hide();
            }
            
            if (SettingsViewModel.AppVersions.IsEmpty())
            {
                // no app versions could be loaded
                BdrChangelogError.Show();
            }
            else
            {
                BdrChangelogError.Hide();
                
                // Only an entry flagged IsCurrent is scrolled to. With none flagged, the list
                // keeps its position.
                var currentVersion = SettingsViewModel.AppVersions.FirstOrDefault(v => v.IsCurrent);
                if (currentVersion is not null)
                {
                    // Dispatcher.Invoke runs the scroll back on the UI thread from a pool thread.
                    // The await completes only after that invoke returns.
                    await Task.Run(() =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            LsbAppVersions.ScrollIntoView(currentVersion);
                        });
                    });
                }
            }

            App.MainWindow.OvcLoading.UpdateTitle("Settings");
            // Set before the overlays hide. From here on, SettingsPage_OnLoaded returns early.
            _isDataLoaded = true;

            BdrMainOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading();
            
            Log.Event("Loaded data");
        }

        #endregion

        #region Initializing methods

        private void InitTimers()
        {
            // Stops any earlier timer before replacing it, so one call leaves one pending load.
            // Background priority lets the tick wait behind input and rendering work.
            Log.Event("Initializing timers");

            // timer for loading data
            _loadingTimer?.Stop();
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Refreshing methods

        /// <summary>
        /// Always returns true when it completes. An exception thrown by LoadData propagates to the
        /// caller, because nothing here catches it.
        /// </summary>
        public async Task<bool> Refresh()
        {
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);

            BdrMainOverlay.Show();

            // LoadData is awaited, so SettingsViewModel is built before the lines below read it.
            await LoadData();

            RbtnGeneralSettings.Check();

            if (SettingsViewModel.AppVersions.IsNotEmpty())
            {
                // Scrolls to the first entry, replacing the current-version position that LoadData
                // set.
                LsbAppVersions.ScrollIntoView(SettingsViewModel.AppVersions.First());
            }

            // Keeps the overlay up for two seconds after the reload before hiding it again.
            await ThreadHelpers.Sleep(2.Seconds());

            BdrMainOverlay.Hide();

            await ThreadHelpers.Sleep();

            App.MainWindow.OvcLoading.HideLoading();

            NotificationHelpers.ShowNotification("Settings", "Refresh successfully");

            return true;
        }

        #endregion

        #region Another methods

        /// <summary>
        /// The argument from the snackbar action is ignored. A failed shell open is only logged, so
        /// clicking the action does not throw.
        /// </summary>
        private void OpenExportedFile(object o)
        {
            Log.Event("Opening the exported CSV file");

            try
            {
                WindowHelpers.OpenWithShell(_exportFilePath);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open the exported CSV file", ex);
            }
        }

        #endregion

        #endregion

        #region Constructors

        public SettingsPage()
        {
            InitializeComponent();

            Log.Event("Initialized");

            // Hosted sessions hide the log-folder and lookup-export rows. Their click handlers
            // check Session.IsHosted again.
            GrdOpenLogFolder.Visibility = Common.Extensions.ControlExtensions.ToVisibility(!Session.IsHosted);
            GrdExportLookup.Visibility = Common.Extensions.ControlExtensions.ToVisibility(!Session.IsHosted);
        }

        #endregion

        #region Events

        /// <summary>
        /// After the first completed load this returns at once, so coming back to the page keeps
        /// its data and starts no timer.
        /// </summary>
        private void SettingsPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            InitTimers();
        }

        private void SettingsPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Untracked on every Unloaded, whether or not the data has loaded.
            SnackbarHelpers.Untrack(SnbSettings);
        }

        #region Buttons events

        private async void BtnOpenLogFolder_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button OpenLogFolder is OnClick");

            if (Session.IsHosted)
            {
                SnbSettings.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
                return;
            }

            try
            {
                // An empty or whitespace value means no log file exists yet. That case is reported
                // as an error and nothing is launched.
                var logFolderPath = Log.GetLatestLogFilePath();
                if (logFolderPath.IsNullOrWhiteSpace())
                {
                    Log.Event("Log folder has not been created yet", LogLevel.Error);

                    SnbSettings.ShowMessage(
                        "Log folder has not been created yet, please try again later",
                        MessageType.Error
                    );
                    return;
                }

                // Any failure from Process.Start lands in the catch block, whose message suggests
                // running as Administrator.
                Process.Start("explorer.exe", logFolderPath);

                await ThreadHelpers.Sleep();

                Log.Event("Opened log folder");

                SnbSettings.ShowMessage("Opened log folder!", MessageType.Info);
            }
            catch (Exception ex)
            {
                Log.Event("Could not open log folder", ex);

                SnbSettings.ShowMessage(
                    "Could not open log folder, please run application as Administrator and try again!",
                    MessageType.Error
                );
            }
        }

        private void BtnCheckForUpdates_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button CheckForUpdates is OnClick");
            App.MainWindow.LaunchUpdater();
        }

        private async void BtnExportCsvLookups_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ExportCsvLookups is OnClick");

            if (Session.IsHosted)
            {
                SnbSettings.ShowMessage("Cannot execute in hosted environment", MessageType.Error);
                return;
            }

            App.MainWindow.OvcLoading.UpdateMessage("Exporting CSV Lookups");

            try
            {
                // Captured by the lambda, so the content produced on the pool thread is readable
                // after the await.
                var csvContent = string.Empty;

                await Task.Run(() =>
                {
                    var process = new LookupProcess();
                    csvContent = process.GetContent();
                });

#pragma warning disable CA1416
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = "lookups.csv",
                    Filter = "CSV Files (*.csv)|*.csv"
                };
#pragma warning restore CA1416

                // Cancelling returns early. The finally block still runs, so HideLoading is called
                // twice on this path.
                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    Log.Event("User cancelled Export process");
                    App.MainWindow.OvcLoading.HideLoading();
                    return;
                }

                _exportFilePath = saveFileDialog.FileName;

                // EndsWith here is case-sensitive, so "lookups.CSV" becomes "lookups.CSV.csv"
                // while "lookups.csv" stays as it is.
                if (!_exportFilePath.EndsWith(".csv"))
                {
                    _exportFilePath += ".csv";
                }
                
                // The dialog's OpenFile opens the path held in FileName, so writing back the
                // adjusted path makes the stream target the name with the extension.
                saveFileDialog.FileName = _exportFilePath;

                // Disposing the writer flushes and closes the file before the success message
                // offers to open it.
                using (var writer = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    await writer.WriteAsync(csvContent);
                }

                Log.Event("SIMS.net lookups has been exported successfully");

                // The "Open" action calls OpenExportedFile, which opens the path just saved in
                // _exportFilePath.
                SnbSettings.ShowMessage("SIMS.net lookups has been exported successfully", MessageType.Success, default, "Open", OpenExportedFile);
            }
            catch (Exception ex)
            {
                Log.Event("Could not export SIMS lookup values", ex);

                SnbSettings.ShowMessage("Fail to export SIMS.net lookups", MessageType.Error);
            }
            finally
            {
                App.MainWindow.OvcLoading.HideLoading();
            }
        }

        private void BtnViewSimsProperties_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ViewSimsProperties is OnClick");

            App.MainWindow.OpenSimsPropertiesDialog();
        }

        #endregion

        /// <summary>
        /// The timer is used once: it is stopped and dropped before the load. If stopping throws,
        /// InitTimers starts a fresh timer while LoadData still runs now, so that new timer's tick
        /// will load again.
        /// </summary>
        private async void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer!.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex);

                InitTimers();
            }

            await LoadData();
        }

        #region RadioButtons events

        /// <summary>
        /// One handler serves every header radio button. The sender's index in SpnSettingHeaders
        /// selects the grid. Indexes other than 0 to 2, such as -1 when the sender is not a child,
        /// change no grid but are still stored.
        /// </summary>
        private void RbtnSettings_OnChecked(object sender, RoutedEventArgs e)
        {
            Log.Event("RadioButton Settings is OnChecked");

            // The cast throws if the sender is not a RadioButton.
            var currentStepIndex = SpnSettingHeaders.Children.IndexOf((RadioButton) sender);

            // Checking the button already selected, for example index 1 again, returns before
            // logging or toggling any grid.
            if (_lastStepIndex == currentStepIndex)
            {
                return;
            }

            _lastStepIndex = currentStepIndex;
            
            Log.Event($"RadioButton Settings is OnChecked with index: {_lastStepIndex}");

            switch (_lastStepIndex)
            {
                // General settings
                case 0:
                    GrdGeneralSettings.Show();
                    GrdUpdate.Hide();
                    GrdAbout.Hide();

                    break;

                // Update
                case 1:
                    GrdGeneralSettings.Hide();
                    GrdUpdate.Show();
                    GrdAbout.Hide();

                    break;

                // About
                case 2:
                    GrdGeneralSettings.Hide();
                    GrdUpdate.Hide();
                    GrdAbout.Show();

                    break;
            }
        }

        #endregion

        #endregion
    }
}
