using Common.Controls;
using Humanizer;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Common.Shared;

namespace Common.Extensions
{
    public static class ControlExtensions
    {
        #region ShowElement

        /// <summary>
        /// Show any FrameworkElement control
        /// </summary>
        /// <param name="element"> Control element</param>
        public static void Show(this FrameworkElement element)
        {
            if (element == null) return;
            element.Visibility = Visibility.Visible;
        }

        #endregion ShowElement

        #region HideElement

        /// <summary>
        /// Hide any FrameworkElement control
        /// </summary>
        /// <param name="element">Control element</param>
        /// <param name="isHoldPosition"> Default to False - Hide control and do not hold its position in UI
        ///                               True          - Hide control but hold its position in UI
        /// </param>
        public static void Hide(this FrameworkElement element, bool isHoldPosition = false)
        {
            if (element == null) return;
            element.Visibility = isHoldPosition
                ? Visibility.Hidden
                : Visibility.Collapsed;
        }

        #endregion  HideElement

        #region EnableElement

        /// <summary>
        /// Enable any FrameworkElement control
        /// </summary>
        /// <param name="element">Control element</param>
        public static void Enable(this FrameworkElement element)
        {
            if (element == null) return;
            element.IsEnabled = true;
        }

        #endregion  EnableElement

        #region DisableElement

        /// <summary>
        /// Disable any FrameworkElement control
        /// </summary>
        /// <param name="element">Control element</param>
        public static void Disable(this FrameworkElement element)
        {
            if (element == null) return;
            element.IsEnabled = false;
        }

        #endregion  DisableElement

        #region ToggleButton

        /// <summary>
        /// Set ToggleButton.IsChecked = true
        /// </summary>
        /// <param name="toggleButton"></param>
        public static void Check(this System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            if (toggleButton == null) return;
            toggleButton.IsChecked = true;
        }

        /// <summary>
        /// Set ToggelButton.IsChecked = false
        /// </summary>
        /// <param name="toggleButton"></param>
        public static void Uncheck(this System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            if (toggleButton == null) return;
            toggleButton.IsChecked = false;
        }

        #endregion ToggleButton

        #region ClearText

        /// <summary>
        /// Clear textblock text
        /// </summary>
        /// <param name="textBlock"></param>
        public static void Clear(this TextBlock textBlock)
        {
            if (textBlock == null) return;
            textBlock.Text = string.Empty;
        }

        /// <summary>
        /// Clear textbox text
        /// </summary>
        /// <param name="textBox"></param>
        public static void Clear(this TextBox textBox)
        {
            if (textBox == null) return;
            textBox.Text = string.Empty;
        }

        #endregion ClearText

        #region ModalDialog

        /// <summary>
        /// Show Modal Dialog
        /// </summary>
        /// <param name="modal">Dialog to be shown</param>
        public static void ShowModal(this Window modal)
        {
            try
            {
                modal.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot open modal dialog", ex, SharedEnums.LogLevel.Error);
                if (SharedObjects.WindowLayers.Contains(modal))
                {
                    SharedObjects.WindowLayers.Remove(modal);
                    SharedObjects.WindowLayers.Last().Opacity = 1;
                }
            }
        }

        #endregion ModalDialog

        #region Boolean.ToVisibility

        /// <summary>
        /// Convert nullable.Boolean to Visibility
        /// </summary>
        /// <param name="nullableValue">nullable value of Boolean</param>
        /// <returns></returns>
        public static Visibility ToVisibility(this Boolean? nullableValue)
        {
            return nullableValue.ToBoolean() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Convert Boolean to Visibility
        /// </summary>
        /// <param name="booleanValue">Boolean value</param>
        /// <param name="isHidden">Whether to return Hidden of Collapse Visibility</param>
        /// <returns></returns>
        public static Visibility ToVisibility(this bool booleanValue, bool isHidden = false)
        {
            return booleanValue ? Visibility.Visible : isHidden ? Visibility.Hidden : Visibility.Collapsed;
        }

        #endregion Boolean.ToVisibility

        #region Visibility.ToBoolean

        /// <summary>
        /// Convert Visibility to Boolean
        /// </summary>
        /// <param name="visibility"></param>
        /// <returns></returns>
        public static Boolean ToBoolean(this Visibility visibility)
        {
            return visibility == Visibility.Visible;
        }

        #endregion Visibility.ToBoolean

        #region Validate controls

        /// <summary>
        /// Validate TextBox's Text property for its validity
        /// </summary>
        /// <param name="textBox"></param>
        /// <param name="snackbar"> snackbar to display error message </param>
        /// <param name="message"> message </param>
        /// <param name="messageType"> message type </param>
        /// <param name="mode"> message display mode </param>
        /// <param name="isFocusing"> whether the TextBox get focused </param>
        /// <returns></returns>
        public static bool Validate(this TextBox textBox, Snackbar snackbar, string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Error, SharedEnums.MessageMode mode = SharedEnums.MessageMode.Default, bool isFocusing = true)
        {
            try
            {
                if (textBox.Text.IsNotNullOrWhiteSpace()) return true;

                if(isFocusing) textBox.Focus();
                snackbar.ShowMessage(message, messageType, mode);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot validate TextBox", ex, SharedEnums.LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Validate PasswordBox's Password property for its validity
        /// </summary>
        /// <param name="passwordBox"></param>
        /// <param name="snackbar"> snackbar to display error message </param>
        /// <param name="message">message</param>
        /// <param name="mode"> message display mode </param>
        /// <param name="messageType"> message type </param>
        /// <param name="isFocusing"> whether the PasswordBox get focused </param>
        /// <returns></returns>
        public static bool Validate(this PasswordBox passwordBox, Snackbar snackbar, string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Error, SharedEnums.MessageMode mode = SharedEnums.MessageMode.Default, bool isFocusing = true)
        {
            try
            {
                if (passwordBox.Password.IsNotNullOrWhiteSpace()) return true;

                if (isFocusing) passwordBox.Focus();
                snackbar.ShowMessage(message, messageType, mode);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot validate PasswordBox", ex, SharedEnums.LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Validate ComboBox's SelectedItem property for its validity
        /// </summary>
        /// <param name="comboBox"></param>
        /// <param name="snackbar"> snackbar to display error message </param>
        /// <param name="message">message</param>
        /// <param name="messageType"> message type </param>
        /// <param name="mode"> message display mode </param>
        /// <param name="isFocusing"> whether the ComboBox get focused </param>
        /// <returns></returns>
        public static bool Validate(this ComboBox comboBox, Snackbar snackbar, string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Error, SharedEnums.MessageMode mode = SharedEnums.MessageMode.Default, bool isFocusing = true)
        {
            try
            {
                if (comboBox.SelectedIndex >= 0) return true;

                if (isFocusing)
                {
                    comboBox.Focus();
                    comboBox.IsDropDownOpen = true;
                }

                snackbar.ShowMessage(message, messageType, mode);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot validate ComboBox", ex, SharedEnums.LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Validate RadComboBox's SelectedItem property for its validity
        /// </summary>
        /// <param name="comboBox"></param>
        /// <param name="snackbar"> snackbar to display error message </param>
        /// <param name="message">message</param>
        /// <param name="messageType"> message type </param>
        /// <param name="mode"> message display mode </param>
        /// <param name="isFocusing"> whether the RadComboBox get focused </param>
        /// <returns></returns>
        public static bool Validate(this RadComboBox comboBox, Snackbar snackbar, string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Error, SharedEnums.MessageMode mode = SharedEnums.MessageMode.Default, bool isFocusing = true, bool isDropDownOpen = true)
        {
            try
            {
                if (comboBox.SelectedIndex >= 0) return true;
                if(isFocusing) comboBox.Focus();
                comboBox.IsDropDownOpen = isDropDownOpen;
                snackbar.ShowMessage(message, messageType, mode);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot validate RadComboBox", ex, SharedEnums.LogLevel.Error);
            }

            return false;
        }

        #endregion Validator

        #region Snackbar

        /// <summary>
        /// Show messsage to snackbar
        /// </summary>
        /// <param name="snackbar">snackbar to show message</param>
        /// <param name="message">message to be displayed</param>
        /// <param name="messageType">message type to display suitable background color
        /// - Info: Blue
        /// - Warning: Yellow
        /// - Error: Red
        /// </param>
        /// <param name="mode">display mode to display on or off actionContent message</param>
        /// <param name="actionContent">content of snackbar action button</param>
        /// <param name="action">action of snackbar action button</param>
        /// <param name="duration">display duration</param>
        public static async void ShowMessage(this Snackbar snackbar, string message, SharedEnums.MessageType messageType = SharedEnums.MessageType.Error, SharedEnums.MessageMode mode = SharedEnums.MessageMode.Default, string actionContent = null, Action<object> action = null, TimeSpan duration = default)
        {
            if (message == string.Empty) return;

            try
            {
                //Snackbar display milisecond duration
                var displayDuration = actionContent.IsNullOrEmpty() ? 2.Seconds() : 3.Seconds();

                await snackbar.HideMessage();

                switch (messageType)
                {
                    case SharedEnums.MessageType.Success:
                        duration = duration == default(TimeSpan) ? displayDuration : duration;

                        snackbar.Background = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_GREEN
                            : Shared.SharedConstants.COLOR_TRANSPARENT;

                        snackbar.Foreground = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_WHITE
                            : Shared.SharedConstants.COLOR_GREEN;
                        break;
                    case SharedEnums.MessageType.Info:
                        duration = duration == default(TimeSpan) ? displayDuration : duration;

                        snackbar.Background = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_BLUE
                            : Shared.SharedConstants.COLOR_TRANSPARENT;

                        snackbar.Foreground = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_WHITE
                            : Shared.SharedConstants.COLOR_BLUE;
                        break;
                    case SharedEnums.MessageType.Warning:
                        duration = duration == default(TimeSpan) ? 3.Seconds() : duration;

                        snackbar.Background = Shared.SharedConstants.COLOR_YELLOW;

                        snackbar.Foreground = Shared.SharedConstants.COLOR_PRIMARY;
                        break;
                    case SharedEnums.MessageType.Error:
                        duration = duration == default(TimeSpan) ? 5.Seconds() : duration;

                        snackbar.Background = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_RED
                            : Shared.SharedConstants.COLOR_TRANSPARENT;

                        snackbar.Foreground = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_WHITE
                            : Shared.SharedConstants.COLOR_RED;
                        break;
                    case SharedEnums.MessageType.Critical:
                        duration = duration == default(TimeSpan) ? 3.Seconds() : duration;

                        snackbar.Background = Shared.SharedConstants.COLOR_TRANSPARENT;

                        snackbar.Foreground = Shared.SharedConstants.COLOR_RED;
                        break;
                    default:
                        duration = duration == default(TimeSpan) ? 3.Seconds() : duration;

                        snackbar.Background = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_RED
                            : Shared.SharedConstants.COLOR_TRANSPARENT;

                        snackbar.Foreground = mode == SharedEnums.MessageMode.Default
                            ? Shared.SharedConstants.COLOR_WHITE
                            : Shared.SharedConstants.COLOR_RED;
                        break;
                }

                snackbar.MessageQueue?.Enqueue(message, actionContent, action, null, true, true, duration);
            }
            catch (Exception ex)
            {
                Log.Event($"SCannot show snackbar message: {message}", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Hide snackbar
        /// </summary>
        /// <param name="snackbar">snackbar to hide</param>
        /// <returns></returns>
        public static async Task HideMessage(this Snackbar snackbar)
        {
            try
            {
                // Clear the message
                snackbar.MessageQueue?.Clear();
                snackbar.IsActive = false;

                // Wait for deactivate storyboard
                await Task.Run(() => Thread.Sleep(snackbar.DeactivateStoryboardDuration));
            }
            catch (Exception ex)
            {
                Log.Event("Cannot hide snackbar", ex, SharedEnums.LogLevel.Error);
            }
        }

        #endregion Snackbar

        #region DeselectAllItems

        /// <summary>
        /// Deselect all items of ListBox
        /// </summary>
        /// <param name="listBox">ListBox to deselect all</param>
        public static void DeselectAll(this ListBox listBox)
        {
            try
            {
                listBox.SelectedItem = null;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot hide deselect all items of ListBox", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Deselect all items of RadGridView
        /// </summary>
        /// <param name="gridView">RadGridView to deselect all</param>
        public static void DeselectAll(this RadGridView gridView)
        {
            try
            {
                gridView.SelectedItem = null;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot hide deselect all items of RadGridView", ex, SharedEnums.LogLevel.Error);
            }
        }

        #endregion DeselectAllItems

        #region IsSelectAll

        /// <summary>
        /// Check whether all items in ListBox are selected
        /// </summary>
        /// <param name="listBox">list box to be checked</param>
        public static bool IsSelectAll(this ListBox listBox)
        {
            try
            {
                return listBox.SelectedItems.Count == listBox.Items.Count;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get IsSelectAll property of ListBox", ex, SharedEnums.LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Check whether all items in RadGridView are selected
        /// </summary>
        /// <param name="gridView">GridView to be checked</param>
        public static bool IsSelectAll(this RadGridView gridView)
        {
            return gridView.SelectedItems.Count == gridView.Items.Count;
        }

        #endregion IsSelectAll

        #region SetFilterOperatorAsContains

        /// <summary>
        /// Set filter operator as Contains on GridView FilterOperatorsLoaded event
        /// </summary>
        /// <param name="e">GridView FilterOperatorsLoadingEventArgs</param>
        public static void OnFilterOperatorsLoading(this FilterOperatorsLoadingEventArgs e)
        {
            // Set custom default GridView filter operator
            if (e.AvailableOperators.Contains(Telerik.Windows.Data.FilterOperator.Contains))
            {
                e.DefaultOperator1 = Telerik.Windows.Data.FilterOperator.Contains;
                e.DefaultOperator2 = Telerik.Windows.Data.FilterOperator.Contains;
            }
            else
            {
                e.DefaultOperator1 = Telerik.Windows.Data.FilterOperator.IsGreaterThanOrEqualTo;
                e.DefaultOperator2 = Telerik.Windows.Data.FilterOperator.IsLessThanOrEqualTo;
            }

        }

        #endregion SetFilterOperatorAsContains

        #region GridViewFiltering

        /// <summary>
        /// Do something on GridView start filtering
        /// </summary>
        /// <param name="gridView">GridView that is being filtering</param>
        /// <param name="e">GridViewFilteringEventArgs</param>
        public static void OnFiltering(this RadGridView gridView, GridViewFilteringEventArgs e)
        {
            // Check gridView is null
            if (gridView == null) return;

            // Log event
            Log.Event($"GridView {gridView.Name} is on Filtering");

            // Start validation
            try
            {
                // Trying to add filter
                if (e.Added != null && e.Added.Any())
                {
                    // Get the added filter descriptor
                    var addedFilter = e.Added.First() as FilterDescriptor;

                    // Check if the added filter is not null and is a Contains filter with an empty value
                    if (addedFilter != null &&
                        // Filter operator is contains
                        addedFilter.Operator == Telerik.Windows.Data.FilterOperator.Contains &&

                        // Filter value is null or empty
                        addedFilter.Value.ToString().IsNullOrEmpty())
                    {
                        // Add one more new filter descriptor - For direct SQL query
                        gridView.FilterDescriptors.Add(new FilterDescriptor(addedFilter.Member, Telerik.Windows.Data.FilterOperator.IsEqualTo, addedFilter.Value));
                    }
                }

                // Try removing filter
                if (e.Removed != null && e.Removed.Any())
                {
                    // Get the removed filter descriptor
                    var removedItem = e.Removed.First();
                    var removedFilter = removedItem as FilterDescriptor;

                    // Check if the removed filter is null then return
                    if (removedFilter == null ||
                        !(
                            // Check if the removed filter operator is contains
                            removedFilter.Operator == Telerik.Windows.Data.FilterOperator.Contains &&

                            // Check if the removed filter value is null or empty
                            removedFilter.Value.ToString().IsNullOrEmpty()
                        )) return;

                    // Remove another one new filter descriptor to be matched - For direct SQL query
                    gridView.FilterDescriptors.Remove(gridView.FilterDescriptors.OfType<FilterDescriptor>().First(fd => fd.Member == removedFilter.Member && fd.Value == removedFilter.Value));
                }
            }
            catch (Exception exception)
            {
                // Log error
                Log.Event($"Unexpected error when Filtering GridView {gridView.Name}", exception, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Do something on GridView finish filtering
        /// </summary>
        /// <param name="gridView">GridView that has finished filtering</param>
        public static void OnFiltered(this RadGridView gridView)
        {
            // Check gridView is null
            if (gridView == null) return;

            // Log event
            Log.Event($"GridView {gridView.Name} is on Filtered");
        }

        #endregion GridViewFiltering

        #region ClearGridViewFilters
        /// <summary>
        /// Clear GridView all filters
        /// </summary>
        /// <param name="gridView">GridView that need filters to be removed</param>
        public static void OnClearFilters(this RadGridView gridView, List<string> ignoredColumns = null)
        {
            if (ignoredColumns == null) ignoredColumns = new List<string>();

            // Block selection before clearing filters to avoid selection changes
            // due to index shifts during filtering operations
            GridViewPersistSelectionBehavior.SetFiltering(gridView, true);

            // Save original grid's FilterDescriptors
            var oldFilterDescriptors = gridView.FilterDescriptors.OfType<MemberColumnFilterDescriptor>().ToList();

            // Remove filter column descriptors that are not ignored
            foreach (var itemToRemove in oldFilterDescriptors.Where(d =>
                         ignoredColumns.All(c => c.ToLowerTrim() != d.Member.ToLowerTrim())).ToList())
            {
                oldFilterDescriptors.Remove(itemToRemove);
            }

            // Clear grid view sort filter descriptors
            gridView.SortDescriptors.Clear();

            // Suspend notification from FilterDescriptors changes
            gridView.FilterDescriptors.SuspendNotifications();

            // Remove each column all filters
            foreach (var column in gridView.Columns)
            {
                // Skip ignored columns
                if (ignoredColumns.Any(c => c.ToLowerTrim() == column.UniqueName.ToLowerTrim())) continue;

                column.ClearFilters();
            }

            // Resume notification from FilterDescriptors changes
            gridView.FilterDescriptors.ResumeNotifications();

            // Get search panel
            var searchPanel =
                gridView.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();

            // Execute clear SearchValue command
            (GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand)?.Execute(null, searchPanel);

            // Re-enable selection after filter operations complete
            GridViewPersistSelectionBehavior.SetFiltering(gridView, false);
        }
        #endregion

        #region GetSelectedItems

        /// <summary>
        /// Get GridView selected items that are persisted
        /// </summary>
        /// <param name="gridView">GridView to get persisted selected item</param>
        /// <returns>Return HashSet of objects</returns>
        public static HashSet<object> PersistentSelectedItems(this RadGridView gridView)
        {
            return GridViewPersistSelectionBehavior.GetSelectedItems(gridView);
        }

        /// <summary>
        /// Clear GridView selected items that are persisted
        /// </summary>
        /// <param name="gridView">GridView to clear persisted selected items</param>
        /// <returns>Return the emptied HashSet of objects</returns>
        public static HashSet<object> ClearSelectedItems(this RadGridView gridView)
        {
            GridViewPersistSelectionBehavior.ClearSelectedItems(gridView);
            return GridViewPersistSelectionBehavior.GetSelectedItems(gridView);
        }

        #endregion GetSelectedItems
    }
}
