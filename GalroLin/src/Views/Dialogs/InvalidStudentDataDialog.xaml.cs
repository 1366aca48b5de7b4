/*
 * Lists the students passed to the constructor and walks the user through those the view model
 * flags as having invalid data, opening UpdateStudentDataDialog for each one to be confirmed. When
 * the window loads it shows a loading overlay and starts a one-second timer. The timer ticks once
 * and calls LoadData, which builds the view model on a worker thread, binds the grid and hides the
 * overlays. The Confirm and Resolve buttons recount confirmed students, refresh the progress text
 * and close with a true result once every one is confirmed. Grid and menu handlers keep the total,
 * the not-found overlay and the search watermark current, and open a student's page in the shell.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;
using TextBlock = System.Windows.Controls.TextBlock;

#endregion


namespace GalroLin.Views.Dialogs;

/// <summary>
///     Interaction logic for InvalidStudentDataDialog.xaml
/// </summary>
public partial class InvalidStudentDataDialog
{
    /// <summary>
    /// Set only at the end of LoadData, so a later Loaded event does not show the loading overlay
    /// or start the timer again.
    /// </summary>
    private bool _isDataLoaded;

    /// <summary>
    /// Holds the timer only until its first tick, which stops it and sets this back to null.
    /// </summary>
    private DispatcherTimer _loadingTimer;

    /// <summary>
    /// Stays null unless a Confirm or Resolve click finds that every invalid-data student is
    /// confirmed; GetResult hands it to the caller after the dialog closes.
    /// </summary>
    private bool? _dialogResult;

    /// <summary>
    /// Set to true only by BtnConfirm_OnClick, just before it closes the dialog.
    /// </summary>
    public bool? CanGoToNextStep;

    /// <summary>
    /// Null until LoadData builds it on a worker thread; it also becomes the window's DataContext.
    /// </summary>
    public InvalidStudentDataViewModel InvalidStudentDataViewModel;

    /// <summary>
    /// The collection given to the constructor; it is passed to the view model and bound directly
    /// as the grid's ItemsSource.
    /// </summary>
    private readonly ObservableCollection<Student> _students;

    /// <summary>
    /// The row under the context menu, kept from opening to closing so its highlight can be reset;
    /// it is cleared on every opening.
    /// </summary>
    private GridViewRow _rightClickedRow;

    /// <summary>
    /// Records which brush was changed on opening, so CmnStudents_OnClosed resets the same
    /// property.
    /// </summary>
    private bool _isRightClickedRowSelected;

    public bool? GetResult()
    {
        return _dialogResult;
    }

    /// <summary>
    /// Runs from the timer tick. The view model is built inside Task.Run so its construction does
    /// not block the UI thread, and the steps after each await continue on the UI thread. The
    /// progress counter starts at zero against the full student count, and the grid is bound only
    /// after a pause from ThreadHelpers.Sleep.
    /// </summary>
    private async void LoadData()
    {
        Log.Event("Loading data");

        await Task.Run(() => InvalidStudentDataViewModel = new InvalidStudentDataViewModel(_students));

        DataContext = InvalidStudentDataViewModel;

        TxblProgress.Text = $"0/{_students.Count}";

        await ThreadHelpers.Sleep();

        GrdvStudents.ItemsSource = _students;

        BdrOverlay.Hide(false);

        OvcLoading.HideLoading();

        _isDataLoaded = true;

        Log.Event("Loaded data");
    }

    /// <summary>
    /// Background priority lets the tick run only after higher-priority dispatcher work is done, so
    /// loading starts about one second after the overlay appears.
    /// </summary>
    private void InitTimers()
    {
        Log.Event("Initializing timers");

        _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };

        _loadingTimer.Tick += LoadingTimer_OnTick;

        _loadingTimer.Start();
    }

    /// <summary>
    /// Acts only when the given grid is the same object stored in the not-found border's Tag; any
    /// other grid leaves the border unchanged.
    /// </summary>
    private void UpdateNotFoundOverlay(RadGridView gridView)
    {
        if (gridView == BdrStudentsNotFound.Tag)
        {
            BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
        }
    }

    /// <summary>
    /// Expects a TextBlock tagged "Total: " somewhere under the grid's parent element; if the
    /// parent is not a FrameworkElement or no such text block exists, nothing changes.
    /// </summary>
    private void UpdateTotalContent(RadGridView gridView, string totalContent)
    {
        if (gridView.Parent is not FrameworkElement panel)
        {
            return;
        }

        if (panel.FindChildByTag<TextBlock>("Total: ") is not { } txblTotal)
        {
            return;
        }

        txblTotal.Text = totalContent;
    }

    /// <summary>
    /// The search panel may not exist yet when the grid turns visible, so this polls for it every
    /// 100 ms. Each attempt adds 0.1 to the timeout, which gives up after roughly ten attempts
    /// (about one second) and logs an error. If the panel or its watermark text box is never found,
    /// the watermark is left as it is.
    /// </summary>
    private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
    {
        GridViewSearchPanel searchPanel = null;

        var timeout = 0.0f;

        while (searchPanel == null)
        {
            if (timeout >= 1.0f)
            {
                Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.ERROR);

                break;
            }

            searchPanel = gridView.FindChildByType<GridViewSearchPanel>();

            timeout += 0.1f;

            await ThreadHelpers.Sleep(100.Milliseconds());
        }

        if (searchPanel?.FindChildByType<RadWatermarkTextBox>() is not { } watermarkTextBox)
        {
            return;
        }

        watermarkTextBox.WatermarkContent = GalroLin.Helpers.Extensions.CreateWaterMarkContent(watermarkContent);
    }

    /// <summary>
    /// Returns true whenever the row holds a Student, even if opening the page threw and only a log
    /// entry was written; false tells the caller the row had no student.
    /// </summary>
    private bool ViewOnGalroLin(GridViewRow clickedRow)
    {
        if (clickedRow.DataContext is Student student)
        {
            try
            {
                // The page address is the session's API base URL followed by "students/" and the
                // student's GalroLinId, so the base is expected to end with a slash.
                WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}students/{student.GalroLinId}");
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {student.FullName} on Admissions+", ex, SharedEnums.LogLevel.ERROR);
            }

            return true;
        }

        return false;
    }

    #region MAIN METHODS

    public InvalidStudentDataDialog(ObservableCollection<Student> students)
    {
        InitializeComponent();

        Log.Event("Initialized");

        _students = students;
    }

    private void InvalidStudentDataDialog_OnLoaded(object sender, RoutedEventArgs e)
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
    /// Fires on every visibility change, hiding as well as showing, and each time it runs the
    /// watermark search again.
    /// </summary>
    private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        await LoadExtraUI(gridView, "Search applicants");
    }

    #endregion


    #region OBJECT EVENT METHODS

    #region BUTTONS

    /// <summary>
    /// Handles only the first unconfirmed invalid-data student per click. For example, with 2 of 5
    /// confirmed and this one confirmed in the update dialog, the progress reads "3/5" and the
    /// result stays null. Whatever happens, including when nothing was left to confirm, the method
    /// then sets CanGoToNextStep and closes.
    /// </summary>
    private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button Confirm is OnClick");

        if (InvalidStudentDataViewModel.InvalidDataStudents.FirstOrDefault(s => !s.IsInvalidDataConfirmed) is
            { } student)
        {
            new UpdateStudentDataDialog(student, InvalidStudentDataViewModel).ShowModal();

            var confirmedStudentsCount = InvalidStudentDataViewModel.InvalidDataStudents.Count(s => s.IsInvalidDataConfirmed);

            TxblProgress.Text = $"{confirmedStudentsCount}/{InvalidStudentDataViewModel.InvalidDataStudents.Count}";

            if (confirmedStudentsCount == InvalidStudentDataViewModel.InvalidDataStudents.Count)
            {
                _dialogResult = true;

                Close();
            }
        }

        CanGoToNextStep = true;

        Close();
    }

    /// <summary>
    /// The button's DataContext is the Student of its grid row. Unlike Confirm, the dialog stays
    /// open until the recount shows every invalid-data student confirmed.
    /// </summary>
    private void BtnResolve_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button Resolve is OnClick");

        if ((sender as FrameworkElement)?.DataContext is not Student student)
        {
            return;
        }

        new UpdateStudentDataDialog(student, InvalidStudentDataViewModel).ShowModal();

        var confirmedStudentsCount = InvalidStudentDataViewModel.InvalidDataStudents.Count(s => s.IsInvalidDataConfirmed);

        TxblProgress.Text = $"{confirmedStudentsCount}/{InvalidStudentDataViewModel.InvalidDataStudents.Count}";

        if (confirmedStudentsCount == InvalidStudentDataViewModel.InvalidDataStudents.Count)
        {
            _dialogResult = true;

            Close();
        }
    }

    private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button RaiseTicket is OnClick");

        new RaiseTicketDialog().ShowModal();
    }

    /// <summary>
    /// The button's Tag must hold the grid it clears; after the filters are cleared, the search box
    /// text is emptied as well.
    /// </summary>
    private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (button.Tag is not RadGridView gridView)
        {
            return;
        }

        Log.Event($"Button ClearGridViewFilter '{gridView.Name}' is OnClick");

        gridView.OnClearFilters();

        UpdateNotFoundOverlay(gridView);

        if (gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>() is not
            { } watermarkTextBox)
        {
            return;
        }

        watermarkTextBox.Text = string.Empty;
    }

    #endregion


    #region GRIDVIEW

    private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
    {
        e.OnFilterOperatorsLoading();
    }

    private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        gridView.OnFiltering(e);
    }

    private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        gridView.OnFiltered();

        UpdateTotalContent(gridView, gridView.Items.Count.ToString());

        UpdateNotFoundOverlay(gridView);
    }

    private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        UpdateNotFoundOverlay(gridView);
    }

    /// <summary>
    /// Only the "A+ Groups" column is customised. Non-string values are dropped, and each value is
    /// trimmed, then split on Environment.NewLine, then deduplicated again, so a cell listing
    /// several groups on separate lines offers each group as its own filter value. For example,
    /// "Red\r\nBlue" and " Blue " become "Red" and "Blue".
    /// </summary>
    private void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        if (e.Column.UniqueName != "A+ Groups")
        {
            return;
        }

        var groups = gridView
            .GetDistinctValues(e.Column)
            .OfType<string>()
            .Select(g => g.Trim())
            .Distinct()
            .SelectMany(g => g.Split([Environment.NewLine], StringSplitOptions.None).ToList())
            .Distinct();

        e.ItemsSource = groups;
    }

    private void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        Log.Event("GridView Students is OnDataLoaded");

        UpdateTotalContent(gridView, gridView.Items.Count.ToString());
    }

    /// <summary>
    /// The event is marked handled and no row is recorded when the click was not on a row bound to
    /// a Student.
    /// </summary>
    private void CmnStudents_OnOpening(object sender, RadRoutedEventArgs e)
    {
        Log.Event("Menu Students is OnOpening");

        _rightClickedRow = null;

        if (sender is not RadContextMenu menu)
        {
            e.Handled = true;

            return;
        }

        if (menu.GetClickedElement<GridViewRow>() is not { } gridViewRow)
        {
            e.Handled = true;

            return;
        }

        if (gridViewRow.DataContext is not Student student)
        {
            e.Handled = true;

            return;
        }


        _rightClickedRow = gridViewRow;

        // A selected row shows SelectedBackground rather than Background, so the highlight goes on
        // whichever brush the row is currently showing.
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
    /// Resets the brush that was changed on opening to white; if opening found no student row,
    /// there is nothing to reset.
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
    /// Apart from logging, the handler only marks the event handled when no Student row can be
    /// found under the menu; it takes no other action.
    /// </summary>
    private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
    {
        Log.Event("MenuItem ViewStudentDetail is OnClick");

        if ((sender as FrameworkElement)?.Parent is not RadContextMenu menu)
        {
            e.Handled = true;

            return;
        }

        if (menu.GetClickedElement<GridViewRow>() is not { } gridViewRow)
        {
            e.Handled = true;

            return;
        }

        if (gridViewRow.DataContext is not Student)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The menu item must sit directly in the RadContextMenu, because the clicked row is taken from
    /// the menu. It opens the same address as ViewOnGalroLin, but failures are logged with the
    /// legal forename and surname.
    /// </summary>
    private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
    {
        Log.Event("MenuItem ViewStudentOnGalroLin is OnClick");

        if ((sender as FrameworkElement)?.Parent is not RadContextMenu menu)
        {
            e.Handled = true;

            return;
        }

        if (menu.GetClickedElement<GridViewRow>() is not { } gridViewRow)
        {
            e.Handled = true;

            return;
        }

        if (gridViewRow.DataContext is not Student student)
        {
            e.Handled = true;

            return;
        }

        try
        {
            WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}students/{student.GalroLinId}");
        }
        catch (Exception ex)
        {
            Log.Event($"Cannot view student {student.LegalForename} {student.LegalSurname} on Admissions+", ex, SharedEnums.LogLevel.ERROR);
        }
    }

    /// <summary>
    /// The border must sit inside a GridViewRow. The event is left unhandled only when
    /// ViewOnGalroLin found a student, so the mouse press keeps routing in that case.
    /// </summary>
    private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border)
        {
            e.Handled = true;

            return;
        }

        Log.Event("Border ViewStudentOnGalroLin is OnClick");

        if (border.ParentOfType<GridViewRow>() is not { } gridViewRow)
        {
            e.Handled = true;

            return;
        }

        if (!ViewOnGalroLin(gridViewRow))
        {
            e.Handled = true;
        }
    }

    #endregion

    #endregion


    #region OTHER EVENT METHODS

    /// <summary>
    /// Stopping and dropping the timer makes this a single tick. If that throws, the error is
    /// logged and a new timer is started, and LoadData is still called in both cases.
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
}
