/*
 * Toggles a contact's "can receive parental email" or "has parental login" flag on the export page
 * and keeps the UI and criteria lists in step with it. The flag is flipped on the contact object.
 * The change is then copied to the row's checkbox icon and the matching selected-criteria entry.
 * Validity is recomputed for every contact sharing the same application or student id. Finally the
 * group header warning colour, the count of invalid applications or students, and the success
 * message are refreshed.
 */
using System.Linq;
using System.Windows.Controls;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using MessageType = Common.Shared.SharedEnums.MessageType;

namespace GalroLin.Views.Pages;

/// <summary>
/// Interaction logic for ExportApplicationsPage.xaml
/// </summary>
public partial class ExportApplicationsPage : BasePage
{
	#region On Show Review Contacts

	/// <summary>
	/// The boolean picks the branch: true works on the email grid and flag, false on the parental
	/// login grid and flag. Being async void, a caller cannot await this handler or catch its
	/// exceptions.
	/// </summary>
	async void OnShowReviewContacts(GalroLin.Models.App.CriteriaContact selectedCriteriaContact, bool isCanReceiveParentalEmail)
	{
		// Waits about 100 ms before the grid is searched for the contact's row.
		await ThreadHelpers.Sleep(100.Milliseconds());

		// The row can be null if the contact is not found in the grid; the icon update below is
		// then skipped.
		var row = isCanReceiveParentalEmail 
			? FindRow( GrdvReceiveParentalEmails, selectedCriteriaContact )
			: FindRow( GrdvHasParentalLogins, selectedCriteriaContact );

		var applicationOrStudent = _exportType == ExportType.Application ? "existing applications" : "enrolled students";

		// Both panels are disabled on every call, in either branch.
		StpReviewContacts.Disable();
		StpExport.Disable();

		if (isCanReceiveParentalEmail)
		{
			// The flag on the contact object is flipped first, since every later step reads this
			// new value.
			selectedCriteriaContact.CanReceiveParentalEmail = !selectedCriteriaContact.CanReceiveParentalEmail;

			// Any null along this chain, such as a missing row, cell or icon, leaves icon null.
			var icon = row?
				.Cells
				.FirstOrDefault( c => c.Column.UniqueName == "CanReceiveParentalEmail" )?
				.ChildrenOfType<PackIcon>()
				.ToList()?
				.FirstOrDefault();
				
			if (icon != null)
				icon.Kind = selectedCriteriaContact.CanReceiveParentalEmail ? PackIconKind.CheckboxMarked : PackIconKind.CheckboxBlankOutline;

			// The match is by application id for application exports and by student id otherwise.
			// Only the first matching selected entry is updated.
			var item = _exportType == ExportType.Application
				? _selectedCriteriaReceiveParentalEmails.FirstOrDefault( c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId )
				: _selectedCriteriaReceiveParentalEmails.FirstOrDefault( c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId );
				
			if (item != null)
				item.CanReceiveParentalEmail = selectedCriteriaContact.CanReceiveParentalEmail;

			// All contacts sharing the same id are collected here so their validity can be
			// recomputed together.
			var criteriaReceiveParentalEmails = _exportType == ExportType.Application
				? ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where( c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId ).ToList()
				: ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where( c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId ).ToList();

			foreach (var criteriaReceiveParentalEmail in criteriaReceiveParentalEmails)
			{
				// Every contact of the application or student gets the same flag: valid if any one of
				// them is ticked. For example, with three contacts and one ticked, all three are valid;
				// unticking that one makes all three invalid.
				criteriaReceiveParentalEmail.IsValidReceiveParentalEmail = criteriaReceiveParentalEmails.Any( c => c.CanReceiveParentalEmail );
			}

			// Group headers are matched by comparing the group key text with the student's full
			// name. When two students share a name, only the first header found is updated.
			var grdvReceiveParentalEmails = GrdvReceiveParentalEmails.ChildrenOfType<GroupHeaderRow>().ToList();
			
			if (grdvReceiveParentalEmails.IsNotEmpty())
			{
				var item2 = grdvReceiveParentalEmails.FirstOrDefault( header => header.Group.Key?.ToString() == selectedCriteriaContact.StudentFullName )?
					.ChildrenOfType<Border>()?
					.FirstOrDefault( b => b.Tag?.ToString() == "CriteriaWarning" );

				// Transparent marks a valid group, and the secondary colour shows the warning.
				if (item2 != null)
					item2.Background = selectedCriteriaContact.IsValidReceiveParentalEmail ? Common.Shared.SharedConstants.COLOR_TRANSPARENT : Common.Shared.SharedConstants.COLOR_SECONDARY;
			}

			// This counts distinct ids that have at least one invalid contact, and entries with a
			// null id are skipped. For example, application 1 with two invalid contacts and
			// application 2 with one gives 2.
			var totalContactNotValidReceiveParentalEmails = _exportType == ExportType.Application
				? ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where( c => c.SimsApplicationId != null && !c.IsValidReceiveParentalEmail ).Select( c => c.SimsApplicationId ).Distinct().Count()
				: ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where( c => c.SimsStudentId != null && !c.IsValidReceiveParentalEmail ).Select( c => c.SimsStudentId ).Distinct().Count();

			// True tells the shared updater the count belongs to the email criteria.
			UpdateCriteriaSelectedContent(totalContactNotValidReceiveParentalEmails, true);
			
			// All returns true on an empty list, so the success message also shows when there are
			// no criteria contacts.
			if (ExportApplicationsViewModel.CriteriaReceiveParentalEmails.All( c => c.IsValidReceiveParentalEmail ))
				SnbExportApplications.ShowMessage($"All {applicationOrStudent} have at least one contact that is matching your filters.", MessageType.Success);
		}
		else
		{
			// This branch repeats the email steps for the parental login flag, with its own grid
			// column, lists and validity field.
			selectedCriteriaContact.HasParentalLogin = !selectedCriteriaContact.HasParentalLogin;

			var icon = row?
				.Cells
				.FirstOrDefault( c => c.Column.UniqueName == "HasParentalLogin" )?
				.ChildrenOfType<PackIcon>()
				.ToList()?
				.FirstOrDefault();
				
			if (icon != null)
				icon.Kind = selectedCriteriaContact.HasParentalLogin ? PackIconKind.CheckboxMarked : PackIconKind.CheckboxBlankOutline;

			var item = _exportType == ExportType.Application
				? _selectedCriteriaHasParentalLogins.FirstOrDefault( c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId )
				: _selectedCriteriaHasParentalLogins.FirstOrDefault( c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId );
				
			if (item != null)
				item.HasParentalLogin = selectedCriteriaContact.HasParentalLogin;

			var criteriaHasParentalLogins = _exportType == ExportType.Application
				? ExportApplicationsViewModel.CriteriaHasParentalLogins.Where( c => c.SimsApplicationId == selectedCriteriaContact.SimsApplicationId ).ToList()
				: ExportApplicationsViewModel.CriteriaHasParentalLogins.Where( c => c.SimsStudentId == selectedCriteriaContact.SimsStudentId ).ToList();

			foreach (var criteriaReceiveParentalEmail in criteriaHasParentalLogins)
			{
				// Same rule as for email: each contact of the application or student is valid if any of
				// them has a parental login.
				criteriaReceiveParentalEmail.IsValidHasParentalLogin = criteriaHasParentalLogins.Any( c => c.HasParentalLogin );
			}

			var grdvHasParentalLogins = GrdvHasParentalLogins.ChildrenOfType<GroupHeaderRow>().ToList();

			if (grdvHasParentalLogins.IsNotEmpty())
			{
				// The header is again matched by student full name, so the first same-named group
				// wins.
				var item2 = grdvHasParentalLogins.FirstOrDefault( header => header.Group.Key?.ToString() == selectedCriteriaContact.StudentFullName )?
					.ChildrenOfType<Border>()?
					.FirstOrDefault( b => b.Tag?.ToString() == "CriteriaWarning" );

				if (item2 != null)
					item2.Background = selectedCriteriaContact.IsValidHasParentalLogin ? Common.Shared.SharedConstants.COLOR_TRANSPARENT : Common.Shared.SharedConstants.COLOR_SECONDARY;
			}

			// Same distinct-id count as the email branch, read from the login list and its
			// validity flag.
			var totalContactNotValidHasParentalLogin = _exportType == ExportType.Application
				? ExportApplicationsViewModel.CriteriaHasParentalLogins.Where( c => c.SimsApplicationId != null && !c.IsValidHasParentalLogin ).Select( c => c.SimsApplicationId ).Distinct().Count()
				: ExportApplicationsViewModel.CriteriaHasParentalLogins.Where( c => c.SimsStudentId != null && !c.IsValidHasParentalLogin ).Select( c => c.SimsStudentId ).Distinct().Count();

			// False marks the count as belonging to the parental login criteria.
			UpdateCriteriaSelectedContent(totalContactNotValidHasParentalLogin, false);
			
			// This message text has no closing full stop, unlike the email branch.
			if (ExportApplicationsViewModel.CriteriaHasParentalLogins.All( c => c.IsValidHasParentalLogin ))
				SnbExportApplications.ShowMessage($"All {applicationOrStudent} have at least one contact that is matching your filters", MessageType.Success);
		}
	}

	#endregion
}
