/*
 * Runs a WPF dialog that collects a score and a message, sends them through
 * ShareFeedbackViewModel, and can turn into a referral prompt that opens the school's billing page
 * in the browser. On Loaded, a one-second timer fires once, and LoadData builds the view model on
 * a worker thread, binds it and removes the loading overlay. Choosing a score sets the hint, image
 * and response text. The send button checks the score and message, sends on a worker thread and
 * shows either the response panel or the error panel. The fields _isSent and _isReferral decide
 * what later clicks of that button do.
 */
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Views.Controls;
using SharedEnums = Common.Shared.SharedEnums;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ShareFeedbackDialog.xaml
    /// </summary>
    public partial class ShareFeedbackDialog
    {
        #region Fields

        /// <summary>
        /// Assigned on a worker thread inside LoadData, so it stays null until loading finishes;
        /// BtnSend_OnClick calls ShareFeedback on it.
        /// </summary>
        public ShareFeedbackViewModel ShareFeedbackViewModel;

        /// <summary>
        /// Hint for scores below 7, and for a cleared selection.
        /// </summary>
        private const string DETRACTORS_MESSAGE = "Can you tell us more about your experience, so we can get it right the next time?";
        /// <summary>
        /// Hint for scores of 7 or 8.
        /// </summary>
        private const string PASSIVE_MESSAGE = "Can you tell us more about your experience, so we can do even better next time?";
        /// <summary>
        /// Hint for scores above 8, and for a dialog opened as a referral.
        /// </summary>
        private const string PROMOTERS_MESSAGE = "Can you tell us why you scored us so highly?";

        /// <summary>
        /// The last score the selection handler parsed. After sending, a value of 7 or more turns
        /// the dialog into a referral dialog.
        /// </summary>
        private int _score;
        /// <summary>
        /// Set after a send attempt, whether it succeeded or failed, so that the next click closes
        /// the dialog.
        /// </summary>
        private bool _isSent;
        /// <summary>
        /// Checked first in BtnSend_OnClick; when true, a click opens the billing page and closes
        /// the dialog.
        /// </summary>
        private bool _isReferral;
        /// <summary>
        /// Stops Loaded from starting another timer and another load if the event fires again.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Holds the referral title shown by UpdateReferralContent and is sent with the feedback.
        /// It is cleared before each send, so it stays empty for scores below 7.
        /// </summary>
        private string _referralMessage;
        /// <summary>
        /// A one-shot timer that delays LoadData; the tick handler nulls it.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        #endregion // Fields

        #region Methods

        /// <summary>
        /// Async void, so exceptions here are not observed by any caller. Only the view model's
        /// construction runs off the UI thread; every control is touched after the await, back on
        /// the UI thread.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            // Start loading data
            await Task.Run(() => ShareFeedbackViewModel = new ShareFeedbackViewModel());

            // Set data for container
            DataContext = ShareFeedbackViewModel;

            // Focus on message input
            TxtMessage.Focus();

            // Hide overlay
            GrdOverlay.Hide();

            // Wait for the fading animation to finish
            await ThreadHelpers.Sleep();

            // Hide loading information
            OvcLoading.HideLoading();

            // Set only after the overlay and loading indicator are gone, so a later Loaded event
            // is ignored.
            _isDataLoaded = true;

            Log.Event("Loaded data");
        }

        // Update the referral content on score dialog
        private void UpdateReferralContent()
        {
            // Picks one of two wordings from the parity of the current timestamp. For example, an
            // odd timestamp gives 1 and the first wording; an even one gives 0 and the second.
            var random = DateTime.Now.ToTimeStamp() % 2;
            if (random == 1)
            {
                TxblReferralTitle.Text = _referralMessage = "Now share the love 😊";
                TxblReferralMessage.Text = $"Click below to share Admissions+ with a friend.{Environment.NewLine}If they sign up you'll get £50 Amazon voucher and a discount on your school's renewal!";
                BtnSend.Content = "Share with a friend now".ToUpper();
            }
            else
            {
                TxblReferralTitle.Text = _referralMessage = "Sharing is caring 😊";
                TxblReferralMessage.Text = $"Help others transform admissions by introducing them to Admissions+{Environment.NewLine}When they sign up you'll get £50 Amazon voucher and a discount on your school's renewal!";
                BtnSend.Content = "Share Admissions+ now".ToUpper();
            }

            // Enabled here because this also runs in the constructor for referral dialogs, where
            // no score is ever chosen.
            BtnSend.Enable();
            TxblFeedback.Hide();
            TxblReferralTitle.Show();
            TxblReferralMessage.Show();
            TxblFeedback.Hide();
        }

        /// <summary>
        /// Called from Loaded and again from the tick handler if stopping the timer throws.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // At Background priority the tick runs after higher-priority dispatcher work such as
            // rendering, so the loading overlay can appear before the load begins.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion // Methods

        #region Constructors & Destructor

        /// <summary>
        /// With isReferral true, the dialog starts in referral mode: it shows the share image and
        /// referral text and skips the scoring flow on its first click.
        /// </summary>
        public ShareFeedbackDialog(bool isReferral = false)
        {
            InitializeComponent();

            Log.Event("Initialized");

            // Update UI for Referral dialog
            if (isReferral)
            {
                Title = "Referrals";
                HintAssist.SetHint(TxtMessage, PROMOTERS_MESSAGE);
                ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Share.png", UriKind.RelativeOrAbsolute));
                TxblResponseMessage.Hide();
                TxblResponseDescription.Hide();
                BdrSeparator.Hide();
                GrdResponse.Show();
                UpdateReferralContent();
                _isReferral = true;
            }

            // Update last referral time in appsetting
            var setting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            // The timestamp is written and saved for every dialog, referral or not, but only when
            // an active school setting exists.
            if (setting == null) return;
            setting.LastReferralTime = DateTime.Now;
            App.AppSettings.Save();
        }

        #endregion // Constructors & Destructor

        #region Events handler

        private void ShareFeedbackDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            //Open loading if the data hasn't loaded
            if (_isDataLoaded) return;

            Log.Event("Loaded");

            // Show loading information
            OvcLoading.ShowLoading();

            // Load data
            InitTimers();
        }

        private void ShareFeedbackDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Untrack snackbar
            SnackbarHelpers.Untrack(SnbShareFeedback);
        }

        /// <summary>
        /// Sends focus back to the message box whenever a button wired to this handler receives
        /// focus.
        /// </summary>
        private void Button_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Focus on message 
            TxtMessage.Focus();
        }

        /// <summary>
        /// One button with three roles, checked in order: referral (open the page and close),
        /// already sent (close), otherwise send.
        /// </summary>
        private async void BtnSend_OnClick(object sender, RoutedEventArgs e)
        {
            // The referral check comes first because a referral dialog never sends feedback; the
            // browser is opened on the billing page and the dialog closes whether or not
            // opening it throws.
            if (_isReferral)
            {
                // Raise referral ticket
                Log.Event("Button Referral is OnClick");
                try
                {
                    // The URL is built from Session values, as the school API base, then
                    // application_forms/{DefaultApplicationFormId}/billings.
                    WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}application_forms/{Session.DefaultApplicationFormId}/billings");
                }
                catch (Exception ex)
                {
                    Log.Event($"Cannot open school url :{Session.SchoolApiUrl}", ex, logLevel: SharedEnums.LogLevel.Error);
                }
                finally
                {
                    // In finally, so a failed shell launch still closes the dialog.
                    Close();
                }

                return;
            }

            if (_isSent)
            {
                // Close popup
                Log.Event("Button Close is OnClick");
                Close();
                return;
            }

            // Send feedback
            Log.Event("Button Send is OnClick");

            // Check whether user has selected a score or not
            if (LsbScores.SelectedIndex < 0)
            {
                // No score selected
                SnbShareFeedback.ShowMessage("Please rate your experience!", SharedEnums.MessageType.Failed);
                Log.Event("User had not select a correct rating value", logLevel: SharedEnums.LogLevel.Warning);
                return;
            }

            // parse score
            int score;
            // The list items must be boxed ints; any other item type is reported as an error and
            // nothing is sent.
            switch (LsbScores.SelectedItem)
            {
                case int intScore:
                    score = intScore;
                    break;
                default:
                    SnbShareFeedback.ShowMessage("Unexpected error. Please try again!", SharedEnums.MessageType.Error);
                    Log.Event("The rating score is not correct value", logLevel: SharedEnums.LogLevel.Error);
                    return;
            }

            // Validate message is not empty
            if (!TxtMessage.Validate(SnbShareFeedback, "The message cannot be empty!"))
            {
                Log.Event("The message is empty!", logLevel: SharedEnums.LogLevel.Warning);
                return;
            }
            var message = TxtMessage.Text.Trim();
            // Reset so that a score below 7 sends an empty referral message.
            _referralMessage = string.Empty;
            // For a score of 7 to 10 this runs before sending so that _referralMessage holds the
            // randomly chosen referral title, which is then sent along with the score and message.
            // It also relabels the button and reveals the referral text behind the response overlay.
            if (score >= 7)
            {
                UpdateReferralContent();
            }

            // Sending occur
            OvcLoading.ShowLoading();
            // Awaited with the loading overlay already shown, before the send starts.
            await ThreadHelpers.Sleep();

            // The send blocks, so it runs on a worker thread. The panels are WPF controls owned by
            // the UI thread, so they are changed through Dispatcher.Invoke.
            await Task.Run(() =>
            {
                // Send feedback to school
                var result = ShareFeedbackViewModel.ShareFeedback(score, message, _referralMessage);
                Dispatcher.Invoke(() =>
                {
                    if (!result)
                    {
                        // Sending error occur
                        GrdError.Show();
                        return;
                    }

                    GrdResponse.Show();
                });
            });

            // Runs whether the send succeeded or failed, so the next click always takes the close
            // or referral path.
            BtnSend.Content = "CLOSE";
            _isSent = true;

            await ThreadHelpers.Sleep();
            // Because the referral check comes first in this handler, a score of 7 or more means
            // the next click opens the billing page instead of only closing. This happens even
            // after a failed send.
            if (_score >= 7)
            {
                // Change role to be referral dialog
                _isReferral = true;
            }
            OvcLoading.HideLoading();
        }

        private void TxblReportProblem_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Open report problem
            Log.Event("TextBlock ReportProblem is OnPreviewMouseLeftButtonDown");
            // Opens the ticket dialog modally, with its default type, for reporting a problem.
            new RaiseTicketDialog().ShowModal();
        }

        private void TxblSuggestFeature_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Open suggest features
            Log.Event("TextBlock SuggestFeature is OnPreviewMouseLeftButtonDown");
            // Opens the same ticket dialog modally, with the Feedback type, for suggesting a
            // feature.
            new RaiseTicketDialog(SharedEnums.FeedbackType.Feedback).ShowModal();
        }

        private void LsbScores_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox Scores is OnSelectionChanged");
            TxtMessage.Focus();
            // A cleared selection falls back to the detractor hint and disables sending.
            if (LsbScores.SelectedIndex < 0)
            {
                HintAssist.SetHint(TxtMessage, DETRACTORS_MESSAGE);
                BtnSend.Disable();
                return;
            }

            // Parse score
            int score;
            switch (LsbScores.SelectedItem)
            {
                case int intScore:
                    score = intScore;
                    break;
                default:
                    BtnSend.Disable();
                    return;
            }

            // Score bands: 6 gives the detractor branch, 7 or 8 the passive branch, 9 and above
            // the promoter branch.
            _score = score;
            BtnSend.Enable();
            if (_score < 7)
            {
                // Only this branch changes visibility: it shows the feedback link and hides the
                // referral texts and separator. The other two branches change only the text and
                // image.
                HintAssist.SetHint(TxtMessage, DETRACTORS_MESSAGE);
                ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Feedback/Detractor.png", UriKind.RelativeOrAbsolute));
                TxblResponseMessage.Text = "We're sorry we let you down";
                TxblResponseDescription.Text = "Please click here to let us know how we can do better.";
                TxblFeedback.Show();
                TxblReferralTitle.Hide();
                TxblReferralMessage.Hide();
                BdrSeparator.Hide();
            }
            else if (_score == 7 || _score == 8)
            {
                HintAssist.SetHint(TxtMessage, PASSIVE_MESSAGE);
                ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Feedback/Passive.png", UriKind.RelativeOrAbsolute));
                TxblResponseMessage.Text = "Thanks so much";
                TxblResponseDescription.Text = "Your feedback means the world to us.";
            }
            else
            {
                HintAssist.SetHint(TxtMessage, PROMOTERS_MESSAGE);
                ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Feedback/Promoter.png", UriKind.RelativeOrAbsolute));
                TxblResponseMessage.Text = "Thanks so much";
                TxblResponseDescription.Text = "Your feedback means the world to us.";
            }
            Log.Event($"Selected score: {_score}");
        }

        /// <summary>
        /// Stops and drops the timer on its first tick, so LoadData runs once, about one second
        /// after Loaded.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, logLevel: SharedEnums.LogLevel.Error);
                InitTimers();
            }

            // Runs even when the catch path has started a new timer.
            LoadData();
        }

        #endregion // Events handler
    }
}
