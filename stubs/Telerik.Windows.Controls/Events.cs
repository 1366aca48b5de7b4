// Stand-in for Telerik UI for WPF (not served by the package registry here): the event arguments
// that this project's handlers take.
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace Telerik.Windows
{
    /// <summary>Arguments of a routed event raised by a Telerik control.</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs()
        {
        }

        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Items that a selection change added and removed.</summary>
    public class SelectionChangeEventArgs : RadRoutedEventArgs
    {
        public SelectionChangeEventArgs(IList<object> removedItems, IList<object> addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList<object> AddedItems { get; }

        public IList<object> RemovedItems { get; }
    }

    /// <summary>A selection change about to happen; Cancel stops it.</summary>
    public class SelectionChangingEventArgs : SelectionChangeEventArgs
    {
        public SelectionChangingEventArgs(IList<object> removedItems, IList<object> addedItems) : base(removedItems, addedItems)
        {
        }

        public bool Cancel { get; set; }
    }
}
