/*
 * Handles the page's context-menu items, inline row buttons, header radio buttons and matching
 * icons for the import workflow. Row actions find the clicked GridViewRow, either from the context
 * menu or by walking up the visual tree. They then pass the row's bound Student or
 * SimsMatchingPerson to the shared view helpers, and a failed lookup or a false helper result
 * marks the routed event handled. Header radio buttons switch between a list and its sync-fields
 * panel by their position in the header panel and record which one is visible in page fields. The
 * auto-match radio buttons write the matching choice into the bound person and reset the
 * categorized steps when an earlier confirmed auto match is changed.
 */
using Emoji.Wpf;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Shared.SharedEnums;
using Humanizer;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Pages;

/// <inheritdoc />
/// <summary>
/// Interaction logic for ImportApplicationsPage.xaml
/// </summary>
public partial class ImportApplicationsPage
{
    #region Events ===========================================================
    #region MenuItems *** CmniDescription

    /// <summary>
    /// Finds the row the menu was opened on: the clicked item's parent must be the RadContextMenu,
    /// whose GetClickedElement returns the GridViewRow under the right-click. Any missing link ends
    /// the handler with the event marked handled.
    /// </summary>
    private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
    {
        var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;
        if (menu == null)
        {
            e.Handled = true;
            return;
        }

        Log.Event("ContextMenuItem ViewStudentDetail is OnClick");

        var clickedRow = menu.GetClickedElement<GridViewRow>();
        if (clickedRow == null)
        {
            e.Handled = true;
            return;
        }

        var student = clickedRow.DataContext as Student;

        if (student == null)
        {
            e.Handled = true;
        }

        ShowStudentDetails(student);
    }

    /// <summary>
    /// Uses the same row lookup as the detail item, then defers to ViewOnGalroLin, which reports
    /// success as a bool; a false result only marks the event handled.
    /// </summary>
    private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
    {
        var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;
        if (menu == null)
        {
            e.Handled = true;
            return;
        }

        Log.Event("ContextMenuItem ViewStudentOnGalroLin is OnClick");

        var clickedRow = menu.GetClickedElement<GridViewRow>();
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
    /// Opens SIMS data for the clicked row and picks the view by which grid owns the row: the
    /// auto-match grid, the two application grids, or the existing-students grid.
    /// </summary>
    private void CmniViewSimsData_OnClick(object sender, RadRoutedEventArgs e)
    {
        var menu = (sender as FrameworkElement)?.Parent as RadContextMenu;
        if (menu == null)
        {
            e.Handled = true;
            return;
        }

        Log.Event("ContextMenuItem ViewSimsData is OnClick");

        var clickedRow = menu.GetClickedElement<GridViewRow>();
        if (clickedRow == null)
        {
            e.Handled = true;
            return;
        }

        // Starts false, so any path that reaches no helper, including an unrecognised grid, ends
        // with the event marked handled.
        var result = false;
        // The owning grid is compared by reference against the page's named RadGridView fields, so
        // a row in any other grid falls to the final else.
        var parentGridView = clickedRow.ParentOfType<RadGridView>();
        if (parentGridView == null)
        {
            e.Handled = true;
            return;
        }

        if (parentGridView == GrdvSmAutoMatchStudents)
        {
            if (clickedRow.DataContext is not SimsMatchingPerson simsMatchingPerson)
            {
                e.Handled = true;
                return;
            }

            // Auto-match rows pass this fixed property list instead of a per-person
            // MatchedToSimsBy value.
            var propertyNames = "names_and_gender_and_birthday_and_postcode";

            // IsInternalStudent picks the SIMS record kind: true opens student details by
            // SimsPersonId, and false opens application details by SimsApplicationId.
            result = simsMatchingPerson.IsInternalStudent
                ? ViewSimsStudentDetails(simsMatchingPerson.SimsPersonId, propertyNames)
                : ViewSimsApplicationDetails(simsMatchingPerson.SimsApplicationId, propertyNames);
        }
        else if (parentGridView == GrdvNewApplications || 
                    parentGridView == GrdvExistingApplications)
        {
            // New and existing application rows are both Students and open the SIMS application,
            // using the property names stored in MatchedToSimsBy.
            if (clickedRow.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }

            result = ViewSimsApplicationDetails(student.SimsApplicationId, student.MatchedToSimsBy);
        }
        else if (parentGridView == GrdvExistingStudents)
        {
            // Existing-student rows open the SIMS student record by SimsStudentId rather than an
            // application.
            if (clickedRow.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }

            result = ViewSimsStudentDetails(student.SimsStudentId, student.MatchedToSimsBy);
        }
        else
        {
            e.Handled = true;
        }

        if (!result)
        {
            e.Handled = true;
        }
    }
    #endregion MenuItems

    #region Students Matching
    /// <summary>
    /// Each matching option has three handlers. A left-button press selects the option through
    /// UpdateStudentsMatchingSelection, and mouse enter and leave switch its hover style on and off
    /// through UpdateStudentsMatchingStyle. The tunnelling preview press runs before any bubbling
    /// handlers on the icon.
    /// </summary>
    private void IcoSmBestMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        UpdateStudentsMatchingSelection(StudentsMatchingOptions.BestMatch, true);
    }

    private void IcoSmBestMatch_OnMouseEnter(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.BestMatch, true);
    }

    private void IcoSmBestMatch_OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.BestMatch, false);
    }

    private void IcoSmManualMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        UpdateStudentsMatchingSelection(StudentsMatchingOptions.ManualMatch, true);
    }

    private void IcoSmManualMatch_OnMouseEnter(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.ManualMatch, true);
    }

    private void IcoSmManualMatch_OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.ManualMatch, false);
    }

    private void IcoSmNewApplication_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        UpdateStudentsMatchingSelection(StudentsMatchingOptions.NewApplication, true);
    }

    private void IcoSmNewApplication_OnMouseEnter(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.NewApplication, true);
    }

    private void IcoSmNewApplication_OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.NewApplication, false);
    }

    /// <summary>
    /// Skip follows the same select-and-hover pattern as the other three options.
    /// </summary>
    private void IcoSmSkipStudent_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        UpdateStudentsMatchingSelection(StudentsMatchingOptions.Skip, true);
    }

    private void IcoSmSkipStudent_OnMouseEnter(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.Skip, true);
    }

    private void IcoSmSkipStudent_OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateStudentsMatchingStyle(StudentsMatchingOptions.Skip, false);
    }
    #endregion Students Matching

    #region New Applications
    /// <summary>
    /// Position in SpnNewApplicationsHeaders decides the panel: the first radio button shows the
    /// application list, and any other index, including -1 when the sender is not among the
    /// children, shows the sync-fields grid.
    /// </summary>
    private void RbtnNewApplications_OnChecked(object sender, RoutedEventArgs e)
    {
        Log.Event("RadioButton NewApplications is OnChecked");

        if (SpnNewApplicationsHeaders.Children.IndexOf(sender as RadioButton) == 0)
        {
            GrdNewApplicationList.Show();
            GrdNewApplicationSyncFields.Hide();
            // Keeps the page-level flag in step with whichever panel is now visible.
            _isNewApplicationSyncFieldsVisible = false;
        }
        else
        {
            GrdNewApplicationList.Hide();
            GrdNewApplicationSyncFields.Show();
            _isNewApplicationSyncFieldsVisible = true;
        }
    }
    #endregion New Applications

    #region Students Matching
    /// <summary>
    /// The first header shows the auto-match view with Next enabled; any other header shows manual
    /// matching.
    /// </summary>
    private void RbtnStudentsMatching_OnChecked(object sender, RoutedEventArgs e)
    {
        Log.Event("RadioButton StudentsMatching is OnChecked");

        if (SpnStudentsMatchingHeader.Children.IndexOf(sender as RadioButton) == 0)
        {
            BdrSmAutoMatchWrapper.Show();
            BdrSmManualMatchWrapper.Hide();
            // The overlay is hidden in both branches, so switching views always clears it.
            BdrSmOverlay.Hide();
            BtnNext.Enable();
        }
        else
        {
            BdrSmAutoMatchWrapper.Hide();
            BdrSmManualMatchWrapper.Show();
            BdrSmOverlay.Hide();

            // Next is enabled only when every manual-matching student is confirmed; All returns
            // true for an empty collection, so with no manual students Next stays enabled.
            BtnNext.IsEnabled = ImportApplicationsViewModel.ManualMatchingStudents.All(s => s.IsConfirmed);
        }
    }
    #endregion Students Matching

    #region Existing Applications
    /// <summary>
    /// Works like the new-applications switch, keyed on position in SpnExistingApplicationsHeaders
    /// and recorded in _isExistingApplicationSyncFieldsVisible.
    /// </summary>
    private void RbtnExistingApplications_OnChecked(object sender, RoutedEventArgs e)
    {
        Log.Event("RadioButton ExistingApplications is OnChecked");

        if (SpnExistingApplicationsHeaders.Children.IndexOf(sender as RadioButton) == 0)
        {
            GrdExistingApplicationList.Show();
            GrdExistingApplicationSyncFields.Hide();
            _isExistingApplicationSyncFieldsVisible = false;
        }
        else
        {
            GrdExistingApplicationList.Hide();
            GrdExistingApplicationSyncFields.Show();
            _isExistingApplicationSyncFieldsVisible = true;
        }
    }
    #endregion Existing Applications

    #region Existing Students
    /// <summary>
    /// Works like the other list/sync-fields switches, keyed on position in
    /// SpnExistingStudentsHeaders and recorded in _isExistingStudentSyncFieldsVisible.
    /// </summary>
    private void RbtnExistingStudents_OnChecked(object sender, RoutedEventArgs e)
    {
        Log.Event("RadioButton ExistingStudents is OnChecked");

        if (SpnExistingStudentsHeaders.Children.IndexOf(sender as RadioButton) == 0)
        {
            GrdExistingStudentList.Show();
            GrdExistingStudentSyncFields.Hide();
            _isExistingStudentSyncFieldsVisible = false;
        }
        else
        {
            GrdExistingStudentList.Hide();
            GrdExistingStudentSyncFields.Show();
            _isExistingStudentSyncFieldsVisible = true;
        }
    }
    #endregion Existing Students
    
    /// <summary>
    /// Handles both radio buttons of an auto-match row. The parent grid must hold the
    /// mark-as-matched button at child 0 and the reject button at child 1; any other layout or data
    /// context ends the handler silently.
    /// </summary>
    private async void RbtnSmAutoMatch_OnChecked(object sender, RoutedEventArgs e)
    {
        Log.Event("RadioButton SmAutoMatch is OnChecked");

        if (sender is not RadioButton rbtnAutoMatch)
        {
            return;
        }

        if (rbtnAutoMatch.DataContext is not SimsMatchingPerson simsPerson)
        {
            return;
        }

        if (rbtnAutoMatch.Parent is not Grid grid)
        {
            return;
        }

        if (grid.Children[0] is not RadioButton rbtnMarkAsMatched ||
            grid.Children[1] is not RadioButton rbtnReject)
        {
            return;
        }

        // A change after a confirmed auto match resets the categorized steps behind the loading
        // overlay. Each awaited 300 ms delay returns control to the UI thread, so the overlay can
        // appear before the reset and stays up at least 300 ms after it.
        if (_isConfirmedAutoMatch)
        {
            App.MainWindow.OvcLoading.ShowLoading("Updating data");
            await 300.Milliseconds().Sleep();
            ResetCategorizedSteps();
            await 300.Milliseconds().Sleep();
            App.MainWindow.OvcLoading.HideLoading();
        }
        // Cleared on every change, so only the first change after a confirmation triggers the
        // reset.
        _isConfirmedAutoMatch = false;
        
        // Manual matching is disabled as soon as any auto-match choice is made.
        RbtnSmManualMatch.Disable();
        
        // The reference comparison tells which button of the pair raised the event. Reject clears
        // the option, flags the person for manual matching and leaves it unconfirmed; the other
        // button sets BestMatch and confirms it. Both buttons are set explicitly so the pair stays
        // mutually exclusive.
        if (ReferenceEquals(rbtnAutoMatch, rbtnReject))
        {
            simsPerson.StudentsMatchingOption = StudentsMatchingOptions.None;
            simsPerson.IsManualMatch = true;
            simsPerson.IsConfirmed = false;
            rbtnReject.Check();
            rbtnMarkAsMatched.Uncheck();
        }
        else
        {
            simsPerson.StudentsMatchingOption = StudentsMatchingOptions.BestMatch;
            simsPerson.IsManualMatch = false;
            simsPerson.IsConfirmed = true;
            rbtnReject.Uncheck();
            rbtnMarkAsMatched.Check();
        }
    }
    #endregion Events

    #region Private Member Methods ===========================================
    /// <summary>
    /// Acts as a one-shot timer: the first tick stops and discards it, then loads the data. If
    /// stopping throws, the failure is logged and InitTimers recreates the timers, but LoadData
    /// still runs for this tick.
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

    /// <summary>
    /// The stepper's position in GrdSteppers is the step index, and -1 is logged and passed on if
    /// the sender is not a child there. Steppers are animated before the step's content is shown.
    /// </summary>
    private void Stepper_OnChecked(object sender, RoutedEventArgs e)
    {
        var index = GrdSteppers.Children.IndexOf(sender as Stepper);
        Log.Event($"Stepper Checked with index {index}");

        AnimateSteppers(index);
        ShowStepperContent();
    }

    /// <summary>
    /// Moves the viewer one line per wheel event: a negative Delta, with the wheel turned toward
    /// the user, scrolls down, and zero or positive scrolls up.
    /// </summary>
    private void ScvSyncGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scvSyncGroups)
        {
            return;
        }
        
        if (e.Delta < 0)
        {
            scvSyncGroups.LineDown();
        }
        else
        {
            scvSyncGroups.LineUp();
        }
    }

    /// <summary>
    /// This is the inline border version of the "view on GalroLin" menu item, and it locates
    /// the row through the visual tree rather than a context menu.
    /// </summary>
    private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A sender that is not a Border marks the event handled and stops, as the menu handlers do
        // for a missing menu.
        if (sender is not Border bdrViewOnGalroLin)
        {
            e.Handled = true;
            return;
        }

        Log.Event("Border ViewStudentOnGalroLin is OnClick");

        // ParentOfType walks up from the border to the GridViewRow that contains it, so the
        // handler works for whichever row's button was pressed.
        var clickedRow = bdrViewOnGalroLin.ParentOfType<GridViewRow>();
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
    /// Inline border counterpart of the SIMS data menu item: it finds the row by walking up from
    /// the border, then applies the same grid-by-grid dispatch and handled rules.
    /// </summary>
    private void BdrViewSimsData_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border bdrViewSimsData)
        {
            e.Handled = true;
            return;
        }

        Log.Event("Border ViewSimsData is OnClick");

        var clickedRow = bdrViewSimsData.ParentOfType<GridViewRow>();
        if (clickedRow == null)
        {
            e.Handled = true;
            return;
        }

        var result = false;
        var parentGridView = clickedRow.ParentOfType<RadGridView>();
        if (parentGridView == null)
        {
            e.Handled = true;
            return;
        }

        if (parentGridView == GrdvSmAutoMatchStudents)
        {
            if (clickedRow.DataContext is not SimsMatchingPerson simsMatchingPerson)
            {
                e.Handled = true;
                return;
            }

            // Uses the same fixed property list as the context-menu path for auto-match rows.
            var propertyNames = "names_and_gender_and_birthday_and_postcode";

            result = simsMatchingPerson.IsInternalStudent
                ? ViewSimsStudentDetails(simsMatchingPerson.SimsPersonId, propertyNames)
                : ViewSimsApplicationDetails(simsMatchingPerson.SimsApplicationId, propertyNames);
        }
        else if (parentGridView == GrdvNewApplications || 
                    parentGridView == GrdvExistingApplications)
        {
            if (clickedRow.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }

            result = ViewSimsApplicationDetails(student.SimsApplicationId, student.MatchedToSimsBy);
        }
        else if (parentGridView == GrdvExistingStudents)
        {
            if (clickedRow.DataContext is not Student student)
            {
                e.Handled = true;
                return;
            }

            result = ViewSimsStudentDetails(student.SimsStudentId, student.MatchedToSimsBy);
        }
        else
        {
            e.Handled = true;
        }

        // A false helper result, or no helper call at all, leaves the press marked handled.
        if (!result)
        {
            e.Handled = true;
        }
    }
    #endregion Private Member Methods
}
