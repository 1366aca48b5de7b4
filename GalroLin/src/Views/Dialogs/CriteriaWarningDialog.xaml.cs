/*
 * Shows a confirmation warning whose checkbox reads and writes one of two "hide confirmation
 * dialog" flags on the active school setting, chosen by the constructor's isReceiveParentalEmail
 * argument. Loading fills the checkbox from that flag, and Confirm writes it back, saves and
 * closes.
 */
using System.Linq;
using System.Windows;
using Common;
using Common.Extensions;
using Common.Settings;

namespace GalroLin.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for CriteriaWarningDialog.xaml
	/// </summary>
	public partial class CriteriaWarningDialog
	{
		private readonly SimsAppSettings _appSettings;
		/// <summary>
		/// Stays null unless Confirm is clicked, so closing the window any other way makes
		/// GetResult return null.
		/// </summary>
		private bool? _dialogResult;
		private readonly bool _isReceiveParentalEmail;

		public bool? GetResult()
		{
			return _dialogResult;
		}

		public CriteriaWarningDialog(bool isReceiveParentalEmail)
		{
			InitializeComponent();

			Log.Event("Initialized");

			_appSettings = SimsAppSettings.Instance;

			_isReceiveParentalEmail = isReceiveParentalEmail;
		}

		private void CriteriaWarningDialog_OnLoaded(object sender, RoutedEventArgs e)
		{
			Log.Event("Loaded");

			var schoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
			// With no active school setting the box starts unchecked, and Confirm later closes
			// without saving anything.
			if (schoolSetting is null)
			{
				ChkConfirmation.IsChecked = false;

				return;
			}

			ChkConfirmation.IsChecked = _isReceiveParentalEmail ? schoolSetting.HideReceiveParentalEmailsConfirmationDialog : schoolSetting.HideHasLoginEnableConfirmationDialog;
		}

		private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
		{
			// Set before the lookup, so Confirm yields true even when no active setting exists.
			_dialogResult = true;

			var schoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
			if (schoolSetting is null)
			{
				Close();

				return;
			}

			if (_isReceiveParentalEmail)
			{
				schoolSetting.HideReceiveParentalEmailsConfirmationDialog = ChkConfirmation.IsChecked.ToBoolean();
			}
			else
			{
				schoolSetting.HideHasLoginEnableConfirmationDialog = ChkConfirmation.IsChecked.ToBoolean();
			}

			_appSettings.Save();

			Close();
		}
	}
}
