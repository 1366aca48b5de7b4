/*
 * Shows the details of one SIMS admissions application, opened by its application ID, in a dialog.
 * The constructor stores the ID and the matched-by text. The Loaded handler shows a loading
 * indicator and starts a one-shot timer, and the timer's tick calls LoadData. LoadData builds a
 * Student model on the thread pool through ExportApplicationProcess, then fills the dialog's
 * fields and lists back on the UI thread, or shows an error panel if nothing could be loaded.
 * Picking an applicant group in the list scrolls the details view to that group's section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Export;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Views.Dialogs
{
    public partial class ViewSimsApplicationDetailsDialog : BaseDialog
    {
        /// <summary>
        /// Assigned inside the Task.Run lambda and read afterwards on the UI thread. It stays null
        /// until the background work reaches GenerateStudentData, and the selection handler reads
        /// it as well.
        /// </summary>
        private Student _student;
        private readonly int _simsApplicationId;
        /// <summary>
        /// Set only at the end of a successful load. After a failure it stays false, so a later
        /// Loaded event starts the load again.
        /// </summary>
        private bool _isDataLoaded;
        private readonly string _matchedToSimsByValue;
        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// Because of the await, the background part runs on the thread pool and the rest resumes
        /// on the dispatcher thread. Every control assignment below therefore happens on the UI
        /// thread.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            MaintainApplication maintainApplication = null;
            try
            {
                // maintainApplication is captured by the lambda, so its value is visible once the
                // await completes.
                await Task.Run(() =>
                {
                    ExportApplicationProcess exportApplicationProcess = new ExportApplicationProcess();
                    // Flattens the sync fields from every group GetExportSyncGroups(true) returns,
                    // then adds the family relative field to the same list passed to
                    // GenerateStudentData.
                    List<Common.Helpers.SyncFieldsHelpers.SyncField> exportSyncFields = Common.Helpers.SyncFieldsHelpers.GetExportSyncGroups(true).SelectMany(g => g.SyncFields).ToList();
                    exportSyncFields.Add(new Common.Helpers.SyncFieldsHelpers.SyncField { Code = Common.Helpers.SyncFieldsHelpers.Field.RelativeFamily, Description = "Family Links" });
                    // The wrapper carries only the application ID; the student data comes back
                    // from the export process.
                    ExportableApplication application = new ExportableApplication(new SIMS.Entities.Admissions.Application()) { ID = _simsApplicationId };
                    _student = exportApplicationProcess.GenerateStudentData(application, exportSyncFields, null);
                    _student.MatchedToSimsBy = _matchedToSimsByValue;
                    maintainApplication = exportApplicationProcess.GetMaintainApplication();
                });
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot load SIMS Application from ID: {_simsApplicationId}", ex, SharedEnums.LogLevel.Error);
                // Both failure routes, an exception or a process that gives no
                // DetailedApplication, end at the null check below.
                maintainApplication = null;
            }

            DetailedApplication processedApplication = maintainApplication?.DetailedApplication;
            if (processedApplication == null)
            {
                Log.Event($"Cannot load SIMS Application details from ID: {_simsApplicationId}", SharedEnums.LogLevel.Error);
                // Uses the same hide sequence as a successful load but then shows GrdError instead
                // of the fields. _isDataLoaded is not set on this path.
                GrdOverlay.Hide();
                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();
                GrdError.Show();
                return;
            }

            //Get contact telephone & email
            try
            {
                // An exception here, for example when Parents is null, is logged and the rest of
                // the dialog still fills. Parents handled before the failure keep their values.
                foreach (Parent parent in _student.Parents)
                {
                    parent.Telephone = parent.SimsContact?.Phones?.GetMainPhone()?.Number;
                    parent.TelephoneLocation = parent.SimsContact?.Phones?.GetMainPhone()?.Location?.Code;
                    parent.Email = parent.SimsContact?.Emails?.GetPrimaryEMail()?.Address;
                    parent.EmailLocation = parent.SimsContact?.Emails?.GetPrimaryEMail()?.Location?.Code;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get Contact telephone & email data", ex, SharedEnums.LogLevel.Error);
            }

            Uri defaultPhotoUri = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
            // Uses the bundled default image when the photo cannot be turned into a bitmap.
            ImgPhoto.ImageSource = _student.Photo.ToBitmapImage() ?? new BitmapImage(defaultPhotoUri);
            TxblFullName.Text = _student.FullName;
            TxblMatchedToSimsBy.Text = _student.GetNormalizeMatchedByText();
            // These hidden text blocks hold the person, application, reference, UPN and admission
            // identifiers alongside the visible fields.
            TxblHiddenSimsPersonId.Text = processedApplication.PersonID.ToString();
            TxblHiddenSimsApplicationId.Text = _simsApplicationId.ToString();
            TxblHiddenApplicationReferenceNumber.Text = processedApplication.ApplicationReferenceNumber;
            TxblHiddenUniquePupilNumber.Text = processedApplication.UniquePupilNo;
            TxblHiddenAdmissionNumber.Text = processedApplication.AdmissionNumberAttribute?.Value;
            LsbSimsApplicantGroups.ItemsSource = _student.GetSimsApplicantGroups();
            TxtLegalForename.Text = _student.LegalForename.EscapeBlank();
            TxtMiddleName.Text = _student.MiddleName.EscapeBlank();
            TxtLegalSurname.Text = _student.LegalSurname.EscapeBlank();
            TxtPreferredSurname.Text = _student.PreferredSurname.EscapeBlank();
            TxtPreferredForename.Text = _student.PreferredForename.EscapeBlank();
            TxtDateOfBirth.Text = _student.Birthday.ToSimsFormattedDate();
            TxtAge.Text = processedApplication.Age.EscapeBlank();
            TxtGender.Text = _student.Gender.EscapeBlank();
            TxtApplicationStatus.Text = processedApplication.Status.Description.EscapeBlank();
            TxtApplicationReferenceNumber.Text = _student.ApplicationReferenceNumber.EscapeBlank();
            // When the group itself is null, the ?. yields null and the field shows a single space
            // instead.
            TxtIntakeGroup.Text = processedApplication.AppliedIntakeGroup?.Name.EscapeBlank() ?? " ";
            TxtAdmissionGroup.Text = processedApplication.AppliedAdmissionGroup?.Name.EscapeBlank() ?? " ";
            TxtYearGroup.Text = processedApplication.YearGroup?.Description.EscapeBlank() ?? " ";
            TxtYearTaughtIn.Text = processedApplication.YearTaughtIn?.Description.EscapeBlank() ?? " ";
            TxtRegistrationGroup.Text = processedApplication.RegistrationGroup?.Description.EscapeBlank() ?? " ";
            TxtHouse.Text = _student.HouseGroup.EscapeBlank();
            TxtDateOfAdmission.Text = processedApplication.AdmissionDate.ToSimsFormattedDate();
            TxtAgeOnEntry.Text = maintainApplication.CalculateAgeOnEntry().EscapeBlank();
            TxtAdmissionNumber.Text = processedApplication.AdmissionNumberAttribute?.Value.EscapeBlank() ?? " ";
            TxtBoarderStatus.Text = _student.BoarderStatus.EscapeBlank();
            TxtUln.Text = _student.UniqueLearnerNumber.EscapeBlank();
            // Joins the address lines with newlines, and Trim drops whitespace at both ends. For
            // lines "1 High St", "Town", "" the result is "1 High St\nTown" with no trailing
            // newline.
            TxtAddress.Text = string.Join(Environment.NewLine, _student.MultiLineAddress()).Trim();
            LsbTelephones.ItemsSource = _student.Telephones;
            LsbEmails.ItemsSource = _student.Emails;
            LsbContacts.ItemsSource = _student.Parents;
            TxtParentalSalutation.Text = processedApplication.Salutation;
            TxtParentalAddressee.Text = processedApplication.Addressee;
            TxtMailingPoint.Text = processedApplication.IsMailingPoint.ToYesNo();
            LsbFamilyLinks.ItemsSource = _student.FamilyLinks;
            TxtMondayMealType.Text = processedApplication.MondayMealType?.Description.EscapeBlank() ?? " ";
            TxtTuesdayMealType.Text = processedApplication.TuesdayMealType?.Description.EscapeBlank() ?? " ";
            TxtWednesdayMealType.Text = processedApplication.WednesdayMealType?.Description.EscapeBlank() ?? " ";
            TxtThursdayMealType.Text = processedApplication.ThursdayMealType?.Description.EscapeBlank() ?? " ";
            TxtFridayMealType.Text = processedApplication.FridayMealType?.Description.EscapeBlank() ?? " ";
            LsbFreeMeals.ItemsSource = _student.FreeMeals;
            TxtFreeMealsReviewDate.Text = processedApplication.FSMReviewDate.ToSimsFormattedDate();

            // The overlay is hidden first, then a pause, then the loading indicator. Only after
            // that is the load marked as done.
            GrdOverlay.Hide();
            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();
            _isDataLoaded = true;

            Log.Event("Loaded data");
        }

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread at Background priority. The one-second
        /// interval lets the dialog appear with its loading indicator before LoadData starts.
        /// </summary>
        private void InitTimers()
        {
            // INFO: Method call delay
            Log.Event("Initializing timers");
            // Delay loading
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds(),
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// An empty or whitespace matchedToSimsByValue, the default, collapses the matched-by
        /// panel.
        /// </summary>
        public ViewSimsApplicationDetailsDialog(int simsApplicationId, string matchedToSimsByValue = "")
        {
            InitializeComponent();
            Log.Event("Initialized");
            _simsApplicationId = simsApplicationId;
            _matchedToSimsByValue = matchedToSimsByValue;
            SpnMatchToSimsBy.Visibility = _matchedToSimsByValue.IsNotNullOrWhiteSpace().ToVisibility();
        }

        private void ViewSimsApplicationDetailsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Stops a repeated Loaded event from loading and populating the dialog a second time.
            if (_isDataLoaded) return;

            Log.Event("Loaded");
            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void ViewSimsApplicationDetailsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            // Releases the dialog's snackbar from SnackbarHelpers when the dialog leaves the
            // visual tree.
            SnackbarHelpers.Untrack(SnbViewSimsApplicationDetails);
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            Close();
        }

        /// <summary>
        /// The timer fires once: it is stopped and dropped on its first tick, and then LoadData
        /// runs. If stopping it throws, a fresh timer is started before the load goes ahead.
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
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        /// <summary>
        /// Finds the section for each group by a Border whose Tag matches the group's Name,
        /// ignoring case. It then walks the groups in list order, adding each border's height and
        /// top margin until it reaches the selected Index. With borders A (200 high, margin 10) and
        /// B (150 high, margin 10), selecting the third group gives 210 + 160 + 32 = 402, while
        /// selecting the first scrolls to 0. The sum is only right while the sections sit in the
        /// same order as the list.
        /// </summary>
        private void LsbSimsApplicantGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!(LsbSimsApplicantGroups.SelectedItem is SimsPersonGroup selectedGroup)) return;

                List<SimsPersonGroup> allGroups = _student.GetSimsApplicantGroups();
                List<Border> allBorders = ScvSimsDetails.ChildrenOfType<Border>()
                                                        .Where(b => b.Tag != null && allGroups.Any(g => g.Name.ToLower() == b.Tag.ToString().ToLower())).ToList();
                double? scrollOffset = 0;
                // With no tagged group borders there is nothing to measure, so no scroll happens.
                if(allBorders.IsEmpty()) return;
                
                foreach (SimsPersonGroup simsApplicantGroup in allGroups)
                {
                    if (simsApplicantGroup.Index == selectedGroup.Index)
                    {
                        scrollOffset = scrollOffset == 0 ? 0 : scrollOffset + 32;
                        ScvSimsDetails.ScrollToVerticalOffset(scrollOffset.Value);
                        return;
                    }
                    Border targetGroupBorder = allBorders.FirstOrDefault(g => g.Tag.ToString().ToLower() == simsApplicantGroup.Name.ToLower());
                    // A group with no matching border adds nothing to the offset.
                    if (targetGroupBorder != null) scrollOffset += targetGroupBorder.ActualHeight + targetGroupBorder.Margin.Top;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot scroll into selected group", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
