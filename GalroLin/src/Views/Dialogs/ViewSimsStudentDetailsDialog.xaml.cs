/*
 * Shows one SIMS student's details in a read-only dialog. The constructor stores the SIMS person
 * ID, the matching-person list and the matched-by text. On Loaded, the dialog shows a loading
 * overlay and starts a one-second DispatcherTimer, and the timer's tick calls LoadData. LoadData
 * builds the student on a worker thread, then fills the text and list boxes, hides the overlay and
 * marks the data as loaded. Choosing an entry in the applicant-group list scrolls the details
 * viewer to that group's section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Export;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using Telerik.Windows.Controls;
using SIMS.Entities;
using SIMS.Processes;
using Student = SIMS.Entities.Student;
using Shared = Common.Shared;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewSimsStudentDetailsDialog.xaml
    /// </summary>
    public partial class ViewSimsStudentDetailsDialog : BaseDialog
    {
        #region Private members

        /// <summary>
        /// App-level student model. It is assigned inside the Task.Run worker and read afterwards
        /// on the UI thread, both by LoadData and by the group-selection scroll handler.
        /// </summary>
        private Models.App.Student _student;
        private readonly int _simsStudentId;
        /// <summary>
        /// Set only at the end of a successful LoadData. The Loaded handler checks it, so a later
        /// Loaded event does not start a second load. After a failed load it stays false.
        /// </summary>
        private bool _isDataLoaded;
        private readonly string _matchedToSimsByValue;
        /// <summary>
        /// Searched by SimsPersonId only to fill the hidden application ID and reference-number
        /// fields. It may contain no entry for this student.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsApplications;

        /// <summary>
        /// Created by InitTimers and stopped and discarded on its first tick, so one timer triggers
        /// one call to LoadData.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        #endregion

        #region Private methods => Data fetching

        private async void LoadData()
        {
            Log.Event("Loading data");

            var studentInformation = new EditStudentInformation();
            // May be null when no application matches the student's SIMS ID; the hidden fields
            // below then get empty strings.
            var matchingPerson = _simsApplications.FirstOrDefault(a => a.SimsPersonId == _simsStudentId);

            try
            {
                // The export process runs off the UI thread so the loading overlay stays
                // responsive. Controls are touched only after the await, which resumes on the
                // dispatcher.
                await Task.Run(() =>
                {
                    var exportStudentProcess = new ExportStudentProcess();

                    var studentSummary = new StudentSummary
                    {
                        ID = _simsStudentId
                    };

                    // All export sync groups are flattened into one field list, which tells
                    // GenerateStudentData which data to gather.
                    var syncFields = SyncFieldsHelpers.GetExportSyncGroups(true)
                        .SelectMany(g => g.SyncFields).ToList();

                    // This is not included on the dashboard or export fields enum list
                    // But it is needed in this process
                    syncFields.Add(new SyncFieldsHelpers.SyncField
                    {
                        Code = SyncFieldsHelpers.Field.FAMILYLINK,
                        Description = "Family Links"
                    });

                    // The student is generated from a summary that carries only the ID, with an
                    // empty application collection and null as the last argument.
                    _student = exportStudentProcess.GenerateStudentData(studentSummary,
                        syncFields,
                        new ObservableCollection<SIMS.Entities.Admissions.Application>(), null)!;

                    // Add the MatchedToSimsBy info
                    _student.MatchedToSimsBy = _matchedToSimsByValue;

                    // Called on the same ExportStudentProcess instance after GenerateStudentData.
                    // Its Student supplies the SIMS entity fields used below, such as age, groups
                    // and admission attributes.
                    studentInformation = exportStudentProcess.GetStudentInformation()!;
                });
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot load SIMS Student details from ID: {_simsStudentId}", ex, Shared.SharedEnums.LogLevel.Error);
                // Nulling here sends any exception from the worker into the same error branch as a
                // missing student.
                studentInformation = null;
            }

            Student student = studentInformation?.Student;

            // Failure path: it hides the overlay, waits, hides the loading control and shows the
            // error grid. It leaves _isDataLoaded false.
            if (student == null)
            {
                Log.Event($"Cannot load SIMS Student details from ID: {_simsStudentId}", Shared.SharedEnums.LogLevel.Error);
                GrdOverlay.Hide();
                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();
                GrdError.Show();
                return;
            }

            // Get the Contact telephone & email

            try
            {
                // Each parent's main phone and primary email are copied from the linked SIMS
                // contact. The null-conditional chains leave a field null when the contact, list
                // or location is missing. Any exception in the loop is logged, and the rest of the
                // dialog still fills.
                foreach (var parent in _student.Parents)
                {
                    parent.Telephone = parent.SimsContact?.Phones?.GetMainPhone()?.Number;
                    parent.TelephoneLocation = parent.SimsContact?.Phones?.GetMainPhone()?.Location?.Code;
                    parent.Email = parent.SimsContact?.Emails?.GetPrimaryEMail()?.Address;
                    parent.EmailLocation = parent.SimsContact?.Emails?.GetPrimaryEMail()?.Location?.Code;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get Contact telephone & email data", ex, Shared.SharedEnums.LogLevel.Error);
            }

            var defaultUserPhotoUri = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);

            // Falls back to the bundled default image when the stored photo yields no bitmap.
            ImgPhoto.ImageSource = _student.Photo.ToBitmapImage() ?? new BitmapImage(defaultUserPhotoUri);
            TxblFullName.Text = _student.FullName;
            TxblMatchedToSimsBy.Text = _student.GetNormalizeMatchedByText();

            // hidden values for testing
            TxblHiddenSimsPersonId.Text = _simsStudentId.ToString();
            TxblHiddenSimsApplicationId.Text = matchingPerson == null ? string.Empty : matchingPerson.SimsApplicationId.ToString();
            TxblHiddenApplicationReferenceNumber.Text = matchingPerson == null ? string.Empty : matchingPerson.ApplicationReferenceNumber;
            TxblHiddenUniquePupilNumber.Text = student.UPN;
            TxblHiddenAdmissionNumber.Text = student.AdmissionNumberAttribute?.Value;

            // groups
            LsbSimsApplicantGroups.ItemsSource = _student.GetSimsApplicantGroups();

            // text boxes
            TxtLegalForename.Text = _student.LegalForename.EscapeBlank();
            TxtMiddleName.Text = _student.MiddleName.EscapeBlank();
            TxtLegalSurname.Text = _student.LegalSurname.EscapeBlank();
            TxtPreferredSurname.Text = _student.PreferredSurname.EscapeBlank();
            TxtPreferredForename.Text = _student.PreferredForename.EscapeBlank();
            TxtDateOfBirth.Text = _student.Birthday.ToSimsFormattedDate();
            TxtAge.Text = student.Age.EscapeBlank();
            TxtGender.Text = _student.Gender.EscapeBlank();
            // Fields come from two sources: _student, the app model, and student, the SIMS entity.
            // When the SIMS object is null, the whole chain is null and a single space is shown
            // instead.
            TxtRegistrationGroup.Text = student.RegGroup?.Description.EscapeBlank() ?? " ";
            TxtHouse.Text = _student.HouseGroup.EscapeBlank();
            TxtYearGroup.Text = student.YearGroup?.Description.EscapeBlank() ?? " ";
            TxtYearTaughtIn.Text = student.NationalCurriculumYear?.Description.EscapeBlank() ?? " ";
            TxtEnrolmentStatus.Text = student.DFESEnrolmentStatus?.Description.EscapeBlank() ?? " ";
            TxtBoarderStatus.Text = _student.BoarderStatus.EscapeBlank();
            TxtAdmissionDate.Text = student.DateOfAdmission.ToSimsFormattedDate();
            TxtAdmissionNumber.Text = student.AdmissionNumberAttribute?.Value.EscapeBlank() ?? " ";
                    TxtFormerUpn.Text = student.FormerUPNAttribute?.Value.EscapeBlank() ?? " ";
                    TxtAttendanceMode.Text = student.AttendanceMode?.Description.EscapeBlank() ?? " ";
                    TxtUpn.Text = student.UPN?.EscapeBlank() ?? " ";
                    TxtLocalUpn.Text = student.LocalUPNAttribute?.Value.EscapeBlank() ?? " ";
                    TxtUln.Text = _student.UniqueLearnerNumber.EscapeBlank();
                    TxtUci.Text = student.ExamCandidate?.UniqueCandidateIdentifier.EscapeBlank() ?? " ";
                    TxtExamNumber.Text = student.ExamCandidate?.ExamNumber.EscapeBlank() ?? " ";
            // The address lines are joined with newlines. Trim removes leading and trailing
            // whitespace, including blank lines at either end.
            TxtAddress.Text = string.Join(Environment.NewLine, _student.MultiLineAddress()).Trim();

            // List boxes
            LsbTelephones.ItemsSource = _student.Telephones;
            LsbEmails.ItemsSource = _student.Emails;
            LsbContacts.ItemsSource = _student.Parents;
            TxtParentalSalutation.Text = student.Salutation.EscapeBlank();
            TxtParentalAddressee.Text = student.Addressee.EscapeBlank();
            TxtMailingPoint.Text = student.MailingPoint.ToYesNo();
            LsbFamilyLinks.ItemsSource = _student.FamilyLinks;
            LsbMealPatterns.ItemsSource = _student.MealPatterns;
            LsbFreeMeals.ItemsSource = _student.FreeMeals;
            TxtFreeMealsReviewDate.Text = student.FSMReviewDateAttribute?.Value.ToSimsFormattedDate() ?? " ";

            // Same teardown order as the failure path. The flag is set only here, after every
            // control has been filled.
            GrdOverlay.Hide();
            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();
            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        #endregion

        #region Private methods => Managing timers

        private void InitTimers()
        {
            Log.Event("Initializing timers");
            // Background priority lets rendering and input run before the tick. The one-second
            // interval lets the dialog appear with its overlay before loading begins.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Event handlers => Form control events

        /// <summary>
        /// Main constructor of <see cref="ViewSimsStudentDetailsDialog"/>
        /// </summary>
        /// <param name="simsStudentId"></param>
        /// <param name="simsApplications"></param>
        /// <param name="matchedToSimsByValue"></param>
        public ViewSimsStudentDetailsDialog(int simsStudentId, List<SimsMatchingPerson> simsApplications, string matchedToSimsByValue = "")
        {
            InitializeComponent();

            Log.Event("Initialized");
            _simsStudentId = simsStudentId;
            _matchedToSimsByValue = matchedToSimsByValue;
            _simsApplications = simsApplications;
            // The matched-by panel is visible only when a non-blank matched-by value was passed
            // in.
            SpnMatchToSimsBy.Visibility = _matchedToSimsByValue.IsNotNullOrWhiteSpace().ToVisibility(false);
        }

        private void ViewSimsStudentDetailsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Prevents a repeated Loaded event from showing the overlay and starting another timer
            // once the data is shown.
            if (_isDataLoaded) return;
            Log.Event("Loaded");
            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void ViewSimsStudentDetailsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            // Stops snackbar tracking for this dialog's snackbar when it leaves the visual tree.
            SnackbarHelpers.Untrack(SnbViewSimsStudentDetails);
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            Close();
        }

        private void LoadingTimer_OnTick(object? sender, EventArgs e)
        {
            try
            {
                // Stopping and clearing the timer makes this tick the only one. If stopping
                // throws, a new timer is started. LoadData below runs after this block either way.
                _loadingTimer.Stop();
                _loadingTimer = null!;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, Shared.SharedEnums.LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// Scrolls to the selected group by summing the heights and top margins of the section
        /// Borders that come before it in GetSimsApplicantGroups order. A Border matches a group
        /// when its Tag equals the group name, ignoring case. Groups without a Border add nothing.
        /// Example: two earlier sections of height 200 and 150, each with a top margin of 10, give
        /// 370, plus 32 gives 402. When the first group is chosen, the offset stays 0 and the view
        /// scrolls to the top.
        /// </summary>
        private void LsbSimsApplicantGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (LsbSimsApplicantGroups.SelectedItem is not SimsPersonGroup selectedGroup) return;

                var allGroups = _student.GetSimsApplicantGroups();
                var availableGroups = ScvSimsDetails.ChildrenOfType<Border>()
                    .Where(b => b.Tag != null && allGroups.Any(g => g.Name.ToLower() == b.Tag.ToString().ToLower())).ToList();

                // Nullable only in its type; it starts at 0 and is never assigned null.
                double? offset = 0;

                // With no tagged sections in the viewer there is nothing to scroll to.
                if (availableGroups.IsEmpty())
                    return;

                foreach (var simsApplicantGroup in allGroups)
                {
                    if (simsApplicantGroup.Index == selectedGroup.Index)
                    {
                        // The extra 32 is added only when at least one section precedes the
                        // selected one.
                        offset += offset == 0 ? 0 : 32;
                        ScvSimsDetails.ScrollToVerticalOffset(offset.Value);
                        break;
                    }

                    var foundBorder = availableGroups.FirstOrDefault(g =>
                        g.Tag.ToString().ToLower() == simsApplicantGroup.Name.ToLower());

                    if (foundBorder == null) continue;

                    offset += foundBorder.ActualHeight + foundBorder.Margin.Top;
                }
            }
            catch (Exception ex)
            {
                // Any failure while scrolling, including one during the lookup, is logged and the
                // scroll position is left unchanged.
                Log.Event("Cannot scroll into selected group", ex, Shared.SharedEnums.LogLevel.Error);
            }
        }

        #endregion
    }
}
