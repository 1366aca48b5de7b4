// Stand-in for Telerik UI for WPF (not served by the package registry here): the data grid, its
// columns, rows and cells, and the arguments of its events. The grid is a plain Control that holds
// its items, selection, columns and filter and sort descriptors as data; it draws no rows, so it
// never raises its filtering, searching or selection events itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    #region DataControl

    /// <summary>
    /// Base of the data controls: the items shown, taken from <see cref="ItemsSource"/>, and the
    /// selection.
    /// </summary>
    public class DataControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DataControl), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode), typeof(DataControl), new PropertyMetadata(SelectionMode.Single));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>The items, as given by ItemsSource.</summary>
        public DataItemCollection Items { get; } = new DataItemCollection();

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        /// <summary>State of the search panel's search.</summary>
        public SearchStateManager SearchStateManager { get; } = new SearchStateManager();

        public event EventHandler<SelectionChangingEventArgs> SelectionChanging;

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>Brings the item into view; the stand-in shows no rows, so there is nothing to scroll.</summary>
        public void ScrollIntoView(object dataItem)
        {
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataControl)d).Items.SetSource(e.NewValue as IEnumerable);
        }
    }

    /// <summary>
    /// A live view of a data control's ItemsSource: it counts and enumerates the source, and passes
    /// on the source's changes; a new source is announced as a Reset.
    /// </summary>
    public class DataItemCollection : IEnumerable, INotifyCollectionChanged
    {
        private IEnumerable _source;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Count => _source?.Cast<object>().Count() ?? 0;

        public bool IsEmpty => Count == 0;

        public IEnumerator GetEnumerator()
        {
            return (_source ?? Enumerable.Empty<object>()).GetEnumerator();
        }

        internal void SetSource(IEnumerable source)
        {
            if (_source is INotifyCollectionChanged oldSource) oldSource.CollectionChanged -= Source_OnCollectionChanged;

            _source = source;

            if (_source is INotifyCollectionChanged newSource) newSource.CollectionChanged += Source_OnCollectionChanged;

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Source_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }
    }

    #endregion

    #region RadGridView

    /// <summary>
    /// The data grid. Its columns, filter and sort descriptors and settings are held for the code
    /// that reads them.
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

        public RadGridView()
        {
            Columns = new GridViewColumnCollection(this);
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

        /// <summary>Selects every item.</summary>
        public void SelectAll()
        {
            SelectedItems.Clear();
            foreach (var item in Items) SelectedItems.Add(item);
        }

        /// <summary>Brings the row at the index into view; the stand-in shows no rows.</summary>
        public void ScrollIndexIntoView(int index)
        {
        }

        /// <summary>
        /// The distinct values of a bound column over the items, in the order first met. An
        /// unbound column has none. The stand-in filters no items, so filter changes nothing.
        /// </summary>
        public IEnumerable GetDistinctValues(GridViewColumn column, bool filter = true)
        {
            var path = (column as GridViewBoundColumnBase)?.DataMemberBinding?.Path?.Path;
            if (string.IsNullOrEmpty(path)) return Enumerable.Empty<object>();

            return Items.Cast<object>().Select(item => GridViewBoundColumnBase.GetPathValue(item, path)).Distinct().ToList();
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
    /// A grid column; WPF's template column with the settings the grid's filtering uses.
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
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));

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

        /// <summary>Removes the column's filter.</summary>
        public void ClearFilters()
        {
            _columnFilterDescriptor?.DistinctFilter.Clear();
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
    }

    #endregion
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The state of a grid's search.</summary>
    public class SearchStateManager
    {
    }

    public class GridViewRow : Control
    {
        public static readonly DependencyProperty SelectedBackgroundProperty =
            DependencyProperty.Register(nameof(SelectedBackground), typeof(Brush), typeof(GridViewRow), new PropertyMetadata(null));

        public Brush SelectedBackground
        {
            get => (Brush)GetValue(SelectedBackgroundProperty);
            set => SetValue(SelectedBackgroundProperty, value);
        }

        /// <summary>The row's cells, one a column.</summary>
        public IList<GridViewCell> Cells { get; } = new List<GridViewCell>();
    }

    /// <summary>The header row of a group of rows.</summary>
    public class GroupHeaderRow : Control
    {
        public IGroup Group { get; set; }
    }

    public class GridViewCell : ContentControl
    {
        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register(nameof(IsHighlighted), typeof(bool), typeof(GridViewCell), new PropertyMetadata(false));

        public static readonly DependencyProperty IsInEditModeProperty =
            DependencyProperty.Register(nameof(IsInEditMode), typeof(bool), typeof(GridViewCell), new PropertyMetadata(false));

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

        /// <summary>Puts the cell in edit mode; true when it is.</summary>
        public bool BeginEdit()
        {
            IsInEditMode = true;
            return IsInEditMode;
        }

        /// <summary>The element the cell edits with (its content while in edit mode), or null.</summary>
        public UIElement GetEditingElement() => IsInEditMode ? Content as UIElement : null;
    }

    public class GridViewHeaderCell : ContentControl
    {
        public GridViewColumn Column { get; set; }
    }

    public class GridViewSearchPanel : Control
    {
    }

    /// <summary>Commands of the grid's search panel.</summary>
    public static class GridViewSearchPanelCommands
    {
        public static ICommand ClearSearchValue { get; } = new RoutedUICommand("Clear search value", nameof(ClearSearchValue), typeof(GridViewSearchPanel));
    }

    /// <summary>A group of rows, as a group header shows it.</summary>
    public class GroupViewModel
    {
        public GroupViewModel(IGroup group)
        {
            Group = group;
        }

        public IGroup Group { get; }
    }

    #region Event arguments

    public class FilterOperatorsLoadingEventArgs : EventArgs
    {
        public FilterOperatorsLoadingEventArgs(GridViewColumn column, IEnumerable<FilterOperator> availableOperators)
        {
            Column = column;
            AvailableOperators = new List<FilterOperator>(availableOperators);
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
