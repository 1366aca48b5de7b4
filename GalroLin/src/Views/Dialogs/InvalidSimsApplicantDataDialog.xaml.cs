/*
 * Lists the imported students and applications whose data was flagged invalid and steps the user
 * through confirming or correcting each one. When the dialog loads it shows a loading overlay and
 * starts a one-second timer; the first tick stops the timer and calls LoadData. LoadData builds
 * the view model on a worker thread, binds it, sets the progress counters and chooses which list
 * to show. The Confirm button works through unconfirmed students first, then unconfirmed
 * applications, opening an update dialog each time, and sets the result to true and closes once
 * none remain. The grid handlers keep the totals, the not-found overlay and the search watermark
 * in step, and the context-menu handlers share the right-clicked row between opening and closing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using static Common.Shared.SharedEnums;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;

namespace GalroLin.Views.Dialogs
{
    public partial class InvalidSimsApplicantDataDialog : BaseDialog
    {
        #region Constructors

        /// <summary>
        /// The import view model is stored here and used later, not now: LoadData passes it to the
        /// InvalidSimsApplicantDataViewModel constructor, and ViewSimsStudentDetails passes on its
        /// SimsApplications list. InitializeComponent must run before any named element is used.
        /// </summary>
        public InvalidSimsApplicantDataDialog(ImportApplicationsViewModel importApplicationsViewModel)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _importApplicationsViewModel = importApplicationsViewModel;
        }

        #endregion

        #region Variables

        /// <summary>
        /// A one-shot timer created in InitTimers; its tick handler stops it and sets it to null
        /// before calling LoadData.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Set to true only at the end of LoadData, so a later Loaded event does not show the
        /// spinner or start another load.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Stays null unless Confirm finds nothing left to confirm, and then becomes true; callers
        /// read it through GetResult after the modal closes.
        /// </summary>
        private bool? _dialogResult;
        private readonly ImportApplicationsViewModel _importApplicationsViewModel;
        /// <summary>
        /// Set in CmnStudents_OnOpening and read in CmnStudents_OnClosed, which restores the row's
        /// colour; it is null when the menu opened on something that is not a student row.
        /// </summary>
        private GridViewRow _rightClickedRow;
        /// <summary>
        /// Records which brush property was changed on the right-clicked row, so that closing the
        /// menu resets that same property.
        /// </summary>
        private bool _isRightClickedRowSelected;

        #endregion

        #region Properties

        /// <summary>
        /// Assigned on a worker thread in LoadData and null until then; the button handlers
        /// dereference it, so they rely on loading having finished.
        /// </summary>
        public InvalidSimsApplicantDataViewModel InvalidSimsApplicantDataViewModel;

        #endregion
        
        #region Methods

        /// <summary>
        /// Returns null when the dialog was closed any way other than Confirm, after every item had
        /// been confirmed.
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// The view model is built inside Task.Run, and the code after the await continues on the
        /// UI thread, so it can set DataContext and the text blocks. Both counters start as 0 out
        /// of each list's count, for example "0/4".
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            await Task.Run(() => InvalidSimsApplicantDataViewModel = new InvalidSimsApplicantDataViewModel(_importApplicationsViewModel));
            DataContext = InvalidSimsApplicantDataViewModel;
            TxblStudentProgress.Text = $"0/{InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count}";
            TxblApplicationProgress.Text = $"0/{InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count}";

            await ThreadHelpers.Sleep();

            // Students is checked first in every case, and the branches below then settle the tab.
            // With no invalid students, Applications is checked and the Students button is hidden.
            // With students but no applications, the Applications button is hidden. When both
            // lists are empty, the first branch applies.
            RbtnStudents.Check();

            if (InvalidSimsApplicantDataViewModel.InvalidSimsStudents.IsEmpty())
            {
                RbtnApplications.Check();
                RbtnStudents.Hide(false);
            }
            else if (InvalidSimsApplicantDataViewModel.InvalidSimsApplications.IsEmpty())
            {
                RbtnStudents.Check();
                RbtnApplications.Hide(false);
            }
            else
            {
                RbtnStudents.Check();
            }

            // The overlay and the spinner are removed only after a tab has been chosen, and the
            // loaded flag is then set.
            BdrOverlay.Hide(false);
            OvcLoading.HideLoading();
            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        /// <summary>
        /// The timer runs at Background dispatcher priority with a one-second interval, so LoadData
        /// runs on its first tick, about one second after Loaded.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) {Interval = 1.Seconds()};
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Only the grid stored in BdrStudentsNotFound.Tag drives the overlay, and calls for any
        /// other grid return at once. The visibility comes from whether the grid's current,
        /// filtered Items are empty.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (gridView != BdrStudentsNotFound.Tag as RadGridView)
            {
                return;
            }

            BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
        }

        /// <summary>
        /// Looks under the grid's parent for the TextBlock tagged "Total: ". A grid with no
        /// FrameworkElement parent, or no such block, leaves the text unchanged.
        /// </summary>
        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            TextBlock txblGridViewSummary = (gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>("Total: ");

            if (txblGridViewSummary == null)
            {
                return;
            }

            txblGridViewSummary.Text = totalContent;
        }

        /// <summary>
        /// Polls for the Telerik search panel, adding 0.1 to timeout after each 100 ms attempt, so
        /// the loop gives up after roughly ten tries (about one second) and logs an error. If the
        /// panel is never found, the null-conditional call below yields no text box and the method
        /// returns without setting the watermark.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            GridViewSearchPanel gridViewSearchPanel = null;

            float timeout = 0;

            while (gridViewSearchPanel == null)
            {
                if (timeout >= 1)
                {
                    Log.Event("Cannot find search bar until time out", LogLevel.Error);
                    break;
                }

                gridViewSearchPanel = gridView.FindChildByType<GridViewSearchPanel>();
                timeout += 0.1f;
                await ThreadHelpers.Sleep(100.Milliseconds());
            }

            RadWatermarkTextBox watermarkTextBox = gridViewSearchPanel?.FindChildByType<RadWatermarkTextBox>();
            if (watermarkTextBox == null)
            {
                return;
            }

            watermarkTextBox.WatermarkContent = watermarkContent.CreateWaterMarkContent();
        }

        /// <summary>
        /// Returns false only when the row's DataContext is not a Student. A failure to open the
        /// URL (Session.SchoolApiUrl + "students/" + GalroLinId) is logged and still returns true,
        /// so the caller does not mark the event handled.
        /// </summary>
        private bool ViewOnGalroLin(GridViewRow clickedRow)
        {
            if (!(clickedRow.DataContext is Student student))
            {
                return false;
            }

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view student " + student.FullName + " on Admissions+", ex, LogLevel.Error);
            }

            return true;
        }

        /// <summary>
        /// A null or negative id shows an error snackbar and returns false; zero is accepted. The
        /// details dialog is modal and also receives the import view model's SimsApplications.
        /// </summary>
        private bool ViewSimsStudentDetails(int? simsStudentId)
        {
            if (simsStudentId == null || (int) simsStudentId < 0)
            {
                SnbInvalidSimsApplicantData.ShowMessage("Unexpected error.", MessageType.Error);
                return false;
            }

            new ViewSimsStudentDetailsDialog((int) simsStudentId, _importApplicationsViewModel.SimsApplications, "").ShowModal();

            return true;
        }

        /// <summary>
        /// Uses the same rule as ViewSimsStudentDetails: a null or negative id shows the error
        /// snackbar, and zero or a positive id opens the modal application details dialog.
        /// </summary>
        private bool ViewSimsApplicationDetails(int? simsApplicationId)
        {
            if (simsApplicationId == null || (int)simsApplicationId < 0)
            {
                SnbInvalidSimsApplicantData.ShowMessage("Unexpected error.", MessageType.Error);
                return false;
            }

            new ViewSimsApplicationDetailsDialog((int)simsApplicationId, "").ShowModal();

            return true;
        }

        #endregion

        #region Events handlers

        /// <summary>
        /// The guard stops a repeated Loaded event from showing the spinner and starting another
        /// timer after the data is in place.
        /// </summary>
        private void InvalidSimsApplicantDataDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        /// <summary>
        /// Each click handles a single item. It opens the update dialog for the first student with
        /// IsInvalidDataConfirmed false, then recounts after the modal returns; with 3 students of
        /// which 1 is confirmed, the text reads "1/3". If the update dialog leaves that flag false,
        /// the next click opens the same student again.
        /// </summary>
        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            Student invalidSimsStudent = InvalidSimsApplicantDataViewModel.InvalidSimsStudents.FirstOrDefault(s => !s.IsInvalidDataConfirmed);

            if (invalidSimsStudent != null)
            {
                RbtnStudents.Check();
                new UpdateSimsStudentDataDialog(invalidSimsStudent, InvalidSimsApplicantDataViewModel).ShowModal();

                var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count(s => s.IsInvalidDataConfirmed);
                TxblStudentProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count}";
            }
            else
            {
                // Applications are also held as Student objects. They are reached only when no
                // unconfirmed student remains, and the dialog closes with a true result only when
                // both lists have nothing left to confirm.
                Student invalidSimsApplication = InvalidSimsApplicantDataViewModel.InvalidSimsApplications.FirstOrDefault(s => !s.IsInvalidDataConfirmed);

                if (invalidSimsApplication != null)
                {
                    RbtnApplications.Check();
                    new UpdateSimsApplicationDataDialog(invalidSimsApplication, InvalidSimsApplicantDataViewModel).ShowModal();


                    var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count(s => s.IsInvalidDataConfirmed);
                    TxblApplicationProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count}";
                }
                else
                {
                    _dialogResult = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// The bulk update applies to whichever tab is checked. If the bulk dialog's result is not
        /// true, nothing changes.
        /// </summary>
        private void BtnUpdateAllApplicants_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            var isStudents = RbtnStudents.IsChecked.ToBoolean();
            BulkUpdateSimsApplicantDataDialog dialog = new BulkUpdateSimsApplicantDataDialog(InvalidSimsApplicantDataViewModel, isStudents);
            dialog.ShowModal();

            if (!dialog.GetResult().ToBoolean())
            {
                return;
            }

            // Every item in the chosen list gets the same assigned values, with its invalid flags
            // cleared and IsInvalidDataConfirmed set, so the counter afterwards reads Count/Count,
            // for example "5/5".
            if (isStudents)
            {
                foreach (var student in InvalidSimsApplicantDataViewModel.InvalidSimsStudents)
                {
                    student.AssignedYearGroup = dialog.YearGroup;
                    student.AssignedYearTaughtIn = dialog.YearTaughtIn;
                    student.IsInvalidYearGroup = false;
                    student.IsInvalidYearTaughtIn = false;
                    student.IsInvalidDataConfirmed = true;
                }

                var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count(s => s.IsInvalidDataConfirmed);
                TxblStudentProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count}";
            }
            else
            {
                foreach (var student in InvalidSimsApplicantDataViewModel.InvalidSimsApplications)
                {
                    student.AssignedIntakeGroup = dialog.IntakeGroup;
                    student.AssignedAdmissionGroup = dialog.AdmissionGroup;
                    student.AssignedYearTaughtIn = dialog.YearTaughtIn;
                    student.IsInvalidIntakeGroup = false;
                    student.IsInvalidAdmissionGroup = false;
                    student.IsInvalidYearTaughtIn = false;
                    student.IsInvalidDataConfirmed = true;

                }
                var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count(s => s.IsInvalidDataConfirmed);
                TxblApplicationProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count}";
            }
        }

        /// <summary>
        /// The button sits in a grid row, so its DataContext is that row's Student. The counter is
        /// recounted because the update dialog may have confirmed the student.
        /// </summary>
        private void BtnResolveInvalidStudentData_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ResolveInvalidStudentData is OnClick");

            Student student = (sender as FrameworkElement)?.DataContext as Student;

            if (student == null)
            {
                return;
            }

            new UpdateSimsStudentDataDialog(student, InvalidSimsApplicantDataViewModel).ShowModal();

            var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count(s => s.IsInvalidDataConfirmed);
            TxblStudentProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsStudents.Count}";
        }

        /// <summary>
        /// Handles the application rows in the same way as the student rows: it opens the
        /// application update dialog for the row's Student and then recomputes the application
        /// counter.
        /// </summary>
        private void BtnResolveInvalidApplicationData_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ResolveInvalidApplicationData is OnClick");

            Student student = (sender as FrameworkElement)?.DataContext as Student;

            if (student == null)
            {
                return;
            }

            new UpdateSimsApplicationDataDialog(student, InvalidSimsApplicantDataViewModel).ShowModal();

            var confirmedCount = InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count(s => s.IsInvalidDataConfirmed);
            TxblApplicationProgress.Text = $"{confirmedCount}/{InvalidSimsApplicantDataViewModel.InvalidSimsApplications.Count}";
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");

            new RaiseTicketDialog().ShowModal();
        }

        /// <summary>
        /// The button's Tag names the grid it clears. Filters are removed first so that the overlay
        /// check sees the unfiltered items, and then the text in the grid's search box is emptied.
        /// </summary>
        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            if (button == null)
            {
                return;
            }

            RadGridView gridView = button.Tag as RadGridView;

            if (gridView == null)
            {
                return;
            }

            Log.Event($"Button ClearGridViewFilter '{gridView.Name}' is OnClick");

            gridView.OnClearFilters();

            UpdateNotFoundOverlay(gridView);

            RadWatermarkTextBox searchBar = gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>();
            if (searchBar == null)
            {
                return;
            }

            searchBar.Text = string.Empty;
        }

        private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            e.OnFilterOperatorsLoading();
        }

        private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltering(e);
        }

        /// <summary>
        /// After each filter change, the total shows the number of items still visible, and the
        /// not-found overlay is rechecked.
        /// </summary>
        private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltered();
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            UpdateNotFoundOverlay(gridView);
        }

        /// <summary>
        /// Cells in the "A+ Groups" column can hold several groups separated by
        /// Environment.NewLine, and the filter list offers each group on its own. For example, the
        /// values "A\r\nB" and "B " are trimmed to "A\r\nB" and "B", split into A, B and B, and
        /// reduced to A and B. Other columns keep Telerik's default distinct values.
        /// </summary>
        private void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
        {
            RadGridView gridView = sender as RadGridView;

            if (gridView == null)
            {
                return;
            }

            switch (e.Column.UniqueName)
            {
                case "A+ Groups":
                    var values = gridView
                        .GetDistinctValues(e.Column, false)
                        .OfType<string>()
                        .Select(g => g.Trim())
                        .Distinct()
                        .SelectMany(g => g.Split(new[] {Environment.NewLine}, StringSplitOptions.None).ToList())
                        .Distinct();
                    e.ItemsSource = values;

                    break;
            }
        }

        /// <summary>
        /// Sets the total from the item count whenever the grid finishes loading its data.
        /// </summary>
        private void GridView_OnDataLoaded(object sender, EventArgs e)
        {
            RadGridView gridView = sender as RadGridView;

            if (gridView == null)
            {
                return;
            }

            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        }

        /// <summary>
        /// Runs on every visibility change, whether the grid is shown or hidden, and sets the
        /// search watermark once the panel can be found.
        /// </summary>
        private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RadGridView gridView = sender as RadGridView;

            if (gridView == null)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search students");
        }

        private async void GrdvApplications_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RadGridView gridView = sender as RadGridView;

            if (gridView == null)
            {
                return;
            }

            await LoadExtraUI(gridView, "Search applications");
        }

        /// <summary>
        /// The row is cleared first so that, when an early exit marks the event handled,
        /// CmnStudents_OnClosed has no row to restore.
        /// </summary>
        private void CmnStudents_OnOpening(object sender, RadRoutedEventArgs e)
        {
            Log.Event("Menu Students is OnOpening");

            _rightClickedRow = null;

            RadContextMenu contextMenu = sender as RadContextMenu;

            if (contextMenu == null)
            {
                e.Handled = true;
                return;
            }

            GridViewRow clickedRow = contextMenu.GetClickedElement<GridViewRow>();

            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            Student student = clickedRow.DataContext as Student;

            if (student == null)
            {
                e.Handled = true;
                return;
            }

            _rightClickedRow = clickedRow;
            // The highlight goes on SelectedBackground when the row is in the grid's persistent
            // selection, and on Background otherwise.
            _isRightClickedRowSelected = GrdvStudents.PersistentSelectedItems().Contains(student);
            if (_isRightClickedRowSelected)
            {
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            }
            else
            {
                _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            }
        }

        /// <summary>
        /// Resets to white whichever brush property the opening handler changed.
        /// </summary>
        private void CmnStudents_OnClosed(object sender, RoutedEventArgs e)
        {
            Log.Event("Menu Students is OnClosed");

            if (_rightClickedRow == null)
            {
                return;
            }

            if (_isRightClickedRowSelected)
            {
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            }
            else
            {
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
            }
        }

        /// <summary>
        /// Checks that the menu's clicked row holds a Student, and marks the event handled when
        /// there is no menu, no row or no Student.
        /// </summary>
        private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentDetail is OnClick");

            if (!((sender as FrameworkElement)?.Parent is RadContextMenu contextMenu))
            {
                e.Handled = true;
                return;
            }

            GridViewRow clickedRow = contextMenu.GetClickedElement<GridViewRow>();

            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!(clickedRow.DataContext is Student))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the same URL as ViewOnGalroLin, but for the log message it reads the name from
        /// LegalForename and LegalSurname.
        /// </summary>
        private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
        {
            Log.Event("MenuItem ViewStudentOnGalroLin is OnClick");

            RadContextMenu contextMenu = (sender as FrameworkElement)?.Parent as RadContextMenu;

            if (contextMenu == null)
            {
                e.Handled = true;
                return;
            }

            GridViewRow clickedRow = contextMenu.GetClickedElement<GridViewRow>();

            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            Student student = clickedRow.DataContext as Student;

            if (student == null)
            {
                e.Handled = true;
                return;
            }

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view student " + student.LegalForename + " " + student.LegalSurname + " on Admissions+", ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// The Border sits inside a row, so the row is found by walking up with ParentOfType. Each
        /// failure, including a non-Student row, marks the event handled.
        /// </summary>
        private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border txbStudentName = sender as Border;

            if (txbStudentName == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("Border ViewStudentOnGalroLin is OnClick");

            GridViewRow clickedRow = txbStudentName.ParentOfType<GridViewRow>();

            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!ViewOnGalroLin(clickedRow))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The import type chooses the dialog. ExistingStudents uses SimsStudentId, and every other
        /// type uses SimsApplicationId. The grid lookup only acts as a guard and is not used
        /// afterwards.
        /// </summary>
        private void BdrViewSimsData_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border txbStudentName = sender as Border;

            if (txbStudentName == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("Border ViewSimsData is OnClick");

            GridViewRow clickedRow = txbStudentName.ParentOfType<GridViewRow>();

            if (clickedRow == null)
            {
                e.Handled = true;
                return;
            }

            RadGridView gridView = clickedRow.ParentOfType<RadGridView>();

            if (gridView == null)
            {
                e.Handled = true;
                return;
            }

            if (!(clickedRow.DataContext is Student student))
            {
                e.Handled = true;
                return;
            }

            if (student.ImportType == ImportType.ExistingStudents)
            {
                if (!ViewSimsStudentDetails(student.SimsStudentId))
                {
                    e.Handled = true;
                }
            }
            else
            {
                if (!ViewSimsApplicationDetails(student.SimsApplicationId))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The two radio buttons swap which grid container is visible. That change raises the
        /// grids' visibility handlers, which in turn set the search watermarks.
        /// </summary>
        private void RbtnStudents_OnChecked(object sender, RoutedEventArgs e)
        {
            GrdInvalidSimsStudents.Show();
            GrdInvalidSimsApplications.Hide(false);
        }

        private void RbtnApplications_OnChecked(object sender, RoutedEventArgs e)
        {
            GrdInvalidSimsStudents.Hide(false);
            GrdInvalidSimsApplications.Show();
        }

        /// <summary>
        /// Stopping the timer and setting it to null makes it fire only once. If that throws, the
        /// error is logged and InitTimers starts a new timer. In both cases LoadData is called
        /// after the try/catch.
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
                Log.Event("Loading timer crashed. Try to initialize again", ex, LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }

        #endregion
    }
}
