/*
 * Shows a modal WPF grid of SIMS people whose IsContact flag is set and lets the user pick one. On
 * Loaded it shows a loading overlay and starts a one-second background timer. The timer's first
 * tick stops it and runs LoadData, which builds the view model off the UI thread, binds it,
 * preselects any earlier manual match and hides the overlays. Confirm records the chosen row,
 * copies it onto the current contact when there is one, sets the result to true and closes.
 * Callers read GetResult and GetSelectedManuallySimsContact afterwards, and the filter and search
 * handlers keep the "not found" border in step with the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;
using FilterOperator = Telerik.Windows.Data.FilterOperator;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectSimsContactDialog.xaml
    /// </summary>
    public partial class SelectSimsContactDialog
    {
        #region Properties

        /// <summary>
        /// Assigned on a worker thread inside LoadData, so it stays null until the first timer tick
        /// has finished loading.
        /// </summary>
        public SelectSimsContactViewModel SelectSimsContactViewModel;

        /// <summary>
        /// When null, the dialog is in plain selection mode: a narrower window, a hidden matching
        /// score column, no reset on closing and no write-back on confirm.
        /// </summary>
        private readonly SimsMatchingPerson _currentContact;

        private readonly List<SimsMatchingPerson> _allSimsContacts;

        private SimsMatchingPerson _selectedManuallySimsPerson;

        private DispatcherTimer _loadingTimer;

        /// <summary>
        /// Set only at the end of LoadData, so a later Loaded event does not show the spinner and
        /// start a new timer again.
        /// </summary>
        private bool _isDataLoaded;

        /// <summary>
        /// Stays null unless Confirm succeeds, so closing the window any other way leaves the
        /// result null.
        /// </summary>
        private bool? _dialogResult;

        #endregion Properties

        #region Methods

        /// <summary>
        /// The view model constructor runs on a thread pool thread so the UI stays responsive. Code
        /// after the await resumes on the dispatcher thread, which DataContext and the grid
        /// controls require.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            await Task.Run(() => SelectSimsContactViewModel = new SelectSimsContactViewModel(_currentContact, _allSimsContacts));
            DataContext = SelectSimsContactViewModel;

            if (_currentContact?.ManualMatchSimsPerson != null)
            {
                // Matching by SimsPersonId finds the instance held in the grid's own list, which
                // the grid can then select even if the stored match is a different object.
                var matchedSimsPerson = _allSimsContacts.FirstOrDefault(
                    s => s.SimsPersonId == _currentContact.ManualMatchSimsPerson.SimsPersonId);

                if (matchedSimsPerson != null)
                {
                    GrdvContacts.SelectedItem = matchedSimsPerson;
                    GrdvContacts.ScrollIntoView(matchedSimsPerson);
                }
            }

            // The overlays are hidden only once the data context and preselection are in place.
            BdrOverlay.Hide();
            OvcLoading.HideLoading();

            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        /// <summary>
        ///     Get dialog result
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Null until Confirm succeeds with a selected row.
        /// </summary>
        public SimsMatchingPerson GetSelectedManuallySimsContact()
        {
            return _selectedManuallySimsPerson;
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Background priority ranks below rendering, so the tick gives the window a chance to
            // draw the loading overlay before loading begins.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            // Only the grid referenced by the border's Tag drives it, and the border becomes
            // visible when that grid has no items left after filtering or searching.
            if (gridView == BdrContactsNotFound.Tag)
                BdrContactsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }

        /// <summary>
        /// The search panel comes from the grid's template and may not exist yet, so the lookup
        /// polls every 100 ms. Timeout grows by 0.1 per try, giving about ten tries, roughly one
        /// second, before logging an error.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            Log.Event("Loading extra UI");
            GridViewSearchPanel searchPanel = null;
            var timeout = 0f;
            while (searchPanel == null)
            {
                if (timeout >= 1)
                {
                    Log.Event("Cannot find search bar until time out", LogLevel.Error);
                    break;
                }

                searchPanel = gridView.FindChildByType<GridViewSearchPanel>();

                timeout += 0.1f;
                await ThreadHelpers.Sleep(100.Milliseconds());
            }

            // If the panel was never found, the watermark is left unchanged.
            var watermarkTextBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();
            if (watermarkTextBox == null) return;

            watermarkTextBox.WatermarkContent =
                Extensions.CreateWaterMarkContent(watermarkContent);
        }

        #endregion Methods

        #region Constructor

        public SelectSimsContactDialog(List<SimsMatchingPerson> allSimsPeople, SimsMatchingPerson currentContact = null)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _currentContact = currentContact;
            // Non-contacts are dropped once here, so the grid, the preselection lookup and the
            // view model all see the same filtered list.
            _allSimsContacts = allSimsPeople.Where(p => p.IsContact).ToList();
        }

        #endregion Constructor

        #region Events

        private void SelectSimsContactDialog_OnInitialized(object sender, EventArgs e)
        {
            // With no current contact there are no scores to show, so the score column is hidden
            // and the window is narrower, 1366 wide instead of 1600.
            if (_currentContact == null)
            {
                Width = 1366;
                Height = 720;
                GvcMatchingScore.IsVisible = false;
            }
            else
            {
                Width = 1600;
                Height = 720;
                GvcMatchingScore.IsVisible = true;
            }
        }

        private void SelectSimsContactDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;
            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void SelectSimsContactDialog_OnClosing(object sender, CancelEventArgs e)
        {
            if (_currentContact == null) return;
            // Only runs in matching mode, and the null check covers a dialog closed before loading
            // finished.
            SelectSimsContactViewModel?.ResetMatchingData();
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            var selectedPerson = GrdvContacts.SelectedItem as SimsMatchingPerson;
            if (selectedPerson == null)
            {
                SnbSelectSimsContact.ShowMessage("Please select a contact to continue");
                return;
            }

            if (_currentContact != null)
            {
                // Mutates the caller's object directly before the dialog closes.
                _currentContact.ManualMatchSimsPerson = selectedPerson;
            }

            _selectedManuallySimsPerson = selectedPerson;

            _dialogResult = true;
            Close();
        }

        private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            Log.Event("Button ClearGridViewFilter is OnClick");

            var gridView = button.Tag as RadGridView;
            if (gridView == null) return;

            // Both the column filters and the search box text are cleared, so the grid returns to
            // showing every contact.
            gridView.OnClearFilters();
            var watermarkTextBox = gridView.FindChildByType<GridViewSearchPanel>()
                ?.FindChildByType<RadWatermarkTextBox>();
            if (watermarkTextBox == null) return;

            watermarkTextBox.Text = string.Empty;

            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            e.OnFilterOperatorsLoading();
        }

        private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
        {
            var gridView = sender as RadGridView;
            if (gridView == null) return;

            gridView.OnFiltering(e);
        }

        private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            var gridView = sender as RadGridView;
            if (gridView == null) return;

            gridView.OnFiltered();
            UpdateNotFoundOverlay(gridView);
        }

        private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
        {
            var gridView = sender as RadGridView;
            if (gridView == null) return;

            UpdateNotFoundOverlay(gridView);
            // A completed search also ends any loading indicator that is still showing.
            OvcLoading.HideLoading();
        }

        private async void GrdvContacts_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var gridView = sender as RadGridView;
            if (gridView == null) return;

            // Runs on every visibility change, repeating the search panel lookup each time.
            await LoadExtraUI(gridView, "Search contacts");
        }

        private void GrdvContacts_SelectionChanging(object sender, SelectionChangingEventArgs e)
        {
            // Deselection-only changes pass through untouched. An added row that is not a
            // SimsMatchingPerson is cancelled and marked handled.
            if (e.AddedItems.Count == 0) return;

            var simsPerson = e.AddedItems.FirstOrDefault() as SimsMatchingPerson;
            if (simsPerson == null)
            {
                e.Cancel = true;
                e.Handled = true;
                return;
            }

            SnbSelectSimsContact.ShowMessage($"Selected SIMS contact {simsPerson.FullName}",
                messageType: MessageType.Information);
        }

        private void GrdvContacts_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // Allow Single selection
            var o = e.AddedItems.FirstOrDefault();
            if (o != null)
                foreach (var item in GrdvContacts.SelectedItems.Cast<SimsMatchingPerson>().ToList())
                {
                    if (item != o)
                        GrdvContacts.SelectedItems.Remove(item);
                }
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and discarding the timer makes the tick act once, so LoadData runs once
                // per started timer.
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

        private void BdrViewSimsData_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
            {
                e.Handled = true;
                return;
            }

            Log.Event("Border ViewSimsData is OnClick");
            // The handler walks up from the clicked border to its row and then to the grid. Any
            // missing link marks the preview event handled, which stops its further routing.
            var gridViewRow = border.ParentOfType<GridViewRow>();
            if (gridViewRow == null)
            {
                e.Handled = true;
                return;
            }

            var gridView = gridViewRow.ParentOfType<RadGridView>();
            if (gridView == null)
            {
                e.Handled = true;
                return;
            }

            var simsPerson = gridViewRow.DataContext as SimsMatchingPerson;
            if (simsPerson == null)
            {
                e.Handled = true;
                return;
            }

            // The details dialog is opened modally for the clicked row's person id, independent of
            // the current selection.
            new ViewSimsContactDetailsDialog(simsPerson.SimsPersonId).ShowModal();
        }

        #endregion Events
    }
}
