using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;
using static GalroLin.Helpers.Enums;
using ExportType = GalroLin.Helpers.Enums.ExportType;

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage : BasePage
    {
        private const string MESSAGE_LOADING = "Loading Export Applications page data";

        #region VARIABLE DECLARATION

        /// <summary>
        /// View Model
        /// </summary>
        public ExportApplicationsViewModel ExportApplicationsViewModel;

        /// <summary>
        /// Loading Dispatcher Timer
        /// </summary>
        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// Current step index for check out
        /// </summary>
        private int _currentStepIndex;

        /// <summary>
        /// Current form id
        /// </summary>
        private string _currentFormId;

        /// <summary>
        /// Current export type
        /// </summary>
        private ExportType _exportType;

        /// <summary>
        /// Students of criteria
        /// </summary>
        private List<Student> _criteriaStudents;

        /// <summary>
        /// Is receive parental email value of parental responsibility
        /// </summary>
        private bool _isReceiveParentalEmailParentalResponsibility;

        /// <summary>
        /// Is receive parental email value of live with student
        /// </summary>
        private bool _isReceiveParentalEmailLiveWithStudent;

        /// <summary>
        /// Is receive parental email value of correspondence
        /// </summary>
        private bool _isReceiveParentalEmailCorrespondence;

        /// <summary>
        /// Is receive parental email value of in touch communication
        /// </summary>
        private bool _isReceiveParentalEmailInTouchCommunication;

        /// <summary>
        /// Is has parental login value of parental responsibility
        /// </summary>
        private bool _isHasParentalLoginParentalResponsibility;

        /// <summary>
        /// Is has parental login value of live with student
        /// </summary>
        private bool _isHasParentalLoginLiveWithStudent;

        /// <summary>
        /// Previous receive parental email user choice
        /// </summary>
        private readonly UserChoice _previousReceiveParentalEmailUserChoice;

        /// <summary>
        /// Previous has parental login user choice
        /// </summary>
        private readonly UserChoice _previousHasParentalLoginUserChoice;

        /// <summary>
        /// True: data is loaded, False: not
        /// </summary>
        private bool _isExportDataLoaded;

        /// <summary>
        /// True: criteria is loaded, False: not
        /// </summary>
        private bool _isCriteriaDataLoaded;

        /// <summary>
        /// True: Sync fields is showing, False: not
        /// </summary>
        private bool _isSyncFieldsVisible;

        /// <summary>
        /// True: sync group is clicking, False: not
        /// </summary>
        private bool _isSyncGroupClicking;

        /// <summary>
        /// True: all fields is clicking, False: not
        /// </summary>
        private bool _isAllFieldsClicking;

        /// <summary>
        /// True: students chart is animated, False: not
        /// </summary>
        private bool _isStudentsChartAnimated;

        /// <summary>
        /// True: applications chart is animated, False: not
        /// </summary>
        private bool _isApplicationsChartAnimated;

        /// <summary>
        /// True: data is loaded, False: not
        /// </summary>
        private bool _isDataLoaded;

        /// <summary>
        /// True: current step is react back, False: not
        /// </summary>
        private bool _isBackingToUserChoices;

        /// <summary>
        /// True: receive parental email warning is shown, False: not
        /// </summary>
        private bool _isShownReceiveParentalEmailWarning;

        /// <summary>
        /// True: has parental login warning is shown, False: not
        /// </summary>
        private bool _isShownHasParentalLoginWarning;

        /// <summary>
        /// True: court order dialog is shown, False: not
        /// </summary>
        private bool _isShownCourtOrderDialog;

        /// <summary>
        /// True: survey on the export screen is shown, False: not
        /// </summary>
        private bool _isShownSurvey;

        /// <summary>
        /// The right clicked row
        /// </summary>
        private GridViewRow _rightClickedRow;

        /// <summary>
        /// True: selected status of right clicked row, False: not
        /// </summary>
        private bool _isRightClickedRowSelected;
        #endregion

        #region DATA LOADING
        /// <summary>
        /// Loads data of this control
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            LoadingHelpers.SwitchMode(LoadingMode.Local);
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, MessageType.Information);

            BdrStudentsApplications.Hide();
            BdrReceiveParentalEmail.Hide();
            BdrHasParentalLogin.Hide();
            BdrReviewContacts.Hide();
            BdrExport.Hide();

            // 512 is compared against the value returned by App.AvailableRam; the warning is
            // modal, so loading waits until it is dismissed.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                new LowComputerMemoryWarningDialog().ShowModal();

            SpnNoApplicationFormData.Hide();
            GrdSteppers.Disable();
            BdrMainOverlay.Show();

            // The view model is built on a worker thread so the UI stays responsive; the
            // DataContext is assigned back on the UI thread after the await resumes.
            await Task.Run(() => ExportApplicationsViewModel = new ExportApplicationsViewModel());

            // Set before validation so a later Refresh takes the reload path rather than calling
            // LoadData again, even when no active forms were found.
            _isDataLoaded = true;
            DataContext = ExportApplicationsViewModel;

            // When validation fails it has either shown the error or already restarted LoadData
            // itself, so this call must stop here to avoid resetting the page twice.
            if (!await ValidateApplicationForms())
                return;

            App.MainWindow.OvcLoading.UpdateTitle("Export Applications");
            GrdSteppers.Enable();
            StpForms.Enable();

            _currentFormId = string.Empty;

            #region Reset Data

            // Runs only after the view model exists, because the reset reads its student,
            // application and criteria collections.
            ResetPageStatus();

            #endregion

            BdrMainOverlay.Hide();
            SpnNoApplicationFormData.Hide();
            BdrDuplicateStudentsWarning.Hide();
            SpnInstructions.Show();
            App.MainWindow.OvcLoading.HideLoading();
            Log.Event("Loaded data");
        }

        /// <summary>
        /// Validates application forms
        /// </summary>
        private async Task<bool> ValidateApplicationForms()
        {
            // Forms exist: hide the overlays and show the instructions so the user can pick a
            // form.
            if (ExportApplicationsViewModel.ApplicationForms.IsNotEmpty())
            {
                BdrMainOverlay.Hide();
                SpnNoApplicationFormData.Hide();
                BdrDuplicateStudentsWarning.Hide();
                SpnInstructions.Show();
                return true;
            }

            // No active forms: show the error state, then offer a retry through the dialog.
            const string exceptionMessage = "We cannot find any active application forms";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, MessageType.Error);
            await ThreadHelpers.Sleep();

            Log.Event(exceptionMessage, LogLevel.Error);

            SpnNoApplicationFormData.Show();
            BdrDuplicateStudentsWarning.Hide();
            SpnInstructions.Hide();
            BdrFormOverlay.Show();
            BdrMainOverlay.Hide();

            App.MainWindow.OvcLoading.HideLoading();
            // Passing null clears the error colour set above, so later loading messages do not
            // keep it.
            App.MainWindow.OvcLoading.UpdateMessageColor(null);

            var d = new ErrorDialog(exceptionMessage, "ERROR", "TRY AGAIN", "Please click here to see how to activate your application form.",
                "https://www.loom.com/share/c9910df41c004da9a22145eb608490dc", false);
            d.ShowModal();

            // If the user declines to try again, the page stays in the no-forms state and the
            // caller stops.
            if (!d.GetResult().ToBoolean())
                return false;

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();

            // The retry is started here without awaiting, so false is returned even though loading
            // continues; callers must treat false as "do not carry on", not as a final failure.
            LoadData();
            return false;
        }

        /// <summary>
        /// Refreshes data
        /// </summary>
        public async Task<bool> Refresh()
        {
            // The first load has not finished (or never ran), so a refresh falls back to a full
            // load and reports false.
            if (!_isDataLoaded)
            {
                App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, MessageType.Information);
                await ThreadHelpers.Sleep();

                LoadData();
                return false;
            }

            App.MainWindow.OvcLoading.UpdateMessage("Refreshing data", MessageType.Information);
            BdrMainOverlay.Show();
            // Reset happens before the new view model is built, so it still works on the previous
            // view model's collections.
            ResetPageStatus();
            await ThreadHelpers.Sleep(1.Seconds());

            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
                new LowComputerMemoryWarningDialog().ShowModal();

            // The view model is rebuilt off the UI thread, and every control change is sent back
            // through Dispatcher.Invoke because WPF controls may only be touched from their own
            // thread.
            var isValid = await Task.Run(() =>
            {
                ExportApplicationsViewModel = new ExportApplicationsViewModel();
                // Invoke hands back the task of the async lambda, and it is awaited, so the code
                // after Task.Run waits for validation and the form list reset to finish.
                return Dispatcher.Invoke(async () =>
                {
                    DataContext = ExportApplicationsViewModel;
                    StpStudentsApplications.Content = "Select Applications / Students";

                    // On failure validation may already have restarted LoadData, so no further UI
                    // state is set here.
                    if (!await ValidateApplicationForms())
                        return false;

                    // Clearing the selection forces the user to pick a form again after refresh
                    // instead of keeping a form from the old data.
                    LsbForms.SelectedIndex = -1;

                    if (ExportApplicationsViewModel.ApplicationForms.Any())
                        LsbForms.ScrollIntoView(ExportApplicationsViewModel.ApplicationForms.First());

                    BdrDuplicateStudentsWarning.Hide();
                    SpnInstructions.Show();
                    BdrFormOverlay.Show();
                    return true;
                });
            });

            if (!isValid)
                return false;

            // The export lists are emptied so nothing chosen before the refresh is exported
            // against the new data.
            _exportStudents = new List<ExportableStudent>();
            _exportApplications = new List<ExportableApplication>();

            await ThreadHelpers.Sleep(1.Seconds());
            BdrMainOverlay.Hide();
            await ThreadHelpers.Sleep();
            App.MainWindow.OvcLoading.HideLoading();

            NotificationHelpers.ShowNotification("Export Applications", "Refresh successfully");
            return true;
        }

        /// <summary>
        /// Initializes timers
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer?.Stop();
            // Background priority lets the one-second tick run only after higher-priority UI work
            // such as rendering and input.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) {Interval = 1.Seconds()};
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Resets page status
        /// </summary>
        /// <param name="isNext">If true, do not check the forms step</param>
        private void ResetPageStatus(bool isNext = false)
        {
            Log.Event("Reset page status");

            // Clears the tracked form and export flag so other parts of the app no longer see an
            // export in progress.
            App.AppTracking.CurrentApplicationForm = string.Empty;
            App.AppTracking.IsExportingApplications = false;
            // Both navigation buttons stay disabled until a form is chosen again.
            BtnNext.Disable();
            BtnBack.Disable();
            App.MainWindow.IsInProgress = false;
            // Fresh lists replace earlier selections so steps reached later do not see choices
            // from a previous form.
            _previousSelectedStudents = new List<ExportableStudent>();
            _previousSelectedApplications = new List<ExportableApplication>();
            _criteriaStudents = new List<Student>();
            _isExportDataLoaded = false;
            _isCriteriaDataLoaded = false;
            _isAllFieldsClicking = false;
            _isStudentsChartAnimated = false;
            _isSyncGroupClicking = false;
            _isApplicationsChartAnimated = false;
            _isShownSurvey = false;
            _selectedYearGroups = new List<string>();

            if (!isNext)
                StpForms.Check();

            // Every step after forms is disabled, so the user has to move through them in order
            // again.
            StpStudentsApplications.Disable();
            StpReceiveParentalEmail.Disable();
            StpHasParentalLogin.Disable();
            StpReviewContacts.Disable();
            StpExport.Disable();
            RbtnStudentsApplications.Check();
            RbtnSyncFields.Hide();

            ChkAllYearGroups.Uncheck();
            LsbYearGroups.SelectedItem = null;

            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);

            // The grid scrolls back to the first row only when rows exist, because First throws on
            // an empty sequence.
            if (ExportApplicationsViewModel.ExportableStudents.Any())
                GrdvStudents.ScrollIntoView(ExportApplicationsViewModel.ExportableStudents.First());

            GrdvApplications.OnClearFilters();
            GrdvApplications.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvApplications);

            if (ExportApplicationsViewModel.ExportableApplications.Any())
                GrdvApplications.ScrollIntoView(ExportApplicationsViewModel.ExportableApplications.First());

            GrdvReceiveParentalEmails.OnClearFilters();
            GrdvReceiveParentalEmails.SelectedItem = null;

            if (ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Any())
                GrdvReceiveParentalEmails.ScrollIntoView(ExportApplicationsViewModel.CriteriaReceiveParentalEmails.First());

            GrdvHasParentalLogins.OnClearFilters();
            GrdvHasParentalLogins.SelectedItem = null;

            if (ExportApplicationsViewModel.CriteriaHasParentalLogins.Any())
                GrdvHasParentalLogins.ScrollIntoView(ExportApplicationsViewModel.CriteriaHasParentalLogins.First());

            SpnNoApplicationFormData.Hide();
            BdrStudentsNotFound.Hide();
            BdrApplicationsNotFound.Hide();

            BdrReceiveParentalEmailNotFound.Hide();
            BdrHasParentalLoginNotFound.Hide();
            SpnInvalidApplicationFormData.Hide();

            _selectedSyncFields = new List<SyncField>();
            TxtSyncFieldsFilter.Text = string.Empty;

            // Sync groups are rebuilt for application export, which becomes the default type again
            // after the reset.
            ExportApplicationsViewModel.ReloadSyncGroups(ExportType.Application);
            ExportApplicationsViewModel.ResetSummaryStatus();

            UpdateAllFieldsUI(BdrAllFields, false);

            // Criteria are reset before the email and login steps are cleared, so those steps
            // start from the default choices.
            ExportApplicationsViewModel.ResetCriteriaStatus();
            LsbReceiveParentalEmailChoices.SelectedItem = null;
            ResetReceiveParentalEmailStep();

            LsbHasParentalLoginChoices.SelectedItem = null;
            ResetHasParentalLoginStep();

            UpdateAllFieldStatus();

            BdrExportNoData.Hide();
        }
        #endregion
    }
}
