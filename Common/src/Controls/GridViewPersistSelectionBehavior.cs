/*
 * Keeps a RadGridView's row selection across data reloads, filtering and search. Each change of
 * the IsEnabled attached property creates an instance that wires the grid's events. Selected rows
 * are stored in a HashSet held in the SelectedItems attached property. After an Items reset,
 * selection changes are mirrored into that set, and DataLoaded adds the stored items back to the
 * grid's selection. A static flag marks filtering or search in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Common.Controls;
public class GridViewPersistSelectionBehavior
{
	#region Constants

	public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
		"IsEnabled", typeof(bool), typeof(GridViewPersistSelectionBehavior), new PropertyMetadata(false, OnIsEnabledChanged)
	);

	public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached(
		"SelectedItems", typeof(HashSet<object>), typeof(GridViewPersistSelectionBehavior), new PropertyMetadata(null)
	);

	#endregion

	#region Private Fields

	private readonly RadGridView _gridView;

	/// <summary>
	/// Starts false and becomes true on the first Items Reset; until then selection changes are not
	/// recorded.
	/// </summary>
	private bool _isPersistSelection;

	private bool _isShowSearchPanel;

	/// <summary>
	/// Static, so one flag is shared by every grid and instance; the gridView arguments of
	/// IsFiltering and SetFiltering are not used.
	/// </summary>
	private static bool _isFiltering;

	#endregion

	#region Methods

	public static bool GetIsEnabled(RadGridView gridView)
	{
		return (bool)gridView.GetValue(IsEnabledProperty);
	}

	public static void SetIsEnabled(RadGridView gridView, bool value)
	{
		gridView.SetValue(IsEnabledProperty, value);
	}

	public static HashSet<object> GetSelectedItems(RadGridView gridView)
	{
		return (HashSet<object>)gridView.GetValue(SelectedItemsProperty);
	}

	public static void SetSelectedItems(RadGridView gridView, HashSet<object> value)
	{
		gridView.SetValue(SelectedItemsProperty, value);
	}

	public static void ClearSelectedItems(RadGridView gridView)
	{
		GetSelectedItems(gridView).Clear();
	}

	public static bool IsFiltering(RadGridView gridView)
	{
		return _isFiltering;
	}

	public static void SetFiltering(RadGridView gridView, bool isFiltering)
	{
		_isFiltering = isFiltering;
	}

	private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var behavior = new GridViewPersistSelectionBehavior(d as RadGridView);
		behavior.Attach();
	}

	public GridViewPersistSelectionBehavior(RadGridView gridView)
	{
		_gridView = gridView;

		// Each new instance replaces the grid's set with an empty one, so toggling IsEnabled drops
		// the stored selection.
		SetSelectedItems(gridView, new HashSet<object>());
	}

	private void Attach()
	{
		_gridView.Loaded += GridView_OnLoaded;
		_gridView.DataLoaded += GridView_OnDataLoaded;
		_gridView.SelectionChanged += GridView_OnSelectionChanged;
		_gridView.Items.CollectionChanged += Items_OnCollectionChanged;
		// Filtering and Searching set the shared flag; Filtered and Searched clear it, and
		// Filtered first copies the current selection into the set.
		_gridView.Filtering += GridView_OnFiltering;
		_gridView.Filtered += GridView_OnFiltered;
		_gridView.Searching += GridView_OnSearching;
		_gridView.Searched += GridView_OnSearched;
	}

	private void GridView_OnSearching(object sender, GridViewSearchingEventArgs e)
	{
		_isFiltering = true;
	}

	private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
	{
		_isFiltering = false;
	}

	private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
	{
		_isFiltering = true;
	}

	/// <summary>
	/// The search panel is only in the visual tree while ShowSearchPanel is true. It is shown
	/// briefly and polled every 100 ms, giving up after about ten tries (about one second). The
	/// grid's own setting is put back when polling gives up and at the end.
	/// </summary>
	private async void GridView_OnLoaded(object sender, RoutedEventArgs e)
	{
		_isShowSearchPanel = _gridView.ShowSearchPanel;
		_gridView.ShowSearchPanel = true;
		GridViewSearchPanel? searchPanel = null;
		var timeout = 0f;
		while (searchPanel == null)
		{
			if (timeout >= 1)
			{
				Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.Warning);

				break;
			}

			searchPanel = _gridView.FindChildByType<GridViewSearchPanel>();
			timeout += 0.1f;
			await ThreadHelpers.Sleep(100.Milliseconds());
			if (searchPanel == null && timeout >= 1)
			{
				_gridView.ShowSearchPanel = _isShowSearchPanel;
			}
		}

		if (searchPanel == null)
		{
			return;
		}

		var textBox = searchPanel.ChildrenOfType<TextBox>().First();
		// Typing in the search box also goes to GridView_OnFiltered, which copies the current
		// selection into the set and clears the filtering flag.
		textBox.TextChanged += GridView_OnFiltered;
		_gridView.ShowSearchPanel = _isShowSearchPanel;
	}

	private void GridView_OnFiltered(object sender, EventArgs e)
	{
		// This handler only adds to the set; removals are tracked only in
		// GridView_OnSelectionChanged.
		foreach (var item in _gridView.SelectedItems)
		{
			GetSelectedItems(_gridView).Add(item);
		}

		_isFiltering = false;
	}

	private void Items_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		// Only a Reset action turns recording on; adds, removes and moves are ignored, and nothing
		// here turns recording off again.
		if (e.Action != NotifyCollectionChangedAction.Reset)
		{
			return;
		}

		_isPersistSelection = true;
	}

	private void GridView_OnSelectionChanged(object? sender, SelectionChangeEventArgs e)
	{
		if (!_isPersistSelection)
		{
			return;
		}

		// Removals are applied before additions, so an item that is both removed and added in one
		// change ends up in the set.
		foreach (var item in e.RemovedItems)
		{
			GetSelectedItems(_gridView).Remove(item);
		}

		foreach (var item in e.AddedItems)
		{
			GetSelectedItems(_gridView).Add(item);
		}
	}

	private void GridView_OnDataLoaded(object? sender, EventArgs e)
	{
		var wasPersistSelection = _isPersistSelection;
		try
		{
			// Recording is paused while stored items are reselected, so the SelectionChanged
			// events from these adds do not write back into the set being enumerated. The finally
			// block restores the previous state even if an add throws.
			_isPersistSelection = false;
			foreach (var item in GetSelectedItems(_gridView))
			{
				_gridView.SelectedItems.Add(item);
			}
		}
		catch (Exception exception)
		{
			Log.Event("Unexpected error when DataLoaded", exception, SharedEnums.LogLevel.Error);
		}
		finally
		{
			_isPersistSelection = wasPersistSelection;
		}
	}


	#endregion
}
