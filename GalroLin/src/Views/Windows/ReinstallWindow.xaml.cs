/*
 * Shows a fallback window that the user can leave by closing it, by sending a bug report, or by
 * clicking the download text, which opens a fixed help page in the shell. Once the window has
 * loaded, a one-second background-priority dispatcher timer ticks once. That tick discards the
 * timer and closes the window if Session.IsHosted is true.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Common.Shared;
using GalroLin.Helpers;
using GalroLin.Views.Dialogs;
using Humanizer;
using Newtonsoft.Json.Linq;
using DateTime = System.DateTime;
using Timer = System.Timers.Timer;

namespace GalroLin.Views.Windows
{
    public partial class ReinstallWindow : Common.Controls.BaseWindow
    {
        /// <summary>
        /// Created in InitTimers on load and set to null on its first tick, so each initialization
        /// produces at most one check.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _loadingTimer;

        #region Initializes

        private void InitTimers()
        {
            Log.Event("Initializing timers", CurrentFilePath);

            // Background priority queues the tick behind higher-priority dispatcher work such as
            // rendering; 1.Seconds() is the Humanizer extension for a one-second TimeSpan.
            _loadingTimer = new(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Contructors & Destructors

        public ReinstallWindow()
        {
            InitializeComponent();
            Log.Event("Initialized", CurrentFilePath);
        }

        #endregion

        #region Events

        private void ReinstallWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded", CurrentFilePath);
            // Starting the timer here makes the one-second delay count from when the window has
            // loaded, not from construction.
            InitTimers();
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick", CurrentFilePath);
            var raiseTicketDialog = new RaiseTicketDialog(SharedEnums.FeedbackType.Bug);
            raiseTicketDialog.ShowModal();
            // Only a sent report closes the window; dismissing the dialog without sending leaves
            // it open.
            if (raiseTicketDialog.IsSent())
            {
                Close();
            }
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick", CurrentFilePath);
            Close();
        }

        #endregion

        #region Methods

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and discarding the timer first makes the Session.IsHosted check run
                // once per timer.
                _loadingTimer.Stop();
                _loadingTimer = null;
            
                if (Session.IsHosted)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as critical and InitTimers builds a fresh timer, so the
                // check is retried about a second later.
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Critical);
                InitTimers();
            }
        }

        private void TxblDownloadUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock DownloadUrl is OnPreviewMouseLeftButtonDown", CurrentFilePath);

            try
            {
                // Shell launch errors are caught and logged below, so a failure to open the page
                // leaves the window running.
                WindowHelpers.OpenWithShell("https://home.admissions-help.example/en-gb/admissions-sims-app");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://home.admissions-help.example/en-gb/admissions-sims-app", ex, SharedEnums.LogLevel.Critical);
            }
        }

        #endregion
    }
}
