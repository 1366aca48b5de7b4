/*
 * Shows a dialog listing the students passed in by the caller and records whether the user chose
 * to continue or to go to the import-applications page. Loading is deferred: the Loaded handler
 * shows a spinner and starts a one-second background-priority DispatcherTimer, and the tick stops
 * the timer and binds the student list to the grid. Filtering, searching and clearing filters keep
 * the total text block and the not-found overlay in step with the rows left visible. A context
 * menu on student rows highlights the clicked row while it is open, restores the row's colour on
 * close, and can open the student's page through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using Microsoft.Web.WebView2.Core;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Dialogs
{
    public partial class ImportDataWarningDialog
    {
        /// <summary>
        /// Read by the caller after the dialog closes: true from Confirm, false from the
        /// import-applications button, and still null if the window is closed any other way.
        /// </summary>
        public bool? CanGoToNextStep;
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Set once LoadData has run, so a later Loaded event does not show the spinner again or
        /// start another timer.
        /// </summary>
        private bool _isDataLoaded;

        private readonly List<Student> _students;
        /// <summary>
        /// The row under the last right-click, kept from the menu's Opening event to its Closed
        /// event so the highlight can be undone; null when the menu opened over no student row.
        /// </summary>
        private GridViewRow _rightClickedRow;
        /// <summary>
        /// Whether that row was selected when the menu opened, which decides whether
        /// SelectedBackground or Background was recoloured, and so which one Closed must reset.
        /// </summary>
        private bool _isRightClickedRowSelected;

        private void LoadData()
        {
            Log.Event(
                "Loading data"
            );
            // Binding happens here rather than in the constructor, so the grid stays empty until
            // the timer ticks.
            GrdvStudents.ItemsSource = _students;
            BdrOverlay.Hide();
            OvcLoading.HideLoading();
            _isDataLoaded = true;
            Log.Event(
                "Loaded data"
            );
        }

        private void InitTimers()
        {
            Log.Event(
                "Initializing timers"
            );
            // Background priority and a one-second interval give the window and the loading
            // overlay time to render before the grid is filled.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) {Interval = 1.Seconds()};
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            // Only the grid stored in the overlay's Tag drives it; events from any other grid
            // leave the overlay as it is.
            if (gridView == (RadGridView) BdrStudentsNotFound.Tag)
            {
                // The overlay is visible only while the grid's current view has no items.
                BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
            }
        }

        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            // Finds the text block tagged "Total: " among the children of the grid's parent; if
            // the grid has no FrameworkElement parent or no such child exists, nothing changes.
            var totalTextBlock = (gridView.Parent as FrameworkElement)?.FindChildByTag<TextBlock>("Total: ");
            if (totalTextBlock != null)
            {
                totalTextBlock.Text = totalContent;
            }
        }

        #region CONSTRUCTOR

        public ImportDataWarningDialog(List<Student> students)
        {
            InitializeComponent();

            Log.Event(
                "Initialized"
            );

            // The list is only stored here; it reaches the grid on the timer tick.
            _students = students;
        }

        #endregion CONSTRUCTOR

        #region EVENT HANDLERS

        private void ImportDataWarningDialog_OnLoaded(
            object sender,
            RoutedEventArgs e
        )
        {
            // Guards against a repeated Loaded event once the data is already bound.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event(
                "Loaded"
            );

            OvcLoading.ShowLoading();

            InitTimers();
        }

        private void BtnConfirm_OnClick(
            object sender,
            RoutedEventArgs e
        )
        {
            Log.Event(
                "Button Confirm is OnClick"
            );

            CanGoToNextStep = true;
            Close();
        }

        private void BtnGoToImportApplicationsPage_OnClick(
            object sender,
            RoutedEventArgs e
        )
        {
            Log.Event(
                "Button GoToImportApplicationsPage is OnClick"
            );

            CanGoToNextStep = false;
            Close();
        }

        private void BtnClearGridViewFilter_OnClick(
            object sender,
            RoutedEventArgs e
        )
        {
            // The button's Tag names the grid to clear, so one handler can serve several clear
            // buttons.
            if (!(sender is Button button))
            {
                return;
            }

            if (!(button.Tag is RadGridView gridView))
            {
                return;
            }

            Log.Event(
                $"Button ClearGridViewFilter '{gridView.Name}' is OnClick"
            );

            gridView.OnClearFilters();

            UpdateNotFoundOverlay(gridView);

            // The search panel's watermark text box is looked up in the grid's visual tree and
            // emptied as well; if either is not found, this step is skipped.
            var searchTextBox = gridView.FindChildByType<GridViewSearchPanel>()
                ?.FindChildByType<RadWatermarkTextBox>();
            if (searchTextBox != null)
            {
                searchTextBox.Text = string.Empty;
            }
        }

        private void GridView_OnFilterOperatorsLoading(
            object sender,
            FilterOperatorsLoadingEventArgs e
        )
        {
            e.OnFilterOperatorsLoading();
        }

        private void GridView_OnFiltering(
            object sender,
            GridViewFilteringEventArgs e
        )
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltering(e);
        }

        private void GridView_OnFiltered(
            object sender,
            GridViewFilteredEventArgs e
        )
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            gridView.OnFiltered();

            // The total shows the rows left after filtering, so a filter that 12 of 40 students
            // pass shows "12".
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnSearched(
            object sender,
            GridViewSearchedEventArgs e
        )
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnDistinctValuesLoading(
            object sender,
            GridViewDistinctValuesLoadingEventArgs e
        )
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            switch (e.Column.UniqueName)
            {
                // Cells in this column may hold several groups separated by line breaks, so the
                // filter list offers each group once on its own. For example "A" + NewLine + "B"
                // and "B " become that value and "B" after trimming, then split into A, B, B, and
                // end as A, B.
                case "A+ Groups":
                    e.ItemsSource = gridView.GetDistinctValues(e.Column, false)
                        .OfType<string>()
                        .Select(g => g.Trim())
                        .Distinct()
                        .SelectMany(g => g.Split(new[] {Environment.NewLine}, StringSplitOptions.None).ToList())
                        .Distinct();
                    break;
            }
        }

        private void GrdvStudents_OnDataLoaded(
            object sender,
            EventArgs e
        )
        {
            if (!(sender is RadGridView gridView))
            {
                return;
            }

            Log.Event(
                "GridView Students is OnDataLoaded"
            );

            // Sets the total once rows are loaded, before any filter is applied.
            UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        }

        private void CmnStudents_OnOpening(
            object sender,
            RadRoutedEventArgs e
        )
        {
            Log.Event(
                "Menu Students is OnOpening"
            );
            // Cleared first so that Closed does nothing if opening is stopped by one of the checks
            // below.
            _rightClickedRow = null;

            if (!(sender is RadContextMenu menu))
            {
                // Marking Opening handled keeps the menu from opening when there is no usable row
                // under the click.
                e.Handled = true;
                return;
            }

            var currentRow = menu.GetClickedElement<GridViewRow>();
            if (currentRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!(currentRow.DataContext is Student student))
            {
                e.Handled = true;
                return;
            }

            _rightClickedRow = currentRow;

            // A selected row is painted through SelectedBackground and an unselected one through
            // Background, so the highlight colour goes to the property that matches the row's
            // state.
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

        private void CmnStudents_OnClosed(
            object sender,
            RoutedEventArgs e
        )
        {
            Log.Event(
                "Menu Students is OnClosed"
            );

            if (_rightClickedRow == null)
            {
                return;
            }

            if (_isRightClickedRowSelected)
            {
                // Both branches reset to white rather than to the colour the row had before the
                // menu opened.
                _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            }
            else
            {
                _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
            }
        }

        private void CmniViewStudentDetail_OnClick(
            object sender,
            RadRoutedEventArgs e
        )
        {
            Log.Event(
                "MenuItem ViewStudentDetail is OnClick"
            );

            // The clicked row is found through the menu that owns this item, which is the item's
            // parent.
            var contextMenu = (sender as FrameworkElement)?.Parent as RadContextMenu;
            if (contextMenu == null)
            {
                e.Handled = true;
                return;
            }

            var currentRow = contextMenu.GetClickedElement<GridViewRow>();
            if (currentRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!(currentRow.DataContext is Student student))
            {
                e.Handled = true;
            }
        }

        private void CmniViewStudentOnGalroLin_OnClick(
            object sender,
            RadRoutedEventArgs e
        )
        {
            Log.Event(
                "MenuItem ViewStudentOnGalroLin is OnClick"
            );

            var contextMenu = (sender as FrameworkElement)?.Parent as RadContextMenu;
            if (contextMenu == null)
            {
                e.Handled = true;
                return;
            }

            var currentRow = contextMenu.GetClickedElement<GridViewRow>();
            if (currentRow == null)
            {
                e.Handled = true;
                return;
            }

            if (!(currentRow.DataContext is Student student))
            {
                e.Handled = true;
                return;
            }

            try
            {
                // The URL joins the session's school API base with the student's GalroLinId; if
                // opening it throws, the error is only logged and the user sees nothing.
                WindowHelpers.OpenWithShell($"{Session.SchoolApiUrl}students/{student.GalroLinId}");
            }
            catch (Exception exception)
            {
                Log.Event(
                    $"Cannot view student {student.LegalForename} {student.LegalSurname} on Admissions+",
                    exception
                );
            }
        }

        private void LoadingTimer_OnTick(
            object sender,
            EventArgs e
        )
        {
            try
            {
                // Stopping on the first tick makes the timer fire once; if stopping throws, the
                // timer is set up again, and LoadData runs on either path.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event(
                    "Loading timer crashed. Try to initialize again",
                    exception
                );

                InitTimers();
            }

            LoadData();
        }

        #endregion EVENT HANDLERS
    }
}
