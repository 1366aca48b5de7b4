/*
 * Lets the user choose which academic year becomes current from a grid of the years supplied by
 * the caller, then applies the change through AcademicYearProcess on a worker thread and reports
 * whether it succeeded. The chosen year is tracked by the IsSelectedAcademicYear flag on the items
 * themselves. Each grid selection leaves exactly one flag set, and the Update button reads that
 * flag. Binding is deferred: Loaded starts a one-second timer, whose tick calls LoadData to set
 * the DataContext and hide the loading overlay. Mouse moves over the grid recolour the icon in the
 * IsCurrent column of the row under the pointer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Dialogs
{
    public partial class SelectCurrentAcademicYearDialog : BaseDialog
    {
        /// <summary>
        /// Must match the UniqueName of the grid column that holds the current-year icon, or no
        /// icon is found and the hover colouring does nothing.
        /// </summary>
        private const string IS_CURRENT_COLUMN_NAME = "IsCurrent";

        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// Holds the caller's collection instance, so flag changes made on its items are visible to
        /// the caller after the dialog closes.
        /// </summary>
        public ObservableCollection<SimsAcademicYear> AcademicYears;
        private bool _isDataLoaded;
        /// <summary>
        /// May be null when no supplied year is flagged and the user never selects a row.
        /// </summary>
        private SimsAcademicYear _currentAcademicYear;
        /// <summary>
        /// Null until Update completes, then the value returned by ChangeCurrentAcademicYear.
        /// </summary>
        private bool? _dialogResult;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public SimsAcademicYear GetCurrentAcademicYear()
        {
            return _currentAcademicYear;
        }

        public ObservableCollection<SimsAcademicYear> GetAcademicYears()
        {
            return AcademicYears;
        }

        private async void LoadData()
        {
            Log.Event("Loading data");
            DataContext = AcademicYears;
            await ThreadHelpers.Sleep();
            // The flag is set only after the pause, so a Loaded event raised before then would
            // still start another timer.
            _isDataLoaded = true;
            OvcLoading.HideLoading();
            Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");
            // Background priority plus a one-second interval means the first tick comes after the
            // window has had time to render its loading state.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        public SelectCurrentAcademicYearDialog(ObservableCollection<SimsAcademicYear> academicYears)
        {
            InitializeComponent();
            Log.Event("Initialized");
            AcademicYears = academicYears;
            // Takes the first flagged year if several are flagged; null if none is.
            _currentAcademicYear = AcademicYears.FirstOrDefault(y => y.IsSelectedAcademicYear);
        }

        private void SelectAcademicYearDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Stops a repeated Loaded event from restarting the timer and rebinding once data is
            // loaded.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");
            InitTimers();
        }

        private async void BtnUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Update is OnClick");
            // Reads the item flag instead of _currentAcademicYear. If nothing is flagged, the
            // dialog stays open and the result stays null.
            var selectedAcademicYear = AcademicYears.FirstOrDefault(y => y.IsSelectedAcademicYear);
            if (selectedAcademicYear is null)
            {
                return;
            }

            var isChanged = false;

            //update
            await Task.Run(() =>
            {
                var academicProcess = new AcademicYearProcess();
                isChanged = academicProcess.ChangeCurrentAcademicYear(selectedAcademicYear.SimsId);
            });
            _dialogResult = isChanged;
            this.Close();
        }

        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ClearGridViewFilter is OnClick");
            // The button's Tag is expected to carry the grid it clears; any other sender or tag is
            // ignored.
            if (sender is not Button button)
            {
                return;
            }
            if (button.Tag is not RadGridView gridView)
            {
                return;
            }

            gridView.OnClearFilters();

            // The search box text is cleared separately. If either the search panel or its text
            // box is not found, only the filters are cleared.
            var searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
            var searchingTextBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();
            if (searchingTextBox is null)
            {
                return;
            }

            searchingTextBox.Text = string.Empty;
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
        }

        private void GrdvAcademicYears_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("GridView AcademicYears loaded");
            if (sender is not RadGridView gridView)
            {
                return;
            }

            // Passing true as the last argument means the handler also receives mouse moves that
            // inner grid elements have already marked handled.
            gridView.AddHandler(MouseMoveEvent, new MouseEventHandler(GrdvAcademicYears_OnMouseMove), true);

            //move border
            var runtimeScrollViewer = gridView.ChildrenOfType<ScrollViewer>().FirstOrDefault();
            // When the vertical scroll bar shows, the separator's right margin of 18 keeps it
            // clear of the bar; otherwise it uses a margin of 1. This runs only when the grid
            // loads, so later scroll bar changes do not move it.
            if (runtimeScrollViewer != null && runtimeScrollViewer.ComputedVerticalScrollBarVisibility.ToBoolean())
            {
                BdrBottomSeparator.Margin = new Thickness(1, 0, 18, 1);
            }
            else
            {
                BdrBottomSeparator.Margin = new Thickness(1, 0, 1, 1);
            }
        }

        /// <summary>
        /// Works in two passes. It first resets every row's icon to the primary colour, then
        /// colours only the hovered row's icon with the accent. At most one row is accented at a
        /// time, and none when the pointer is outside any row.
        /// </summary>
        private void GrdvAcademicYears_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not RadGridView gridViewCharts)
            {
                return;
            }
            if (e.OriginalSource is not FrameworkElement source)
            {
                return;
            }

            try
            {
                //clone current rows
                var runtimeGridViewRow = gridViewCharts.ChildrenOfType<GridViewRow>().ToList();

                foreach (var row in runtimeGridViewRow)
                {
                    var iconCell = row.Cells.FirstOrDefault(c => c.Column.UniqueName == IS_CURRENT_COLUMN_NAME);
                    var gridViewCheckBoxSelectColumn = iconCell?.FindChildByType<PackIcon>();
                    if (gridViewCheckBoxSelectColumn is not null)
                    {
                        gridViewCheckBoxSelectColumn.Foreground = SharedConstants.COLOR_PRIMARY;
                    }
                }

                //handle row level
                var runtimeCurrentMouseOverRow = source.ParentOfType<GridViewRow>();
                if (runtimeCurrentMouseOverRow is not null)
                {
                    var iconCell = runtimeCurrentMouseOverRow.Cells.FirstOrDefault(c => c.Column.UniqueName == IS_CURRENT_COLUMN_NAME);
                    var gridViewCheckBoxSelectColumn = iconCell?.FindChildByType<PackIcon>();
                    if (gridViewCheckBoxSelectColumn is not null)
                    {
                        gridViewCheckBoxSelectColumn.Foreground = SharedConstants.COLOR_ACCENT;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error while calculate row background color", ex, SharedEnums.LogLevel.ERROR);
            }
        }

        private void GrdvAcademicYears_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sender is not RadGridView grid)
            {
                return;
            }
            var primaryItem = grid.SelectedItem;
            // A null or non-year SelectedItem, such as after deselection, leaves all flags
            // unchanged.
            if (primaryItem is not SimsAcademicYear selectedAcademicYear)
            {
                return;
            }

            // Clears every flag and then sets the one whose SimsId matches. For example, with
            // years 5 and 7 and year 7 selected, year 5 is cleared and year 7 is flagged.
            foreach (var year in AcademicYears)
            {
                year.IsSelectedAcademicYear = false;
            }
            AcademicYears.First(y => y.SimsId == selectedAcademicYear.SimsId).IsSelectedAcademicYear = true;

            _currentAcademicYear = selectedAcademicYear;
            Log.Event("GridView AcademicYears selection changed: " + _currentAcademicYear.Description);
        }

        /// <summary>
        /// Stopping the timer and dropping it makes the tick a one-shot. If stopping throws, a new
        /// timer is started, yet LoadData still runs below, so it would run again on that timer's
        /// tick.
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
    }
}
