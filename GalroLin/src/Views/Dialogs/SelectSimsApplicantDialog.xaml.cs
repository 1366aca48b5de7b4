/*
 * Lets staff pick one SIMS person, either a current student or an application, to match manually
 * against the person passed in. The constructor drops leavers and admitted applications, and
 * OnLoaded starts a one-second background timer whose single tick builds the view model off the UI
 * thread and preselects any existing manual match. Each new selection in either grid is first
 * cancelled, validated against earlier matches and the A+ server, and then re-applied in code;
 * _needValidateApplicant and _previousSelectedApplicant let that second pass through. Choosing in
 * one grid clears the other, and Confirm stores the choice on the current person and records a
 * true result for the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;

namespace GalroLin.Views.Dialogs;

public partial class SelectSimsApplicantDialog
{
    #region Properties

    /// <summary>
    /// Null until LoadData's background task has finished; ValidateSelectedSimsPerson calls
    /// FindGalroLinStudent on it.
    /// </summary>
    public SelectSimsApplicantViewModel SelectSimsApplicantViewModel;

    private readonly SimsMatchingPerson
        _currentSimsMatchingPerson; //From here we get all relevant necessary data, even 'ManualMatchSimsPerson' that will be used to set the selected SIMS person by staff
    private readonly ObservableCollection<SimsMatchingPerson>
        _matchingStudents; //From here we get all matching persons that already have manual SIMS person, ensure there are no duplicated SIMS person

    private Student
        _linkedStudent; //This linked student is somewhat an error information the staff will see, usually student's profile can be viewed on A+

    private SimsMatchingPerson
        _previousSelectedApplicant; //As the main purpose of this dialog is to set SIMS person, so this is important to keep its latest value to prevent after an exception, staff messed with SIMS person value

    private SimsMatchingPerson
        _selectedManuallySimsPerson; //The result of selected SIMS person, will be set after staff clicked Confirm

    private readonly List<SimsMatchingPerson>
        _simsStudents; //All students as provided by SIMS, leavers excluded, will be used in the students RadGridView 
    private readonly List<SimsMatchingPerson>
        _simsApplications; //All applications as provided by SIMS, admitted excluded, will be used in the applications RadGridView 

    /// <summary>
    /// Used once: the first tick stops it, clears this field and starts LoadData.
    /// </summary>
    private DispatcherTimer _loadingTimer;
    /// <summary>
    /// Set only at the end of LoadData, so a later Loaded event does not show the spinner or start
    /// the timer again.
    /// </summary>
    private bool _isDataLoaded;
    /// <summary>
    /// Stays null unless Confirm succeeds, so closing the dialog any other way makes GetResult
    /// return null.
    /// </summary>
    private bool? _dialogResult;

    #endregion

    #region Functions

    /// <summary>
    /// Runs on the UI thread from the timer tick; only the view model construction is moved to a
    /// worker task, and the code after the await resumes on the UI thread where the grids can be
    /// touched. If an existing manual match is not found in the filtered list, for example because
    /// that person is now a leaver, nothing is selected and neither radio button is checked.
    /// </summary>
    private async void LoadData()
    {
        Log.Event("Loading data");
        _ = await Task.Run(() => SelectSimsApplicantViewModel = new SelectSimsApplicantViewModel());

        // These are the lists already filtered in the constructor, not the lists the caller passed
        // in.
        GrdvStudents.ItemsSource = _simsStudents;
        GrdvApplications.ItemsSource = _simsApplications;
        if (_currentSimsMatchingPerson.ManualMatchSimsPerson is not null)
        {
            if (_currentSimsMatchingPerson.ManualMatchSimsPerson.IsInternalStudent)
            {
                if (_simsStudents.FirstOrDefault(s => s.SimsPersonId == _currentSimsMatchingPerson.ManualMatchSimsPerson.SimsPersonId) is { } selectedStudent)
                {
                    GrdvStudents.SelectedItem = selectedStudent;
                    GrdvStudents.ScrollIntoView(selectedStudent);
                    RbtnStudents.Check();
                }
            }
            else
            {
                if (_simsApplications.FirstOrDefault(a => a.SimsPersonId == _currentSimsMatchingPerson.ManualMatchSimsPerson.SimsPersonId) is { } selectedApplication)
                {
                    GrdvApplications.SelectedItem = selectedApplication;
                    GrdvApplications.ScrollIntoView(selectedApplication);
                    RbtnApplications.Check();
                }
            }
        }
        else
        {
            // With no earlier match, the dialog opens on the students tab.
            RbtnStudents.Check();
        }

        // The overlay and spinner are hidden only after the sources and any preselection are in
        // place.
        BdrOverlay.Hide();
        OvcLoading.HideLoading();
        _isDataLoaded = true;
        Log.Event("Loaded data");
    }
    public bool? GetResult()
    {
        return _dialogResult;
    }
    public SimsMatchingPerson GetSelectedManuallySimsApplicant()
    {
        return _selectedManuallySimsPerson;
    }
    /// <summary>
    /// Background priority plus a one-second interval lets the dialog render with its loading
    /// overlay before LoadData runs.
    /// </summary>
    private void InitTimers()
    {
        Log.Event("Initializing timers");
        _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
        _loadingTimer.Tick += LoadingTimer_OnTick;
        _loadingTimer.Start();
    }
    /// <summary>
    /// Each not-found border's Tag holds the grid it belongs to, and the match is by reference; a
    /// grid that matches neither Tag changes nothing. The border's visibility follows whether the
    /// grid has any items left after filtering or searching.
    /// </summary>
    private void UpdateNotFoundOverlay(RadGridView gridView)
    {
        if (gridView == BdrStudentsNotFound.Tag)
        {
            BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }
        else if (gridView == BdrApplicationsNotFound.Tag)
        {
            BdrApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }
    }
    /// <summary>
    /// The search panel is created by the grid's template and may not exist yet, so this polls
    /// every 100 ms, adding 0.1 to a float counter, and gives up once the counter reaches 1, which
    /// is about ten tries or one second. On timeout it logs and leaves the watermark unchanged.
    /// </summary>
    private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
    {
        Log.Event("Loading extra UI");
        GridViewSearchPanel searchPanel = null;
        var timeout = 0f;
        while (searchPanel is null)
        {
            if (timeout >= 1)
            {
                Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.Critical);
                break;
            }
            searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
            timeout += 0.1f;
            await ThreadHelpers.Sleep(100.Milliseconds());
        }

        if (searchPanel?.FindChildByType<RadWatermarkTextBox>() is { } watermarkTextBox)
        {
            watermarkTextBox.WatermarkContent = watermarkContent.CreateWaterMarkContent();
        }
    }
    /// <summary>
    /// Opens the linked A+ student's page in the shell. It relies on _linkedStudent, which
    /// ValidateSelectedSimsPerson sets just before offering this action. A failure to open is only
    /// logged.
    /// </summary>
    private void ViewGalroLinStudent(object obj)
    {
        Log.Event("Viewing A+ student on browser");
        try
        {
            WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + _linkedStudent.GalroLinId);
        }
        catch (Exception ex)
        {
            Log.Event("Cannot view student " + _linkedStudent.FullName + " on Admissions+", ex, logLevel: SharedEnums.LogLevel.Critical);
        }
    }
    /// <summary>
    /// Returns true when the person must not be selected and false when selection may go ahead. A
    /// snackbar explains each rejection.
    /// </summary>
    private async Task<bool> ValidateSelectedSimsPerson(SimsMatchingPerson simsPerson) // as in selecting a student due to it can be cancelled easily without putting on GrdvApplications row value
    {
        try
        {
            var hasError = false;

            var pronoun = simsPerson.GetPronoun();
            // Rejects a SIMS person already chosen for a different entry of _matchingStudents;
            // comparing Index lets the current entry keep its own earlier choice.
            if (simsPerson.FindLinkedPerson(_matchingStudents) is { } linkedPerson && _currentSimsMatchingPerson.Index != linkedPerson.Index)
            {
                SnbSelectSimsApplicant.ShowMessage($"Cannot select {simsPerson.FullName} since you already matched {pronoun} to {linkedPerson.FullName} before");
                return true;
            }

            // The server lookup runs on a worker thread, and the snackbar and hasError updates are
            // marshalled back through Dispatcher.Invoke. hasError is read only after Task.Run
            // completes, so it already reflects the result.
            await Task.Run(() =>
            {
                var studentResult = SelectSimsApplicantViewModel.FindGalroLinStudent(simsPerson);

                Dispatcher.Invoke(() =>
                {
                    if (studentResult is null)
                    {
                        SnbSelectSimsApplicant.ShowMessage("Unknown error while fetching student data from A+ server");
                        hasError = true;
                    }
                    else if (!studentResult.CanMatch)
                    {
                        // Only when the server reports an existing record id can the snackbar
                        // offer to open that profile; ViewGalroLinStudent reads _linkedStudent, so
                        // it must be set before the button is shown.
                        if (studentResult.GalroLinId is not null)
                        {
                            _linkedStudent = studentResult; //This is used to view student profile on A+
                            SnbSelectSimsApplicant.ShowMessage(studentResult.Error, messageType: MessageType.Critical, actionContent: "View this applicant profile on Admissions+", action: ViewGalroLinStudent);
                        }
                        else
                        {
                            SnbSelectSimsApplicant.ShowMessage(studentResult.Error, messageType: MessageType.Critical);
                        }

                        hasError = true;
                    }
                });
            });

            return hasError;
        }
        catch (Exception ex)
        {
            SnbSelectSimsApplicant.ShowMessage($"Cannot validate selected {(simsPerson.IsInternalStudent ? "student" : "application")}");
            Log.Event($"Cannot validate selected {(simsPerson.IsInternalStudent ? "student" : "application")}", ex, logLevel: SharedEnums.LogLevel.Critical);
            return true;
        }
    }

    #region Events

    /// <summary>
    /// Drives the two-pass selection. A user click arrives while this is true, so it is cancelled
    /// and validated. After validation succeeds the flag turns false and the item is set in code.
    /// That re-entry matches _previousSelectedApplicant and is allowed, and it turns the flag back
    /// to true for the next click.
    /// </summary>
    private bool _needValidateApplicant = true;
    public SelectSimsApplicantDialog(SimsMatchingPerson currentSimsMatchingPerson, List<SimsMatchingPerson> simsStudents, List<SimsMatchingPerson> simsApplications, ObservableCollection<SimsMatchingPerson> matchingStudents)
    {
        InitializeComponent();
        Log.Event("Initialized");
        _currentSimsMatchingPerson = currentSimsMatchingPerson;
        // Both the status and the literal go through ToLowerTrim, so the comparison ignores case
        // and surrounding spaces; the same applies to "Admitted" below.
        _simsStudents = simsStudents.Where(s => s.StudentStatus.ToLowerTrim() != "Leaver".ToLowerTrim()).ToList();
        _simsApplications = simsApplications.Where(s => s.ApplicationStatus.ToLowerTrim() != "Admitted".ToLowerTrim()).ToList();
        _matchingStudents = matchingStudents;
    }
    #endregion

    #region Handlers

    #region UI Updates

    private void SelectSimsApplicantDialog_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isDataLoaded)
        {
            return;
        }
        Log.Event("Loaded");
        OvcLoading.ShowLoading();
        InitTimers();
    }
    private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button Confirm is OnClick");

        // Either grid may still hold a selection here, because clearing the other grid happens
        // after a 100 ms delay in the selection-changed handlers.
        var selectedStudent = GrdvStudents.SelectedItem as SimsMatchingPerson;
        var selectedApplication = GrdvApplications.SelectedItem as SimsMatchingPerson;
        if (selectedStudent is null && selectedApplication is null)
        {
            SnbSelectSimsApplicant.ShowMessage("Please select a student or application to continue", MessageType.Warning);
            return;
        }

        SimsMatchingPerson selectedPerson;
        // If both grids have a selection, the checked radio button picks one. For example, with
        // Students checked the student wins even when an application is also selected.
        if (selectedStudent is not null && selectedApplication is not null)
        {
            selectedPerson = RbtnStudents.IsChecked.ToBoolean() ? selectedStudent : selectedApplication;
        }
        else if (selectedStudent is not null)
        {
            selectedPerson = selectedStudent;
        }
        else
        {
            selectedPerson = selectedApplication;
        }
        // Reads GalroLinStudent before the result is stored, so whatever that getter resolves is
        // done while the dialog is still open.
        _ = selectedPerson.GalroLinStudent;
        // The choice is written to the caller's SimsMatchingPerson as well as kept for
        // GetSelectedManuallySimsApplicant.
        _currentSimsMatchingPerson.ManualMatchSimsPerson = _selectedManuallySimsPerson = selectedPerson;
        _dialogResult = true;
        Close();
    }
    #endregion

    #region GridViews

    /// <summary>
    /// The button's Tag holds the grid it clears. The search text is cleared and the not-found
    /// overlay refreshed only when the search box is found; otherwise the method returns after
    /// clearing the filters.
    /// </summary>
    private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }
        Log.Event("Button ClearGridViewFilter is OnClick");
        if (button.Tag is not RadGridView gridView)
        {
            return;
        }
        gridView.OnClearFilters();
        if (gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>() is not { } watermarkTextBox)
        {
            return;
        }
        watermarkTextBox.Text = string.Empty;
        UpdateNotFoundOverlay(gridView);
    }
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
        UpdateNotFoundOverlay(gridView);
    }
    private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }
        // Searching may have emptied or refilled the grid, so the overlay is refreshed and the
        // spinner shown during validation is hidden.
        UpdateNotFoundOverlay(gridView);
        OvcLoading.HideLoading();
    }
    #endregion

    #region GrdvStudents

    /// <summary>
    /// Runs on every visibility change, whether the grid is shown or hidden, so the watermark is
    /// applied again when the tab is switched.
    /// </summary>
    private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }
        await LoadExtraUI(gridView, "Search students");
    }
    private async void GrdvStudents_SelectionChanging(object sender, SelectionChangingEventArgs e)
    {
        // A change that only removes items, such as clearing the selection, needs no validation.
        if (e.AddedItems.Count == 0)
        {
            return;
        }
        var selectedItem = e.AddedItems.FirstOrDefault();
        if (selectedItem is not SimsMatchingPerson selectingStudent)
        {
            e.Cancel = true;
            e.Handled = true;
            return;
        }
        // A new item, or any click while a validation is pending, is cancelled and checked first.
        // Only the programmatic re-selection of the item that just passed validation reaches the
        // else branch.
        if (_needValidateApplicant || _previousSelectedApplicant != selectingStudent)
        {
            OvcLoading.ShowLoading();
            e.Cancel = true;
            e.Handled = true;
            // Clears the applications grid while a student is being validated, so at most one grid
            // holds a selection during the check.
            GrdvApplications.SelectedItem = null;
            if (await ValidateSelectedSimsPerson(selectingStudent)) // In case something went wrong, we should stop it!
            {
                OvcLoading.HideLoading();
                _needValidateApplicant = true;
            }
            else
            {
                // Also records the student as the last validated person; this field is shared with
                // the applications grid.
                GrdvStudents.SelectedItem = _previousSelectedApplicant = selectingStudent;
                _needValidateApplicant = false;
            }
        }
        else
        {
            _needValidateApplicant = true;
        }
    }
    private async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        Log.Event("GridView Students is OnSelectionChanged");

        // Keeps only the newly added item in SelectedItems, so if the grid allows several selected
        // rows, just one remains.
        if (e.AddedItems.FirstOrDefault() is { } item && item is SimsMatchingPerson selectedItem)
        {
            var selectedItems = GrdvStudents.SelectedItems.Cast<SimsMatchingPerson>().ToList();
            SnbSelectSimsApplicant.ShowMessage("Selected SIMS student " + selectedItem.FullName, MessageType.Success);
            foreach (var studentToRemove in selectedItems)
            {
                if (studentToRemove != item)
                {
                    GrdvStudents.SelectedItems.Remove(studentToRemove);
                }
            }
        }
        // When both grids end up with a selection, the applications grid is reset after a short
        // delay: scrolled to the top, filters cleared and its selection removed, so the student
        // selection is the one left.
        if (GrdvApplications.SelectedItem is not null && GrdvStudents.SelectedItem is not null)
        {
            await ThreadHelpers.Sleep(100.Milliseconds());
            GrdvApplications.ScrollIndexIntoView(0);
            GrdvApplications.OnClearFilters();
            GrdvApplications.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvApplications);
        }
        // Ends the spinner started in SelectionChanging for the validated selection.
        OvcLoading.HideLoading();
    }
    #endregion

    #region GrdApplications

    private async void GrdvApplications_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }
        await LoadExtraUI(gridView, "Search applications");
    }
    private async void GrdvApplications_OnSelectionChanging(object sender, SelectionChangingEventArgs e)
    {
        if (e.AddedItems.Count == 0)
        {
            return;
        }
        var selectedItem = e.AddedItems.FirstOrDefault();
        if (selectedItem is not SimsMatchingPerson selectingApplication)
        {
            e.Cancel = true;
            e.Handled = true;
            return;
        }
        // Same two-pass validation as the students grid, sharing _needValidateApplicant and
        // _previousSelectedApplicant with it.
        if (_needValidateApplicant || _previousSelectedApplicant != selectingApplication)
        {
            OvcLoading.ShowLoading();
            e.Cancel = true;
            e.Handled = true;
            GrdvApplications.SelectedItem = null;
            if (await ValidateSelectedSimsPerson(selectingApplication)) // In case something went wrong, we should stop it!
            {
                OvcLoading.HideLoading();
                _needValidateApplicant = true;
            }
            else
            {
                // Sets the validated application in code, which re-enters this handler with the
                // flag false and the same item, so the selection is then allowed.
                GrdvApplications.SelectedItem = _previousSelectedApplicant = selectingApplication;
                _needValidateApplicant = false;
            }
        }
        else
        {
            _needValidateApplicant = true;
        }
    }
    private async void GrdvApplications_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        Log.Event("GridView Applications is on Selection Changed");

        if (e.AddedItems.FirstOrDefault() is { } item && item is SimsMatchingPerson selectedItem)
        {
            var selectedItems = GrdvApplications.SelectedItems.Cast<SimsMatchingPerson>().ToList();
            SnbSelectSimsApplicant.ShowMessage("Selected SIMS application " + selectedItem.FullName, MessageType.Success);
            foreach (var applicationToRemove in selectedItems)
            {
                if (applicationToRemove != item)
                {
                    GrdvApplications.SelectedItems.Remove(applicationToRemove);
                }
            }
        }
        // Mirrors the students handler: when both grids have a selection, the students grid is
        // scrolled to the top, unfiltered and cleared, leaving the application selected.
        if (GrdvStudents.SelectedItem is not null && GrdvApplications.SelectedItem is not null)
        {
            await ThreadHelpers.Sleep(100.Milliseconds());
            GrdvStudents.ScrollIndexIntoView(0);
            GrdvStudents.OnClearFilters();
            GrdvStudents.SelectedItem = null;
            GridViewPersistSelectionBehavior.ClearSelectedItems(GrdvStudents);
        }
        OvcLoading.HideLoading();
    }
    #endregion

    #region Timer

    /// <summary>
    /// Acts as a one-shot delay. If stopping the timer throws, a new timer is started, and LoadData
    /// runs on this tick either way.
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
            Log.Event("Loading timer crashed. Try to initialize again", ex, logLevel: SharedEnums.LogLevel.Critical);
            InitTimers();
        }

        LoadData();
    }
    #endregion

    #region Radio Buttons

    /// <summary>
    /// Only one grid is shown at a time; the checked button also decides which selection Confirm
    /// uses when both grids have one.
    /// </summary>
    private void RbtnStudents_OnChecked(object sender, RoutedEventArgs e)
    {
        GrdStudents.Show();
        GrdApplications.Hide();
    }
    private void RbtnApplications_OnChecked(object sender, RoutedEventArgs e)
    {
        GrdStudents.Hide();
        GrdApplications.Show();
    }
    #endregion

    #endregion

    #endregion
}
