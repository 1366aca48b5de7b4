// Stand-in for Telerik UI for WPF (not served by the package registry here): the filter
// descriptors this project uses, and a collection that can hold back its change notifications.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Telerik.Windows.Data
{
    /// <summary>
    /// An ObservableCollection whose change notifications can be held back while it is edited;
    /// resuming raises one Reset when anything changed meanwhile.
    /// </summary>
    public class RadObservableCollection<T> : ObservableCollection<T>
    {
        private int _suspendCount;

        private bool _isChangedWhileSuspended;

        public void SuspendNotifications()
        {
            _suspendCount++;
        }

        public void ResumeNotifications()
        {
            if (_suspendCount == 0) return;

            _suspendCount--;
            if (_suspendCount > 0 || !_isChangedWhileSuspended) return;

            _isChangedWhileSuspended = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suspendCount > 0)
            {
                _isChangedWhileSuspended = true;
                return;
            }

            base.OnCollectionChanged(e);
        }
    }

    /// <summary>Comparisons a filter can make.</summary>
    public enum FilterOperator
    {
        IsEqualTo,
        IsGreaterThanOrEqualTo,
        IsLessThanOrEqualTo,
        Contains
    }

    /// <summary>A filter on a grid's items.</summary>
    public interface IFilterDescriptor
    {
    }

    /// <summary>Keeps the items whose member compares to Value by Operator.</summary>
    public class FilterDescriptor : IFilterDescriptor
    {
        public FilterDescriptor(string member, FilterOperator filterOperator, object value)
        {
            Member = member;
            Operator = filterOperator;
            Value = value;
        }

        public string Member { get; set; }

        public FilterOperator Operator { get; set; }

        public object Value { get; set; }
    }

    /// <summary>The filters of a grid.</summary>
    public class FilterDescriptorCollection : RadObservableCollection<IFilterDescriptor>
    {
    }

    /// <summary>A group of items sharing a key.</summary>
    public interface IGroup
    {
        object Key { get; }

        IEnumerable Items { get; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The values of a column's distinct-values filter list that are ticked.</summary>
    public class DistinctValuesFilterDescriptor
    {
        private readonly List<object> _distinctValues = new List<object>();

        public void AddDistinctValue(object value)
        {
            if (!_distinctValues.Contains(value)) _distinctValues.Add(value);
        }

        public void Clear()
        {
            _distinctValues.Clear();
        }

        internal void RemoveDistinctValue(object value)
        {
            _distinctValues.Remove(value);
        }

        /// <summary>True when a value is ticked.</summary>
        internal bool IsActive => _distinctValues.Count > 0;

        /// <summary>True when the value is ticked, or none is.</summary>
        internal bool Allows(object value)
        {
            return _distinctValues.Count == 0 || _distinctValues.Contains(value);
        }
    }

    /// <summary>The filter of one grid column.</summary>
    public interface IColumnFilterDescriptor : IFilterDescriptor
    {
        DistinctValuesFilterDescriptor DistinctFilter { get; }

        void SuspendNotifications();

        void ResumeNotifications();
    }

    /// <summary>
    /// The filter of a column bound to a member of the items: its grid shows only the items whose
    /// member value is ticked in the distinct-values filter, once notifications resume.
    /// </summary>
    public class MemberColumnFilterDescriptor : IColumnFilterDescriptor
    {
        private readonly GridViewColumn _column;

        public MemberColumnFilterDescriptor(GridViewColumn column)
        {
            _column = column;
        }

        /// <summary>The bound member's path, or the column's unique name when it has no binding.</summary>
        public string Member => (_column as GridViewBoundColumnBase)?.DataMemberBinding?.Path?.Path ?? _column.UniqueName;

        public DistinctValuesFilterDescriptor DistinctFilter { get; } = new DistinctValuesFilterDescriptor();

        /// <summary>Ticked values take effect when notifications resume, so there is nothing to hold back.</summary>
        public void SuspendNotifications()
        {
        }

        /// <summary>The column's grid filters its items by the ticked values.</summary>
        public void ResumeNotifications()
        {
            (_column.DataControl as RadGridView)?.ApplyFilters();
        }

        /// <summary>True when the item's member value is ticked, or none is.</summary>
        internal bool Allows(object item)
        {
            return DistinctFilter.Allows(GridViewBoundColumnBase.GetPathValue(item, Member));
        }
    }
}
