/*
 * Walks the user through a list of student applications flagged with invalid SIMS data, one at a
 * time, so they can pick an intake group, admission group and year taught in and confirm each. On
 * Loaded it shows a full loading overlay and starts a one-second timer; the first tick calls
 * LoadData, which finds the starting student's position in the view model's list and fills the
 * form through LoadStudentData. Confirm validates the three combo boxes, hands the choices to the
 * view model's UpdateSimsApplicationData, then advances the index and reloads the form. Previous
 * steps the index back. _currentStudent and _currentStudentIndex are the shared state that every
 * navigation handler keeps in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Emoji.Wpf;
using HtmlAgilityPack;
using Humanizer;
using Humanizer.Localisation;
using MaterialDesignThemes.Wpf;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using Telerik.Windows.Controls;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    ///     Interaction logic for UpdateSimsApplicationDataDialog.xaml
    /// </summary>
    public partial class UpdateSimsApplicationDataDialog
    {
        #region Properties

        /// <summary>
        /// The application shown in the form; the confirm and previous handlers replace it with the
        /// view model's list entry at _currentStudentIndex.
        /// </summary>
        private Student _currentStudent;
        /// <summary>
        /// Set by the first LoadStudentData call; the Loaded handler checks it so a repeated Loaded
        /// event does not restart the overlay and timer.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Position of _currentStudent in InvalidSimsApplications, taken with IndexOf, so it is -1
        /// if the constructor's student is not in that list.
        /// </summary>
        private int _currentStudentIndex;
        private readonly InvalidSimsApplicantDataViewModel _invalidSimsApplicantDataViewModel;
        /// <summary>
        /// One-shot timer that defers LoadData after Loaded; it is set to null on its first tick.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        #endregion

        #region Methods

        #region Private

        /// <summary>
        /// Runs from the timer tick: the index must be found before LoadStudentData, which uses it
        /// for the Previous button and the confirm label. The overlay grid is hidden, then the
        /// loading overlay after ThreadHelpers.Sleep is awaited.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            _currentStudentIndex = _invalidSimsApplicantDataViewModel.InvalidSimsApplications.IndexOf(_currentStudent);
            LoadStudentData();
            GrdOverlay.Hide();
            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();

            Log.Event("Loaded data");
        }

        private void LoadStudentData()
        {
            // Uses the packaged default image when ImageUrl is null or whitespace;
            // RelativeOrAbsolute accepts either kind of URI.
            ImgStudent.ImageSource =
                new BitmapImage(new Uri(_currentStudent.ImageUrl.IsNullOrWhiteSpace()
                    ? "pack://application:,,,/Assets/Images/DefaultUser.png"
                    : _currentStudent.ImageUrl, UriKind.RelativeOrAbsolute));
            TxblStudentFullName.Text = _currentStudent.FullName;
            TxblBirthday.Text = _currentStudent.Birthday.FormatDate();

            // The icon appears only for "male" or "female" after lower-casing and trimming; for
            // example " Male " shows the blue male icon, while "unknown" or blank hides it.
            if (_currentStudent.Gender.IsNullOrWhiteSpace() ||
                _currentStudent.Gender.ToLowerTrim() != "male" && _currentStudent.Gender.ToLowerTrim() != "female")
            {
                IcoGender.Hide();
            }
            else
            {
                IcoGender.Show();

                if (_currentStudent.Gender.ToLowerTrim() == "male")
                {
                    IcoGender.Foreground = SharedConstants.COLOR_BLUE;
                    IcoGender.Kind = PackIconKind.GenderMale;
                }
                else
                {
                    IcoGender.Foreground = SharedConstants.COLOR_PINK;
                    IcoGender.Kind = PackIconKind.GenderFemale;
                }
            }

            // Both item sources are filled before any selection is set. The year taught in list
            // holds Description strings, so AssignedYearTaughtIn is matched as a string.
            CboIntakeGroups.ItemsSource = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.IntakeGroups.ToList();
            CboYearTaughtIns.ItemsSource =
                _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearTaughtIns.Select(y => y.Description).ToList();

            TxtYearGroup.Text = _currentStudent.AssignedYearGroup;
            // The intake group is matched by lower-cased, trimmed name. When this changes the
            // selection, CboIntakeGroups_OnSelectionChanged runs at once: it replaces the
            // admission group items, selects the first one and sets the year taught in and
            // TxtYearGroup from the intake group. The student's own admission group and year
            // taught in are applied after it.
            CboIntakeGroups.SelectedItem =
                _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.IntakeGroups.FirstOrDefault(g =>
                    g.Name.ToLowerTrim() == _currentStudent.AssignedIntakeGroup.ToLowerTrim());
            CboAdmissionGroups.SelectedItem = _currentStudent.AssignedAdmissionGroup;
            CboYearTaughtIns.SelectedItem = _currentStudent.AssignedYearTaughtIn;
            TxtArn.Text = _currentStudent.ApplicationReferenceNumber.EscapeBlank();
            TxtUpn.Text = _currentStudent.UniquePupilNumber.EscapeBlank();
            _isDataLoaded = true;

            // Validation messages are only shown here, never hidden; the selection-changed
            // handlers set their visibility from SelectedIndex.
            if (_currentStudent.IsInvalidIntakeGroup)
            {
                TxblIntakeGroupsValidation.Show();
            }

            if (_currentStudent.IsInvalidAdmissionGroup)
            {
                TxblAdmissionGroupsValidation.Show();
            }

            if (_currentStudent.IsInvalidYearTaughtIn)
            {
                TxblYearTaughtInsValidation.Show();
            }

            int confirmedApplicationCount =
                _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count(s => s.IsInvalidDataConfirmed);
            int unconfirmedApplicationCount =
                _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count(s => !s.IsInvalidDataConfirmed);
            // An empty list counts as 1 so the divisions below cannot divide by zero; 0/1 gives
            // 0.00%. With 3 of 8 confirmed the text reads " 3/8" and "37.50%".
            int totalCount = _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count == 0
                ? 1
                : _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count;

            TxblCurrentProgress.Text = $" {confirmedApplicationCount}/{totalCount}";
            TxblCurrentPercentage.Text = $"{confirmedApplicationCount * 1f / totalCount * 100f:N2}%";
            PgbPercentage.Value = confirmedApplicationCount * 1f / totalCount * 100f;
            // Green only once every application in the list is confirmed.
            PgbPercentage.Foreground = confirmedApplicationCount == totalCount
                ? SharedConstants.COLOR_GREEN
                : SharedConstants.COLOR_ACCENT;

            // Allows 30 seconds per unconfirmed application; 5 unconfirmed gives 150 seconds,
            // humanized to two units such as "2 minutes, 30 seconds".
            TimeSpan estimatedTime = (30 * unconfirmedApplicationCount).Seconds();
            TxblEstimatedTime.Text = confirmedApplicationCount == totalCount
                ? "Completed"
                : "About " + estimatedTime.Humanize(2, minUnit: TimeUnit.Second) + " remaining";
            BtnPrevious.IsEnabled = _currentStudentIndex > 0;
            BtnConfirm.Enable();
            // The confirm button's look follows the current student's confirmed flag.
            UpdateConfirmButton(_currentStudent.IsInvalidDataConfirmed);
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Background priority with a one-second interval, so LoadData runs on the dispatcher
            // about a second after Loaded.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// A confirmed student gets a 24-pixel check icon in the accent colour; otherwise a
        /// 19-pixel chevron in white. The label reads "CONFIRM" only on the last application in the
        /// list, else "CONFIRM &amp; NEXT".
        /// </summary>
        private void UpdateConfirmButton(bool isConfirmed)
        {
            if (isConfirmed)
            {
                BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoConfirm.Kind = PackIconKind.CheckCircle;
                IcoConfirm.Width = 24;
                IcoConfirm.Height = 24;
                IcoConfirm.Foreground = SharedConstants.COLOR_ACCENT;
                TxblConfirm.Foreground = SharedConstants.COLOR_ACCENT;
            }
            else
            {
                IcoConfirm.Kind = PackIconKind.ChevronDoubleRight;
                IcoConfirm.Width = 19;
                IcoConfirm.Height = 19;
                BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoConfirm.Foreground = SharedConstants.COLOR_WHITE;
                TxblConfirm.Foreground = SharedConstants.COLOR_WHITE;
            }

            TxblConfirm.Text = _currentStudentIndex + 1 == _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count
                ? "CONFIRM"
                : "CONFIRM & NEXT";
        }

        /// <summary>
        /// Checks intake group, admission group and year taught in, in that order, and stops at the
        /// first empty one: its drop-down opens, its validation text shows, and the same text
        /// appears in the snackbar.
        /// </summary>
        private bool Validate()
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

            if (CboYearTaughtIns.SelectedIndex < 0)
            {
                CboYearTaughtIns.IsDropDownOpen = true;
                TxblYearTaughtInsValidation.Show();
                SnbUpdateStudentData.ShowMessage(TxblYearTaughtInsValidation.Text);
                return false;
            }

            return true;
        }

        #endregion

        #region Public

        /// <summary>
        /// Only stores the student and view model; the form is filled later through Loaded and the
        /// timer.
        /// </summary>
        public UpdateSimsApplicationDataDialog(Student currentStudent,
            InvalidSimsApplicantDataViewModel invalidSimsApplicantDataViewModel)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _currentStudent = currentStudent;
            _invalidSimsApplicantDataViewModel = invalidSimsApplicantDataViewModel;
        }

        #endregion

        #endregion

        #region Events

        #region Initialize

        private void UpdateSimsApplicationDataDialog_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Keeps a second Loaded event from showing the overlay and starting another timer once
            // data has been loaded.
            if (_isDataLoaded)
            {
                return;
            }

            OvcLoading.SwitchMode(SharedEnums.LoadingMode.FULL, true);
            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void UpdateSimsApplicationDataDialog_OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Stops the snackbar from being tracked and turns the loading overlay off when the
            // dialog leaves the tree.
            SnackbarHelpers.Untrack(SnbUpdateStudentData);
            OvcLoading.SwitchMode(SharedEnums.LoadingMode.NONE, true);
        }

        #region Button

        /// <summary>
        /// Both buttons stay disabled while this runs; the finally block re-enables them on every
        /// path, including a failed validation or update.
        /// </summary>
        private async void BtnConfirm_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Log.Event("Button Confirm is OnClick");

                BtnConfirm.Disable();
                BtnPrevious.Disable();

                if (!Validate())
                {
                    return;
                }

                // Validate has ensured each combo has a selection; intake group items are
                // IntakeGroup objects, while the other two selections are turned into text with
                // ToString.
                string intakeGroupName = ((IntakeGroup) CboIntakeGroups.SelectedItem).Name.Trim();
                string admissionGroupName = CboAdmissionGroups.SelectedItem.ToString().Trim();
                string yearTaughtIn = CboYearTaughtIns.SelectedItem.ToString().Trim();

                // When the view model reports failure its ErrorMessage is shown and the index
                // stays put, so the same application remains on screen.
                if (!_invalidSimsApplicantDataViewModel.UpdateSimsApplicationData(_currentStudent, intakeGroupName,
                        admissionGroupName,
                        yearTaughtIn))
                {
                    SnbUpdateStudentData.ShowMessage(_invalidSimsApplicantDataViewModel.ErrorMessage);
                    return;
                }

                // The message depends on whether this was the last application in the list.
                string message = _currentStudentIndex + 1 == _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count
                    ? "Updating application data"
                    : "Loading the next application data";
                OvcLoading.ShowLoading(message);
                await ThreadHelpers.Sleep();

                Log.Event($"Updated SIMS data for application with A+ ID: '{_currentStudent.GalroLinId}' and " +
                          $"Forename: '{_currentStudent.LegalForename}' and Surname: '{_currentStudent.LegalSurname}' and " +
                          $"Birthday: '{_currentStudent.Birthday}' and Gender: '{_currentStudent.Gender}'");

                // Marks the button confirmed before moving; LoadStudentData then restyles it for
                // the next student.
                UpdateConfirmButton(isConfirmed: true);
                _currentStudentIndex++;

                // Past the end, the dialog closes only if every application is confirmed.
                // Otherwise the index is clamped back to the last entry; with 4 applications,
                // confirming index 3 gives 4, which becomes 3 again, so the last application is
                // reloaded.
                if (_currentStudentIndex >= _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count)
                {
                    if (_invalidSimsApplicantDataViewModel.InvalidSimsApplications.All(s => s.IsInvalidDataConfirmed))
                    {
                        Close();
                        return;
                    }
                }

                if (_currentStudentIndex + 1 > _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count)
                    _currentStudentIndex = _invalidSimsApplicantDataViewModel.InvalidSimsApplications.Count - 1;

                _currentStudent = _invalidSimsApplicantDataViewModel.InvalidSimsApplications[_currentStudentIndex];
                LoadStudentData();
                await ThreadHelpers.Sleep();
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error occurred while confirming data", ex, SharedEnums.LogLevel.ERROR);
            }
            finally
            {
                OvcLoading.HideLoading();
                BtnConfirm.Enable();
                BtnPrevious.Enable();
            }
        }

        private async void BtnPrevious_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                OvcLoading.ShowLoading("Loading the previous application data");
                BtnConfirm.Disable();
                BtnPrevious.Disable();

                Log.Event("Button Previous is OnClick");

                await ThreadHelpers.Sleep();

                // Steps back one place and clamps at 0, so a click on the first application
                // reloads that same application.
                _currentStudentIndex--;

                if (_currentStudentIndex < 0)
                    _currentStudentIndex = 0;

                _currentStudent = _invalidSimsApplicantDataViewModel.InvalidSimsApplications[_currentStudentIndex];

                LoadStudentData();
                // Set here and again in finally, since the finally block runs after exceptions
                // too.
                BtnPrevious.IsEnabled = _currentStudentIndex > 0;
                BtnConfirm.Enable();

                await ThreadHelpers.Sleep();
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error occurred while going back to previous data", ex, SharedEnums.LogLevel.ERROR);
            }
            finally
            {
                OvcLoading.HideLoading();
                BtnPrevious.IsEnabled = _currentStudentIndex > 0;
                BtnConfirm.Enable();
            }
        }

        #endregion

        #endregion

        #region Combobox

        /// <summary>
        /// The validation text follows whether anything is selected. A null or non-IntakeGroup
        /// selection returns early, leaving the admission group items unchanged.
        /// </summary>
        private void CboIntakeGroups_OnSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TxblIntakeGroupsValidation.Visibility = (CboIntakeGroups.SelectedIndex < 0).ToVisibility();
            object comboBoxItem = CboIntakeGroups.SelectedItem;

            if (!(comboBoxItem is IntakeGroup intakeGroup))
            {
                return;
            }

            // The admission groups are copied from the chosen intake group into a new collection
            // for the combo.
            ObservableCollection<AdmissionGroup> admissionGroups =
                intakeGroup.AdmissionGroups.Cast<AdmissionGroup>().ToObservableCollection();

            CboAdmissionGroups.ItemsSource = admissionGroups;
            // The year taught in is found by mapping the entry year group's base group ID to an NC
            // year ID through the student cache, then selecting the matching YearTaughtIn's
            // Description; no match gives null. The year group text is that entry year group's
            // description, or empty if none is found.
            CboYearTaughtIns.SelectedItem = _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearTaughtIns.FirstOrDefault(y =>
                y.ID == StudentCache.GetNCYearMappings.GetNCYear(intakeGroup.EntryYearGroup.BaseGroupID))?.Description;
            TxtYearGroup.Text =
                _invalidSimsApplicantDataViewModel.ImportApplicationsViewModel.YearGroups.FirstOrDefault(y => y.ID == intakeGroup.EntryYearGroup.ID)
                    ?.Description ?? string.Empty;

            // With no admission groups the combo is cleared and disabled, so Validate will block
            // Confirm until another intake group is chosen.
            if (admissionGroups.Any())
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

        private void CboAdmissionGroups_OnSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TxblAdmissionGroupsValidation.Visibility = (CboAdmissionGroups.SelectedIndex < 0).ToVisibility();
        }

        private void CboYearTaughtIns_OnSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TxblYearTaughtInsValidation.Visibility = (CboYearTaughtIns.SelectedIndex < 0).ToVisibility();
        }

        /// <summary>
        /// Each combo's header is emphasised (full opacity, semi-bold) while the combo has focus;
        /// the lost-focus handlers restore 0.64 opacity and regular weight.
        /// </summary>
        private void CboIntakeGroups_OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblIntakeGroupsHeader.Opacity = 1;
            TxblIntakeGroupsHeader.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        private void CboIntakeGroups_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblIntakeGroupsHeader.Opacity = 0.64;
            TxblIntakeGroupsHeader.FontWeight = System.Windows.FontWeights.Regular;
        }

        private void CboAdmissionGroups_OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblAdmissionGroupsHeader.Opacity = 1;
            TxblAdmissionGroupsHeader.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        private void CboAdmissionGroups_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblAdmissionGroupsHeader.Opacity = 0.64;
            TxblAdmissionGroupsHeader.FontWeight = System.Windows.FontWeights.Regular;
        }

        private void CboYearTaughtIns_OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblYearTaughtInsHeader.Opacity = 1;
            TxblYearTaughtInsHeader.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        private void CboYearTaughtIns_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TxblYearTaughtInsHeader.Opacity = 0.64;
            TxblYearTaughtInsHeader.FontWeight = System.Windows.FontWeights.Regular;
        }

        #endregion

        #region Timer

        /// <summary>
        /// The timer is stopped and dropped so LoadData runs from a single tick. If stopping
        /// throws, a new timer is started and LoadData still runs now, so it may run again on that
        /// timer's first tick.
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
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.ERROR);
                InitTimers();
            }

            LoadData();
        }

        #endregion

        #region Redirects

        private void TxblViewOnGalroLin_OnPreviewMouseLeftButtonDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The URL is built by joining Session.SchoolApiUrl, "students/" and the student's
                // GalroLinId; failures are only logged.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + _currentStudent.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view student " + _currentStudent.FullName + " on Admissions+", ex,
                    SharedEnums.LogLevel.ERROR);
            }
        }

        #endregion

        #endregion
    }
}
