/*
 * Forwards mouse-wheel scrolling from an element's inner ScrollViewer to its parent once that
 * viewer can scroll no further in the wheel's direction. The original event is marked handled and
 * a new MouseWheel event is raised on the parent element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using Telerik.Windows.Controls;

namespace Common.Controls;
public sealed class BubbleScrollBehavior : Behavior<UIElement>
{
	protected override void OnAttached()
	{
		base.OnAttached();
		AssociatedObject.PreviewMouseWheel += AssociatedObject_PreviewMouseWheel;
	}

	protected override void OnDetaching()
	{
		AssociatedObject.PreviewMouseWheel -= AssociatedObject_PreviewMouseWheel;
		base.OnDetaching();
	}

	private void AssociatedObject_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		if (sender is not Control parent)
		{
			return;
		}

		var scrollViewer = parent.FindChildByType<ScrollViewer>();
		if (scrollViewer == null)
		{
			return;
		}

		// A negative Delta scrolls down, which bubbles only at the bottom; a positive Delta
		// bubbles only at the top.
		if (e.Delta < 0)
		{
			// Ceiling absorbs fractional offsets: with offset 99.6 and viewport 200 against extent
			// 300, Ceiling(299.6) is 300, which is not below 300, so the event bubbles.
			if (System.Math.Ceiling(scrollViewer.VerticalOffset + scrollViewer.ViewportHeight) < scrollViewer.ExtentHeight)
			{
				return;
			}
		}
		else if (scrollViewer.VerticalOffset + e.Delta > 0 && scrollViewer.VerticalOffset > 0)
		{
			return;
		}

		e.Handled = true;
		var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sender };

		if (parent.Parent is UIElement parentUIElement)
			parentUIElement.RaiseEvent(args);
	}
}
