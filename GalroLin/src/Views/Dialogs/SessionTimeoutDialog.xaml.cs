/*
 * Counts down a 60-second session timeout and records whether the user stayed signed in. Loading
 * the dialog sets the remaining time, shows it in seconds and starts a one-second background
 * DispatcherTimer. Each tick takes off a second and refreshes the label and DataContext. Stay
 * signed in sets the result to true; running out stops the timer and sets it to false.
 */
using System;
using System.Globalization;
using System.Net.Cache;
using System.Windows;
using System.Windows.Threading;
using Common;
using Common.Controls;
using Common.Extensions;
using Humanizer;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SessionTimeoutDialog.xaml
    /// </summary>
    public partial class SessionTimeoutDialog : BaseDialog
    {
        private bool? _dialogResult;
        private DispatcherTimer _expireTimer;
        private TimeSpan _expireTime;

        /// <summary>
        /// Null if the dialog closes before either outcome.
        /// </summary>
        public bool? GetResult()
        {
            return (_dialogResult);
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");
            _expireTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _expireTimer.Tick += ExpireTimer_OnTick;
            _expireTimer.Start();
        }
        public SessionTimeoutDialog()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        #region EVENT HANDLERS

        private void SessionTimeoutDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");
            _expireTime = TimeSpan.FromSeconds(60);
            TxblSessionTimeoutMinute.Hide();
            TxblSessionTimeoutSecond.Hide();
            this.DataContext = _expireTime;
            TxblExpireTime.Text = _expireTime.TotalSeconds.ToString(CultureInfo.CurrentCulture);
            InitTimers();
        }

        private void BtnStaySignedIn_OnClick(object sender, RoutedEventArgs e)
        {
            _dialogResult = true;
            Close();
        }

        private void ExpireTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // The check runs before subtracting, so the label reaches 0 on the sixtieth tick
                // and the close comes one tick later.
                if (_expireTime <= 0.Seconds())
                {
                    _expireTimer.Stop();
                    _dialogResult = false;
                    Close();
                }
                _expireTime = _expireTime.Subtract(1.Seconds());

                this.DataContext = _expireTime;
                // Values under one second show as 0, otherwise whole seconds, e.g. 59 after the
                // first tick.
                TxblExpireTime.Text = _expireTime.TotalSeconds < 1
                    ? 0.ToString()
                    : Math.Floor(Math.Abs(_expireTime.TotalSeconds)).ToString(CultureInfo.CurrentCulture);
            }
            catch (Exception exc)
            {
                // Exceptions are logged, not rethrown, so a failing tick stays inside this
                // handler.
                Log.Event("Expire timer crashed", exc, Common.Shared.SharedEnums.LogLevel.Error);
            }
        }
        #endregion
    }
}
