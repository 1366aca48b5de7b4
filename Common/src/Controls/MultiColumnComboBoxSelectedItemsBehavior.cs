/*
 * Syncs a RadMultiColumnComboBox's selected items with a bound INotifyCollectionChanged collection
 * in both directions. Assigning SelectedItems copies the bound list into the combo box and
 * subscribes to both sides. Later changes on either side clear the other side and copy everything
 * across. Handlers are unsubscribed during each copy so that the copy's own events do not echo
 * back.
 */
using Telerik.Windows.Controls;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using Common.Shared;
using Microsoft.Xaml.Behaviors;
using Telerik.Windows.Data;

namespace Common.Controls;
public class MultiColumnComboBoxSelectedItemsBehavior : Behavior<RadMultiColumnComboBox>
{
	public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(INotifyCollectionChanged), typeof(MultiColumnComboBoxSelectedItemsBehavior), new PropertyMetadata(OnSelectedItemsPropertyChanged));

	private RadMultiColumnComboBox ComboBox => base.AssociatedObject;

	public INotifyCollectionChanged SelectedItems
	{
		get
		{
			return (INotifyCollectionChanged)GetValue(SelectedItemsProperty);
		}
		set
		{
			SetValue(SelectedItemsProperty, value);
		}
	}

	private static void OnSelectedItemsPropertyChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
	{
		// A null value, or one that does not raise CollectionChanged, is ignored.
		if (args.NewValue is not INotifyCollectionChanged notifyCollectionChanged)
		{
			return;
		}

		((MultiColumnComboBoxSelectedItemsBehavior)(object)target).UpdateTransfer(args.NewValue);
		notifyCollectionChanged.CollectionChanged += ((MultiColumnComboBoxSelectedItemsBehavior)(object)target).ContextSelectedItems_CollectionChanged;
	}

	private void UpdateTransfer(object items)
	{
		// The combo box's SelectedItems is cast to RadObservableCollection<object>. The bound
		// value is used only if it is an IList; otherwise Transfer returns without copying.
		Transfer(items as IList, (RadObservableCollection<object>)ComboBox.SelectedItems);
		ComboBox.SelectionChanged += ComboSelectionChanged;
	}

	private void ContextSelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		UnsubscribeFromEvents();
		Transfer(SelectedItems as IList, (RadObservableCollection<object>)ComboBox.SelectedItems);
		SubscribeToEvents();
	}

	private void ComboSelectionChanged(object sender, SelectionChangeEventArgs selectionChangeEventArgs)
	{
		// Without unsubscribing, the copy's CollectionChanged would call
		// ContextSelectedItems_CollectionChanged and copy back into the combo box.
		UnsubscribeFromEvents();
		Transfer((RadObservableCollection<object>)ComboBox.SelectedItems, SelectedItems as IList);
		SubscribeToEvents();
	}

	private void SubscribeToEvents()
	{
		ComboBox.SelectionChanged += ComboSelectionChanged;
		if (SelectedItems != null)
		{
			SelectedItems.CollectionChanged += ContextSelectedItems_CollectionChanged;
		}
	}

	private void UnsubscribeFromEvents()
	{
		ComboBox.SelectionChanged -= ComboSelectionChanged;
		if (SelectedItems != null)
		{
			SelectedItems.CollectionChanged -= ContextSelectedItems_CollectionChanged;
		}
	}

	/// <summary>
	/// Replaces target's contents with source's, in source order. A null on either side does
	/// nothing, and errors are logged rather than thrown, which can leave target partly filled.
	/// </summary>
	public static void Transfer(IList source, IList target)
	{
		try
		{
			if (source == null || target == null)
			{
				return;
			}

			target.Clear();
			foreach (var item in source)
			{
				target.Add(item);
			}
		}
		catch (Exception e)
		{
			Log.Event("Unexpected error when transferring", e, SharedEnums.LogLevel.Error);
		}
	}
}
