/*
 * Provides an attached HideSortIndicator property for RadGridView; each change of its value
 * creates an instance that subscribes to the grid's Loaded event. On load, the grid's
 * PART_SortIndicator grids are polled every 100 ms for about one second. Each one found is then
 * shown or hidden according to whether its column is sortable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Common.Controls;
public class GridViewBehavior
{
	#region Constants

	public static readonly DependencyProperty HideSortIndicatorProperty = DependencyProperty.RegisterAttached(
		"HideSortIndicator", typeof(bool), typeof(GridViewBehavior), new PropertyMetadata(false, OnHideSortIndicatorChanged)
	);

	#endregion

	#region Private Fields

	private readonly RadGridView _gridView;

	#endregion

	#region Constructors

	public GridViewBehavior(RadGridView gridView)
	{
		_gridView = gridView;
	}
	#endregion

	#region Methods

	public static void SetHideSortIndicator(DependencyObject obj, bool value)
	{
		obj.SetValue(HideSortIndicatorProperty, value);
	}

	private static void OnHideSortIndicatorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Each value change creates and attaches a fresh instance, so the Loaded subscription is
		// what keeps that instance alive.
		var behavior = new GridViewBehavior(d as RadGridView);
		behavior.Attach();
	}

	private void Attach()
	{
		_gridView.Loaded += GridView_OnLoaded;
	}

	private void GridView_OnLoaded(object sender, RoutedEventArgs e)
	{
		var gridView = sender as RadGridView;
		if (gridView == null)
		{
			return;
		}

		HideSortIndicator(gridView);
	}

	#endregion

	/// <summary>
	/// This method is async void, so the try/catch is the only handling for errors from polling or
	/// header lookup; they are logged rather than thrown.
	/// </summary>
	private static async void HideSortIndicator(RadGridView gridView)
	{
		try
		{
			List<Grid>? grdSortIndicators = null;
			var timeout = 0f;
			while (grdSortIndicators.IsEmpty())
			{
				// timeout grows by 0.1 per 100 ms wait, so polling gives up after about ten tries,
				// roughly one second.
				if (timeout >= 1)
				{
					Log.Event("Cannot find columns until time out", SharedEnums.LogLevel.Warning);

					break;
				}

				grdSortIndicators = gridView.ChildrenOfType<Grid>().Where(a => a.Name == "PART_SortIndicator").ToList();
				if (grdSortIndicators.IsNotEmpty())
				{
					break;
				}

				timeout += 0.1f;
				await ThreadHelpers.Sleep(100.Milliseconds());
			}

			// After a timeout the list exists but is empty, so execution falls through and the
			// loop below does nothing.
			if (grdSortIndicators == null)
			{
				return;
			}

			foreach (var grdSortIndicator in grdSortIndicators)
			{
				var gridViewHeaderCell = grdSortIndicator.ParentOfType<GridViewHeaderCell>();
				// Visibility follows the column's IsSortable flag via ToVisibility, so only
				// sortable columns keep the indicator visible.
				grdSortIndicator.Visibility = gridViewHeaderCell.Column.IsSortable.ToVisibility();
			}
		}
		catch (Exception e)
		{
			Log.Event("Unexpected error when Loaded", e, SharedEnums.LogLevel.Error);
		}
	}
}
