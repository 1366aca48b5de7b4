/*
 * Walks the user through a view model's list of students flagged with invalid data, showing one
 * student at a time so their details can be corrected and confirmed. When the dialog loads, it
 * shows a loading overlay and starts a one-second background DispatcherTimer. The timer's first
 * tick stops it and calls LoadData, which finds the starting student's position and fills the
 * controls through LoadStudentData. Confirm validates the inputs, sends them to the view model's
 * UpdateStudentData, then moves to the next student, or closes once it has passed the end and
 * every student is confirmed. Previous steps back one student. Both buttons are disabled while
 * either handler runs.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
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
using Humanizer.Localisation;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using static Common.Shared.SharedEnums;

#endregion

namespace GalroLin.Views.Dialogs;

/// <summary>
///     Interaction logic for UpdateStudentDataDialog.xaml
/// </summary>
[SuppressMessage("ReSharper", "UnusedParameter.Global")]
public partial class UpdateStudentDataDialog
{
    #region Variables

    /// <summary>
    /// Student whose data the controls show; it is replaced each time the dialog moves to another
    /// student.
    /// </summary>
    private Student _currentStudent;
    /// <summary>
    /// Set by LoadStudentData; the Loaded handler checks it so that a later Loaded event does not
    /// start the loading timer again.
    /// </summary>
    private bool _isDataLoaded;
    /// <summary>
    /// Position of _currentStudent in InvalidDataStudents; it drives the Previous button state, the
    /// confirm label and navigation.
    /// </summary>
    private int _currentStudentIndex;
    private readonly InvalidStudentDataViewModel _invalidStudentDataViewModel;
    /// <summary>
    /// Exists only to put off the first load by one tick; the tick handler sets it back to null
    /// after stopping it.
    /// </summary>
    private DispatcherTimer _loadingTimer;

    #endregion

    #region Methods

    /// <summary>
    /// Runs from the timer tick. The index must be computed first, because LoadStudentData and
    /// UpdateConfirmButton read it.
    /// </summary>
    private async void LoadData()
    {
        Log.Event("Loading data");

        _currentStudentIndex = _invalidStudentDataViewModel.InvalidDataStudents.IndexOf(_currentStudent);

        LoadStudentData();

        // The overlay is hidden and ThreadHelpers.Sleep is awaited before the loading indicator is
        // dismissed.
        GrdOverlay.Hide();
        await ThreadHelpers.Sleep();
        OvcLoading.HideLoading();

        Log.Event("Loaded data");
    }

    /// <summary>
    /// Fills the form from _currentStudent, shows hints for the student's invalid-data flags and
    /// recomputes the progress display; it runs on the first load and after every move.
    /// </summary>
    private void LoadStudentData()
    {
        #region Student A+ info

        // A blank ImageUrl falls back to a packaged default image; RelativeOrAbsolute accepts both
        // that pack URI and a stored URL.
        var imageUrl = _currentStudent.ImageUrl.IsNullOrWhiteSpace()
            ? "pack://application:,,,/Assets/Images/DefaultUser.png"
            : _currentStudent.ImageUrl;
        ImgGalroLin.ImageSource = new BitmapImage(new Uri(imageUrl, UriKind.RelativeOrAbsolute));
        TxtForename.Text = _currentStudent.LegalForename.EscapeBlank();
        TxtSurname.Text = _currentStudent.LegalSurname.EscapeBlank();
        TxtDateOfBirth.SelectedDate = _currentStudent.Birthday;
        TxtAppStatus.Text = _currentStudent.AdmissionsStatus.EscapeBlank();
        TxtEnrollmentStatus.Text = _currentStudent.EnrollmentStatus.EscapeBlank();
        TxtOfferStatus.Text = _currentStudent.OfferStatus.EscapeBlank();
        // A null Internal value is shown as "No".
        TxtInternal.Text = (_currentStudent.Internal ?? false ? "Yes" : "No").EscapeBlank();
        TxtGroup.Text = _currentStudent.GroupData.EscapeBlank();

        // Matching ignores case and surrounding spaces; index 0 must mean male, because Confirm
        // maps index 0 to "male" and any other index to "female". An unrecognised value leaves
        // nothing selected, which Validate rejects.
        if (_currentStudent.Gender.ToLowerTrim() == "male")
            CboGender.SelectedIndex = 0;
        else if (_currentStudent.Gender.ToLowerTrim() == "female")
            CboGender.SelectedIndex = 1;
        else
            CboGender.SelectedIndex = -1;

        _isDataLoaded = true;

        #endregion

        #region Validation

        // Hints are only shown here; the selection and parse handlers hide them again.
        if (_currentStudent.IsInvalidGender) TxblGenderValidation.Show();

        if (_currentStudent.IsInvalidBirthday)
        {
            // Opens the calendar ten years back instead of at today, closer to a likely birth
            // date.
            TxtDateOfBirth.DisplayDate = DateTime.Now.AddYears(-10);
            TxblDateOfBirthValidation.Show();
        }

        // Surname is focused before forename, so when both are invalid the forename field ends up
        // with focus.
        if (_currentStudent.IsInvalidSurname)
        {
            TxtSurname.Focus();
            HintAssist.SetHelperText(TxtSurname, "Surname is required");
        }

        if (_currentStudent.IsInvalidForename)
        {
            TxtForename.Focus();
            HintAssist.SetHelperText(TxtForename, "Forename is required");
        }

        #endregion

        #region Controls

        // Progress covers the whole list, not just the students after the current one.
        var confirmedData = _invalidStudentDataViewModel.InvalidDataStudents.Count(s => s.IsInvalidDataConfirmed);
        var notConfirmedData = _invalidStudentDataViewModel.InvalidDataStudents.Count(s => !s.IsInvalidDataConfirmed);
        // An empty list counts as 1 so the percentage never has a zero divisor; for example, 3
        // confirmed of 8 shows " 3/8" and 37.50%.
        var totalData = _invalidStudentDataViewModel.InvalidDataStudents.Count == 0
            ? 1
            : _invalidStudentDataViewModel.InvalidDataStudents.Count;
        TxblCurrentProgress.Text = $" {confirmedData}/{totalData}";
        TxblCurrentPercentage.Text = $"{confirmedData * 1F / totalData * 100:N2}%";
        PgbPercentage.Value = confirmedData * 1F / totalData * 100;
        PgbPercentage.Foreground = confirmedData == totalData
            ? SharedConstants.COLOR_GREEN
            : SharedConstants.COLOR_ACCENT;

        // Allows 60 seconds per unconfirmed student; 5 unconfirmed gives 300 seconds, shown as
        // "About 5 minutes remaining" with at most two units.
        var estimatedRemainingTime = (60 * notConfirmedData).Seconds();
        TxblEstimatedTime.Text = confirmedData == totalData
            ? "Completed"
            : $"About {estimatedRemainingTime.Humanize(2, minUnit: TimeUnit.Second)} remaining";

        BtnPrevious.IsEnabled = _currentStudentIndex > 0;
        BtnConfirm.Enable();
        UpdateConfirmButton(_currentStudent.IsInvalidDataConfirmed);

        #endregion
    }

    /// <summary>
    /// Background priority runs the tick only after the dispatcher's higher-priority work, such as
    /// rendering, is done.
    /// </summary>
    private void InitTimers()
    {
        Log.Event("Initializing timers");
        _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = 1.Seconds() };
        _loadingTimer.Tick += LoadingTimer_OnTick;
        _loadingTimer.Start();
    }

    /// <summary>
    /// A confirmed student gets a larger 24-pixel check icon in the accent colour, otherwise a
    /// 19-pixel tick icon in white. The label drops "&amp; NEXT" when the current student is the
    /// last in the list.
    /// </summary>
    private void UpdateConfirmButton(bool isConfirmed)
    {
        if (isConfirmed)
        {
            BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
            IcoConfirm.Kind = PackIconKind.CheckCircleOutline;
            IcoConfirm.Width = 24;
            IcoConfirm.Height = 24;
            IcoConfirm.Foreground = SharedConstants.COLOR_ACCENT;
            TxblConfirm.Foreground = SharedConstants.COLOR_ACCENT;
        }
        else
        {
            IcoConfirm.Kind = PackIconKind.TickCircleOutline;
            IcoConfirm.Width = 19;
            IcoConfirm.Height = 19;
            BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
            IcoConfirm.Foreground = SharedConstants.COLOR_WHITE;
            TxblConfirm.Foreground = SharedConstants.COLOR_WHITE;
        }

        TxblConfirm.Text = _currentStudentIndex + 1 == _invalidStudentDataViewModel.InvalidDataStudents.Count
            ? "CONFIRM"
            : "CONFIRM & NEXT";
    }

    /// <summary>
    /// Checks the fields in a fixed order and stops at the first failure, focusing that control and
    /// repeating its message in the snackbar.
    /// </summary>
    private bool Validate()
    {
        if (TxtForename.Text.IsNullOrWhiteSpace())
        {
            TxtForename.Focus();
            HintAssist.SetHelperText(TxtForename, "Forename is required");
            SnbUpdateStudentData.ShowMessage(HintAssist.GetHelperText(TxtForename)!
                .ToString());

            return false;
        }

        if (TxtSurname.Text.IsNullOrWhiteSpace())
        {
            TxtSurname.Focus();
            HintAssist.SetHelperText(TxtSurname, "Surname is required");
            SnbUpdateStudentData.ShowMessage(HintAssist.GetHelperText(TxtSurname)!.ToString());

            return false;
        }

        if (!TxtDateOfBirth.SelectedDate.HasValue)
        {
            TxtDateOfBirth.Focus();
            TxblDateOfBirthValidation.Text = "Date of birth is required";
            TxblDateOfBirthValidation.Show();
            SnbUpdateStudentData.ShowMessage(TxblDateOfBirthValidation.Text);

            return false;
        }

        // A selected date whose GetDay value is not earlier than today's fails; the picker's
        // selectable range also ends at yesterday.
        if (TxtDateOfBirth.SelectedDate.Value.GetDay() >= DateTime.Now.GetDay())
        {
            TxtDateOfBirth.Focus();
            TxblDateOfBirthValidation.Text =
                $"Date of birth must be on or before {DateTime.Now.GetDay():dd/MM/yyyy}";
            TxblDateOfBirthValidation.Show();
            SnbUpdateStudentData.ShowMessage(TxblDateOfBirthValidation.Text);

            return false;
        }

        // -1 means no gender is chosen; opening the drop-down prompts the user to pick one.
        if (CboGender.SelectedIndex < 0)
        {
            CboGender.IsDropDownOpen = true;
            TxblGenderValidation.Show();
            SnbUpdateStudentData.ShowMessage(TxblGenderValidation.Text);

            return false;
        }

        return true;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// The picker's culture is en-US with a day-first dd-MM-yyyy short date pattern, so dates are
    /// parsed and shown in that order.
    /// </summary>
    public UpdateStudentDataDialog(Student currentStudent, InvalidStudentDataViewModel invalidStudentDataViewModel)
    {
        InitializeComponent();
        Log.Event("Initialized");
        OvcLoading.SwitchMode();

        _currentStudent = currentStudent;
        _invalidStudentDataViewModel = invalidStudentDataViewModel;
        TxtDateOfBirth.Culture = new CultureInfo("en-US")
        {
            DateTimeFormat =
            {
                ShortDatePattern = "dd-MM-yyyy",
                ShortTimePattern = "hh:mm"
            }
        };
    }

    #endregion

    #region Events

    /// <summary>
    /// The guard stops a repeated Loaded event from starting another loading cycle once the data is
    /// shown.
    /// </summary>
    private void UpdateStudentDataDialog_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isDataLoaded) return;

        Log.Event("Loaded");
        OvcLoading.ShowLoading();

        InitTimers();
    }

    /// <summary>
    /// Stops tracking this dialog's snackbar and resets the loading overlay mode on unload.
    /// </summary>
    private void UpdateStudentDataDialog_OnUnloaded(object sender, RoutedEventArgs e)
    {
        Log.Event("Unloaded");

        SnackbarHelpers.Untrack(SnbUpdateStudentData);
        OvcLoading.SwitchMode();
    }

    /// <summary>
    /// Every exit, including a failed validation, goes through finally, which hides the loading
    /// overlay and enables both buttons again.
    /// </summary>
    private async void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Log.Event("Button Confirm is OnClick");

            BtnConfirm.Disable();
            BtnPrevious.Disable();

            if (!Validate()) return;

            OvcLoading.SwitchMode(LoadingMode.Long);

            var forename = TxtForename.Text.Trim();
            var surname = TxtSurname.Text.Trim();
            // Validate has already ensured a date is selected, so the DateTime.Now fallback is not
            // expected to be used.
            var dateOfBirth = TxtDateOfBirth.SelectedDate ?? DateTime.Now;
            var gender = CboGender.SelectedIndex == 0 ? "male" : "female";

            // On failure the dialog stays on the same student and shows the view model's error
            // message.
            if (!_invalidStudentDataViewModel.UpdateStudentData(_currentStudent, forename, surname, dateOfBirth,
                    gender))
            {
                SnbUpdateStudentData.ShowMessage(_invalidStudentDataViewModel.ErrorMessage);
                return;
            }

            var loadingMessage = _currentStudentIndex + 1 == _invalidStudentDataViewModel.InvalidDataStudents.Count
                ? "Updating student data"
                : "Loading the next student data";
            OvcLoading.ShowLoading(loadingMessage);
            await ThreadHelpers.Sleep();

            Log.Event($"Updated student data with A+ ID: '{_currentStudent.GalroLinId}' " +
                      $"and Forename: '{_currentStudent.LegalForename}' " +
                      $"and Surname: '{_currentStudent.LegalSurname}' " +
                      $"and Birthday: '{_currentStudent.Birthday}' and Gender: '{_currentStudent.Gender}'");

            UpdateConfirmButton(true);
            // Moving past the last student closes the dialog only if every student is confirmed.
            // Otherwise the index is clamped back to the last position: with 4 students,
            // confirming index 3 gives 4, which is clamped to 3 if any student is still
            // unconfirmed.
            _currentStudentIndex++;

            if (_currentStudentIndex >= _invalidStudentDataViewModel.InvalidDataStudents.Count)
                if (_invalidStudentDataViewModel.InvalidDataStudents.All(s => s.IsInvalidDataConfirmed))
                {
                    Close();
                    return;
                }

            if (_currentStudentIndex + 1 > _invalidStudentDataViewModel.InvalidDataStudents.Count)
                _currentStudentIndex = _invalidStudentDataViewModel.InvalidDataStudents.Count - 1;

            _currentStudent = _invalidStudentDataViewModel.InvalidDataStudents[_currentStudentIndex];
            LoadStudentData();
            await ThreadHelpers.Sleep();
        }
        catch (Exception ex)
        {
            Log.Event("Unexpected error occurred while confirming data", ex);
        }
        finally
        {
            OvcLoading.HideLoading();
            BtnConfirm.Enable();
            BtnPrevious.Enable();
        }
    }

    /// <summary>
    /// Steps back one student, never going below index 0; finally enables Previous only when an
    /// earlier student exists.
    /// </summary>
    private async void BtnPrevious_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Log.Event("Button Previous is OnClick");

            BtnConfirm.Disable();
            BtnPrevious.Disable();

            OvcLoading.SwitchMode(LoadingMode.Long);
            OvcLoading.ShowLoading("Loading the previous student data");
            await ThreadHelpers.Sleep();

            _currentStudentIndex--;
            if (_currentStudentIndex < 0) _currentStudentIndex = 0;
            _currentStudent = _invalidStudentDataViewModel.InvalidDataStudents[_currentStudentIndex];
            LoadStudentData();
            await ThreadHelpers.Sleep();
        }
        catch (Exception ex)
        {
            Log.Event("Unexpected error occurred while going back to previous data", ex);
        }
        finally
        {
            OvcLoading.HideLoading();
            BtnPrevious.IsEnabled = _currentStudentIndex > 0;
            BtnConfirm.Enable();
        }
    }

    /// <summary>
    /// An empty string clears the helper text as soon as the field is no longer blank.
    /// </summary>
    private void TxtForename_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        HintAssist.SetHelperText(TxtForename, TxtForename.Text.IsNullOrWhiteSpace()
            ? "Forename is required"
            : "");
    }

    private void TxtSurname_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        HintAssist.SetHelperText(TxtSurname, TxtSurname.Text.IsNullOrWhiteSpace()
            ? "Surname is required"
            : "");
    }

    private void TxtDateOfBirth_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The date hint is shown only while no date is selected.
        TxblDateOfBirthValidation.Visibility = (!TxtDateOfBirth.SelectedDate.HasValue).ToVisibility();
    }

    /// <summary>
    /// Finds the Telerik picker's inner text box so that clearing its text shows the date hint. If
    /// the box is not found, the selectable range from 1900-01-01 to yesterday is not set either.
    /// </summary>
    private void TxtDateOfBirth_OnLoaded(object sender, RoutedEventArgs e)
    {
        var textBox = TxtDateOfBirth.FindChildByType<RadWatermarkTextBox>();
        if (textBox is null) return;

        textBox.TextChanged += (o, args) =>
        {
            if (textBox.Text.IsNullOrWhiteSpace()) TxblDateOfBirthValidation.Show();
        };

        TxtDateOfBirth.SelectableDateStart = new DateTime(1900, 1, 1);
        TxtDateOfBirth.SelectableDateEnd = DateTime.Now.AddDays(-1);
    }

    /// <summary>
    /// The date hint is shown when the typed text fails to parse and hidden when parsing succeeds.
    /// </summary>
    private void TxtDateOfBirth_OnParseDateTimeValue(object sender, ParseDateTimeEventArgs args)
    {
        TxblDateOfBirthValidation.Visibility = (!args.IsParsingSuccessful).ToVisibility();
    }

    /// <summary>
    /// Makes the date header fully opaque and semibold while the picker has focus; LostFocus puts
    /// back opacity 0.64 and regular weight.
    /// </summary>
    private void TxtDateOfBirth_OnGotFocus(object sender, RoutedEventArgs e)
    {
        TxblDateOfBirthHeader.Opacity = 1;
        TxblDateOfBirthHeader.FontWeight = FontWeights.SemiBold;
    }

    private void TxtDateOfBirth_OnLostFocus(object sender, RoutedEventArgs e)
    {
        TxblDateOfBirthHeader.Opacity = 0.64;
        TxblDateOfBirthHeader.FontWeight = FontWeights.Regular;
    }

    /// <summary>
    /// The gender hint is shown only while nothing is selected.
    /// </summary>
    private void CboGender_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        TxblGenderValidation.Visibility = (CboGender.SelectedIndex < 0).ToVisibility();
    }

    /// <summary>
    /// Makes the gender header fully opaque and semibold while the combo box has focus; LostFocus
    /// restores the dimmed style.
    /// </summary>
    private void CboGender_OnGotFocus(object sender, RoutedEventArgs e)
    {
        TxblGenderHeader.Opacity = 1;
        TxblGenderHeader.FontWeight = FontWeights.SemiBold;
    }

    private void CboGender_OnLostFocus(object sender, RoutedEventArgs e)
    {
        TxblGenderHeader.Opacity = 0.64;
        TxblGenderHeader.FontWeight = FontWeights.Regular;
    }

    /// <summary>
    /// Stopping the timer and setting it to null makes the tick act once; LoadData runs after the
    /// try block whether or not stopping succeeded.
    /// </summary>
    private void LoadingTimer_OnTick(object sender, EventArgs e)
    {
        try
        {
            _loadingTimer!.Stop();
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
