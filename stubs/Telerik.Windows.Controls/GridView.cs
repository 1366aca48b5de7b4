// Stand-in for Telerik UI for WPF (not served by the package registry here): the data grid, its
// columns, rows and cells, and the arguments of its events. The grid shows its rows and columns
// through WPF's DataGrid, as GridViewRows holding a GridViewCell a column, raises DataLoaded when
// the rows load, and keeps the user's selection in step with SelectedItem and SelectedItems,
// raising its selection events. Its search panel and its columns' distinct-values filters hide the
// rows they turn down, raising the searching and filtering events; the filter and sort descriptors
// are held as data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    #region DataControl

    /// <summary>
    /// Base of the data controls: the items shown, taken from <see cref="ItemsSource"/>, and the
    /// selection. A change of the selection, by the user or by code through SelectedItem or
    /// SelectedItems, is first offered to SelectionChanging, which may cancel it, and then reported
    /// by SelectionChanged.
    /// </summary>
    public class DataControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DataControl), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode), typeof(DataControl), new PropertyMetadata(SelectionMode.Single));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>True while the control itself writes the selection, so its own writes are not offered again.</summary>
        private bool _isChangingSelection;

        public DataControl()
        {
            SelectedItems = new SelectedItemCollection(this);
            Items = new DataItemCollection(Dispatcher);
        }

        /// <summary>The items shown: those of ItemsSource that the control's filters let through.</summary>
        public DataItemCollection Items { get; }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ObservableCollection<object> SelectedItems { get; }

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        /// <summary>State of the search panel's search.</summary>
        public SearchStateManager SearchStateManager { get; } = new SearchStateManager();

        public event EventHandler<SelectionChangingEventArgs> SelectionChanging;

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>Brings the item into view; the base control shows no rows, so there is nothing to scroll.</summary>
        public virtual void ScrollIntoView(object dataItem)
        {
        }

        /// <summary>
        /// Offers a change of the selection to SelectionChanging. Unless a handler cancels it, the
        /// change is made in SelectedItems, SelectedItem follows (it stays while still selected, else
        /// becomes the first selected item) and SelectionChanged is raised. Either way the rows
        /// shown as selected are set to the selection, so a cancelled pick is undone on screen.
        /// </summary>
        protected void ChangeSelection(IEnumerable removed, IEnumerable added)
        {
            if (_isChangingSelection) return;

            var removedItems = removed.Cast<object>().Where(SelectedItems.Contains).Distinct().ToList();
            var addedItems = added.Cast<object>().Where(item => item != null && !SelectedItems.Contains(item)).Distinct().ToList();
            var isMade = removedItems.Count > 0 || addedItems.Count > 0;
            if (isMade)
            {
                var changing = new SelectionChangingEventArgs(removedItems, addedItems);
                SelectionChanging?.Invoke(this, changing);
                isMade = !changing.Cancel;
            }

            _isChangingSelection = true;
            try
            {
                if (isMade)
                {
                    foreach (var item in removedItems) SelectedItems.Remove(item);
                    foreach (var item in addedItems.Where(item => !SelectedItems.Contains(item))) SelectedItems.Add(item);
                }

                if (!SelectedItems.Contains(SelectedItem)) SetCurrentValue(SelectedItemProperty, SelectedItems.FirstOrDefault());
                ShowSelection();
            }
            finally
            {
                _isChangingSelection = false;
            }

            if (isMade) SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(removedItems, addedItems));
        }

        /// <summary>Shows the selection in the control's rows; the base control shows none.</summary>
        protected virtual void ShowSelection()
        {
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataControl)d).Items.SetSource(e.NewValue as IEnumerable);
        }

        /// <summary>Setting SelectedItem selects that item alone; null selects nothing.</summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (DataControl)d;
            control.ChangeSelection(control.SelectedItems.Where(item => !Equals(item, e.NewValue)).ToList(), new[] { e.NewValue });
        }

        /// <summary>
        /// The selected items. Adding, removing or clearing by code goes through
        /// <see cref="ChangeSelection"/> like a pick by the user.
        /// </summary>
        private sealed class SelectedItemCollection : RadObservableCollection<object>
        {
            private readonly DataControl _owner;

            public SelectedItemCollection(DataControl owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, object item)
            {
                if (_owner._isChangingSelection) base.InsertItem(index, item);
                else _owner.ChangeSelection(Array.Empty<object>(), new[] { item });
            }

            protected override void RemoveItem(int index)
            {
                if (_owner._isChangingSelection) base.RemoveItem(index);
                else _owner.ChangeSelection(new[] { this[index] }, Array.Empty<object>());
            }

            protected override void ClearItems()
            {
                if (_owner._isChangingSelection) base.ClearItems();
                else _owner.ChangeSelection(this.ToList(), Array.Empty<object>());
            }
        }
    }

    /// <summary>
    /// A live view of a data control's ItemsSource: it counts and enumerates the source's items
    /// that its filter lets through, and passes on the source's changes, on the control's thread
    /// however the source raised them; a new source or filter is announced as a Reset.
    /// </summary>
    public class DataItemCollection : IEnumerable, INotifyCollectionChanged
    {
        private readonly Dispatcher _dispatcher;

        private IEnumerable _source;

        private Predicate<object> _filter;

        internal DataItemCollection(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Count => GetEnumerable().Count();

        public bool IsEmpty => Count == 0;

        /// <summary>The test an item passes to be in the view; null lets every item through.</summary>
        internal Predicate<object> Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return GetEnumerable().GetEnumerator();
        }

        /// <summary>True when the item is in the source but turned down by the filter.</summary>
        internal bool IsFilteredOut(object item)
        {
            return _filter != null && !_filter(item) && _source?.Cast<object>().Contains(item) == true;
        }

        internal void SetSource(IEnumerable source)
        {
            if (_source is INotifyCollectionChanged oldSource) oldSource.CollectionChanged -= Source_OnCollectionChanged;

            _source = source;

            if (_source is INotifyCollectionChanged newSource) newSource.CollectionChanged += Source_OnCollectionChanged;

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>A change made on another thread is passed on later, on the control's thread.</summary>
        private void Source_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => Source_OnCollectionChanged(sender, e)));
                return;
            }

            CollectionChanged?.Invoke(this, e);
        }

        private IEnumerable<object> GetEnumerable()
        {
            var items = (_source ?? Enumerable.Empty<object>()).Cast<object>();

            return _filter == null ? items : items.Where(item => _filter(item));
        }
    }

    #endregion

    #region RadGridView

    /// <summary>
    /// The data grid. It shows its items through WPF's DataGrid, its content: the columns with
    /// their headers and cell templates, read-only, selection mode and row indicator passed on.
    /// The user's pick there goes through the grid's own selection. The columns' distinct-values
    /// filters decide which items it shows; its filter and sort descriptors and other settings are
    /// held for the code that reads them.
    /// </summary>
    public class RadGridView : DataControl
    {
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(RadGridView), new PropertyMetadata(false));

        public static readonly DependencyProperty AutoGenerateColumnsProperty =
            DependencyProperty.Register(nameof(AutoGenerateColumns), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowGroupPanelProperty =
            DependencyProperty.Register(nameof(ShowGroupPanel), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowSearchPanelProperty =
            DependencyProperty.Register(nameof(ShowSearchPanel), typeof(bool), typeof(RadGridView), new PropertyMetadata(false));

        public static readonly DependencyProperty RowIndicatorVisibilityProperty =
            DependencyProperty.Register(nameof(RowIndicatorVisibility), typeof(Visibility), typeof(RadGridView), new PropertyMetadata(Visibility.Visible));

        /// <summary>The cell that is current, which leaves edit mode when another becomes current.</summary>
        private GridViewCell _currentCell;

        /// <summary>The search panel above the rows, shown while ShowSearchPanel is true; its look is the app's.</summary>
        private readonly GridViewSearchPanel _searchPanel = new GridViewSearchPanel { Visibility = Visibility.Collapsed };

        /// <summary>The search panel's text, which the shown rows hold.</summary>
        private string _searchText;

        /// <summary>The WPF grid that shows the rows.</summary>
        private readonly DataGrid _grid = new GridViewRowsGrid { SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false, CanUserDeleteRows = false };

        public RadGridView()
        {
            Columns = new GridViewColumnCollection(this);
            Columns.CollectionChanged += Columns_OnCollectionChanged;
            Items.CollectionChanged += Items_OnCollectionChanged;
            _grid.SetBinding(DataGrid.IsReadOnlyProperty, new Binding(nameof(IsReadOnly)) { Source = this });
            _grid.SetBinding(DataGrid.AutoGenerateColumnsProperty, new Binding(nameof(AutoGenerateColumns)) { Source = this });
            _grid.SelectionChanged += Grid_OnSelectionChanged;
            _grid.PreviewMouseLeftButtonDown += Grid_OnPreviewMouseLeftButtonDown;
            _grid.CurrentCellChanged += Grid_OnCurrentCellChanged;
            _grid.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader)) { Setters = { new Setter(ContentTemplateProperty, CreateColumnHeaderTemplate()) } };
            DockPanel.SetDock(_searchPanel, Dock.Top);
            Content = new DockPanel { Children = { _searchPanel, _grid } };
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool AutoGenerateColumns
        {
            get => (bool)GetValue(AutoGenerateColumnsProperty);
            set => SetValue(AutoGenerateColumnsProperty, value);
        }

        public bool ShowGroupPanel
        {
            get => (bool)GetValue(ShowGroupPanelProperty);
            set => SetValue(ShowGroupPanelProperty, value);
        }

        public bool ShowSearchPanel
        {
            get => (bool)GetValue(ShowSearchPanelProperty);
            set => SetValue(ShowSearchPanelProperty, value);
        }

        public Visibility RowIndicatorVisibility
        {
            get => (Visibility)GetValue(RowIndicatorVisibilityProperty);
            set => SetValue(RowIndicatorVisibilityProperty, value);
        }

        public GridViewColumnCollection Columns { get; }

        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();

        public ObservableCollection<object> SortDescriptors { get; } = new ObservableCollection<object>();

        public event EventHandler<EventArgs> DataLoaded;

        public event EventHandler<GridViewDistinctValuesLoadingEventArgs> DistinctValuesLoading;

        public event EventHandler<FilterOperatorsLoadingEventArgs> FilterOperatorsLoading;

        public event EventHandler<GridViewFilteringEventArgs> Filtering;

        public event EventHandler<GridViewFilteredEventArgs> Filtered;

        public event EventHandler<GridViewSearchingEventArgs> Searching;

        public event EventHandler<GridViewSearchedEventArgs> Searched;

        public event EventHandler<GridViewCurrentCellChangedEventArgs> CurrentCellChanged;

        public event EventHandler<GroupRowCancelEventArgs> GroupRowIsExpandedChanging;

        /// <summary>Selects every item, as one change of the selection.</summary>
        public void SelectAll()
        {
            ChangeSelection(SelectedItems.Except(Items.Cast<object>()).ToList(), Items);
        }

        public override void ScrollIntoView(object dataItem)
        {
            _grid.ScrollIntoView(dataItem);
        }

        /// <summary>Brings the row at the index into view; an index out of range does nothing.</summary>
        public void ScrollIndexIntoView(int index)
        {
            if (index >= 0 && index < _grid.Items.Count) _grid.ScrollIntoView(_grid.Items[index]);
        }

        /// <summary>
        /// The distinct values of a bound column over the items shown, or with filter false over
        /// every item, in the order first met. An unbound column has none.
        /// </summary>
        public IEnumerable GetDistinctValues(GridViewColumn column, bool filter = true)
        {
            var path = (column as GridViewBoundColumnBase)?.DataMemberBinding?.Path?.Path;
            if (string.IsNullOrEmpty(path)) return Enumerable.Empty<object>();

            var items = filter ? Items : ItemsSource ?? Enumerable.Empty<object>();
            return items.Cast<object>().Select(item => GridViewBoundColumnBase.GetPathValue(item, path)).Distinct().ToList();
        }

        /// <summary>
        /// Shows only the items that every column's distinct-values filter lets through and the
        /// search finds; with no value ticked in any column and no search, every item.
        /// </summary>
        internal void ApplyFilters()
        {
            var filters = Columns.Select(column => (MemberColumnFilterDescriptor)column.ColumnFilterDescriptor).Where(filter => filter.DistinctFilter.IsActive).ToList();
            var isSearched = !string.IsNullOrEmpty(_searchText);
            if (filters.Count == 0 && !isSearched && Items.Filter == null) return;

            Items.Filter = filters.Count == 0 && !isSearched ? null : item => filters.All(filter => filter.Allows(item)) && IsFound(item);
        }

        /// <summary>Shows only the rows that hold the search panel's text, raising Searching before and Searched after.</summary>
        internal void Search(string text)
        {
            Searching?.Invoke(this, new GridViewSearchingEventArgs());
            _searchText = text;
            ApplyFilters();
            Searched?.Invoke(this, new GridViewSearchedEventArgs());
        }

        /// <summary>True when there is no search, or a shown bound cell of the item holds its text, in any case.</summary>
        private bool IsFound(object item)
        {
            return string.IsNullOrEmpty(_searchText) || Columns.OfType<GridViewBoundColumnBase>()
                .Where(column => column.IsVisible && column.DataMemberBinding?.Path != null)
                .Any(column => Convert.ToString(GridViewBoundColumnBase.GetPathValue(item, column.DataMemberBinding.Path.Path))?.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase) == true);
        }

        /// <summary>Selects the selected items' rows in the shown grid, and only those.</summary>
        protected override void ShowSelection()
        {
            if (_grid.SelectionMode == DataGridSelectionMode.Single)
            {
                _grid.SelectedItem = SelectedItem;
                return;
            }

            foreach (var item in _grid.SelectedItems.Cast<object>().Except(SelectedItems).ToList()) _grid.SelectedItems.Remove(item);
            foreach (var item in SelectedItems.Except(_grid.SelectedItems.Cast<object>()).Where(_grid.Items.Contains).ToList()) _grid.SelectedItems.Add(item);
        }

        /// <summary>Passes the selection mode and row indicator on to the shown grid, and shows or hides the search panel.</summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SelectionModeProperty)
                _grid.SelectionMode = SelectionMode == SelectionMode.Single ? DataGridSelectionMode.Single : DataGridSelectionMode.Extended;
            else if (e.Property == RowIndicatorVisibilityProperty)
                _grid.HeadersVisibility = RowIndicatorVisibility == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
            else if (e.Property == ShowSearchPanelProperty)
                _searchPanel.Visibility = ShowSearchPanel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The shown grid holds the grid's columns, in their order.</summary>
        private void Columns_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _grid.Columns.Clear();
            foreach (var column in Columns) _grid.Columns.Add(column);
        }

        /// <summary>
        /// On a new source, a reset of it or a new filter, the shown grid takes the source's items
        /// and the filter (committing a cell's edit first, as its view can't filter while editing),
        /// shows the selection among them, and DataLoaded is raised. The source's other changes
        /// reach the shown grid through its own view of the source, which takes those made on
        /// another thread too and shows them on the grid's thread.
        /// </summary>
        private void Items_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Reset) return;

            if (ItemsSource != null) BindingOperations.EnableCollectionSynchronization(ItemsSource, ItemsSource);
            _grid.ItemsSource = ItemsSource;
            if (_grid.Items.Filter != Items.Filter)
            {
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                _grid.Items.Filter = Items.Filter;
            }

            ShowSelection();
            DataLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes the user's pick in the shown grid into the selection. Rows that a filter hides
        /// leave the shown grid's selection only, and stay selected. The shown grid's own event
        /// stops here; those of selectors inside the cells pass on.
        /// </summary>
        private void Grid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != _grid) return;

            e.Handled = true;
            // In Multiple mode a click has already toggled its row: the shown grid's own pick by
            // mouse is undone.
            if (SelectionMode == SelectionMode.Multiple && Mouse.LeftButton == MouseButtonState.Pressed)
            {
                ChangeSelection(Array.Empty<object>(), Array.Empty<object>());
                return;
            }

            ChangeSelection(e.RemovedItems.Cast<object>().Where(item => !Items.IsFilteredOut(item)).ToList(), e.AddedItems);
        }

        /// <summary>
        /// In Multiple mode a click on a row of the grid (its check box included) selects that row,
        /// or deselects it when it is selected, and leaves the other rows as they are.
        /// </summary>
        private void Grid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SelectionMode != SelectionMode.Multiple) return;
            if ((e.OriginalSource as DependencyObject)?.ParentOfType<GridViewRow>() is not { } row || ItemsControl.ItemsControlFromItemContainer(row) != _grid) return;

            var item = row.Item;
            var isSelected = SelectedItems.Contains(item);
            ChangeSelection(isSelected ? new[] { item } : Array.Empty<object>(), isSelected ? Array.Empty<object>() : new[] { item });
        }

        /// <summary>
        /// Raises CurrentCellChanged with the GridViewCell of the shown grid's new current cell;
        /// the cell that was current leaves edit mode.
        /// </summary>
        private void Grid_OnCurrentCellChanged(object sender, EventArgs e)
        {
            if (_currentCell is { IsInEditMode: true }) _currentCell.IsInEditMode = false;

            var current = _grid.CurrentCell;
            _currentCell = current.IsValid ? current.Column.GetCellContent(current.Item) as GridViewCell : null;
            CurrentCellChanged?.Invoke(this, new GridViewCurrentCellChangedEventArgs(_currentCell));
        }

        /// <summary>
        /// The content of the column headers: the header, and beside it a button that opens the
        /// column's filter list.
        /// </summary>
        private DataTemplate CreateColumnHeaderTemplate()
        {
            var filterButton = new FrameworkElementFactory(typeof(Button));
            filterButton.SetValue(DockPanel.DockProperty, Dock.Right);
            filterButton.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
            filterButton.SetValue(ContentProperty, "\u25BE");
            filterButton.AddHandler(LoadedEvent, new RoutedEventHandler(FilterButton_OnLoaded));
            filterButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(FilterButton_OnClick));
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetBinding(ContentPresenter.ContentProperty, new Binding());
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(filterButton);
            panel.AppendChild(header);

            return new DataTemplate { VisualTree = panel };
        }

        /// <summary>The filterable bound column whose header holds the element, or null.</summary>
        private static GridViewBoundColumnBase GetFilterableColumn(DependencyObject element)
        {
            return element.ParentOfType<DataGridColumnHeader>()?.Column is GridViewBoundColumnBase { DataMemberBinding: not null } column && column.CanFilter() ? column : null;
        }

        /// <summary>Only a filterable column's header shows the filter button.</summary>
        private static void FilterButton_OnLoaded(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            button.Visibility = GetFilterableColumn(button) == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Offers the column's distinct values to tick, those ticked in its filter ticked: first
        /// DistinctValuesLoading, which may replace them, and FilterOperatorsLoading with the
        /// operators that fit them. Each tick or untick filters the rows at once.
        /// </summary>
        private void FilterButton_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (GetFilterableColumn((Button)sender) is not { } column) return;

            var distinctValues = new GridViewDistinctValuesLoadingEventArgs(column, GetDistinctValues(column, false));
            DistinctValuesLoading?.Invoke(this, distinctValues);
            var values = (distinctValues.ItemsSource ?? Enumerable.Empty<object>()).Cast<object>().ToList();
            var operators = values.All(value => value is null or string)
                ? new List<FilterOperator> { FilterOperator.IsEqualTo, FilterOperator.Contains }
                : new List<FilterOperator> { FilterOperator.IsEqualTo, FilterOperator.IsGreaterThanOrEqualTo, FilterOperator.IsLessThanOrEqualTo };
            FilterOperatorsLoading?.Invoke(this, new FilterOperatorsLoadingEventArgs(column, operators));

            var distinctFilter = column.ColumnFilterDescriptor.DistinctFilter;
            var filterList = new ContextMenu { PlacementTarget = (Button)sender };
            foreach (var value in values)
            {
                var valueItem = new MenuItem { Header = new TextBlock { Text = Convert.ToString(value) }, IsCheckable = true, StaysOpenOnClick = true, IsChecked = distinctFilter.IsActive && distinctFilter.Allows(value) };
                valueItem.Checked += (_, _) => FilterByDistinctValue(column, value, true);
                valueItem.Unchecked += (_, _) => FilterByDistinctValue(column, value, false);
                filterList.Items.Add(valueItem);
            }

            filterList.IsOpen = true;
        }

        /// <summary>
        /// Ticks or unticks a value in the column's distinct-values filter: Filtering is told the
        /// descriptor that the change adds or removes, the rows that the filters let through are
        /// shown, then Filtered is raised.
        /// </summary>
        private void FilterByDistinctValue(GridViewBoundColumnBase column, object value, bool isTicked)
        {
            IFilterDescriptor[] changed = { new FilterDescriptor(column.DataMemberBinding.Path?.Path, FilterOperator.IsEqualTo, value) };
            var none = Array.Empty<IFilterDescriptor>();
            Filtering?.Invoke(this, new GridViewFilteringEventArgs(isTicked ? changed : none, isTicked ? none : changed));

            if (isTicked) column.ColumnFilterDescriptor.DistinctFilter.AddDistinctValue(value);
            else column.ColumnFilterDescriptor.DistinctFilter.RemoveDistinctValue(value);
            ApplyFilters();

            Filtered?.Invoke(this, new GridViewFilteredEventArgs());
        }

        /// <summary>WPF's DataGrid, whose rows are GridViewRows.</summary>
        private sealed class GridViewRowsGrid : DataGrid
        {
            protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();
        }
    }

    #endregion

    #region Columns

    /// <summary>
    /// The columns of a grid, found by <see cref="GridViewColumn.UniqueName"/>.
    /// </summary>
    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        private readonly DataControl _owner;

        public GridViewColumnCollection()
        {
        }

        public GridViewColumnCollection(DataControl owner)
        {
            _owner = owner;
        }

        /// <summary>The column with that unique name, or null.</summary>
        public GridViewColumn this[string uniqueName] => this.FirstOrDefault(column => column.UniqueName == uniqueName);

        protected override void InsertItem(int index, GridViewColumn item)
        {
            base.InsertItem(index, item);
            if (item != null) item.DataControl = _owner;
        }
    }

    /// <summary>
    /// A grid column; WPF's template column with the settings the grid's filtering uses. Each of
    /// its cells shows its element in a GridViewCell of the column.
    /// </summary>
    public class GridViewColumn : DataGridTemplateColumn
    {
        public static readonly DependencyProperty UniqueNameProperty =
            DependencyProperty.Register(nameof(UniqueName), typeof(string), typeof(GridViewColumn), new PropertyMetadata(null));

        public static readonly DependencyProperty IsFilterableProperty =
            DependencyProperty.Register(nameof(IsFilterable), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));

        public static readonly DependencyProperty IsSortableProperty =
            DependencyProperty.Register(nameof(IsSortable), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));

        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true, OnIsVisibleChanged));

        private IColumnFilterDescriptor _columnFilterDescriptor;

        public string UniqueName
        {
            get => (string)GetValue(UniqueNameProperty);
            set => SetValue(UniqueNameProperty, value);
        }

        public bool IsFilterable
        {
            get => (bool)GetValue(IsFilterableProperty);
            set => SetValue(IsFilterableProperty, value);
        }

        public bool IsSortable
        {
            get => (bool)GetValue(IsSortableProperty);
            set => SetValue(IsSortableProperty, value);
        }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        /// <summary>The template of a cell being edited: WPF's CellEditingTemplate.</summary>
        public DataTemplate CellEditTemplate
        {
            get => CellEditingTemplate;
            set => CellEditingTemplate = value;
        }

        /// <summary>The grid that holds the column.</summary>
        public DataControl DataControl { get; internal set; }

        /// <summary>The column's own filter: the values chosen in its distinct-values list.</summary>
        public IColumnFilterDescriptor ColumnFilterDescriptor => _columnFilterDescriptor ??= new MemberColumnFilterDescriptor(this);

        /// <summary>Removes the column's filter, showing the rows it hid.</summary>
        public void ClearFilters()
        {
            if (_columnFilterDescriptor == null) return;

            _columnFilterDescriptor.DistinctFilter.Clear();
            (DataControl as RadGridView)?.ApplyFilters();
        }

        public virtual bool CanFilter() => IsFilterable;

        public virtual bool CanSort() => IsSortable;

        public virtual bool CanGroup() => true;

        public virtual bool CanEdit(object item) => !IsReadOnly;

        /// <summary>The editor of the column's filter row; the stand-in has none.</summary>
        public virtual FrameworkElement CreateFieldFilterEditor() => null;

        /// <summary>The element shown in a cell of the column: its CellTemplate's content.</summary>
        public virtual FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
        {
            return CellTemplate?.LoadContent() as FrameworkElement;
        }

        /// <summary>A cell shows its element in its GridViewCell, out of edit mode.</summary>
        protected sealed override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            return ShowInCell(cell, GenerateCellElement(cell, dataItem), false);
        }

        /// <summary>A cell being edited shows its editing element in the same GridViewCell, in edit mode.</summary>
        protected sealed override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return ShowInCell(cell, GenerateCellEditingElement(cell, dataItem), true);
        }

        /// <summary>The element a cell shows: WPF's, from CellTemplate.</summary>
        protected virtual FrameworkElement GenerateCellElement(DataGridCell cell, object dataItem)
        {
            return base.GenerateElement(cell, dataItem);
        }

        /// <summary>The element a cell being edited shows: WPF's, from CellEditTemplate.</summary>
        protected virtual FrameworkElement GenerateCellEditingElement(DataGridCell cell, object dataItem)
        {
            return base.GenerateEditingElement(cell, dataItem);
        }

        /// <summary>
        /// Puts the element in the cell's GridViewCell of this column, the same one as the cell
        /// enters and leaves edit mode. The GridViewCell takes the row's item from the cell as its
        /// DataContext, and stretches the element over the cell as the cell itself does.
        /// </summary>
        private GridViewCell ShowInCell(DataGridCell cell, FrameworkElement element, bool isEditing)
        {
            var gridViewCell = cell?.Content is GridViewCell shown && shown.Column == this
                ? shown
                : new GridViewCell { Column = this, Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            gridViewCell.Show(element, isEditing);
            return gridViewCell;
        }

        /// <summary>The element a cell of the column shows for the item, in edit mode or out of it.</summary>
        internal FrameworkElement CreateShownElement(DataGridCell cell, object dataItem, bool isEditing)
        {
            return isEditing ? GenerateCellEditingElement(cell, dataItem) : GenerateCellElement(cell, dataItem);
        }

        /// <summary>A hidden column is collapsed in the shown grid.</summary>
        private static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GridViewColumn)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A column bound to one member of the row's item through <see cref="DataMemberBinding"/>.
    /// </summary>
    public class GridViewBoundColumnBase : GridViewColumn
    {
        public static readonly DependencyProperty DataFormatStringProperty =
            DependencyProperty.Register(nameof(DataFormatString), typeof(string), typeof(GridViewBoundColumnBase), new PropertyMetadata(null));

        /// <summary>The binding to the shown member. A plain property, so XAML hands over the Binding itself.</summary>
        public Binding DataMemberBinding { get; set; }

        public string DataFormatString
        {
            get => (string)GetValue(DataFormatStringProperty);
            set => SetValue(DataFormatStringProperty, value);
        }

        /// <summary>Type of the bound member's values.</summary>
        public Type DataType { get; set; }

        /// <summary>
        /// A cell without a CellTemplate shows the bound member's value as text, formatted by
        /// DataFormatString.
        /// </summary>
        protected override FrameworkElement GenerateCellElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null || DataMemberBinding == null) return base.GenerateCellElement(cell, dataItem);

            var textBlock = new TextBlock();
            textBlock.SetBinding(TextBlock.TextProperty, new Binding { Path = DataMemberBinding.Path, StringFormat = DataFormatString, Mode = BindingMode.OneWay });
            return textBlock;
        }

        /// <summary>A cell being edited without a CellEditTemplate shows what it shows otherwise.</summary>
        protected override FrameworkElement GenerateCellEditingElement(DataGridCell cell, object dataItem)
        {
            return CellEditingTemplate == null ? GenerateCellElement(cell, dataItem) : base.GenerateCellEditingElement(cell, dataItem);
        }

        /// <summary>Reads a dotted property path from an item; null where a step is missing.</summary>
        internal static object GetPathValue(object item, string path)
        {
            var value = item;
            foreach (var name in path.Split('.'))
            {
                if (value == null) return null;
                value = value.GetType().GetProperty(name)?.GetValue(value);
            }

            return value;
        }
    }

    public class GridViewDataColumn : GridViewBoundColumnBase
    {
    }

    public class GridViewMaskedInputColumn : GridViewBoundColumnBase
    {
    }

    /// <summary>The column of check boxes that select rows.</summary>
    public class GridViewSelectColumn : GridViewColumn
    {
        /// <summary>
        /// A check box ticked while its row is selected. It shows the selection; the row itself
        /// takes the click, which in Multiple mode toggles that row alone.
        /// </summary>
        protected override FrameworkElement GenerateCellElement(DataGridCell cell, object dataItem)
        {
            var checkBox = new CheckBox { IsHitTestVisible = false, Focusable = false };
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(DataGridRow.IsSelected)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1), Mode = BindingMode.OneWay });
            return checkBox;
        }
    }

    #endregion
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The state of a grid's search.</summary>
    public class SearchStateManager
    {
    }

    /// <summary>A row of the grid: the row that WPF's DataGrid shows, with its item as DataContext.</summary>
    public class GridViewRow : DataGridRow
    {
        public static readonly DependencyProperty SelectedBackgroundProperty =
            DependencyProperty.Register(nameof(SelectedBackground), typeof(Brush), typeof(GridViewRow), new PropertyMetadata(null));

        public Brush SelectedBackground
        {
            get => (Brush)GetValue(SelectedBackgroundProperty);
            set => SetValue(SelectedBackgroundProperty, value);
        }

        /// <summary>The row's shown cells, one a column (not those of a grid inside a cell).</summary>
        public IList<GridViewCell> Cells => this.ChildrenOfType<GridViewCell>().Where(cell => cell.ParentOfType<GridViewRow>() == this).ToList();
    }

    /// <summary>The header row of a group of rows.</summary>
    public class GroupHeaderRow : Control
    {
        public IGroup Group { get; set; }
    }

    /// <summary>
    /// A cell of the grid: it holds the element that the column shows in the shown grid's cell, and
    /// takes the row's item as DataContext.
    /// </summary>
    public class GridViewCell : ContentControl
    {
        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register(nameof(IsHighlighted), typeof(bool), typeof(GridViewCell), new PropertyMetadata(false));

        public static readonly DependencyProperty IsInEditModeProperty =
            DependencyProperty.Register(nameof(IsInEditMode), typeof(bool), typeof(GridViewCell), new PropertyMetadata(false, OnIsInEditModeChanged));

        /// <summary>True while the column puts its element in the cell, with the edit mode it is made for.</summary>
        private bool _isShowing;

        public bool IsHighlighted
        {
            get => (bool)GetValue(IsHighlightedProperty);
            set => SetValue(IsHighlightedProperty, value);
        }

        public bool IsInEditMode
        {
            get => (bool)GetValue(IsInEditModeProperty);
            set => SetValue(IsInEditModeProperty, value);
        }

        public GridViewColumn Column { get; set; }

        /// <summary>Shows the element that the column made for the cell, in edit mode or out of it.</summary>
        internal void Show(FrameworkElement element, bool isEditing)
        {
            Content = element;
            _isShowing = true;
            IsInEditMode = isEditing;
            _isShowing = false;
        }

        /// <summary>
        /// Putting the cell in edit mode shows the column's CellEditTemplate in it; taking it out,
        /// the column's CellTemplate again.
        /// </summary>
        private static void OnIsInEditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cell = (GridViewCell)d;
            if (cell._isShowing || cell.Column == null || cell.ParentOfType<DataGridCell>() is not { } dataGridCell) return;

            cell.Content = cell.Column.CreateShownElement(dataGridCell, cell.DataContext, (bool)e.NewValue);
        }

        /// <summary>
        /// Puts the cell in edit mode: the shown grid makes its cell the current one and edits it,
        /// so this cell shows the column's edit template, laid out at once. True when it is in edit
        /// mode; a read-only grid or column leaves it as it is.
        /// </summary>
        public bool BeginEdit()
        {
            if (this.ParentOfType<DataGridCell>() is { } cell && cell.ParentOfType<DataGrid>() is { } grid)
            {
                grid.CurrentCell = new DataGridCellInfo(cell);
                grid.BeginEdit();
                UpdateLayout();
            }

            return IsInEditMode;
        }

        /// <summary>The element the cell edits with (its content while in edit mode), or null.</summary>
        public UIElement GetEditingElement() => IsInEditMode ? Content as UIElement : null;
    }

    public class GridViewHeaderCell : ContentControl
    {
        public GridViewColumn Column { get; set; }
    }

    /// <summary>
    /// The search panel above a grid's rows; its template is the app's. Typing in the template's
    /// text box shows only the grid's rows that hold the text; ClearSearchValue empties the box.
    /// </summary>
    public class GridViewSearchPanel : Control
    {
        private TextBox _searchBox;

        public GridViewSearchPanel()
        {
            CommandBindings.Add(new CommandBinding(GridViewSearchPanelCommands.ClearSearchValue, (_, _) => _searchBox?.Clear()));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (_searchBox != null) _searchBox.TextChanged -= SearchBox_OnTextChanged;
            _searchBox = this.FindChildByType<TextBox>();
            if (_searchBox != null) _searchBox.TextChanged += SearchBox_OnTextChanged;
        }

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.ParentOfType<RadGridView>()?.Search(_searchBox.Text);
        }
    }

    /// <summary>Commands of the grid's search panel.</summary>
    public static class GridViewSearchPanelCommands
    {
        public static ICommand ClearSearchValue { get; } = new RoutedUICommand("Clear search value", nameof(ClearSearchValue), typeof(GridViewSearchPanel));
    }

    /// <summary>A group of rows, as a group header shows it.</summary>
    public class GroupViewModel
    {
        public IGroup Group { get; }
    }

    #region Event arguments

    public class FilterOperatorsLoadingEventArgs : EventArgs
    {
        public FilterOperatorsLoadingEventArgs(GridViewColumn column, ICollection<FilterOperator> availableOperators)
        {
            Column = column;
            AvailableOperators = availableOperators;
        }

        public GridViewColumn Column { get; }

        public ICollection<FilterOperator> AvailableOperators { get; }

        public FilterOperator DefaultOperator1 { get; set; }

        public FilterOperator DefaultOperator2 { get; set; }
    }

    public class GridViewDistinctValuesLoadingEventArgs : EventArgs
    {
        public GridViewDistinctValuesLoadingEventArgs(GridViewColumn column, IEnumerable itemsSource)
        {
            Column = column;
            ItemsSource = itemsSource;
        }

        public GridViewColumn Column { get; }

        /// <summary>The values offered in the column's filter list; a handler may replace them.</summary>
        public IEnumerable ItemsSource { get; set; }
    }

    /// <summary>The filters a change adds and removes.</summary>
    public class GridViewFilteringEventArgs : EventArgs
    {
        public GridViewFilteringEventArgs(IEnumerable<IFilterDescriptor> added, IEnumerable<IFilterDescriptor> removed)
        {
            Added = added;
            Removed = removed;
        }

        public IEnumerable<IFilterDescriptor> Added { get; }

        public IEnumerable<IFilterDescriptor> Removed { get; }
    }

    public class GridViewFilteredEventArgs : EventArgs
    {
    }

    public class GridViewSearchingEventArgs : EventArgs
    {
    }

    public class GridViewSearchedEventArgs : EventArgs
    {
    }

    public class GridViewCurrentCellChangedEventArgs : EventArgs
    {
        public GridViewCurrentCellChangedEventArgs(GridViewCell newCell)
        {
            NewCell = newCell;
        }

        public GridViewCell NewCell { get; }
    }

    /// <summary>A group row about to expand or collapse; Cancel stops it.</summary>
    public class GroupRowCancelEventArgs : RadRoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    #endregion
}
