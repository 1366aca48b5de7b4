/*
 * Collects the settings for a bulk update of SIMS records: a year group for students, or an intake
 * group and admission group for applicants, plus a year taught in for both. The constructor stores
 * the view model and the mode, the Initialized handler adapts the layout to that mode, and the
 * Loaded handler shows a loading overlay and starts a timer whose first tick fills the combo boxes
 * through LoadData. Selection handlers cascade, so picking an intake group fills the admission
 * groups and preselects the year fields. Confirm validates, copies the trimmed selections into the
 * public fields, sets the result to true and closes, after which the caller reads GetResult and
 * the fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using SIMS.Entities;
using SIMS.Entities.Admissions;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for BulkUpdateSimsApplicantDataDialog.xaml
    /// </summary>
    public partial class BulkUpdateSimsApplicantDataDialog : BaseDialog
    {
        #region Properties

        /// <summary>
        /// Written only by BtnConfirm_OnClick. Student mode sets YearGroup and YearTaughtIn, and
        /// applicant mode sets IntakeGroup, AdmissionGroup and YearTaughtIn, so the fields of the
        /// other mode stay unassigned.
        /// </summary>
        public string IntakeGroup;
        public string AdmissionGroup;
        public string YearGroup;
        public string YearTaughtIn;

        /// <summary>
        /// Set once LoadData has filled the combo boxes, so a later Loaded event does not start a
        /// second timer and load.
        /// </summary>
        private bool _isDataLoaded;
        private readonly InvalidSimsApplicantDataViewModel _invalidSimsApplicantDataViewModel;
        private readonly bool _isStudents;
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Stays null unless Confirm passes validation and sets it to true.
        /// </summary>
        private bool? _dialogResult;

        #endregion

        #region Methods

        #region Data

        /// <summary>
        /// Runs from the first timer tick. Intake groups are bound as IntakeGroup objects, which
        /// later handlers cast back, while year groups and years taught in are bound as description
        /// strings, so later lookups match them by Description.
        /// </summary>
        private async void LoadData()
        {
            Log.Event($"Loading data");

            CboIntakeGroups.ItemsSource = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.IntakeGroups.ToList();
            CboYearGroups.ItemsSource = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearGroups.Select(y => y.Description).ToList();
            CboYearTaughtIns.ItemsSource = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearTaughtIns.Select(y => y.Description).ToList();

            _isDataLoaded = true;
            GrdOverlay.Hide(false);

            await ThreadHelpers.Sleep(TimeSpan.Zero);
            OvcLoading.HideLoading();

            Log.Event($"Loaded data");
        }

        /// <summary>
        /// Gives true after a confirmed close and null for any other close.
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        #endregion

        #region Timers

        /// <summary>
        /// Starts the dispatch timer
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // A one-second interval at Background priority lets the loading overlay from the
            // Loaded handler render before the first tick starts LoadData.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Validation

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first empty one, opening its
        /// drop-down, showing its validation text and repeating that text in the snackbar. In
        /// applicant mode with an intake group chosen but no admission group, the admission
        /// drop-down opens and false is returned before year taught in is checked. The year group
        /// is required only in student mode.
        /// </summary>
        private bool Validate()
        {
            if (!_isStudents)
            {
                if (CboIntakeGroups.SelectedIndex < 0)
                {
                    CboIntakeGroups.IsDropDownOpen = true;
                    TxblIntakeGroupsValidation.Show();
                    SnbUpdateStudentData.ShowMessage(TxblIntakeGroupsValidation.Text);

                    return false;
                }

                if (CboAdmissionGroups.SelectedIndex < 0)
                {
                    CboAdmissionGroups.IsDropDownOpen = true;
                    TxblAdmissionGroupsValidation.Show();
                    SnbUpdateStudentData.ShowMessage(TxblAdmissionGroupsValidation.Text);

                    return false;
                }
            }

            if (CboYearTaughtIns.SelectedIndex < 0)
            {
                CboYearTaughtIns.IsDropDownOpen = true;
                TxblYearTaughtInsValidation.Show();
                SnbUpdateStudentData.ShowMessage(TxblYearTaughtInsValidation.Text);

                return false;
            }

            if (_isStudents && CboYearGroups.SelectedIndex < 0)
            {
                CboYearGroups.IsDropDownOpen = true;
                TxblYearGroupsValidation.Show();
                SnbUpdateStudentData.ShowMessage(TxblYearGroupsValidation.Text);

                return false;
            }

            return true;
        }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// _isStudents is assigned before InitializeComponent because the Initialized handler reads
        /// it and can run during that call.
        /// </summary>
        public BulkUpdateSimsApplicantDataDialog(InvalidSimsApplicantDataViewModel invalidSimsApplicantDataViewModel, bool isStudents = true)
        {
            _isStudents = isStudents;

            InitializeComponent();

            Log.Event("Initialized");

            OvcLoading.SwitchMode(SharedEnums.LoadingMode.Moon, true);
            _invalidSimsApplicantDataViewModel = invalidSimsApplicantDataViewModel;
        }

        #endregion

        #region Events

        /// <summary>
        /// Student mode hides the intake and admission rows. Applicant mode disables the year group
        /// box, whose value then comes only from the chosen intake group.
        /// </summary>
        private void BulkUpdateSimsApplicantDataDialog_OnInitialized(object sender, EventArgs e)
        {
            if (_isStudents)
            {
                Title = "Bulk update SIMS student registration details";
                GrdIntakeGroups.Hide(false);
                GrdAdmissionGroups.Hide(false);
                Width = 920;
                Height = 300;

                return;
            }

            Title = "Bulk update SIMS application registration details";
            CboYearGroups.Disable();
            Width = 920;
            Height = 400;
        }

        private void BulkUpdateSimsApplicantDataDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event($"Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        /// <summary>
        /// Stops snackbar tracking and resets the overlay to the same mode the constructor set.
        /// </summary>
        private void BulkUpdateSimsApplicantDataDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event($"Unloaded");

            SnackbarHelpers.Untrack(SnbUpdateStudentData);
            OvcLoading.SwitchMode(SharedEnums.LoadingMode.Moon, true);
        }

        private async void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            if (!Validate())
            {
                return;
            }

            OvcLoading.ShowLoading();

            // Validate has already ensured that every combo box read here has a selection in the
            // current mode, so SelectedItem is not null.
            if (_isStudents)
            {
                YearGroup = CboYearGroups.SelectedItem.ToString().Trim();
            }
            else
            {
                // Intake items are IntakeGroup objects, so the name is read from the cast item,
                // unlike the string items elsewhere.
                IntakeGroup = ((IntakeGroup)CboIntakeGroups.SelectedItem).Name.Trim();
                AdmissionGroup = CboAdmissionGroups.SelectedItem.ToString().Trim();
            }

            YearTaughtIn = CboYearTaughtIns.SelectedItem.ToString().Trim();
            _dialogResult = true;

            await ThreadHelpers.Sleep(TimeSpan.Zero);
            // The overlay is hidden only after Close has been called.
            Close();
            OvcLoading.HideLoading();
        }

        /// <summary>
        /// The intake group drives the other fields: its admission groups replace the list, and the
        /// years are preselected from its entry year group.
        /// </summary>
        private void CboIntakeGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TxblIntakeGroupsValidation.Visibility = (CboIntakeGroups.SelectedIndex < 0).ToVisibility();

            if (CboIntakeGroups.SelectedItem is not IntakeGroup intakeGroup)
            {
                return;
            }

            CboAdmissionGroups.ItemsSource = intakeGroup.AdmissionGroups.Cast<AdmissionGroup>().ToObservableCollection();

            // Maps the entry year group's base group ID to a National Curriculum year ID and
            // selects the matching description. If nothing matches, the selection is set to null
            // and cleared.
            CboYearTaughtIns.SelectedItem = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearTaughtIns
                .FirstOrDefault(y =>
                    y.ID == StudentCache.GetNCYearMappings.GetNCYear(intakeGroup.EntryYearGroup.BaseGroupID))?.Description;

            // Selects the year group whose ID equals the entry year group's ID, falling back to an
            // empty string when none does.
            CboYearGroups.SelectedItem = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearGroups.FirstOrDefault(y =>
                y.ID == intakeGroup.EntryYearGroup.ID)?.Description ?? string.Empty;

            // With admission groups present, the first one is preselected. With none, the box is
            // cleared and disabled, so Validate blocks Confirm in applicant mode.
            if (((ObservableCollection<AdmissionGroup>)CboAdmissionGroups.ItemsSource).Any())
            {
                CboAdmissionGroups.SelectedIndex = 0;
                CboAdmissionGroups.Enable();
            }
            else
            {
                CboAdmissionGroups.SelectedIndex = -1;
                CboAdmissionGroups.Disable();
            }
        }

        private void CboAdmissionGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TxblAdmissionGroupsValidation.Visibility = (CboAdmissionGroups.SelectedIndex < 0).ToVisibility();
        }

        /// <summary>
        /// Fills year taught in from the year group only while no year taught in is selected, so a
        /// value chosen by hand or set from an intake group is kept.
        /// </summary>
        private void CboYearGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TxblYearGroupsValidation.Visibility = (CboYearGroups.SelectedIndex < 0).ToVisibility();

            if (CboYearTaughtIns.SelectedIndex >= 0)
            {
                return;
            }

            try
            {
                if (CboYearGroups.SelectedItem is not string selectedItem || selectedItem.IsNullOrWhiteSpace())
                {
                    return;
                }

                var yearGroup = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearGroups
                    .FirstOrDefault(y => y.Description == selectedItem);

                if (yearGroup == null)
                {
                    return;
                }

                // Converts the year group's base group ID to a National Curriculum year ID and
                // fetches that year from the group cache.
                var selectedYearTaughtIn = GroupCache.NationalCurriculumYears.ItemByID(
                    StudentCache.GetNCYearMappings.GetNCYear(yearGroup.BaseGroupID)) as NationalCurriculumYear;

                // Selects the year only if it is among the years taught in that the dialog offers.
                if (_invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearTaughtIns.All(y =>
                        y.ID != selectedYearTaughtIn.ID))
                {
                    return;
                }

                CboYearTaughtIns.SelectedItem = selectedYearTaughtIn.Description;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot update combobox YearTaughtIn properly", ex);
            }
        }

        private void CboYearTaughtIns_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TxblYearTaughtInsValidation.Visibility = (CboYearTaughtIns.SelectedIndex < 0).ToVisibility();
        }

        /// <summary>
        /// This and the other focus handlers highlight the header of the focused combo box at full
        /// opacity and semibold, then restore 0.64 opacity and regular weight when focus leaves.
        /// </summary>
        private void CboIntakeGroups_OnGotFocus(object sender, RoutedEventArgs e)
        {
            TxblIntakeGroupsHeader.Opacity = 1;
            TxblIntakeGroupsHeader.FontWeight = FontWeights.SemiBold;
        }

        private void CboIntakeGroups_OnLostFocus(object sender, RoutedEventArgs e)
        {
            TxblIntakeGroupsHeader.Opacity = 0.64;
            TxblIntakeGroupsHeader.FontWeight = FontWeights.Regular;
        }

        private void CboAdmissionGroups_OnGotFocus(object sender, RoutedEventArgs e)
        {
            TxblAdmissionGroupsHeader.Opacity = 1;
            TxblAdmissionGroupsHeader.FontWeight = FontWeights.SemiBold;
        }

        private void CboAdmissionGroups_OnLostFocus(object sender, RoutedEventArgs e)
        {
            TxblAdmissionGroupsHeader.Opacity = 0.64;
            TxblAdmissionGroupsHeader.FontWeight = FontWeights.Regular;
        }

        private void CboYearGroups_OnGotFocus(object sender, RoutedEventArgs e)
        {
            TxblYearGroupsHeader.Opacity = 1;
            TxblYearGroupsHeader.FontWeight = FontWeights.SemiBold;
        }

        private void CboYearGroups_OnLostFocus(object sender, RoutedEventArgs e)
        {
            TxblYearGroupsHeader.Opacity = 0.64;
            TxblYearGroupsHeader.FontWeight = FontWeights.Regular;
        }

        private void CboYearTaughtIns_OnGotFocus(object sender, RoutedEventArgs e)
        {
            TxblYearTaughtInsHeader.Opacity = 1;
            TxblYearTaughtInsHeader.FontWeight = FontWeights.SemiBold;
        }

        private void CboYearTaughtIns_OnLostFocus(object sender, RoutedEventArgs e)
        {
            TxblYearTaughtInsHeader.Opacity = 0.64;
            TxblYearTaughtInsHeader.FontWeight = FontWeights.Regular;
        }

        /// <summary>
        /// Stopping the timer and dropping it makes LoadData run on the first tick only. If
        /// stopping throws, a fresh timer is started before the data loads.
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
                Log.Event("Loading timer crashed. Try to initialize again", ex);
                InitTimers();
            }

            LoadData();
        }

        #endregion
    }
}
