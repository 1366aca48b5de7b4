using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Shared;
using static Common.Settings.SimsAppSettings;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SchoolSettingsDialog.xaml
    /// </summary>
    public partial class SchoolSettingsDialog : BaseDialog
    {
        private readonly SignInViewModel _signInViewModel;
        private readonly SchoolSetting _schoolSetting;

        /// <summary>
        /// With no school given, the school selected on the sign-in window is edited, or a new one
        /// when there is none. A school that is not yet in the settings is added on save.
        /// </summary>
        public SchoolSettingsDialog(SignInViewModel signInViewModel, SchoolSetting schoolSetting = null)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _signInViewModel = signInViewModel;
            _schoolSetting = schoolSetting ?? signInViewModel?.CurrentSchoolSetting ?? new SchoolSetting();
        }

        private bool IsSaved => _schoolSetting.Id.IsNotNullOrWhiteSpace() && App.AppSettings.SchoolSettings.Contains(_schoolSetting);

        private void SchoolSettingsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");

            TxtName.Text = _schoolSetting.Name ?? string.Empty;
            TxtUrl.Text = _schoolSetting.Url ?? string.Empty;
            TxtServer.Text = _schoolSetting.SimsConnection?.Server ?? string.Empty;
            TxtDatabase.Text = _schoolSetting.SimsConnection?.Database ?? string.Empty;
            TxtUsername.Text = _schoolSetting.SimsConnection?.Username ?? string.Empty;
            // Passwords are kept encrypted in the settings file, like the A+ and proxy passwords.
            TxtPassword.Password = _schoolSetting.SimsConnection?.Password.IsNotNullOrWhiteSpace() == true ? _schoolSetting.SimsConnection.Password.Decrypt() : string.Empty;
            ChkIsTrusted.IsChecked = _schoolSetting.SimsConnection?.IsTrusted ?? false;
            SpnSimsCredential.IsEnabled = ChkIsTrusted.IsChecked != true;
            BtnDelete.Visibility = IsSaved.ToVisibility();
        }

        private void SchoolSettingsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            SnackbarHelpers.Untrack(SnbSchoolSettings);
        }

        private void ChkIsTrusted_OnChanged(object sender, RoutedEventArgs e)
        {
            SpnSimsCredential.IsEnabled = ChkIsTrusted.IsChecked != true;
        }

        /// <summary>
        /// Stops at the first empty field. These are the fields without which the settings drop a
        /// school when they are read again.
        /// </summary>
        private bool Validate()
        {
            if (!TxtName.Validate(SnbSchoolSettings, "Please enter the school name")) return false;
            if (!TxtUrl.Validate(SnbSchoolSettings, "Please enter the Admissions+ URL")) return false;
            if (!TxtServer.Validate(SnbSchoolSettings, "Please enter the SIMS server")) return false;
            if (!TxtDatabase.Validate(SnbSchoolSettings, "Please enter the SIMS database")) return false;
            if (ChkIsTrusted.IsChecked == true) return true;
            if (!TxtUsername.Validate(SnbSchoolSettings, "Please enter the SIMS username")) return false;

            return TxtPassword.Validate(SnbSchoolSettings, "Please enter the SIMS password");
        }

        private async void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Save is OnClick");

            if (!Validate())
            {
                return;
            }

            var isTrusted = ChkIsTrusted.IsChecked == true;
            var url = TxtUrl.Text.Trim();

            _schoolSetting.Name = TxtName.Text.Trim();
            // A full address is kept as it is; a bare school name becomes that school's API URL.
            _schoolSetting.Url = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url.TrimEnd('/') + "/" : url.ToApiUrl();
            _schoolSetting.SimsConnection = new SimsSetting
            {
                Server = TxtServer.Text.Trim(),
                Database = TxtDatabase.Text.Trim(),
                Username = isTrusted ? string.Empty : TxtUsername.Text.Trim(),
                Password = isTrusted ? string.Empty : TxtPassword.Password.Encrypt(),
                IsTrusted = isTrusted
            };
            // A changed connection has to be tested again before sign-in.
            _schoolSetting.CanConnectToServers = null;

            // The school's name, DfE numbers and local authority come from the SIMS school, so
            // the A+ sign-in sends the school's own DfE number.
            if (!await Task.Run(() => _signInViewModel.FillSchoolFromSims(_schoolSetting)))
            {
                SnbSchoolSettings.ShowMessage($"Cannot connect to the SIMS database: {_signInViewModel.ErrorMessage}", SharedEnums.MessageType.Warning);
                return;
            }

            if (!IsSaved)
            {
                _schoolSetting.Id = Guid.NewGuid().ToString();
                _schoolSetting.IsActive = App.AppSettings.SchoolSettings.All(s => !s.IsActive);
                App.AppSettings.SchoolSettings.Add(_schoolSetting);
            }

            App.AppSettings.Save();
            _signInViewModel.SchoolSettings = App.AppSettings.SchoolSettings;

            Log.Event($"Saved school settings of '{_schoolSetting.Name}'");
            Close();
        }

        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Delete is OnClick");

            var confirmation = new ConfirmDialog($"Are you sure you want to delete the settings of {_schoolSetting.Name}?", "Confirm", "Confirm", "Cancel");
            confirmation.ShowModal();

            if (!confirmation.GetResult().ToBoolean())
            {
                return;
            }

            App.AppSettings.SchoolSettings.Remove(_schoolSetting);

            // The first remaining school takes over when the active one is deleted.
            if (_schoolSetting.IsActive && App.AppSettings.SchoolSettings.Any())
            {
                App.AppSettings.SchoolSettings.First().IsActive = true;
            }

            App.AppSettings.Save();
            _signInViewModel.SchoolSettings = App.AppSettings.SchoolSettings;

            if (_signInViewModel.CurrentSchoolSetting == _schoolSetting)
            {
                _signInViewModel.CurrentSchoolSetting = null;
            }

            Log.Event($"Deleted school settings of '{_schoolSetting.Name}'");
            Close();
        }
    }
}
