/*
 * Holds the state and event handlers for a page that imports applications. The page has several
 * Telerik grids: applicants, auto-matched students, new applications, existing applications and
 * existing students. The grid handlers share helpers that refresh the total and selected counters,
 * the not-found overlay and the search box. Selection handlers read each grid's persistent
 * selection and push the results into ImportApplicationsViewModel, as matching options and chart
 * summaries, and they also set the Next button. LoadStudentsMatching fills the side-by-side
 * matching panel for the entry in ManualMatchingStudents at _currentMatchingStudentIndex,
 * comparing the GalroLin student with its SIMS best match and any manual match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Extensions = GalroLin.Helpers.Extensions;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using RadioButton = System.Windows.Controls.RadioButton;
using Point = System.Windows.Point;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using GalroLin.Models.Sims;
using GalroLin.Views.Windows;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using StudentsMatchingOptions = GalroLin.Helpers.Enums.StudentsMatchingOptions;
using TabControl = System.Windows.Controls.TabControl;
using TextBlock = System.Windows.Controls.TextBlock;
using TreeView = System.Windows.Controls.TreeView;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage
    {
        #region Properties

        private bool _needReloadContacts = true;

        private bool _needReloadAddresses = true;

        /// <summary>
        /// Replaced as a whole on each applicant-grid selection change, ordered with the most
        /// recently updated students first; it is not modified in place.
        /// </summary>
        private ObservableCollection<Student> _selectedStudents = new ObservableCollection<Student>();

        private List<Student> _selectedStudentsWithContactData = new List<Student>();

        private List<Student> _importStudents = new List<Student>();

        /// <summary>
        /// The three "selected" sync-field lists cover new applications, existing applications and
        /// existing students, and each has a matching "_old" list declared below.
        /// </summary>
        private List<SyncFieldsHelpers.SyncField> _selectedNewApplicationSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        private List<SyncFieldsHelpers.SyncField> _selectedExistingApplicationSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        private List<SyncFieldsHelpers.SyncField> _selectedExistingStudentSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        private List<SyncFieldsHelpers.SyncField> _oldSelectedNewApplicationSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        private List<SyncFieldsHelpers.SyncField> _oldSelectedExistingApplicationSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        private List<SyncFieldsHelpers.SyncField> _oldSelectedExistingStudentSyncFields =
            new List<SyncFieldsHelpers.SyncField>();

        #endregion

        #region Ctors

        /// <summary>
        /// InitializeComponent must run before anything else so that the XAML-named controls used
        /// by the handlers exist.
        /// </summary>
        public ImportApplicationsPage()
        {
            InitializeComponent();

            Log.Event("Initialized");
        }

        #endregion

        #region Events

        /// <summary>
        /// WPF raises Loaded each time the page re-enters the visual tree, so the _isDataLoaded
        /// guard stops timers from being initialised again once data has been loaded.
        /// </summary>
        protected void ImportStudentsPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            InitTimers();
        }

        /// <summary>
        /// Stops tracking this page's snackbar when the page leaves the tree; Loaded does not start
        /// tracking it again here.
        /// </summary>
        protected void ImportApplicationsPage_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");
            
            SnackbarHelpers.Untrack(SnbImportApplications);
        }

        protected void ImportApplicationsPage_OnGotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Delegates to a shared extension so that every grid wired to this handler offers the same
        /// filter operators.
        /// </summary>
        protected void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            e.OnFilterOperatorsLoading();
        }

        protected void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltering(e);
        }

        /// <summary>
        /// Items reflects the filtered view, so the total counter shows the number of rows still
        /// visible after filtering, not the size of the source.
        /// </summary>
        protected void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltered();
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateNotFoundOverlay(gridView);
        }

        protected void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            UpdateNotFoundOverlay(gridView);
        }

        /// <summary>
        /// Only the "A+ Groups" column is customised, because one cell can hold several groups
        /// separated by newlines; every other column keeps the grid's default distinct values.
        /// </summary>
        protected void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            if (e.Column.UniqueName != "A+ Groups")
            {
                return;
            }

            // Non-string values are dropped, and each whole value is trimmed and de-duplicated
            // before it is split. Example: " Art " and "Art\r\nMusic" become "Art" and
            // "Art\r\nMusic", then split into "Art", "Art", "Music", and the final Distinct leaves
            // "Art" and "Music". The pieces themselves are not trimmed.
            var items = gridView.GetDistinctValues(e.Column, false).OfType<String>()
                .Select(g => g.Trim())
                .Distinct()
                .SelectMany(g =>
                    g.Split(new string[] { Environment.NewLine }, System.StringSplitOptions.None).ToList()).Distinct();

            e.ItemsSource = items;
        }

        protected void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }
            
            Log.Event("GridView Students is OnDataLoaded");

            // After a load, the total shows the row count and the selected counter is cleared to
            // an empty string rather than "0".
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView, "");
        }

        /// <summary>
        /// IsVisibleChanged fires both when the grid is shown and when it is hidden, so LoadExtraUI
        /// runs in both cases with this placeholder text.
        /// </summary>
        protected async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await LoadExtraUI(gridView, "Search applicants");
        }

        /// <summary>
        /// Every cancel path sets e.Cancel before the first await. Once the handler awaits, control
        /// has already returned to the grid, so anything after that point cannot cancel the change.
        /// </summary>
        protected async void GrdvStudents_OnSelectionChanging(object sender, SelectionChangingEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            // A hyperlink click inside a row must not also change the selection, so the change is
            // cancelled outright.
            if (_isHyperlinkClicking)
            {
                e.Cancel = true;
                e.Handled = true;
                return;
            }
            
            // Until students have been categorised, a selection change costs nothing and is
            // allowed without asking.
            if (!_isStudentsCategorized)
            {
                return;
            }

            // Selection changes raised while the persist-selection behaviour is filtering are not
            // user actions, so they skip the confirmation.
            if (GridViewPersistSelectionBehavior.IsFiltering(gridView))
            {
                return;
            }

            Log.Event("GridView Students is OnSelectionChanging");

            var confirmDialog = new ConfirmDialog(
                "Would you like to change your selected students?",
                "Confirm",
                "Confirm");
            confirmDialog.ShowModal();

            // If the dialog is declined, the old selection is kept.
            if (!confirmDialog.GetResult().ToBoolean())
            {
                e.Cancel = true;
                e.Handled = true;
                return;
            }

            // The loading overlay is shown and a 300 ms pause follows it, before the reset and
            // again after it.
            App.MainWindow.OvcLoading.ShowLoading("Updating the selected applicants data");
            await 300.Milliseconds().Sleep();

            // The delegate is dispatched back to the UI thread, so ResetPageStatus and enabling
            // Next run on the UI thread while the handler awaits.
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    ResetPageStatus();
                    BtnNext.Enable();
                });
            });
            await 300.Milliseconds().Sleep();

            App.MainWindow.OvcLoading.HideLoading();
        }

        protected async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            // The handler pauses 100 ms before it reads PersistentSelectedItems.
            await 100.Milliseconds().Sleep();

            _selectedStudents = gridView.PersistentSelectedItems()
                .Select(s => (Student)s)
                .OrderByDescending(s => s.UpdatedAt).ToObservableCollection();

            UpdateAllFieldsUI(BdrAllStudents, gridView.IsSelectAll());
            UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());
            // Next is enabled only when at least one applicant is selected across filters.
            BtnNext.IsEnabled = gridView.PersistentSelectedItems().Any();
        }

        protected void GrdvSmAutoMatchStudents_OnDataLoaded(object sender, EventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            Log.Event("GridView SmAutoMatchStudents is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView, "");
        }

        protected async void GrdvSmAutoMatchStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await LoadExtraUI(gridView, "Search applicants");
        }

        protected void GrdvNewApplications_OnDataLoaded(object sender, EventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            Log.Event("GridView NewApplications is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView, "");
        }

        protected async void GrdvNewApplications_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await LoadExtraUI(gridView, "Search new applications");
        }

        protected async void GrdvNewApplications_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await 100.Milliseconds().Sleep();

            // Clears the animated flag so the new-applications summary is treated as not yet
            // animated after the selection changes.
            _isNewApplicationsAnimated = false;

            // Multiplying by 1f makes the count a float, so the percentages below use float
            // division instead of integer division.
            var newStudentsCount = ImportApplicationsViewModel.NewApplications.Count * 1f;

            var selectedStudents = gridView.PersistentSelectedItems().Cast<Student>().ToList();

            UpdateAllFieldsUI(BdrAllNewApplications, gridView.IsSelectAll());
            UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());

            CheckReloadSteps(true, false);

            // The sync-fields option appears only when an intake group is chosen and at least one
            // new application is selected.
            RbtnNewApplicationSyncFields.Visibility =
                (CboIntakeGroups.SelectedIndex >= 0 && selectedStudents.Any()).ToVisibility();

            // Keeps the manual-matching choices in step with this grid: a selected new application
            // becomes CreateNewApplication and an unselected one SkipApplication. Entries are
            // paired by GalroLinId, and only the first match is updated.
            foreach (var newApplication in ImportApplicationsViewModel.NewApplications)
            {
                // The match uses GalroLinId. Contains below compares Student objects, so an
                // application counts as selected only if that same item is in the grid's
                // persistent selection.
                var manualMatchingPerson = ImportApplicationsViewModel.ManualMatchingStudents.FirstOrDefault(s => s.GalroLinStudent.GalroLinId == newApplication.GalroLinId);

                if (manualMatchingPerson != null)
                {
                    manualMatchingPerson.StudentsMatchingOption = selectedStudents.Contains(newApplication)
                        ? StudentsMatchingOptions.NewApplication
                        : StudentsMatchingOptions.Skip;
                }
            }

            // Example: 8 new applications with 3 selected gives Create 3 (37.5%) and Skip 5
            // (62.5%). If NewApplications is empty, both percentages are NaN, because float
            // division by zero does not throw.
            ImportApplicationsViewModel.NewApplicationsSummary = new ObservableCollection<ChartItem>()
            {
                new ChartItem()
                {
                    Label = "Create new application".Pluralize(), 
                    Value = selectedStudents.Count,
                    Percentage = selectedStudents.Count / newStudentsCount * 100f, 
                    Color = SharedConstants.COLOR_CHART_PURPLE 
                },
                new ChartItem()
                {
                    Label = "Skip application".Pluralize(), 
                    Value = newStudentsCount - selectedStudents.Count, 
                    Percentage = (newStudentsCount - selectedStudents.Count) / newStudentsCount * 100f, 
                    Color = SharedConstants.COLOR_CHART_GRAY 
                },
            };
        }

        protected void GrdvExistingApplications_OnDataLoaded(object sender, EventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            Log.Event("GridView ExistingApplications is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView, "");
        }

        protected async void GrdvExistingApplications_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await LoadExtraUI(gridView, "Search existing applications");
        }

        protected async void GrdvExistingApplications_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await 100.Milliseconds().Sleep();

            // Clears the animated flag so the existing-applications summary is treated as not yet
            // animated after the selection changes.
            _isExistingApplicationsAnimated = false;

            var existingStudentsCount = ImportApplicationsViewModel.ExistingApplications.Count * 1f;

            var selectedStudents = gridView.PersistentSelectedItems().Cast<Student>().ToList();

            UpdateAllFieldsUI(BdrAllExistingApplications, gridView.IsSelectAll());
            UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());

            CheckReloadSteps(true, false);

            // Unlike the new-applications grid, this option depends only on having a selection,
            // not on an intake group.
            RbtnExistingApplicationSyncFields.Visibility = selectedStudents.Any().ToVisibility();

            // Percentages use float division by the full existing count. Example: 10 existing with
            // 4 selected gives Update 40% and Skip 60%.
            ImportApplicationsViewModel.ExistingApplicationsSummary =
                new ObservableCollection<ChartItem>()
                {
                    new ChartItem()
                    {
                        Label = "Update application".Pluralize(), 
                        Value = selectedStudents.Count,
                        Percentage = selectedStudents.Count / existingStudentsCount * 100f, 
                        Color = SharedConstants.COLOR_CHART_BROWN
                    },
                    new ChartItem()
                    {
                        Label = "Skip application".Pluralize(), 
                        Value = existingStudentsCount - selectedStudents.Count, 
                        Percentage = (existingStudentsCount - selectedStudents.Count) / existingStudentsCount * 100f, 
                        Color = SharedConstants.COLOR_CHART_GRAY
                    },
                };
        }

        protected void GrdvExistingStudents_OnDataLoaded(object sender, EventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            Log.Event("GridView ExistingStudents is OnDataLoaded");

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateSelectedContent(gridView, "");
        }

        protected async void GrdvExistingStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            await LoadExtraUI(gridView, "Search existing students");
        }

        /// <summary>
        /// The matching panel needs a valid position in ManualMatchingStudents, so a negative index
        /// or an empty list leaves the panel as it was.
        /// </summary>
        private void LoadStudentsMatching()
        {
            if (_currentMatchingStudentIndex < 0 || ImportApplicationsViewModel.ManualMatchingStudents.IsEmpty())
            {
                return;
            }

            var student = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];
            
            Log.Event($"Load student data '{student.GalroLinStudent.FullName}' with option {student.StudentsMatchingOption}");

            // The option radio buttons are set before the fields are filled, so the panel reflects
            // this entry's saved choice.
            UpdateStudentsMatchingSelection(student.StudentsMatchingOption);

            #region GalroLin Student

            TxblSmGalroLinStudentEmail.Text = student.GalroLinStudent.Email;
            TxblSmGalroLinStudentTelephone.Text = student.GalroLinStudent.Telephone;
            TxblSmGalroLinStudentAddress.Text = student.GalroLinStudent.Address;
            // All GalroLin parents are listed one per line, with names and relationships in two
            // parallel text blocks that line up row by row.
            TxblSmGalroLinStudentAssociatedPersonFullNames.Text = string.Join(
               Environment.NewLine,
               student.GalroLinStudent.Parents.Select(p => p.FullName)).Trim();
            TxblSmGalroLinStudentAssociatedPersonRelationships.Text = string.Join(
               Environment.NewLine,
               student.GalroLinStudent.Parents.Select(p => p.Relationship)).Trim();
            TxblSmGalroLinStudentArn.Text = student.GalroLinStudent.ApplicationReferenceNumber;
            TxblSmGalroLinStudentAppStatus.Text = student.GalroLinStudent.AdmissionsStatus;
            TxblSmGalroLinStudentOfferStatus.Text = student.GalroLinStudent.OfferStatus;
            TxblSmGalroLinStudentEnrollmentStatus.Text = student.GalroLinStudent.EnrollmentStatus;
            TxblSmGalroLinStudentImportedOn.Text = GetImportedOnText(student.GalroLinStudent.ImportedOn);
            TxblSmGalroLinStudentGroups.Text = student.GalroLinStudent.GroupData;

            // Progress counts confirmed entries across the whole list, not just up to the current
            // index. Example: 3 of 8 confirmed shows " 3/8" and "37.50%" with the accent bar
            // colour, while 8 of 8 shows 100% in green.
            var confirmedStudents = ImportApplicationsViewModel.ManualMatchingStudents.Count(s => s.IsConfirmed);
            var allStudents =
                ImportApplicationsViewModel.ManualMatchingStudents.Count == 0
                    ? 1
                    : ImportApplicationsViewModel.ManualMatchingStudents.Count;
            TxblSmCurrentProgress.Text = $" {confirmedStudents}/{allStudents}";
            TxblSmCurrentPercentage.Text = $"{(confirmedStudents * 1f / allStudents * 100f):N2}%";
            PgbSmPercentage.Value = confirmedStudents * 1f / allStudents * 100f;
            PgbSmPercentage.Foreground = PgbSmPercentage.Value < 100 ? SharedConstants.COLOR_ACCENT : SharedConstants.COLOR_GREEN;

            // An empty or whitespace image URL falls back to the bundled default avatar pack URI;
            // RelativeOrAbsolute accepts both forms.
            var imageUrl = student.GalroLinStudent.ImageUrl.IsNullOrWhiteSpace()
                       ? "pack://application:,,,/Assets/Images/DefaultUser.png"
                       : student.GalroLinStudent.ImageUrl;
            ImgSmGalroLinStudent.ImageSource = new BitmapImage(new Uri(imageUrl, UriKind.RelativeOrAbsolute));
            TxblSmGalroLinStudentIndex.Text = $"{student.Index}. ";
            TxblSmGalroLinStudentFullName.Text = student.GalroLinStudent.FullName;
            TxblSmGalroLinStudentBirthday.Text = student.GalroLinStudent.Birthday.FormatDate();
            IcoSmGalroLinStudentGender.UpdateGenderIcon(student.GalroLinStudent.Gender);

            #endregion

            #region Sims Matched Student

            // The heading names a SIMS "student" or "application" depending on whether the best
            // match is an internal student.
            TxblSmBestMatchTitle.Text = "Match to this SIMS " + (student.IsInternalStudent ? "student" : "application");
            TxblSmBestMatchFullName.Text = student.FullName;
            TxblSmBestMatchBirthday.Text = student.Birthday.FormatDate();
            IcoSmBestMatchGender.UpdateGenderIcon(student.Gender);
            TxblSmBestMatchEmail.Text = student.Email;
            TxblSmBestMatchTelephone.Text = student.Telephone;
            TxblSmBestMatchAddress.Text = student.Address;
            // The SIMS side lists at most four associated people, while the GalroLin side lists
            // every parent.
            TxblSmBestMatchAssociatedPersonFullNames.Text = string.Join(
               Environment.NewLine,
               student.SimsAssociatedPeople.Select(p => p.AssociatedPersonFullName).Take(4)).Trim();
            TxblSmBestMatchAssociatedPersonRelationships.Text = string.Join(
               Environment.NewLine,
               student.SimsAssociatedPeople.Select(p => p.Relationship).Take(4)).Trim();

            #endregion

            #region Manual Matching

            // An entry with a manual SIMS match has it shown; otherwise the manual-match area is
            // reset so values from the previous entry do not carry over.
            if (student.ManualMatchSimsPerson != null)
            {
                LoadManualMatch(student);
            }
            else
            {
                ResetManualMatch();
            }

            #endregion

            // Previous is disabled on the first entry; Confirm is always enabled once an entry is
            // loaded.
            BtnSmPrevious.IsEnabled = _currentMatchingStudentIndex > 0;
            BtnSmConfirm.Enable();

            // In auto-match mode, Next is always available. In manual mode, it unlocks only when
            // every entry is confirmed, and a tooltip explains why it is disabled.
            if (RbtnSmAutoMatch.IsChecked.ToBoolean())
            {
                BtnNext.Enable();
                BtnNext.ToolTip = null;
            }
            else
            {
                BtnNext.IsEnabled = ImportApplicationsViewModel.ManualMatchingStudents.All(s => s.IsConfirmed);
                BtnNext.ToolTip = BtnNext.IsEnabled ? null : "First, use the 'Confirm & Next' button above to finish the matching process";
            }
            
            UpdateStudentsMatchingConfirmButton(student.IsConfirmed);
        }

        /// <summary>
        /// MinValue and MaxValue are treated as markers: MinValue (or null) means never imported,
        /// and MaxValue means imported with no time shown. Any other value is formatted as
        /// day-month-year with 24-hour time.
        /// </summary>
        private string GetImportedOnText(DateTime? importedOn)
        {
            var defaultText = "Not yet imported";
            var importedText = "Has been imported";
           
            if (!importedOn.HasValue)
            {
                return defaultText;
            }

            var val = importedOn.Value;
            if (val == DateTime.MinValue)
            {
                return defaultText;
            }
            if (val == DateTime.MaxValue)
            {
                return importedText;
            }

            return $"{importedOn:dd-MM-yyyy HH:mm:ss}";
        }

        /// <summary>
        /// Returns false and shows a snackbar for a null or negative id; zero counts as valid. On
        /// success the details dialog is modal and the method returns true after it closes.
        /// </summary>
        private bool ViewSimsApplicationDetails(int? simsApplicationId, string matchedToSimsBy)
        {
            if (simsApplicationId == null || simsApplicationId < 0)
            {
                SnbImportApplications.ShowMessage("Unexpected error.");
                return false;
            }

            new ViewSimsApplicationDetailsDialog(simsApplicationId.Value, matchedToSimsBy).ShowModal();

            return true;
        }

        /// <summary>
        /// Same contract as ViewSimsApplicationDetails, but the student dialog also receives the
        /// view model's SIMS applications list.
        /// </summary>
        private bool ViewSimsStudentDetails(int? simsStudentId, string matchedToSimsBy)
        {
            if (simsStudentId == null || simsStudentId < 0)
            {
                SnbImportApplications.ShowMessage("Unexpected error.");
                return false;
            }
            new ViewSimsStudentDetailsDialog(simsStudentId.Value, ImportApplicationsViewModel.SimsApplications, matchedToSimsBy).ShowModal();

            return true;
        }

        #endregion
    }
}
