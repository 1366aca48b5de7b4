/*
 * Handles row-level clicks and checkbox changes in the export page's contact grids for two
 * per-contact flags: receiving parental email and having a parental login. A checkbox change
 * writes the new value onto the bound CriteriaContact and shows or hides the
 * BdrPleaseSelectOnlyOneRow border. For a valid court-order row it also picks candidate rows from
 * OriginalCriteriaStudents or OriginalCriteriaParents according to _exportType, and leaves the
 * commit to the close command of RadWindowPleaseSelectOnlyOneRow. The Update methods stamp the
 * matching rows as saved with a user and time, refresh them in RdgrOriginalData and collapse the
 * border. The border click handlers flip a flag and install group-expanded commands that adjust
 * other rows of the same batch group when it is expanded.
 */
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls;
using Common.Settings;
using Common.Helpers;
using Common;
using BaseInterfaces.Student;
using System.Windows.Input;
using System.Windows;
using Common.Extensions;
using SchoolSetting = Common.Settings.SimsAppSettings.SchoolSetting;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ExportApplicationsPage.xaml
    /// </summary>
    public partial class ExportApplicationsPage
    {

        #region Radzen Events

        #region CanReceiveParentalEmail

        /// <summary>
        /// Brings the clicked name's row into view in RdgrOriginalData; the TextBlock's DataContext
        /// must be a CriteriaContact or the cast throws.
        /// </summary>
        private void TxblStudentFullName_OnPreviewMouseLeftButtonDown(object o, MouseButtonEventArgs e)
        {
            TextBlock textblock = (TextBlock)o;
            CriteriaContact item = (CriteriaContact)textblock.DataContext;
            RdgrOriginalData.ScrollIntoView(item);
        }

		private async void CbxIsCanReceiveParentalEmail_OnChecked(object sender, RoutedEventArgs e)
		{
			CheckBox checkBox = sender as CheckBox;
			CriteriaContact selectedCriteriaContact = (CriteriaContact)checkBox.DataContext;

			// Nothing happens for rows already committed (IsSaved), or when the model already
			// holds the checkbox's value, so only a real change goes on.
			if (selectedCriteriaContact.IsSaved || selectedCriteriaContact.CanReceiveParentalEmail == checkBox.IsChecked)
				return;

			// IsChecked is a nullable bool, and comparing with true turns an indeterminate (null)
			// state into false.
			selectedCriteriaContact.CanReceiveParentalEmail = checkBox.IsChecked == true;

			// Shown only for a valid row that is under a court order or now has the flag off. For
			// example, CourtOrder false, flag false and valid true shows it; CourtOrder false,
			// flag true hides it.
			BdrPleaseSelectOnlyOneRow.AsVisible((selectedCriteriaContact.CourtOrder && selectedCriteriaContact.IsValidReceiveParentalEmail) || (!selectedCriteriaContact.CanReceiveParentalEmail && selectedCriteriaContact.IsValidReceiveParentalEmail));

			// The dialog path runs only for a valid court-order row whose flag is now on; every
			// other change stops after the border update.
			if (selectedCriteriaContact.CourtOrder && selectedCriteriaContact.CanReceiveParentalEmail == true && selectedCriteriaContact.IsValidReceiveParentalEmail == true)
			{
				RtbDescriptionSendEmail.Document = GetTitleCourtOrder();

				//Get criteria valid courtOrder to onlyCheckIsValid and cautionTooltip
				var isCanReceiveParentalEmail = true;
				// Student exports keep rows under a court order or without the flag; any other
				// export type keeps parent rows with communication on and no court order. The two
				// lists differ in element type, hence IEnumerable<object>; OfType<CriteriaContact>
				// later drops any element that is not a CriteriaContact.
				IEnumerable<object> criteriasValidReceiveParentalEmail = _exportType switch
				{
					ExportTypeEnum.Students => OriginalCriteriaStudents.Where(c => c.CourtOrder || !c.CanReceiveParentalEmail).ToList(),
					_ => OriginalCriteriaParents.Where(p => p.ReceiveParentalCommunication.ToBoolean() && !p.CourtOrder.ToBoolean()).ToList()
				};

				//RadWindowPleaseSelectOnlyOneRow
				RadWindowPleaseSelectOnlyOneRow.OnClosedCommand = new DelegateCommand(_ =>
				{
					// Runs when the window closes. The candidate list was fixed by ToList when the
					// handler ran, but the rows' properties are read as they stand at close time.
					UpdateCanReceiveParentalEmailTrue(selectedCriteriaContact, criteriasValidReceiveParentalEmail.OfType<CriteriaContact>().ToList(), isCanReceiveParentalEmail);
				});
				// The commit happens only through the OnClosedCommand assigned just before. Each
				// court-order change replaces the previous command.
				RadWindowPleaseSelectOnlyOneRow.ShowDialog();
			}
		}

        /// <summary>
        /// Mirror of the checked handler: the dialog path needs the flag now off, and the commit
        /// goes through UpdateCanReceiveParentalEmailFalse.
        /// </summary>
        private void CbxIsCanReceiveParentalEmail_OnUnchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            CriteriaContact selectedCriteriaContact = (CriteriaContact)checkBox.DataContext;

			if (selectedCriteriaContact.IsSaved || selectedCriteriaContact.CanReceiveParentalEmail == checkBox.IsChecked)
				return;

            selectedCriteriaContact.CanReceiveParentalEmail = checkBox.IsChecked == true;
            BdrPleaseSelectOnlyOneRow.AsVisible((selectedCriteriaContact.CourtOrder && selectedCriteriaContact.IsValidReceiveParentalEmail) || (!selectedCriteriaContact.CanReceiveParentalEmail && selectedCriteriaContact.IsValidReceiveParentalEmail));

			// Needs a valid court-order row whose flag has just been turned off.
			if (selectedCriteriaContact.CourtOrder && selectedCriteriaContact.CanReceiveParentalEmail == false && selectedCriteriaContact.IsValidReceiveParentalEmail == true)
			{
				RtbDescriptionSendEmail.Document = GetTitleCourtOrder();

				//Get criteria valid courtOrder to onlyCheckIsValid and cautionTooltip
				var isCanReceiveParentalEmail = false;
				IEnumerable<object> criteriasValidReceiveParentalEmail = _exportType switch
				{
					ExportTypeEnum.Students => OriginalCriteriaStudents.Where(c => c.CourtOrder || !c.CanReceiveParentalEmail).ToList(),
					_ => OriginalCriteriaParents.Where(p => p.ReceiveParentalCommunication.ToBoolean() && !p.CourtOrder.ToBoolean()).ToList()
				};

				//RadWindowPleaseSelectOnlyOneRow
				RadWindowPleaseSelectOnlyOneRow.OnClosedCommand = new DelegateCommand(_ =>
				{
					// Deferred until the window closes, as in the checked handler.
					UpdateCanReceiveParentalEmailFalse(selectedCriteriaContact, criteriasValidReceiveParentalEmail.OfType<CriteriaContact>().ToList(), isCanReceiveParentalEmail);
				});
				RadWindowPleaseSelectOnlyOneRow.ShowDialog();
			}
        }

        /// <summary>
        /// Fetches SchoolSetting records from SIMS for active school settings, first by student id
        /// and then by application id, for rows not yet valid. It then commits those rows that
        /// share the selected contact id with the selected student, and then with the selected
        /// application, taking each row's user stamp from the fetched UpdatedBy.
        /// </summary>
        private async void UpdateCanReceiveParentalEmailTrue(CriteriaContact selectedCriteriaContact, List<CriteriaContact> criteriasValidReceiveParentalEmail, bool isCanReceiveParentalEmail)
        {
            // Distinct ids of rows not yet valid; for rows with student ids 5, 5 and 7, all not
            // valid, this gives [5, 7].
            List<int?> studentIdHasSaved = criteriasValidReceiveParentalEmail.Where(c => c.SimsStudentId.HasValue && !c.IsValidReceiveParentalEmail).Select(c => c.SimsStudentId).Distinct().ToList();
			List<int?> applicationIdHasSaved = criteriasValidReceiveParentalEmail.Where(c => c.SimsApplicationId.HasValue && !c.IsValidReceiveParentalEmail).Select(c => c.SimsApplicationId).Distinct().ToList();
			List<SchoolSetting> datas = new();

            // Each fetch is preceded by AsLoadingSimsDataStart on the grid it concerns with its id
            // list. The call with null follows once both awaits have finished.
            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, studentIdHasSaved);
            datas.AddRange(await SimsDataHelpers.GetReceiveParentalCommunicationAsync(ApiUrlSims, Token, SchoolSettings.Where(s => s.IsActive).ToList(), studentIdHasSaved));

            RdgrOriginExtendedData.AsLoadingSimsDataStart(ApiUrlSims, Token, applicationIdHasSaved);
			// Both result sets go into one list, and the application pass below matches
			// SimsApplicationId against the StudentId of these records.
			datas.AddRange(await SimsDataHelpers.GetApplicationReceiveParentalCommunicationAsync(ApiUrlSims, Token, SchoolSettings.Where(s => s.IsActive).ToList(), applicationIdHasSaved));

            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, null);

            // ToList snapshots the rows before the loop sets IsValidReceiveParentalEmail, which
            // the filter itself tests.
            foreach (var criteria in criteriasValidReceiveParentalEmail.Where(c => !c.IsValidReceiveParentalEmail && c.SimsStudentId == selectedCriteriaContact.SimsStudentId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
            {
                // Takes the first fetched record whose StudentId equals this row's student id.
                var data = datas.FirstOrDefault(d => d.StudentId == criteria.SimsStudentId);
                criteria.IsValidReceiveParentalEmail = true;
                criteria.IsSaved = true;
                // Stored as the string "T" or "F" from the flag passed in, which is true on the
                // checked path.
                criteria.ReceiveParentalCommunicationChangedSim = isCanReceiveParentalEmail ? "T" : "F";
                criteria.DateReceiveParentalCommunicationChangedSim = DateTime.Now;
                criteria.UserReceiveParentalCommunicationChangedSim = data.UpdatedBy;
                criteria.IsSyncContactReceiveParentalCommunicationSimsLPS = true;
                // Redraws the row and its grouped children so the saved state shows.
                RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
            }

			// A row matching both the student pass and the application pass is already valid after
			// the first loop, so this filter leaves it out and it is stamped once.
			foreach (var criteria in criteriasValidReceiveParentalEmail.Where(c => !c.IsValidReceiveParentalEmail && c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
			{
				// Looks up by application id against StudentId in the combined fetch results.
				var data = datas.FirstOrDefault(d => d.StudentId == criteria.SimsApplicationId);
				criteria.IsValidReceiveParentalEmail = true;
				criteria.IsSaved = true;
				criteria.ReceiveParentalCommunicationChangedSim = isCanReceiveParentalEmail ? "T" : "F";
				criteria.DateReceiveParentalCommunicationChangedSim = DateTime.Now;
				criteria.UserReceiveParentalCommunicationChangedSim = data.UpdatedBy;
				criteria.IsSyncContactReceiveParentalCommunicationSimsLPS = true;
				RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
			}

			// Hides the prompt once both passes are done.
			BdrPleaseSelectOnlyOneRow.AsCollapsed();
        }

        /// <summary>
        /// Undo counterpart of UpdateCanReceiveParentalEmailTrue: ids and loops take rows whose
        /// flag is off but that are still valid, and set them not valid. A row of student 5 with
        /// the flag off and valid true is stamped "F" and becomes not valid.
        /// </summary>
        private async void UpdateCanReceiveParentalEmailFalse(CriteriaContact selectedCriteriaContact, List<CriteriaContact> criteriasValidReceiveParentalEmail, bool isCanReceiveParentalEmail)
        {
			// Only off-but-valid rows contribute ids to the SIMS fetches here.
			List<int?> studentIdHasSaved = criteriasValidReceiveParentalEmail.Where(c => !c.CanReceiveParentalEmail && c.IsValidReceiveParentalEmail).Where(c => c.SimsStudentId.HasValue).Select(c => c.SimsStudentId).Distinct().ToList();
			List<int?> applicationIdHasSaved = criteriasValidReceiveParentalEmail.Where(c => !c.CanReceiveParentalEmail && c.IsValidReceiveParentalEmail).Where(c => c.SimsApplicationId.HasValue).Select(c => c.SimsApplicationId).Distinct().ToList();
			List<SchoolSetting> datas = new();

            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, studentIdHasSaved);
			datas.AddRange(await SimsDataHelpers.GetReceiveParentalCommunicationAsync(ApiUrlSims, Token, SchoolSettings.Where(s => s.IsActive).ToList(), studentIdHasSaved));

			RdgrOriginExtendedData.AsLoadingSimsDataStart(ApiUrlSims, Token, applicationIdHasSaved);
			datas.AddRange(await SimsDataHelpers.GetApplicationReceiveParentalCommunicationAsync(ApiUrlSims, Token, SchoolSettings.Where(s => s.IsActive).ToList(), applicationIdHasSaved));

            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, null);

            // After this loop a row is no longer valid, so the application pass cannot select it
            // again.
            foreach (var criteria in criteriasValidReceiveParentalEmail.Where(c => !c.CanReceiveParentalEmail && c.IsValidReceiveParentalEmail && c.SimsStudentId == selectedCriteriaContact.SimsStudentId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
            {
                var data = datas.FirstOrDefault(d => d.StudentId == criteria.SimsStudentId);
                criteria.IsValidReceiveParentalEmail = false;
                criteria.IsSaved = true;
                criteria.ReceiveParentalCommunicationChangedSim = isCanReceiveParentalEmail ? "T" : "F";
                criteria.DateReceiveParentalCommunicationChangedSim = DateTime.Now;
                criteria.UserReceiveParentalCommunicationChangedSim = data.UpdatedBy;
                criteria.IsSyncContactReceiveParentalCommunicationSimsLPS = true;
                RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
            }

			// Same stamping, keyed by application id and contact id.
			foreach (var criteria in criteriasValidReceiveParentalEmail.Where(c => !c.CanReceiveParentalEmail && c.IsValidReceiveParentalEmail && c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
			{
				var data = datas.FirstOrDefault(d => d.StudentId == criteria.SimsApplicationId);
				criteria.IsValidReceiveParentalEmail = false;
				criteria.IsSaved = true;
				criteria.ReceiveParentalCommunicationChangedSim = isCanReceiveParentalEmail ? "T" : "F";
				criteria.DateReceiveParentalCommunicationChangedSim = DateTime.Now;
				criteria.UserReceiveParentalCommunicationChangedSim = data.UpdatedBy;
				criteria.IsSyncContactReceiveParentalCommunicationSimsLPS = true;
				RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
			}
			// Hides the prompt after both passes.
			BdrPleaseSelectOnlyOneRow.AsCollapsed();
        }
        #endregion

        #region HasParentalLogin
        /// <summary>
        /// Same flow as the email checkbox, for HasParentalLogin; parent exports use LoginEnabled
        /// instead of ReceiveParentalCommunication to pick candidates.
        /// </summary>
        private async void CbxIsHasParentalLogin_OnChecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            CriteriaContact selectedCriteriaContact = (CriteriaContact)checkBox.DataContext;

            // Saved rows and changes that leave the model value the same stop here.
            if (selectedCriteriaContact.IsSaved || selectedCriteriaContact.HasParentalLogin == checkBox.IsChecked)
                return;

            selectedCriteriaContact.HasParentalLogin = checkBox.IsChecked == true;
            // Same visibility rule as for email, using the login validity flag.
            BdrPleaseSelectOnlyOneRow.AsVisible((selectedCriteriaContact.CourtOrder && selectedCriteriaContact.IsValidHasParentalLogin) || (!selectedCriteriaContact.HasParentalLogin && selectedCriteriaContact.IsValidHasParentalLogin));

			// Dialog only for a valid court-order row whose login flag is now on.
			if (selectedCriteriaContact.CourtOrder && selectedCriteriaContact.HasParentalLogin == true && selectedCriteriaContact.IsValidHasParentalLogin == true)
			{
				RtbDescriptionSendEmail.Document = GetTitleCourtOrder();

				//Get criteria valid courtOrder to onlyCheckIsValid and cautionTooltip
				var isHasParentalLogin = true;
				// Candidate rows for the login flag, chosen by _exportType as for email.
				IEnumerable<object> criteriasValidHasParentalLogin = _exportType switch
				{
					ExportTypeEnum.Students => OriginalCriteriaStudents.Where(c => c.CourtOrder || !c.HasParentalLogin).ToList(),
					_ => OriginalCriteriaParents.Where(p => p.LoginEnabled.ToBoolean() && !p.CourtOrder.ToBoolean()).ToList()
				};

				//RadWindowPleaseSelectOnlyOneRow
				RadWindowPleaseSelectOnlyOneRow.OnClosedCommand = new DelegateCommand(_ =>
				{
					// Commit deferred to the window's close.
					UpdateHasParentalLoginTrue(selectedCriteriaContact, criteriasValidHasParentalLogin.OfType<CriteriaContact>().ToList(), isHasParentalLogin);
				});
				RadWindowPleaseSelectOnlyOneRow.ShowDialog();
			}
        }

        /// <summary>
        /// Mirror of the login checked handler; needs the flag now off and commits through
        /// UpdateHasParentalLoginFalse.
        /// </summary>
        private void CbxIsHasParentalLogin_OnUnchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            CriteriaContact selectedCriteriaContact = (CriteriaContact)checkBox.DataContext;

            if (selectedCriteriaContact.IsSaved || selectedCriteriaContact.HasParentalLogin == checkBox.IsChecked)
                return;

            selectedCriteriaContact.HasParentalLogin = checkBox.IsChecked == true;
            BdrPleaseSelectOnlyOneRow.AsVisible((selectedCriteriaContact.CourtOrder && selectedCriteriaContact.IsValidHasParentalLogin) || (!selectedCriteriaContact.HasParentalLogin && selectedCriteriaContact.IsValidHasParentalLogin));

            // Valid court-order row whose login flag was just turned off.
            if (selectedCriteriaContact.CourtOrder && selectedCriteriaContact.HasParentalLogin == false && selectedCriteriaContact.IsValidHasParentalLogin == true)
			{
				RtbDescriptionSendEmail.Document = GetTitleCourtOrder();

				//Get criteria valid courtOrder to onlyCheckIsValid and cautionTooltip
				var isHasParentalLogin = false;
				// Same candidate selection as the checked path.
				IEnumerable<object> criteriasValidHasParentalLogin = _exportType switch
				{
					ExportTypeEnum.Students => OriginalCriteriaStudents.Where(c => c.CourtOrder || !c.HasParentalLogin).ToList(),
					_ => OriginalCriteriaParents.Where(p => p.LoginEnabled.ToBoolean() && !p.CourtOrder.ToBoolean()).ToList()
				};

				//RadWindowPleaseSelectOnlyOneRow
				RadWindowPleaseSelectOnlyOneRow.OnClosedCommand = new DelegateCommand(_ =>
				{
					// Commit deferred to the window's close.
					UpdateHasParentalLoginFalse(selectedCriteriaContact, criteriasValidHasParentalLogin.OfType<CriteriaContact>().ToList(), isHasParentalLogin);
				});
				RadWindowPleaseSelectOnlyOneRow.ShowDialog();
			}
        }

        /// <summary>
        /// Unlike the email commit, nothing is fetched from SIMS. The user stamp comes from
        /// SettingHelpers.GetUsername on a new SchoolSetting, and there is only a student-id pass
        /// with no application pass. The id list feeds only the loading call.
        /// </summary>
        private async void UpdateHasParentalLoginTrue(CriteriaContact selectedCriteriaContact, List<CriteriaContact> criteriasValidHasParentalLogin, bool isHasParentalLogin)
        {
            List<int?> studentIdHasSaved = criteriasValidHasParentalLogin.Where(c => c.SimsStudentId.HasValue && !c.IsValidHasParentalLogin).Select(c => c.SimsStudentId).Distinct().ToList();
            SettingHelpers settingHelpers = new();
            SchoolSetting? data = new();
            data.UpdatedBy = settingHelpers.GetUsername();
            // Loading call with the not-yet-valid student ids; nothing awaits in this method.
            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, studentIdHasSaved);

            // Snapshot, since the loop sets IsValidHasParentalLogin, which the filter tests.
            foreach (var criteria in criteriasValidHasParentalLogin.Where(c => !c.IsValidHasParentalLogin && c.SimsStudentId == selectedCriteriaContact.SimsStudentId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
            {
                criteria.IsValidHasParentalLogin = true;
                criteria.IsSaved = true;
                criteria.UpdatedByHasParentalLogin = data.UpdatedBy;
                criteria.DateHasParentalLoginLastUpdated = DateTime.Now;
                // Stored as a bool, not as the "T"/"F" string the email flag uses.
                criteria.HasParentalLoginSimsLPS = isHasParentalLogin;
				criteria.IsSyncContactParentalLoginSimsLPS = true;
                RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
            }
            // Hides the prompt after the loop.
            BdrPleaseSelectOnlyOneRow.AsCollapsed();
        }

        /// <summary>
        /// Commits valid rows that no longer have a login, for the selected pair, and marks them
        /// not valid.
        /// </summary>
        private async void UpdateHasParentalLoginFalse(CriteriaContact selectedCriteriaContact, List<CriteriaContact> criteriasValidHasParentalLogin, bool isHasParentalLogin)
        {
            // Ids come from rows not yet valid and are used only for the loading call below.
            List<int?> studentIdHasSaved = criteriasValidHasParentalLogin.Where(c => c.SimsStudentId.HasValue && !c.IsValidHasParentalLogin).Select(c => c.SimsStudentId).Distinct().ToList();
            SettingHelpers settingHelpers = new();
            SchoolSetting? data = new();
            // The current user from SettingHelpers becomes the stamp on every committed row.
            data.UpdatedBy = settingHelpers.GetUsername();

            RdgrOriginalData.AsLoadingSimsDataStart(ApiUrlSims, Token, studentIdHasSaved);

            // HasParentalLogin must be false here; rows that still have a login are left
            // untouched.
            foreach (var criteria in criteriasValidHasParentalLogin.Where(c => !c.HasParentalLogin && c.IsValidHasParentalLogin && c.SimsStudentId == selectedCriteriaContact.SimsStudentId && c.SimsContactId == selectedCriteriaContact.SimsContactId).ToList())
            {
                criteria.IsValidHasParentalLogin = false;
                criteria.IsSaved = true;
                criteria.UpdatedByHasParentalLogin = data.UpdatedBy;
                criteria.DateHasParentalLoginLastUpdated = DateTime.Now;
                // False on this path, because the unchecked handler passes false.
                criteria.HasParentalLoginSimsLPS = isHasParentalLogin;
				criteria.IsSyncContactParentalLoginSimsLPS = true;
                RdgrOriginalData.RefreshSelectionChildrenWithGroup(criteria);
            }
            // Hides the prompt after the loop.
            BdrPleaseSelectOnlyOneRow.AsCollapsed();
        }
        #endregion

        #endregion

        #region Extended Events
        /// <summary>
        /// On the extended view, a click on the email border toggles the row's flag and installs a
        /// command that runs when a batch group is expanded. When no row in
        /// OriginalCriteriaStudents is pending, nothing changes.
        /// </summary>
        private void BdrCanReceiveParentalEmail_OnPreviewMouseLeftButtonDown(object o, MouseButtonEventArgs e)
        {
            Border border = (Border)o;
            CriteriaContact selectedCriteriaContact = (CriteriaContact)border.DataContext;

            //Has changed CanReceiveParentalEmail to update Total Applications
            List<int?> studentId = OriginalCriteriaStudents.Where(c => c.SimsStudentId.HasValue && !c.IsValidReceiveParentalEmail).Select(c => c.SimsStudentId).Distinct().ToList();
            List<int?> applicationId = OriginalCriteriaStudents.Where(c => c.SimsApplicationId.HasValue && !c.IsValidReceiveParentalEmail).Select(c => c.SimsApplicationId).Distinct().ToList();

			//Disable Student, Parent when Grid Student, Parent Changed
			if (studentId.Any())
			{
				BdrPleaseSelectOnlyOneRow.AsVisible(true);
				// Flips the model value directly; the checkbox follows through its binding.
				selectedCriteriaContact.CanReceiveParentalEmail = !selectedCriteriaContact.CanReceiveParentalEmail;

				// Replaces any earlier command. It reads selectedCriteriaContact when a group
				// expands, not when the click happens.
				RdgrOriginalData.OnGroupExpandedCommand = new DelegateCommand((group) =>
				{
					var rowGroup = (Telerik.Windows.Controls.GridView.GroupHeaderRow)group;
					// Group rows are matched by comparing each row's Batch text with the group
					// header's text.
					var criteriaRows = OriginalCriteriaStudents.Where(c => c.Batch.ToString() == rowGroup.Header.ToString());
					//Disable all students with other parental consent setting
					var criteriaOtherSameStudents = criteriaRows.Where(c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId
						&& (c.ReceiveParentalCommunication != selectedCriteriaContact.ReceiveParentalCommunication));
					var studentIdForUpdates = criteriaOtherSameStudents.Select(c => c.SimsStudentId)
																   .Distinct().ToList();
					// Example: selected student 12 has ReceiveParentalCommunication "T" and
					// another row of student 12 in the group has "F", so every row of student 12
					// in that group gets the flag turned off.
					if (studentIdForUpdates.Any())
					{
						var criteriaRowForUpdates = criteriaRows.Where(c => studentIdForUpdates.Contains(c.SimsStudentId));
						criteriaRowForUpdates.ForEach(c => c.CanReceiveParentalEmail = false);
						// Redraws the changed rows with their groups.
						RdgrOriginalData.RefreshRowsChildrenWithGroup(criteriaRowForUpdates);
					}
				});
			}
			else if (applicationId.Any())
            {
                BdrPleaseSelectOnlyOneRow.AsVisible(true);
                selectedCriteriaContact.CanReceiveParentalEmail = !selectedCriteriaContact.CanReceiveParentalEmail;

                // Set on the extended grid, so it runs when a group of RdgrOriginExtendedData
                // expands.
                RdgrOriginExtendedData.OnGroupExpandedCommand = new DelegateCommand((group) =>
                {
                    //Disable all parents for given student
                    var rowGroup = (Telerik.Windows.Controls.GridView.GroupHeaderRow)group;
                    var criteriaRows = OriginalCriteriaStudents.Where(c => c.Batch.ToString() == rowGroup.Header.ToString());
                    // Holds the selected contact id once for each group row with the same
                    // application and contact, or is empty.
                    var criteriaBypass = criteriaRows.Where(c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId && c.SimsContactId == selectedCriteriaContact.SimsContactId)
                                                 .Select(c => c.SimsContactId).ToList();

                    if (criteriaBypass.Any())
                    {
                        // Only rows that can be updated and are not yet valid are changed. Each
                        // gets the opposite of the selected row's current flag, so a selected flag
                        // of true sets them false.
                        var criteriaRowForUpdates = criteriaRows.Where(c => criteriaBypass.Contains(c.SimsContactId) && c.IsCanUpdateCanReceiveParentalEmailChecked && !c.IsValidReceiveParentalEmail);
                        criteriaRowForUpdates.ForEach(c => c.CanReceiveParentalEmail = !selectedCriteriaContact.CanReceiveParentalEmail);
                        RdgrOriginalData.RefreshRowsChildrenWithGroup(criteriaRowForUpdates);
                    }
                });
            }
		}
		/// <summary>
		/// Login counterpart of the email border click, with the same branches and group commands.
		/// </summary>
		private void BdrHasParentalLogin_OnPreviewMouseLeftButtonDown(object o, MouseButtonEventArgs e)
		{
			Border border = (Border)o;
			CriteriaContact selectedCriteriaContact = (CriteriaContact)border.DataContext;

			//Has changed HasParentalLogin to update Total Applications
			List<int?> studentId = OriginalCriteriaStudents.Where(c => c.SimsStudentId.HasValue && !c.IsValidHasParentalLogin).Select(c => c.SimsStudentId).Distinct().ToList();
			// As for email, the application branch runs only when no pending row has a student id.
			List<int?> applicationId = OriginalCriteriaStudents.Where(c => c.SimsApplicationId.HasValue && !c.IsValidHasParentalLogin).Select(c => c.SimsApplicationId).Distinct().ToList();

			//Disable Student, Parent when Grid Student, Parent Changed
			if (studentId.Any())
			{
				BdrPleaseSelectOnlyOneRow.AsVisible(true);
				// Flips the login flag on the clicked row.
				selectedCriteriaContact.HasParentalLogin = !selectedCriteriaContact.HasParentalLogin;

				// Replaces the student grid's group-expanded command.
				RdgrOriginalData.OnGroupExpandedCommand = new DelegateCommand((group) =>
				{
					var rowGroup = (Telerik.Windows.Controls.GridView.GroupHeaderRow)group;
					var criteriaRows = OriginalCriteriaStudents.Where(c => c.Batch.ToString() == rowGroup.Header.ToString());
					//Disable all students with other parental consent setting
					var criteriaOtherSameStudents = criteriaRows.Where(c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId
						&& (c.HasParentalLogin != selectedCriteriaContact.HasParentalLogin));
					// Student ids in the group whose login flag differs from the selected row's,
					// read at expansion time.
					var studentIdForUpdates = criteriaOtherSameStudents.Select(c => c.SimsStudentId)
																   .Distinct().ToList();
					if (studentIdForUpdates.Any())
					{
						var criteriaRowForUpdates = criteriaRows.Where(c => studentIdForUpdates.Contains(c.SimsStudentId));
						// Turns the login flag off on every row of those students in the group.
						criteriaRowForUpdates.ForEach(c => c.HasParentalLogin = false);
						RdgrOriginalData.RefreshRowsChildrenWithGroup(criteriaRowForUpdates);
					}
				});
			}
			else if (applicationId.Any())
			{
				BdrPleaseSelectOnlyOneRow.AsVisible(true);
				selectedCriteriaContact.HasParentalLogin = !selectedCriteriaContact.HasParentalLogin;

				// Replaces the extended grid's group-expanded command.
				RdgrOriginExtendedData.OnGroupExpandedCommand = new DelegateCommand((group) =>
				{
					//Disable all parents for given student
					var rowGroup = (Telerik.Windows.Controls.GridView.GroupHeaderRow)group;
					var criteriaRows = OriginalCriteriaStudents.Where(c => c.Batch.ToString() == rowGroup.Header.ToString());
					// Contact ids of group rows with the selected application and contact.
					var criteriaBypass = criteriaRows.Where(c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId && c.SimsContactId == selectedCriteriaContact.SimsContactId)
												 .Select(c => c.SimsContactId).ToList();

					if (criteriaBypass.Any())
					{
						// Updatable rows not yet valid for that contact.
						var criteriaRowForUpdates = criteriaRows.Where(c => criteriaBypass.Contains(c.SimsContactId) && c.IsCanUpdateHasParentalLoginChecked && !c.IsValidHasParentalLogin);
						// Each gets the opposite of the selected row's login flag at expansion
						// time.
						criteriaRowForUpdates.ForEach(c => c.HasParentalLogin = !selectedCriteriaContact.HasParentalLogin);
						RdgrOriginalData.RefreshRowsChildrenWithGroup(criteriaRowForUpdates);
					}
				});
			}
		}
		#endregion
	}
}
