/*
 * Shows a loading overlay in one of four modes (Default, Detail, Information, Progress) and
 * mirrors its title, message, step, percentage and colour into the shared SharedObjects store. The
 * ShowLoading and Update methods write both the text blocks and SharedObjects. Once the control is
 * loaded, a 100 ms mode timer re-reads SharedObjects and re-applies the mode and values, so code
 * that only writes SharedObjects still changes what is shown. The timers are created on Loaded and
 * stopped on Unloaded. When the window's owner is App.MainWindow, Loaded and Unloaded pass the
 * title and mode to and from that window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;

namespace GalroLin.Views.Controls
{
    public partial class OverlayControl : BaseControl
    {
        /// <summary>
        /// One-shot timer; it ticks once after 500 ms and is then stopped and set to null.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Animates the dots after the Default text once a second; the mode timer starts it in
        /// Default mode and SwitchMode stops it for every other mode.
        /// </summary>
        private DispatcherTimer _defaultLoadingTimer;
        private DispatcherTimer _modeTimer;
        /// <summary>
        /// Measures the time between two UpdateEstimatedTime calls. It stays null until
        /// ResetEstimatedTime first runs, and the null-conditional calls then treat the elapsed
        /// time as zero.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// Base text for the Default mode; the dots timer appends one to three dots to it.
        /// </summary>
        private readonly string _defaultLoadingMessage = "Loading";

        /// <summary>
        /// Sum of the stopwatch intervals since the last ResetEstimatedTime; it is divided by the
        /// number of finished items to get an average.
        /// </summary>
        private TimeSpan _totalElapsedTime = 0.Seconds();
        /// <summary>
        /// Previous remaining-time estimate, kept so that a later estimate does not jump upward;
        /// zero means no estimate yet.
        /// </summary>
        private TimeSpan _lastRemainingTime = 0.Seconds();

        #region Properties

        /// <summary>
        /// Default brush is built from a hex colour string; OverlayControl_OnLoaded copies it into
        /// BdrBackground.
        /// </summary>
        public static DependencyProperty OverlayBackgroundProperty = DependencyProperty.Register("OverlayBackground", typeof(Brush), typeof(OverlayControl), new PropertyMetadata(Common.Extensions.ColorExtensions.ToSolidColorBrush("#8CFFFFFF")));
        public Brush OverlayBackground
        {
            get => (Brush)GetValue(OverlayBackgroundProperty);
            set => SetValue(OverlayBackgroundProperty, value);
        }

        public static DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(OverlayControl), new PropertyMetadata(new CornerRadius(0)));
        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Set by ShowLoading and HideLoading. It guards the parameterless ShowLoading and
        /// HideLoading against repeated calls, and OnLoaded uses it to pick the initial Visibility.
        /// </summary>
        public static DependencyProperty IsShowingProperty = DependencyProperty.Register("IsShowing", typeof(bool), typeof(OverlayControl), new PropertyMetadata(false));
        public bool IsShowing
        {
            get => (bool)GetValue(IsShowingProperty);
            set => SetValue(IsShowingProperty, value);
        }

        #endregion

        #region Loading

        public OverlayControl()
        {
            InitializeComponent();
            this.Hide();
            // The mode is set to Default before ResetLoadingData, so that call matches its
            // early-return check and returns without resetting anything.
            SharedObjects.LoadingMode = SharedEnums.LoadingMode.Default;
            ResetLoadingData(SharedEnums.LoadingMode.Default);
        }

        /// <summary>
        /// Any ResetLoadingData call runs before the new mode is stored, because ResetLoadingData
        /// compares against the stored mode and does nothing when they are equal. The mode timer
        /// calls this every tick with the current mode, so on those calls the reset is skipped.
        /// </summary>
        public void SwitchMode(SharedEnums.LoadingMode loadingMode = SharedEnums.LoadingMode.Default, bool needResetLoadingData = true)
        {
            if (needResetLoadingData)
            {
                ResetLoadingData(loadingMode);
            }
            SharedObjects.LoadingMode = loadingMode;

            switch (loadingMode)
            {
                // A mode outside the four listed is still stored in SharedObjects, but no border
                // is shown or hidden.
                default:
                    return;
                case SharedEnums.LoadingMode.Default:
                    BdrDefaultLoading.Show();
                    BdrDetailLoading.Hide();
                    BdrInformationLoading.Hide();
                    BdrProgressLoading.Hide();
                    break;
                case SharedEnums.LoadingMode.Detail:
                    // The dots animation is only wanted in Default mode, so it stops when the mode
                    // leaves Default; the mode timer starts it again in Default mode.
                    _defaultLoadingTimer?.Stop();
                    BdrDefaultLoading.Hide();
                    BdrDetailLoading.Show();
                    BdrInformationLoading.Hide();
                    BdrProgressLoading.Hide();
                    break;
                case SharedEnums.LoadingMode.Information:
                    _defaultLoadingTimer?.Stop();
                    BdrDefaultLoading.Hide();
                    BdrDetailLoading.Hide();
                    BdrInformationLoading.Show();
                    BdrProgressLoading.Hide();
                    break;
                case SharedEnums.LoadingMode.Progress:
                    _defaultLoadingTimer?.Stop();
                    BdrDefaultLoading.Hide();
                    BdrDetailLoading.Hide();
                    BdrInformationLoading.Hide();
                    BdrProgressLoading.Show();
                    break;
            }
        }
        #endregion

        #region Messages

        public void UpdateMessageColor(SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            // The colour is also stored in SharedObjects.LoadingMessageColor, and the mode timer
            // re-applies that value every 100 ms, so this is the colour that persists.
            TxblDetailMessage.Foreground = TxblInformationMessage.Foreground = TxblProgressMessage.Foreground = SharedObjects.LoadingMessageColor = color;
        }

        /// <summary>
        /// Maps a message type to a brush, applies it to all message text blocks and returns it.
        /// Warning uses COLOR_SECONDARY; Default, NoColor and any unlisted value use COLOR_TEXT.
        /// </summary>
        public SolidColorBrush UpdateMessageType(SharedEnums.MessageType messageType = SharedEnums.MessageType.Default)
        {
            SolidColorBrush color;
            switch (messageType)
            {
                default:
                case SharedEnums.MessageType.Default:
                    color = SharedConstants.COLOR_TEXT;
                    break;
                case SharedEnums.MessageType.Success:
                    color = SharedConstants.COLOR_GREEN;
                    break;
                case SharedEnums.MessageType.Warning:
                    color = SharedConstants.COLOR_SECONDARY;
                    break;
                case SharedEnums.MessageType.Error:
                    color = SharedConstants.COLOR_RED;
                    break;
                case SharedEnums.MessageType.NoColor:
                    color = SharedConstants.COLOR_TEXT;
                    break;
            }

            UpdateMessageColor(color);

            return color;
        }
        #endregion

        #region Indicator

        /// <summary>
        /// Does nothing while IsShowing is true, so the mode and colour of an overlay already shown
        /// are kept.
        /// </summary>
        public void ShowLoading(SolidColorBrush color = null)
        {
            if (IsShowing)
            {
                return;
            }

            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            // The mode is written straight to SharedObjects rather than through SwitchMode; the
            // Default border is then shown by the mode timer's next SwitchMode call.
            SharedObjects.LoadingMode = SharedEnums.LoadingMode.Default;
            LoadingHelpers.Reset();

            this.Show();
            IsShowing = true;
            Log.Event("Showing the Default loading indicator");
        }

        /// <summary>
        /// The type is turned into a colour first, and the message overload then applies that same
        /// colour again.
        /// </summary>
        public void ShowLoading(string message, SharedEnums.MessageType messageType)
        {
            var color = UpdateMessageType(messageType);
            ShowLoading(message, color);
        }

        /// <summary>
        /// Sets only the message and its colour. The mode, title and percentage are left as they
        /// are, and there is no IsShowing check, so this can update an overlay that is already
        /// visible.
        /// </summary>
        public void ShowLoading(string message, SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;

            this.Show();
            IsShowing = true;
            Log.Event("Showing the loading indicator");
        }

        public void ShowLoading(string message, double percentage, string step, SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            SwitchMode(SharedEnums.LoadingMode.Detail);
            // This overload takes no title, so the last shared title is shown again.
            TxblDetailTitle.Text = TxblInformationTitle.Text = SharedObjects.LoadingTitle;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingPercentage = percentage;
            TxblDetailStep.Text = SharedObjects.LoadingStep = step;
            // "P" formatting multiplies by 100, so 0.45 is shown as 45 percent with two decimals;
            // a negative value clears the percentage text.
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = (percentage >= 0) ? percentage.ToString("P") : string.Empty;

            // Only a fraction from 0 to 1 gives a determinate bar; a negative value or one above
            // 1, such as 45, makes the bar indeterminate.
            if (percentage >= 0 && percentage <= 1)
            {
                UpdateProgressBar(false);
            }
            else
            {
                UpdateProgressBar();
            }

            this.Show();
            IsShowing = true;
            Log.Event("Showing the Detail loading indicator");
        }

        /// <summary>
        /// Same as the Detail overload above, except that the given title also replaces the shared
        /// title.
        /// </summary>
        public void ShowLoading(string title, string message, double percentage, string step, SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            SwitchMode(SharedEnums.LoadingMode.Detail);
            TxblDetailTitle.Text = TxblInformationTitle.Text = SharedObjects.LoadingTitle = title;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingPercentage = percentage;
            TxblDetailStep.Text = SharedObjects.LoadingStep = step;
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = (percentage >= 0) ? percentage.ToString("P") : string.Empty;

            if (percentage >= 0 && percentage <= 1)
            {
                UpdateProgressBar(false);
            }
            else
            {
                UpdateProgressBar();
            }

            this.Show();
            IsShowing = true;
            Log.Event("Showing the Detail loading indicator");
        }

        /// <summary>
        /// Information mode has no percentage or step, so both are cleared in SharedObjects and on
        /// screen, and the bar is left indeterminate.
        /// </summary>
        public void ShowLoading(string title, string message, SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            SwitchMode(SharedEnums.LoadingMode.Information);
            TxblDetailTitle.Text = TxblInformationTitle.Text = SharedObjects.LoadingTitle = title;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingPercentage = 0;
            TxblDetailStep.Text = SharedObjects.LoadingStep = string.Empty;
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = string.Empty;
            UpdateProgressBar();

            this.Show();
            IsShowing = true;
            Log.Event("Showing the Information loading indicator");
        }

        public void ShowLoading(string message, double percentage, SolidColorBrush color = null)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            UpdateMessageColor(color);
            SwitchMode(SharedEnums.LoadingMode.Progress);
            TxblDetailTitle.Text = TxblInformationTitle.Text = SharedObjects.LoadingTitle;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingPercentage = percentage;
            // The step is not changed here; the shared step is written back into the Detail step
            // text block.
            TxblDetailStep.Text = SharedObjects.LoadingStep;
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = (percentage >= 0) ? percentage.ToString("P") : string.Empty;

            if (percentage >= 0 && percentage <= 1)
            {
                UpdateProgressBar(false);
            }
            else
            {
                UpdateProgressBar();
            }

            this.Show();
            IsShowing = true;
            Log.Event("Showing the Progress loading indicator");
        }

        /// <summary>
        /// Does nothing when IsShowing is already false; the overlay's mode and texts are kept for
        /// the next show.
        /// </summary>
        public void HideLoading()
        {
            if (!IsShowing)
            {
                return;
            }

            this.Hide();
            IsShowing = false;
            Log.Event("Hiding the Loading Indicator");
        }

        #endregion

        #region Updates

        public void UpdateTitle(string title)
        {
            TxblDetailTitle.Text = TxblInformationTitle.Text = SharedObjects.LoadingTitle = title;
        }

        /// <summary>
        /// Going through UpdateMessageType stores the colour in SharedObjects, so it outlasts the
        /// mode timer's next tick.
        /// </summary>
        public void UpdateMessage(string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Default)
        {
            UpdateMessage(message, UpdateMessageType(messageType));
        }

        /// <summary>
        /// Null falls back to COLOR_TEXT. The colour is set only on the text blocks and not in
        /// SharedObjects.LoadingMessageColor, so the next mode timer tick replaces it with the
        /// shared colour.
        /// </summary>
        public void UpdateMessage(string message, SolidColorBrush color)
        {
            color = color ?? SharedConstants.COLOR_TEXT;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage = message;
            TxblDetailMessage.Foreground = TxblInformationMessage.Foreground = TxblProgressMessage.Foreground = color;
        }

        /// <summary>
        /// Only the text and shared value change here; in Detail and Progress mode the mode timer
        /// moves the progress bars on its next tick.
        /// </summary>
        public void UpdatePercentage(double percentage)
        {
            SharedObjects.LoadingPercentage = percentage;
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = (percentage >= 0) ? percentage.ToString("P") : string.Empty;
        }

        public void UpdateStep(string step)
        {
            TxblDetailStep.Text = SharedObjects.LoadingStep = step;
        }

        /// <summary>
        /// Null resets the estimate. With DefaultLoadingTime set, the estimate is TotalItems times
        /// that time, whatever CurrentIndex is. Without it, the time measured since the last call
        /// is added to the total and averaged over the items finished so far. A CurrentIndex of -1
        /// makes the divisor zero; the division then throws, and the catch logs it and restarts the
        /// stopwatch.
        /// </summary>
        public void UpdateEstimatedTime(EstimatedTimeObject estimatedTime)
        {
            try
            {
                if (estimatedTime == null)
                {
                    ResetEstimatedTime();
                    return;
                }

                _stopwatch?.Stop();
                // The interval since the previous call is added to the total. On the first call
                // after a reset the new stopwatch has never run, so zero is added.
                _totalElapsedTime = _totalElapsedTime.Add(_stopwatch?.Elapsed ?? 0.Seconds());

                TimeSpan timeRemaining;
                if (estimatedTime.DefaultLoadingTime != default(TimeSpan))
                {
                    timeRemaining = (estimatedTime.TotalItems * estimatedTime.DefaultLoadingTime.Ticks).ToTimeSpan();
                }
                else
                {
                    // Tick arithmetic example: 20 s in total with CurrentIndex 3 gives an average
                    // of 5 s per item, and with TotalItems 10 the remaining 6 items give 30 s.
                    var averageTimePerItem = (_totalElapsedTime.Ticks / (estimatedTime.CurrentIndex + 1)).ToTimeSpan();
                    timeRemaining = (averageTimePerItem.Ticks * (estimatedTime.TotalItems - (estimatedTime.CurrentIndex + 1))).ToTimeSpan();

                    // A CurrentIndex at or beyond TotalItems makes the product negative, so the
                    // estimate is clamped to zero.
                    if (timeRemaining < 0.Seconds())
                    {
                        timeRemaining = 0.Seconds();
                    }

                    // Keeps the estimate from rising. If the last estimate was 30 s and the new
                    // one is 35 s, an average above 1 s gives 29 s; otherwise 30 s is kept.
                    if (timeRemaining > _lastRemainingTime && _lastRemainingTime > 0.Seconds())
                    {
                        timeRemaining = (averageTimePerItem > 1.Seconds() ? _lastRemainingTime.Subtract(1.Seconds()) : _lastRemainingTime);
                    }
                }

                // Humanizer gives at most two units between seconds and weeks, for example minutes
                // and seconds.
                TxblDetailEstimatedTime.Text = "About " + timeRemaining.Humanize(precision: 2, maxUnit: Humanizer.Localisation.TimeUnit.Week, minUnit: Humanizer.Localisation.TimeUnit.Second) + " remaining";
                _lastRemainingTime = timeRemaining;

                // Restarting here means the next call measures only the time since this update.
                _stopwatch?.Reset();
                _stopwatch?.Start();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot update estimated time", ex);
                _stopwatch?.Reset();
                _stopwatch?.Start();
            }
        }

        /// <summary>
        /// The new stopwatch is not started, so the first UpdateEstimatedTime after this adds no
        /// elapsed time and starts the timing itself.
        /// </summary>
        public void ResetEstimatedTime()
        {
            _stopwatch = new Stopwatch();
            _totalElapsedTime = 0.Seconds();
            _lastRemainingTime = 0.Seconds();
            TxblDetailEstimatedTime.Text = string.Empty;
        }

        /// <summary>
        /// Returns at once when the given mode equals the stored one, so only a real mode change
        /// resets helpers, colour, estimate and progress bars.
        /// </summary>
        public void ResetLoadingData(SharedEnums.LoadingMode loadingMode)
        {
            if (loadingMode == SharedObjects.LoadingMode)
            {
                return;
            }

            LoadingHelpers.Reset();
            UpdateMessageColor();
            ResetEstimatedTime();
            TxblDetailTitle.Text = TxblInformationMessage.Text = SharedObjects.LoadingTitle;
            TxblDetailMessage.Text = TxblInformationMessage.Text = TxblProgressMessage.Text = SharedObjects.LoadingMessage;
            TxblDetailPercentage.Text = TxblProgressPercentage.Text = (SharedObjects.LoadingPercentage >= 0) ? SharedObjects.LoadingPercentage.ToString("P") : string.Empty;
            TxblDetailStep.Text = SharedObjects.LoadingStep;
            // The shared percentage is used as the bar value as it is; UpdateProgressBar later
            // decides whether the bar is determinate.
            PgbDetailPercentage.Value = PgbProgressPercentage.Value = SharedObjects.LoadingPercentage;
            PgbInformationPercentage.Value = 40;
        }

        /// <summary>
        /// An indeterminate bar gets the fixed value 40; a determinate one shows the shared
        /// percentage. It acts on the Detail and Progress bars only.
        /// </summary>
        private void UpdateProgressBar(bool isIndeterminate = true)
        {
            PgbDetailPercentage.IsIndeterminate = PgbProgressPercentage.IsIndeterminate = isIndeterminate;
            PgbDetailPercentage.Value = PgbProgressPercentage.Value = isIndeterminate ? 40 : SharedObjects.LoadingPercentage;
        }
        #endregion

        #region Timers

        /// <summary>
        /// The loading and mode timers start right away. The dots timer is only created here and is
        /// started later by the mode timer in Default mode.
        /// </summary>
        private void InitTimers()
        {
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 500.Milliseconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();

            _modeTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 100.Milliseconds() };
            _modeTimer.Tick += ModeTimer_OnTick;
            _modeTimer.Start();

            _defaultLoadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
            _defaultLoadingTimer.Tick += DefaultLoadingTimer_OnTick;
        }
        #endregion

        #region Events

        /// <summary>
        /// Timers are created only when the control sits in a window, so with no window the mode
        /// timer never runs and SharedObjects changes do not reach the display.
        /// </summary>
        private void OverlayControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Bindings in the XAML resolve against the control itself.
            DataContext = this;

            Visibility = IsShowing ? Visibility.Visible : Visibility.Collapsed;
            BdrBackground.Background = OverlayBackground;

            if (IsShowing)
            {
                Log.Event("Showing the Loading Indicator");
            }

            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            // For a window owned by the main window, the shared title is passed to the main
            // window; Unloaded reads it back from there.
            if (window.Owner == App.MainWindow && App.MainWindow != null)
            {
                App.MainWindow.LoadingTitle = SharedObjects.LoadingTitle;
            }
            InitTimers();
        }

        /// <summary>
        /// Stops all three timers, then restores the main window's mode and title into the shared
        /// state, and clears the percentage and step for the next user.
        /// </summary>
        private void OverlayControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            _loadingTimer?.Stop();
            _modeTimer?.Stop();
            _defaultLoadingTimer?.Stop();

            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            if (window.Owner == App.MainWindow && App.MainWindow != null)
            {
                // The shared mode is restored from the main window through SwitchMode, which also
                // resets the loading data if the mode differs.
                SwitchMode(App.MainWindow.LoadingMode);
                SharedObjects.LoadingTitle = App.MainWindow.LoadingTitle;
            }

            SharedObjects.LoadingPercentage = 0;
            TxblDetailStep.Text = SharedObjects.LoadingStep = string.Empty;
            // After the percentage is set to 0 just above, this always shows a zero percentage.
            TxblInnerPercentage.Text = TxblDetailPercentage.Text = TxblProgressPercentage.Text = (SharedObjects.LoadingPercentage >= 0) ? SharedObjects.LoadingPercentage.ToString("P") : string.Empty;
        }

        /// <summary>
        /// Runs once: the timer is stopped and released before the four overlay borders are hidden,
        /// so later ticks cannot follow.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;

                BdrDefaultOverlay.Hide();
                BdrInformationOverlay.Hide();
                BdrProgressOverlay.Hide();
                BdrDetailOverlay.Hide();
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed.", ex);
            }
        }

        /// <summary>
        /// Every 100 ms the shared mode, colour and mode-specific values are applied to the visible
        /// panel, so changes made to SharedObjects anywhere show up within one tick.
        /// </summary>
        private void ModeTimer_OnTick(object sender, EventArgs e)
        {
            SwitchMode(SharedObjects.LoadingMode);
            UpdateMessageColor(SharedObjects.LoadingMessageColor);
            switch (SharedObjects.LoadingMode)
            {
                default:
                    return;
                case SharedEnums.LoadingMode.Default:
                    // This runs on every tick while the mode is Default.
                    _defaultLoadingTimer.Start();
                    break;
                case SharedEnums.LoadingMode.Detail:
                    TxblDetailTitle.Text = SharedObjects.LoadingTitle;
                    TxblDetailMessage.Text = SharedObjects.LoadingMessage;
                    TxblDetailPercentage.Text = (SharedObjects.LoadingPercentage >= 0) ? SharedObjects.LoadingPercentage.ToString("P") : string.Empty;
                    TxblDetailStep.Text = SharedObjects.LoadingStep;
                    PgbDetailPercentage.Value = SharedObjects.LoadingPercentage;
                    // Called every tick in Detail mode, so a null shared estimate keeps resetting
                    // it, and a set one is recomputed from the time since the previous tick.
                    UpdateEstimatedTime(SharedObjects.EstimatedTime);
                    if (SharedObjects.LoadingPercentage >= 0 && SharedObjects.LoadingPercentage <= 1)
                    {
                        UpdateProgressBar(false);
                    }
                    else
                    {
                        UpdateProgressBar();
                    }
                    break;
                case SharedEnums.LoadingMode.Information:
                    TxblInformationTitle.Text = SharedObjects.LoadingTitle;
                    TxblInformationMessage.Text = SharedObjects.LoadingMessage;
                    // The Information bar always has the fixed value 40.
                    PgbInformationPercentage.Value = 40;
                    break;
                case SharedEnums.LoadingMode.Progress:
                    TxblProgressMessage.Text = SharedObjects.LoadingMessage;
                    TxblProgressPercentage.Text = (SharedObjects.LoadingPercentage >= 0) ? SharedObjects.LoadingPercentage.ToString("P") : string.Empty;
                    PgbProgressPercentage.Value = SharedObjects.LoadingPercentage;
                    if (SharedObjects.LoadingPercentage >= 0 && SharedObjects.LoadingPercentage <= 100)
                    {
                        UpdateProgressBar(false);
                    }
                    else
                    {
                        UpdateProgressBar();
                    }
                    break;
            }
        }

        /// <summary>
        /// Turns "Loading." into "Loading..", then "Loading...", then back to "Loading.", one step
        /// per second. Any other text is first replaced by "Loading.".
        /// </summary>
        private void DefaultLoadingTimer_OnTick(object sender, EventArgs e)
        {
            // Dots and spaces are removed before comparing, so only the base word decides whether
            // the text is restarted.
            if (TxblLoadingDots.Text.Replace('.'.ToString(), string.Empty).Trim() != _defaultLoadingMessage)
            {
                TxblLoadingDots.Text = _defaultLoadingMessage + ".";
                return;
            }

            // The next dot count is the current count plus one, wrapping from 3 to 1.
            var dots = TxblLoadingDots.Text.Count(c => c == '.') + 1;
            if (dots > 3)
            {
                dots = 1;
            }

            TxblLoadingDots.Text = _defaultLoadingMessage + new string('.', dots);
            TxblLoadingDots.Show();
        }

        #endregion
    }
}
