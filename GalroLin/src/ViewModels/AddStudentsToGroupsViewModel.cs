/*
 * Holds the state for pairing SIMS registration groups with GalroLin registration groups and
 * passes the loading work to an AddStudentsToGroupsProcess. The constructor creates that process
 * through LoadSimsPastoralData, and LoadSimsYearGroupData must run before any matching method,
 * because it is the only place MatchingGroups is filled. Each load copies ErrorMessage and
 * NeedRestartApp from the process and stops early once an error is set. A match is stored on the
 * SIMS group itself, as IsMatched plus SelectedGalroLinRegistrationGroups, and every path here
 * that adds a match stores exactly one GalroLin group.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using SIMS.Processes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalroLin.ViewModels {
	public class AddStudentsToGroupsViewModel : ApplicationFormViewModel {
		#region Source
		private ObservableCollection<SimsRegistrationGroup> _matchingGroups;
		private ObservableCollection<ChartItem> _studentsSummary;
		private ObservableCollection<ChartItem> _groupsSummary;
		private ObservableCollection<SimsYearGroup> _simsYearGroups;

		public ObservableCollection<SimsRegistrationGroup> MatchingGroups {
			get => _matchingGroups;
			set => SetProperty(ref _matchingGroups, value);
		}

		public ObservableCollection<ChartItem> StudentsSummary {
			get => _studentsSummary;
			set => SetProperty(ref _studentsSummary, value);
		}

		public ObservableCollection<ChartItem> GroupsSummary {
			get => _groupsSummary;
			set => SetProperty(ref _groupsSummary, value);
		}

		public ObservableCollection<SimsYearGroup> SimsYearGroups {
			get => _simsYearGroups;
			set => SetProperty(ref _simsYearGroups, value);
		}
		#endregion
		//----------------------------------------------------------
		#region Process
		public AddStudentsToGroupsProcess AddStudentsToGroupsProcess { get; set; }

		/// <summary>
		/// Both years are copied from the process only when loading pastoral data reports no error;
		/// otherwise they stay null.
		/// </summary>
		public SimsAcademicYear CurrentAcademicYear { get; set; }
		public SimsAcademicYear NextAcademicYear { get; set; }
		/// <summary>
		/// The candidate groups that AutoMatchingGroups searches by name; ClearDataSource swaps in
		/// a new empty list.
		/// </summary>
		public List<GalroLinRegistrationGroup> GalroLinRegistrationGroups { get; set; }
		public bool NeedRestartApp { get; set; }

		#endregion
		//----------------------------------------------------------

		public AddStudentsToGroupsViewModel(bool isTutorGroups = true) : base(isTutorGroups) {
			GalroLinRegistrationGroups = new List<GalroLinRegistrationGroup>();
			ClearDataSource();
			ResetSummaryStatus();
			// Runs after ClearDataSource, because ClearDataSource resets ErrorMessage and would
			// otherwise wipe any error this load reports.
			LoadSimsPastoralData();
		}

		/// <summary>
		/// Load SIMS Pastoral data
		/// </summary>
		public void LoadSimsPastoralData() {
			LoadingHelpers.UpdateMessage("Loading SIMS pastoral data");
			AddStudentsToGroupsProcess = new AddStudentsToGroupsProcess();
			// The process is checked for errors straight after it is created; on error the
			// academic years below are left as they were.
			ErrorMessage = AddStudentsToGroupsProcess.ErrorMessage;
			NeedRestartApp = AddStudentsToGroupsProcess.NeedRestartApp;
			if (ErrorMessage.IsNotNullOrWhiteSpace()) return;

			CurrentAcademicYear = AddStudentsToGroupsProcess.CurrentAcademicYear;
			NextAcademicYear = AddStudentsToGroupsProcess.NextAcademicYear;
		}

		/// <summary>
		/// Load Admissions+ Groups
		/// </summary>
		public void LoadGalroLinGroups() {
			// Passes the view model's own list, so the list the process receives is the same
			// instance AutoMatchingGroups later searches.
			AddStudentsToGroupsProcess.LoadGalroLinGroups(GalroLinRegistrationGroups);
		}

		/// <summary>
		/// Load SIMS Year Group
		/// </summary>
		/// <param name="simsAcademicYear"></param>
		public void LoadSimsYearGroupData(SimsAcademicYear simsAcademicYear) {
			// A null year becomes a user-facing message and never reaches the process.
			if (simsAcademicYear == null) {
				ErrorMessage = "Please select an academic year.";
				return;
			}

			LoadingHelpers.UpdateMessage("Loading SIMS year group data");
			AddStudentsToGroupsProcess.LoadSimsYearGroupData(simsAcademicYear);
			ErrorMessage = AddStudentsToGroupsProcess.ErrorMessage;
			NeedRestartApp = AddStudentsToGroupsProcess.NeedRestartApp;
			if (ErrorMessage.IsNotNullOrWhiteSpace()) return;

			// Both are reference assignments, so MatchingGroups holds the same group objects the
			// process exposes, and match flags set here are visible through the process's
			// collection.
			SimsYearGroups = AddStudentsToGroupsProcess.SimsYearGroups;
			MatchingGroups = AddStudentsToGroupsProcess.SimsRegistrationGroups;
		}

		public void ClearDataSource() {
			ErrorMessage = string.Empty;
			GalroLinRegistrationGroups = new List<GalroLinRegistrationGroup>();
		}

		public void ResetSummaryStatus() {
			StudentsSummary = new ObservableCollection<ChartItem> {
			};

			GroupsSummary = new ObservableCollection<ChartItem> {
			};
		}

		/// <summary>
		/// Update matching group
		/// </summary>
		/// <param name="simsGroup"></param>
		/// <param name="selectedGalroLinGroups"></param>
		public void UpdateMatchingGroup(SimsRegistrationGroup simsGroup, List<GalroLinRegistrationGroup> selectedGalroLinGroups) {
			try {
				// Looks the group up by SimsId in MatchingGroups instead of changing the argument,
				// so a group that is not in the current list is ignored.
				var matchedGroup = MatchingGroups.FirstOrDefault(g => g.SimsId == simsGroup.SimsId);
				if (matchedGroup == null) return;
				matchedGroup.IsMatched = selectedGalroLinGroups.IsNotEmpty();
				// Only the first selection is kept: selecting [X, Y] stores [X], and an empty
				// selection stores an empty collection with IsMatched false.
				matchedGroup.SelectedGalroLinRegistrationGroups = selectedGalroLinGroups.Take(1).ToObservableCollection();
			}
			catch (System.Exception e) {
				// Failures are logged and swallowed, so the caller is not told that the update did
				// not happen.
				Log.Event("Cannot update matching group", e);
			}
		}

		/// <summary>
		/// Remove matched group
		/// </summary>
		/// <param name="simsGroup"></param>
		/// <param name="removingGalroLinGroup"></param>
		public void RemoveMatchedGroup(SimsRegistrationGroup simsGroup, GalroLinRegistrationGroup removingGalroLinGroup) {
			var matchedGroup = MatchingGroups.FirstOrDefault(g => g.SimsId == simsGroup.SimsId);
			if (matchedGroup == null) return;

			if (matchedGroup.SelectedGalroLinRegistrationGroups.Contains(removingGalroLinGroup)) {
				matchedGroup.SelectedGalroLinRegistrationGroups.Remove(removingGalroLinGroup);
			}

			// IsMatched is recomputed from what remains, so removing the only selected group
			// unmatches the SIMS group.
			matchedGroup.IsMatched = matchedGroup.SelectedGalroLinRegistrationGroups.IsNotEmpty();
		}

		/// <summary>
		/// Clear all matching status of each matched group
		/// </summary>
		public void ClearAllMatchingGroups() {
			// Only matched groups are touched, and each one gets a new empty collection rather
			// than having its old one cleared.
			foreach (var matchingGroup in MatchingGroups.Where(g => g.IsMatched)) {
				matchingGroup.SelectedGalroLinRegistrationGroups = new ObservableCollection<GalroLinRegistrationGroup>();
				matchingGroup.IsMatched = false;
			}
		}

		/// <summary>
		/// Auto matching SIMS Groups with Admissions+ groups
		/// </summary>
		/// <returns></returns>
		public int AutoMatchingGroups(List<SimsYearGroup> selectedYearGroups) {
			if (selectedYearGroups.IsEmpty()) return 0;
			var num = 0;

			foreach (var matchingGroup in MatchingGroups) {
				if (matchingGroup.IsMatched) continue;
				// Skips groups whose YearGroupName equals none of the selected descriptions; the
				// null-conditional lets null entries in the list pass without throwing.
				if (selectedYearGroups.All(g => g?.Description != matchingGroup.YearGroupName)) continue;
				// Compares names after ToLowerTrim on both sides; GalroLin groups with blank names
				// are never candidates, and the first hit wins.
				var matchedGalroLinGroup = GalroLinRegistrationGroups.FirstOrDefault(g => g.Name.IsNotNullOrWhiteSpace() && g.Name.ToLowerTrim() == matchingGroup.ShortName.ToLowerTrim());
				if (matchedGalroLinGroup == null) continue;
				// Skips the pairing if any matched SIMS group, including one matched earlier in
				// this loop, already has this GalroLin group as its first selection. For example,
				// when SIMS groups 7A and 7a both find GalroLin 7A, the first is matched and
				// counted and the second is skipped.
				if (MatchingGroups.Any(g => g.IsMatched && g.SelectedGalroLinRegistrationGroups.FirstOrDefault()?.GalroLinId == matchedGalroLinGroup.GalroLinId)) continue;
				num++;
				matchingGroup.IsMatched = true;
				matchingGroup.SelectedGalroLinRegistrationGroups = new ObservableCollection<GalroLinRegistrationGroup> { matchedGalroLinGroup };
			}

			// Counts only matches made in this call; groups that were already matched are not
			// included.
			return num;
		}
	}
}
