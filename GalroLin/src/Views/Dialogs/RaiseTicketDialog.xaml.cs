/*
 * A WPF dialog that collects a support ticket, either a problem report or a feature suggestion,
 * validates its fields and submits it through RaiseTicketViewModel. The constructor sets the
 * category, the title and the thank-you panel content from the feedback type. On Loaded, a
 * one-second background DispatcherTimer defers LoadData, which builds the view model off the UI
 * thread, binds it and focuses the first field. Send validates the input, runs CreateTicket on a
 * worker thread, shows the response or error grid, and then turns the button into a close button
 * by setting _isSent. Attachments can be added or removed only when the session is not hosted, and
 * they are limited by file count and per-file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Microsoft.Win32;
using SharedEnums = Common.Shared.SharedEnums;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for RaiseTicketDialog.xaml
    /// </summary>
    public partial class RaiseTicketDialog
    {
        #region Constructors

        /// <summary>
        /// Does the same setup as the other constructor and also swaps the background for the light
        /// overlay when isTransparent is true.
        /// </summary>
        public RaiseTicketDialog(SharedEnums.FeedbackType feedbackType, bool isTransparent)
        {
            InitializeComponent();

            Log.Event("Initialized");

            // A feedback type matching neither case leaves _category null and keeps the title,
            // image and texts defined in XAML.
            switch (feedbackType)
            {
                case SharedEnums.FeedbackType.Issue:
                    _category = "PRODUCT_ISSUE";
                    Title = "Report a problem";

                    ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Support.png"));
                    TxblResponseMessage.Text = "Thank you for contacting us!";
                    TxblResponseDescription.Text = "We'll get back to you within the next 24 hours.";
                    break;

                case SharedEnums.FeedbackType.Suggestion:
                    _category = "FEATURE_REQUEST";
                    Title = "Suggest a feature";

                    ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Idea.png"));
                    TxblResponseMessage.Text = "Thank you for your suggestion!";
                    TxblResponseDescription.Text = "We appreciate the time and effort you have taken to share your ideas with us.";
                    ImgResponse.Height = 240;
                    ImgResponse.MaxWidth = 240;
                    TxblResponseMessage.Margin = new Thickness(0, 32, 0, 8);
                    break;
            }

            if (isTransparent)
            {
                Background = SharedConstants.COLOR_LIGHT_OVERLAY;
            }
        }

        /// <summary>
        /// Does the same per-type setup as the transparent overload but always keeps the XAML
        /// background.
        /// </summary>
        public RaiseTicketDialog(SharedEnums.FeedbackType feedbackType = SharedEnums.FeedbackType.ReportProblem)
        {
            InitializeComponent();

            Log.Event("Initialized");

            switch (feedbackType)
            {
                case SharedEnums.FeedbackType.Issue:
                    _category = "PRODUCT_ISSUE";
                    Title = "Report a problem";

                    ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Support.png"));
                    TxblResponseMessage.Text = "Thank you for contacting us!";
                    TxblResponseDescription.Text = "We'll get back to you within the next 24 hours.";
                    break;

                case SharedEnums.FeedbackType.Suggestion:
                    _category = "FEATURE_REQUEST";
                    Title = "Suggest a feature";

                    ImgResponse.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Idea.png"));
                    TxblResponseMessage.Text = "Thank you for your suggestion!";
                    TxblResponseDescription.Text = "We appreciate the time and effort you have taken to share your ideas with us.";
                    ImgResponse.Height = 240;
                    ImgResponse.MaxWidth = 240;
                    TxblResponseMessage.Margin = new Thickness(0, 32, 0, 8);
                    break;
            }
        }

        #endregion //Constructors

        #region Methods

        /// <summary>
        /// Runs once, from the loading timer's tick; it is async void, so exceptions are not
        /// observed by the caller.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            // Without a session token the user is anonymous, so the teacher details must be
            // entered by hand and sent with the ticket.
            _isNoToken = Session.UserToken.IsNullOrWhiteSpace();

            GrdTeacherInformation.Visibility = _isNoToken.ToVisibility(false);

            // The view model is constructed on a thread-pool thread; the await resumes on the UI
            // thread, which is why DataContext and the controls can be touched afterwards.
            await Task.Run(() => RaiseTicketViewModel = new RaiseTicketViewModel());
            DataContext = RaiseTicketViewModel;
            GrdOverlay.Hide();

            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();

            // Set before focusing so that a later Loaded event returns early instead of starting
            // another timer.
            _isDataLoaded = true;

            // Focuses the first field that BtnSend_OnClick validates: the email when there is no
            // token, otherwise the subject.
            if (_isNoToken)
            {
                TxtTeacherEmail.Focus();
            }
            else
            {
                TxtSubject.Focus();
            }

            Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Background priority lets the window finish rendering first; the timer fires only
            // once because its tick handler stops it.
            _loadingTimer = new(DispatcherPriority.Background) { Interval = 1.Seconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Becomes true after any send attempt finishes, including one that ended on the error
        /// grid.
        /// </summary>
        public bool IsSent() => _isSent;

        #endregion //Methods

        #region Event Handlers

        private void RaiseTicketDialog_OnInitialized(object? sender, EventArgs e)
        {
            // In a hosted session the attachments border is hidden and the window is 80 units
            // shorter, since both attachment handlers refuse to run there.
            if (Session.IsHosted)
            {
                Width = 960;
                Height = 560;
                BdrAttachments.Hide();
                return;
            }

            Width = 960;
            Height = 640;
            BdrAttachments.Show();
        }

        private void RaiseTicketDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again for the same window; this guard keeps the loading overlay
            // and the timer from being set up twice.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void RaiseTicketDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Untracks the snackbar so the helper no longer holds this dialog's snackbar after
            // unload.
            SnackbarHelpers.Untrack(SnbRaiseTicket);
        }

        private void BtnRemoveAttachment_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RemoveAttachment is OnClick");

            if (Session.IsHosted)
            {
                SnbRaiseTicket.ShowMessage("Cannot execute in hosted environment", messageType: SharedEnums.MessageType.Error);

                return;
            }

            if (sender is not RadButton button)
            {
                return;
            }

            // The remove button sits in the attachment item template, so its DataContext is the
            // Attachment it belongs to.
            if (button.DataContext is not Attachment attachment)
            {
                return;
            }

            if (RaiseTicketViewModel.Attachments.Contains(attachment))
            {
                RaiseTicketViewModel.Attachments.Remove(attachment);
            }
        }

        private async void BtnSend_OnClick(object sender, RoutedEventArgs e)
        {
            // After a send, the same button reads CLOSE and only closes the dialog.
            if (_isSent)
            {
                Log.Event("Button Close is OnClick");

                Close();

                return;
            }

            Log.Event("Button Send is OnClick");

            // The order of checks sets which field gets the message: email present, email format,
            // name, school, then subject and message. The first failure returns.
            if (_isNoToken)
            {
                if (!TxtTeacherEmail.Validate(SnbRaiseTicket, "The email cannot be empty!"))
                {
                    Log.Event("The teacher email is empty!", SharedEnums.LogLevel.Warning);

                    return;
                }

                if (!TxtTeacherEmail.Text.IsValidEmailAddress())
                {
                    SnbRaiseTicket.ShowMessage("The email is invalid format", messageType: SharedEnums.MessageType.Warning);
                    TxtTeacherEmail.Focus();

                    Log.Event("The teacher email is invalid format!", SharedEnums.LogLevel.Warning);

                    return;
                }

                if (!TxtTeacherName.Validate(SnbRaiseTicket, "The name cannot be empty!"))
                {
                    Log.Event("The teacher name is empty!", SharedEnums.LogLevel.Warning);

                    return;
                }

                if (!TxtSchoolName.Validate(SnbRaiseTicket, "The school name cannot be empty!"))
                {
                    Log.Event("The school name is empty!", SharedEnums.LogLevel.Warning);

                    return;
                }
            }

            if (!TxtSubject.Validate(SnbRaiseTicket, "The subject cannot be empty!"))
            {
                Log.Event("The subject is empty!", SharedEnums.LogLevel.Warning);

                return;
            }

            if (!TxtMessage.Validate(SnbRaiseTicket, "The message cannot be empty!"))
            {
                Log.Event("The message is empty!", SharedEnums.LogLevel.Warning);

                return;
            }

            // Text is read and trimmed on the UI thread because the worker thread below cannot
            // access the controls.
            var teacherEmail = TxtTeacherEmail.Text.Trim();
            var teacherName = TxtTeacherName.Text.Trim();
            var schoolName = TxtSchoolName.Text.Trim();
            var subject = TxtSubject.Text.Trim();
            var message = TxtMessage.Text.Trim();

            OvcLoading.ShowLoading();
            await ThreadHelpers.Sleep();

            await Task.Run(() =>
            {
                // With a token the server can identify the sender, so only subject, message and
                // category are passed; otherwise the entered teacher details go along.
                var raiseTicketResult = _isNoToken ? RaiseTicketViewModel.CreateTicket(teacherEmail, teacherName, schoolName, subject, message, _category) : RaiseTicketViewModel.CreateTicket(subject, message, _category);

                // The result grids are shown through Dispatcher.Invoke because this code runs on
                // the worker thread.
                Dispatcher.Invoke(() =>
                {
                    if (!raiseTicketResult)
                    {
                        GrdError.Show();

                        return;
                    }

                    GrdResponse.Show();
                });
            });
            // Reached on both success and failure, so the button becomes CLOSE and further clicks
            // close the dialog instead of resending.
            BtnSend.Content = "CLOSE";
            _isSent = true;

            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();
        }

        private void BtnAttachFile_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button AttachFile is OnClick");

            if (Session.IsHosted)
            {
                SnbRaiseTicket.ShowMessage("Cannot execute in hosted environment", messageType: SharedEnums.MessageType.Error);

                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                CheckFileExists = true,
                CheckPathExists = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // Oversized files are only flagged inside the loop, so one warning covers all of them
            // after it.
            var hasTooBigFiles = false;

            if (openFileDialog.ShowDialog().ToBoolean())
            {
                foreach (var filePath in openFileDialog.FileNames)
                {
                    // Checked before each file. For example, with 8 attachments and 5 new files
                    // selected, two are added, and then the warning shows and the rest are
                    // dropped.
                    if (RaiseTicketViewModel.Attachments.Count >= MAX_UPLOAD_FILES)
                    {
                        SnbRaiseTicket.ShowMessage($"You can only upload a maximum of {MAX_UPLOAD_FILES} files", messageType: SharedEnums.MessageType.Warning);

                        break;
                    }

                    // Paths already attached are skipped silently and do not count toward the
                    // limit.
                    if (RaiseTicketViewModel.Attachments.Any(a => a.Path == filePath))
                    {
                        continue;
                    }

                    // The file length is converted to megabytes and compared per file. For
                    // example, a 25 MB file is skipped and flagged, while a 19.5 MB file is added.
                    if (new FileInfo(filePath).Length.Bytes().Megabytes > MAX_FILE_SIZE)
                    {
                        hasTooBigFiles = true;

                        continue;
                    }

                    var attachment = new Attachment
                    {
                        Name = filePath.ToFileName(),
                        Path = filePath
                    };

                    RaiseTicketViewModel.Attachments.Add(attachment);
                }

                if (hasTooBigFiles)
                {
                    SnbRaiseTicket.ShowMessage($"You can only send up to {MAX_FILE_SIZE} MB in attachments", messageType: SharedEnums.MessageType.Warning);
                }
            }
        }

        private void LoadingTimer_OnTick(object? sender, EventArgs e)
        {
            try
            {
                // Stopping and dropping the timer makes LoadData run a single time; if this
                // throws, a new timer is started, yet LoadData below still runs in both cases.
                _loadingTimer.Stop();
                _loadingTimer = null!;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex);
                InitTimers();
            }

            LoadData();
        }

        private void LsbAttachments_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The ScrollViewer is generated inside the list's template, so it is looked up at each
            // wheel event, and the event is ignored if none is found.
            if (LsbAttachments.FindChildByType<ScrollViewer>() is not { } scrollViewer)
            {
                return;
            }

            // The wheel drives horizontal scrolling: a negative delta (wheel down) moves two lines
            // right, and a positive delta moves two lines left.
            if (e.Delta < 0)
            {
                scrollViewer.LineRight();
                scrollViewer.LineRight();

                return;
            }

            scrollViewer.LineLeft();
            scrollViewer.LineLeft();
        }

        #endregion //Event Handlers

        #region Variables
        /// <summary>
        /// Remains null until LoadData assigns it; the attachment and send handlers dereference it
        /// directly.
        /// </summary>
        public RaiseTicketViewModel RaiseTicketViewModel = null!;
        private const int MAX_UPLOAD_FILES = 10;
        /// <summary>
        /// Limit in megabytes applied to each file on its own, not to the total of all attachments.
        /// </summary>
        private const double MAX_FILE_SIZE = 20;
        private bool _isNoToken;
        private bool _isSent;
        private bool _isDataLoaded;
        private DispatcherTimer _loadingTimer = null!;
        /// <summary>
        /// Set only in the constructors and passed unchanged to CreateTicket.
        /// </summary>
        private readonly string _category;
        #endregion //Variables
    }
}
