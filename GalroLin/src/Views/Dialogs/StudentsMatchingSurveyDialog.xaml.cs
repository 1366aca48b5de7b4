/*
 * Shows a survey about student matching, loads its view model off the UI thread and records the
 * user's answer. Loaded shows the loading overlay and starts a one-second timer. The timer's first
 * tick stops it and calls LoadData, which builds the view model on a worker thread, binds it and
 * hides the overlay. Submit needs both combo boxes answered, sends the answers through the view
 * model and closes with a true result. Skip marks the active school as having skipped the survey
 * and closes with false, and closing the window any other way leaves GetResult returning null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Humanizer;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for StudentsMatchingSurveyDialog.xaml
    /// </summary>
    public partial class StudentsMatchingSurveyDialog : BaseDialog
    {
        /// <summary>
        /// Assigned in LoadData once the view model has been built on a worker thread, then used as
        /// the DataContext.
        /// </summary>
        public StudentsMatchingSurveyViewModel StudentsMatchingSurveyViewModel;

        /// <summary>
        /// Set once the first load finishes, so a later Loaded event, which WPF raises again when
        /// the dialog re-enters the visual tree, returns early.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Its first tick stops and drops it, so it only delays the load by about a second at
        /// Background priority, letting the loading overlay render first.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// True after any submit attempt, whether the view model reported success or not; false
        /// after Skip.
        /// </summary>
        private bool? _dialogResult;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Runs from the timer tick; the view model's constructor runs on a worker thread, and the
        /// DataContext is set back on the UI thread after the await.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            await Task.Run(() => StudentsMatchingSurveyViewModel = new StudentsMatchingSurveyViewModel());
            DataContext = StudentsMatchingSurveyViewModel;

            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();
            _isDataLoaded = true;
            Log.Event("Loaded data");
        }
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Loading timer
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) {Interval = 1.Seconds()};
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        public StudentsMatchingSurveyDialog()
        {
            InitializeComponent();
            Log.Event("Initialized");
        }

        private void StudentsMatchingSurveyDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;
            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private async void BtnSubmit_OnClick(object sender, RoutedEventArgs e)
        {
            // The combo boxes are checked in screen order, and each unanswered one is focused with
            // its drop-down opened, so only the first missing answer is reported.
            if (CboUnderstandProcess.SelectedItem == null)
            {
                CboUnderstandProcess.Focus();
                CboUnderstandProcess.IsDropDownOpen = true;
                SnbStudentsMatchingSurvey.ShowMessage("Please choose an option from the dropdown menu", Common.Shared.SharedEnums.MessageType.Warning);
                return;
            }

            if (CboDecideOption.SelectedItem == null)
            {
                CboDecideOption.Focus();
                CboDecideOption.IsDropDownOpen = true;
                SnbStudentsMatchingSurvey.ShowMessage("Please choose an option from the dropdown menu", Common.Shared.SharedEnums.MessageType.Warning);
                return;
            }

            OvcLoading.ShowLoading();
            await ThreadHelpers.Sleep();

            // The session flag is set only when Submit reports success; on failure an error is
            // shown, but the dialog still closes after the same two-second pause.
            if (StudentsMatchingSurveyViewModel.Submit(CboUnderstandProcess.SelectedItem.ToString(), CboDecideOption.SelectedItem.ToString(), TxtFeedback.Text))
            {
                SnbStudentsMatchingSurvey.ShowMessage("Thank you for submitting the survey", Common.Shared.SharedEnums.MessageType.Success);
                Session.IsStudentsMatchingSurveySubmitted = true;
            }
            else
            {
                SnbStudentsMatchingSurvey.ShowMessage("Unexpected error while submitting your survey", Common.Shared.SharedEnums.MessageType.Error);
            }

            await ThreadHelpers.Sleep(2.Seconds());
            OvcLoading.HideLoading();
            _dialogResult = true;
            Close();
        }

        private void BtnSkip_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the active school is marked and saved; when none is active nothing is saved,
            // but the dialog still closes with false.
            var configSchoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            if (configSchoolSetting != null)
            {
                configSchoolSetting.IsSkippedStudentsMatchingSurvey = true;
                App.AppSettings.Save();
            }

            _dialogResult = false;
            Close();
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and clearing the timer keeps this tick from firing again; if that
                // throws, a new timer is started, and LoadData still runs.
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
    }
}
