/*
 * Runs an update check and then the updater for the Admissions+ SIMS App. When the window loads it
 * shows a loading overlay and starts a one-shot timer. The timer's tick builds the view model on a
 * worker thread and then either shows the model's error message or launches the external updater.
 * LaunchUpdater decides whether an update happened by comparing the main executable's last-write
 * time before and after the updater runs, and records this in _needRestartApp. Closing the window
 * reads that flag to either restart the app or open the sign-in window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalroLin.ViewModels;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;

using GalroLin.Sims;
using Humanizer;
using Path = System.IO.Path;

namespace GalroLin.Views.Windows
{
    public partial class UpdaterWindow : BaseWindow
    {
        #region Public

        /// <summary>
        /// Assigned on a worker thread in LoadData and then used as the DataContext.
        /// </summary>
        public UpdaterViewModel UpdaterViewModel;

        #endregion

        #region Private

        /// <summary>
        /// One-shot timer: its first tick stops it, sets it to null and starts loading.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// _isDataLoaded stops a repeated Loaded event from starting loading again; _needRestartApp
        /// makes OnClosing restart the app instead of opening sign-in.
        /// </summary>
        private bool _isDataLoaded,
            _needRestartApp;

        #endregion

        #region Private methods

        private async void LoadData()
        {
            Common.Log.Event("Loading data");
            // Builds the view model off the UI thread; the await brings execution back to the UI
            // thread before any control is touched below.
            await Task.Run(() => UpdaterViewModel = new UpdaterViewModel());
            DataContext = UpdaterViewModel;

            _isDataLoaded = true;

            // A non-blank error message leaves the error panel on screen, and the user closes the
            // window through BtnContinue.
            if (UpdaterViewModel.ErrorMessage.IsNotNullOrWhiteSpace())
            {
                await ThreadHelpers.Sleep(1.Seconds());

                BdrMainOverlay.Hide();
                OvcLoading.HideLoading();
                TxblErrorMessage.Text = UpdaterViewModel.ErrorMessage;
                BdrError.Show();
            }
            else
            {
                await ThreadHelpers.Sleep(1.Seconds());

                BdrMainOverlay.Hide();
                OvcLoading.HideLoading();
                _isDataLoaded = true;
                Common.Log.Event("Loaded data");

                // With no error the updater starts straight away, with no click needed.
                LaunchUpdater();
                return;
            }
            
            Common.Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Common.Log.Event("Initializing timers");

            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        private async void LaunchUpdater()
        {
            Common.Log.Event("Launching Updater");

            SpnWarning.Show();
            // An indeterminate bar shows activity; the value 40 is only used if the bar becomes
            // determinate.
            TxblMessages.Text =
                "Just a moment, we're improving your Admissions+ SIMS App experience";
            PgbProgress.IsIndeterminate = true;
            PgbProgress.Value = 40;

            string mainAppPath = Path.Combine(Helpers.Session.ExecutingLocation,
                "A+ SIMS Application.exe");
            // Baseline timestamp; any later difference counts as a successful update.
            long previousModifiedTime = File.GetLastWriteTime(mainAppPath).ToFileTime();

            bool result = false;
            await Task.Run(() => result = App.LaunchUpdater());
            if (result)
            {
                int counter = 0;
                // Counter values 0 through 300 allow up to 301 one-second checks, about five
                // minutes. Every exit path below either closes the window or falls through to the
                // failure message.
                while (counter <= 300)
                {
                    try
                    {
                        // True while any process with this name runs; that branch continues
                        // without incrementing counter, so waiting on a running updater does not
                        // use up the limit.
                        bool isUpdaterClose = Process.GetProcessesByName("A+ SIMS App Updater").Any();
                        if (isUpdaterClose)
                        {
                            await ThreadHelpers.Sleep(1.Seconds());
                            continue;
                        }

                        // A missing executable still counts toward the limit; its own counter++
                        // and continue skip the shared sleep and increment at the bottom.
                        if (File.Exists(mainAppPath) == false)
                        {
                            await ThreadHelpers.Sleep(1.Seconds());

                            counter++;
                            continue;
                        }

                        long newModifiedTime = File.GetLastWriteTime(mainAppPath).ToFileTime();
                        if (previousModifiedTime != newModifiedTime)
                        {
                            // Set before Close so that OnClosing restarts the app.
                            _needRestartApp = true;

                            Common.Log.Event("App updated to the newer version");

                            TxblMessages.FontWeight = FontWeights.Medium;
                            TxblMessages.Foreground = SharedConstants.COLOR_GREEN;
                            TxblMessages.Text = "Updated successfully";
                            await ThreadHelpers.Sleep(1.Seconds());

                            TxblMessages.Text = "The Admissions+ SIMS App will now be restarted";
                            await ThreadHelpers.Sleep(1.Seconds());

                            Close();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.Log.Event("Cannot check app version", ex, SharedEnums.LogLevel.Error);
                    }

                    await ThreadHelpers.Sleep(1.Seconds());
                    counter++;
                }
            }

            TxblMessages.FontWeight = FontWeights.Medium;
            TxblMessages.Foreground = SharedConstants.COLOR_RED;
            TxblMessages.Text = "Updated failed";
            await ThreadHelpers.Sleep(1.Seconds());

            // On failure, loads the SIMS DLLs from the saved directory on a worker thread, and
            // saves the resolved .NET directory to settings only if it is non-blank.
            await Task.Run(() =>
            {
                SimsDllHelper.LoadSimsDlls(App.AppSettings.SimsDirectory);

                if (SimsDllHelper.SimsDotNetDirectory.IsNotNullOrWhiteSpace() == true)
                {
                    App.AppSettings.SimsDirectory = SimsDllHelper.SimsDotNetDirectory;
                    App.AppSettings.Save();
                }
            });
            await ThreadHelpers.Sleep(1.Seconds());

            Common.Log.Event("Opening Sign in screen");
            Common.Log.Event("Closed");
            Close();
        }

        #endregion

        #region Constructors

        public UpdaterWindow()
        {
            InitializeComponent();

            Common.Log.Event("Initialized");

            OvcLoading.SwitchMode(SharedEnums.LoadingMode.Loading);
            OvcLoading.UpdateTitle("Admissions+ SIMS Updater");

            SpnWarning.Hide(true);

            TxblCurrentYear.Text = DateTime.Now.Year.ToString();
            TxblMessages.Text = "Click the button below to update the Admissions+ SIMS App to the latest version";
            PgbProgress.IsIndeterminate = false;
            PgbProgress.Value = 0;
        }

        #endregion

        #region Event handlers

        private void UpdaterWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
                return;

            Common.Log.Event("Loaded");

            OvcLoading.ShowLoading("Loading update data");

            InitTimers();
        }

        private void UpdaterWindow_OnClosing(object sender, CancelEventArgs e)
        {
            Common.Log.Event("Closing");

            // Every close goes through here, so the window always leads either to a restart or to
            // the sign-in window.
            if (_needRestartApp)
            {
                Common.Log.Event("Restarting the Admissions+ SIMS App");

                App.Restart();
            }
            else
            {
                Common.Log.Event("Opening SignIn screen");
                var signInWindow = new SignInWindow(false, false);
                // Hides this window before the sign-in window is shown.
                Hide();
                signInWindow.Show();
            }
        }

        private void BtnContinue_OnClick(object sender, RoutedEventArgs e)
        {
            Common.Log.Event("Button Continue is OnClick");

            Close();
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping the timer on its first tick makes loading run once, about a second
                // after Loaded.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception err)
            {
                Common.Log.Event("Loading timer crashed. Try to initialize again", err, SharedEnums.LogLevel.Fatal);
                // If stopping fails, a new timer is started, and LoadData below still runs for
                // this tick.
                InitTimers();
            }

            LoadData();
        }

        #endregion
    }
}
