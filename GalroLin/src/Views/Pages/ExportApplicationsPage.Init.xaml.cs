/*
 * Holds the page's selection state and grid event handlers for exporting students and
 * applications. The grid handlers keep the total and selected counters, the not-found overlays and
 * the view model's chart summaries in step with what is shown and selected. Both selection
 * handlers wait 100 ms and then read the grid's persistent selection. Each compares that selection
 * with the one stored from the last change and resets the criteria steps when the two differ. The
 * Back button moves to an earlier stepper, skipping disabled criteria steps when leaving step 5,
 * and ignores clicks for 500 ms after each press.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Emoji.Wpf;
using Humanizer;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Control = System.Windows.Controls.Control;

namespace GalroLin.Views.Pages
{
	public partial class ExportApplicationsPage
	{
		#region Init
		private List<Common.Helpers.SyncFieldsHelpers.SyncField> _selectedSyncFields = new List<Common.Helpers.SyncFieldsHelpers.SyncField>();

		private List<Models.App.ExportableStudent> _exportStudents = new List<Models.App.ExportableStudent>();
		private List<Models.App.ExportableApplication> _exportApplications = new List<Models.App.ExportableApplication>();

		private List<Models.App.CriteriaContact> _allCriteriaContacts = new List<Models.App.CriteriaContact>();
		private List<Models.App.CriteriaContact> _selectedCriteriaReceiveParentalEmails = new List<Models.App.CriteriaContact>();
		private List<Models.App.CriteriaContact> _selectedCriteriaHasParentalLogins = new List<Models.App.CriteriaContact>();

		/// <summary>
		/// Baselines from the last selection change; the selection handlers compare against them to
		/// decide whether the criteria steps must be reset.
		/// </summary>
		private List<Models.App.ExportableStudent> _previousSelectedStudents = new List<Models.App.ExportableStudent>();
		private List<Models.App.ExportableApplication> _previousSelectedApplications = new List<Models.App.ExportableApplication>();

		/// <summary>
		/// Only students whose YearGroup is in this list count toward the selected counter and the
		/// multiple-choice flag.
		/// </summary>
		private List<string> _selectedYearGroups = new List<string>();
		private List<int> _receiveParentalEmailPriorities = new List<int>();
		private List<int> _hasParentalLoginPriorities = new List<int>();

		public ExportApplicationsPage()
		{
			InitializeComponent();
			Log.Event("Initialized");
		}

		private void ExportApplicationsPage_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Loaded can fire each time the page is shown again; once _isDataLoaded is true the
			// timers are not started again.
			if (_isDataLoaded) return;
			Log.Event("Loaded");
			InitTimers();
		}

		private void ExportApplicationsPage_OnUnloaded(object sender, RoutedEventArgs e)
		{
			Log.Event("Unloaded");
			SnackbarHelpers.Untrack(SnbExportApplications);
		}
		#endregion

		#region Events
		private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
		{
			e.OnFilterOperatorsLoading();
		}

		private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			gridView.OnFiltering(e);
		}

		private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			gridView.OnFiltered();
			// After filtering, Items holds only the rows the filter keeps, so the total shows the
			// filtered count.
			UpdateTotalContent(gridView, gridView.Items.Count.ToString());
			UpdateNotFoundOverlay(gridView);
		}

		private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			UpdateNotFoundOverlay(gridView);
		}

		private void GridView_OnGroupRowIsExpandedChanging(object sender, GroupRowCancelEventArgs e)
		{
			// Cancelling the change keeps every group row in its current expanded or collapsed
			// state, and Handled stops further handling of the event.
			e.Handled = true;
			e.Cancel = true;
		}


		private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			await LoadExtraUI(gridView, "Search students");
		}

		private void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			Log.Event("GridView Students is OnDataLoaded");
			UpdateTotalContent(gridView, gridView.Items.Count.ToString());
			UpdateSelectedContent(gridView, "");
		}

		private async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			Log.Event("GridView Students is OnSelectionChanged");
			// Because the handler is async void, the grid event returns at once and the selection
			// is read only after the 100 ms delay.
			await ThreadHelpers.Sleep(100.Milliseconds());
			_isStudentsChartAnimated = false;

			// The summary is taken against every exportable student, not just visible rows. For
			// example, 30 of 40 selected gives 75% export and 25% skip. If there are no exportable
			// students, the float division yields NaN rather than throwing.
			var maxStudents = (float) ExportApplicationsViewModel.ExportableStudents.Count;
			var selectedStudents = gridView.PersistentSelectedItems().Cast<Models.App.ExportableStudent>().ToList();
			// Here "all selected" means the selection matches the rows currently in the grid's
			// Items.
			var allSelected = gridView.SelectedItems.Count == gridView.Items.Count;
			UpdateAllFieldsUI(BdrAllStudents, allSelected);

			// With 5 students selected and 3 of them in the chosen year groups, the counter shows
			// 3 and UpdateUserChoices receives true.
			var selectedStudentsByYearGroup = selectedStudents.Where(s => _selectedYearGroups.Contains(s.YearGroup)).ToList();
			UpdateSelectedContent(gridView, selectedStudentsByYearGroup.Count.ToString());
			ExportApplicationsViewModel.UpdateUserChoices(selectedStudentsByYearGroup.Count > 1);

			// A reset happens when the count differs or a selected PersonID is missing from the
			// previous list. The second check catches a swap that keeps the count the same, while
			// a reordered but identical set causes no reset.
			if (selectedStudents.Count != _previousSelectedStudents.Count || selectedStudents.Any(a => _previousSelectedStudents.All(pa => pa.PersonID != a.PersonID)))
			{
				ResetCriteriaSteps();
				_previousSelectedStudents = selectedStudents;
			}

			// The sync-fields button shows only while at least one student is selected.
			RbtnSyncFields.Visibility = selectedStudents.Any().ToVisibility();
			ExportApplicationsViewModel.StudentsSummary = new ObservableCollection<Models.App.ChartItem>
			{
				new()
				{
					Label = "Export student".Pluralize(),
					Value = selectedStudents.Count,
					Percentage = selectedStudents.Count / maxStudents * 100,
					Color = Common.Shared.SharedConstants.COLOR_CHART_BLUE
				},
				new()
				{
					Label = "Skip student".Pluralize(),
					Value = maxStudents - selectedStudents.Count,
					Percentage = (maxStudents - selectedStudents.Count) / maxStudents * 100,
					Color = Common.Shared.SharedConstants.COLOR_CHART_GRAY
				}
			};
		}

		private async void GrdvApplications_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			await LoadExtraUI(gridView, "Search applications");
		}

		private void GrdvApplications_OnDataLoaded(object sender, EventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			Log.Event("GridView Applications is on Data Loaded");
			UpdateTotalContent(gridView, gridView.Items.Count.ToString());
			UpdateSelectedContent(gridView, "");
		}

		private async void GrdvApplications_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
		{
			if (sender is not RadGridView gridView) return;
			Log.Event("GridView Applications is on Selection Changed");
			await ThreadHelpers.Sleep(100.Milliseconds());
			_isApplicationsChartAnimated = false;

			var maxApplications = (float) ExportApplicationsViewModel.ExportableApplications.Count;
			var selectedApplications = gridView.PersistentSelectedItems().Cast<Models.App.ExportableApplication>().ToList();
			// Unlike the students handler, this compares the persistent selection with every
			// exportable application.
			var allSelected = selectedApplications.Count == maxApplications;
			// More than one selection gives "these children"; zero or one gives "this child".
			var chooseMe = selectedApplications.Count > 1 ? "these" : "this";
			var nounApplication = selectedApplications.Count > 1 ? "children" : "child";
			UpdateAllFieldsUI(BdrAllStudents, allSelected);
			UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());
			ExportApplicationsViewModel.UpdateUserChoices(selectedApplications.Count > 1);

			// Applications are matched by Applicant.ID, by the same count-or-missing rule as
			// students.
			if (selectedApplications.Count != _previousSelectedApplications.Count || selectedApplications.Any(a => _previousSelectedApplications.All(pa => pa.Applicant.ID != a.Applicant.ID)))
			{
				ResetCriteriaSteps();
				_previousSelectedApplications = selectedApplications;
			}

			RbtnSyncFields.Visibility = selectedApplications.Any().ToVisibility();

			TxblReceiveParentalEmailQuestion.Text = $"Do you want to be able to email the contacts of {chooseMe} {nounApplication} using Admissions+?";
			ExportApplicationsViewModel.ApplicationsSummary = new ObservableCollection<Models.App.ChartItem>
			{
				new()
				{
					Label = "Export application".Pluralize(),
					Value = selectedApplications.Count,
					Percentage = selectedApplications.Count / maxApplications * 100,
					Color = Common.Shared.SharedConstants.COLOR_CHART_GREEN
				},
				new()
				{
					Label = "Skip application".Pluralize(),
					Value = maxApplications - selectedApplications.Count,
					Percentage = (maxApplications - selectedApplications.Count) / maxApplications * 100,
					Color = Common.Shared.SharedConstants.COLOR_CHART_GRAY
				}
			};
		}

		private void GrdvReceiveParentalEmails_OnCurrentCellChanged(object sender, GridViewCurrentCellChangedEventArgs e)
		{
			// Only the CanReceiveParentalEmail cell of a contact without a court order enters edit
			// mode and opens the review step; the true flag marks the email criteria.
			if (e.NewCell?.Column is not GridViewBoundColumnBase column) return;
			if (column.UniqueName != "CanReceiveParentalEmail") return;
			if (e.NewCell.DataContext is not Models.App.CriteriaContact criteriaContact) return;
			if (criteriaContact.CourtOrder) return;

			e.NewCell.IsInEditMode = true;
			OnShowReviewContacts(criteriaContact, true);
		}

		private void GrdvHasParentalLogins_OnCurrentCellChanged(object sender, GridViewCurrentCellChangedEventArgs e)
		{
			// Same rule as the email grid, for the parental-login column. The false flag tells
			// OnShowReviewContacts this is the login criteria.
			if (e.NewCell?.Column is not GridViewBoundColumnBase column) return;
			if (column.UniqueName != "HasParentalLogin") return;
			if (e.NewCell.DataContext is not Models.App.CriteriaContact criteriaContact) return;
			if (criteriaContact.CourtOrder) return;

			e.NewCell.IsInEditMode = true;
			OnShowReviewContacts(criteriaContact, false);
		}

		private void BtnBack_OnClick(object sender, RoutedEventArgs e)
		{
			Log.Event("Button Back is OnClick");
			// Step 0 has no previous stepper.
			if (_currentStepIndex <= 0) return;
			var prevStepIndex = _currentStepIndex - 1;

			// Leaving step 5 drops the target by one for each disabled criteria stepper. For
			// example, with login and review disabled, the target goes 4 → 2.
			if (_currentStepIndex == 5)
			{
				if (!StpReviewContacts.IsEnabled) prevStepIndex--;
				if (!StpHasParentalLogin.IsEnabled) prevStepIndex--;
				if (!StpReceiveParentalEmail.IsEnabled) prevStepIndex--;
			}

			// If the child at the computed index is not a Stepper, Back does nothing and the click
			// block is not applied.
			if (GrdSteppers.Children[prevStepIndex] is not Stepper prevStepper) return;

			// Back ignores clicks for 500 ms. Elapsed runs off the UI thread, so re-enabling goes
			// through Dispatcher.Invoke, where the timer is also disposed after its first tick.
			BtnBack.IsHitTestVisible = false;
			var clickTimer = new System.Timers.Timer(500);
			clickTimer.Elapsed += delegate
			{
				Dispatcher.Invoke(() =>
				{
					BtnBack.IsHitTestVisible = true;
					clickTimer.Dispose();
				});
			};

			clickTimer.Start();

			// On step 1, Back leaves the sync-fields view for the students/applications view, and
			// from that view goes to the previous step.
			if (_currentStepIndex == 1)
			{
				if (!_isSyncFieldsVisible) prevStepper.Check();
				else RbtnStudentsApplications.Check();
			}
			else
			{
				prevStepper.Check();
			}
		}
		#endregion

		#region Event functions
		private void UpdateContactsUdfSyncField()
		{
			// Searches all sync groups for the first contacts-UDF field and the first active
			// screen-info-UDF field.
			var contactsUdfSyncField = ExportApplicationsViewModel.SyncGroups.SelectMany(g => g.SyncFields)
				.FirstOrDefault(f => f.Code == SyncFieldsHelpers.Field.ContactsAdmissionsUDFs);
			var screenInfosUdfSyncField = ExportApplicationsViewModel.SyncGroups.SelectMany(g => g.SyncFields)
				.FirstOrDefault(f => f.Code == SyncFieldsHelpers.Field.ScreenInfosAdmissionsUDFs && f.IsActive);

			// Without a contacts-UDF field there is nothing to adjust.
			if (contactsUdfSyncField == null) return;
			// With no active screen-info UDF field, contacts UDFs are made required and switched
			// off together.
			if (screenInfosUdfSyncField == null)
			{
				contactsUdfSyncField.IsRequired = true;
				contactsUdfSyncField.IsActive = false;
				return;
			}

			// With screen-info UDFs active, contacts UDFs become optional and their IsActive value
			// is left as the user set it.
			contactsUdfSyncField.IsRequired = false;
		}
		#endregion
	}
}
