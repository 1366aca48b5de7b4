/*
 * Code-behind for a dialog that shows the server addresses and their connection status, lets the
 * user turn on and edit a proxy, test the connections, and save or reset the result. On load,
 * LoadData fills the proxy inputs from App.AppSettings and colours the status icons from the view
 * model's ConnectionStatuses, falling back to the current school setting's single flag.
 * SaveConnectionSettings validates the proxy and marks the current school as unable to connect. It
 * then runs the view model's server test off the UI thread and repaints the icons, and only on
 * success does it persist the proxy, apply it and close. The _last* fields carry typed proxy
 * values across toggling the proxy off and on. The masked and revealed password inputs are
 * mirrored through a shared re-entrancy flag.
 */
using Common.Extensions;
using Common.Shared;
using static Common.Settings.SimsAppSettings;
using System;
using System.Windows;
using Humanizer;
using Common.Helpers;
using System.Windows.Controls;
using System.Windows.Input;
using GalroLin.ViewModels;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Telerik.Windows.Controls;
using GalroLin.Helpers;
using MaterialDesignThemes.Wpf;

namespace GalroLin.Views.Dialogs
{
    public partial class ConnectionSettingsDialog
    {
        /// <summary>
        /// Outcome of the most recent connection test; SaveConnectionSettings sets it false before
        /// testing and it becomes true only when TestServerConnections reports success.
        /// </summary>
        public bool CanConnectToServers;
        private readonly SignInViewModel _signInViewModel;
        /// <summary>
        /// Optional school address from the caller; when blank, LoadData shows the current school
        /// setting's Url instead, and it is always handed to TestServerConnections.
        /// </summary>
        private readonly string _schoolUrl = string.Empty;
        /// <summary>
        /// Cached proxy values, filled from saved settings by LoadProxySettings, captured from the
        /// inputs when the toggle is unchecked and written back when it is checked again, so
        /// switching the proxy off and on keeps what was typed. The password is cached as plain
        /// text.
        /// </summary>
        private string _lastProxyHostValue = string.Empty;
        private string _lastProxyPortValue = string.Empty;
        private string _lastProxyUsernameValue = string.Empty;
        private string _lastProxyPasswordValue = string.Empty;

        public ConnectionSettingsDialog(SignInViewModel signInViewModel, string schoolUrl = "")
        {
            InitializeComponent();

            _signInViewModel = signInViewModel;
            _schoolUrl = schoolUrl;

            // Hosted sessions get no reset button.
            if (Session.IsHosted)
            {
                BtnResetConnectionSettings.Hide(false);
            }

            Log.Event("Initialized");

            // The overlay starts as a spinner at construction; LoadData hides it once the data is
            // shown.
            OvcLoading.SwitchMode(SharedEnums.LoadingMode.Spinner, true);
            OvcLoading.UpdateTitle("Connection settings");
        }

        private void ConnectionSettingsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");

            LoadData();
        }

        private void ConnectionSettingsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            SnackbarHelpers.Untrack(SnbConnectionSettings);

            Log.Event("Unloaded");
        }

        private void LoadData()
        {
            LoadProxySettings();

            // Displays server urls
            if (_schoolUrl.IsNotNullOrWhiteSpace() || _signInViewModel.CurrentSchoolSetting != null)
            {
                BdrSchoolUrl.Show();
                TxblSchoolUrl.Text = _schoolUrl.IsNullOrWhiteSpace() ? _signInViewModel.CurrentSchoolSetting.Url : _schoolUrl;
            }

            TxblApiUrl.Text = GalroLin.Helpers.Extensions.ToApiUrl("api");
            TxblAwsUrl.Text = "https://files.example/";

            // Display server statuses
            if (_signInViewModel.ConnectionStatuses == null)
            {
                UpdateConnectionStatus(_signInViewModel.CurrentSchoolSetting?.CanConnectToServers);
            }
            else
            {
                foreach (var pair in _signInViewModel.ConnectionStatuses)
                {
                    UpdateConnectionStatus(pair.Value, pair.Key);
                }
            }

            // The view model's error is shown once and then cleared, so a later LoadData does not
            // repeat it.
            if (_signInViewModel.ErrorMessage.IsNotNullOrWhiteSpace())
            {
                SnbConnectionSettings.ShowMessage(_signInViewModel.ErrorMessage, SharedEnums.MessageType.Error, duration: 5.Seconds());
                _signInViewModel.ErrorMessage = string.Empty;
            }

            OvcLoading.HideLoading();
        }

        private async void SaveConnectionSettings()
        {
            // Invalid proxy input stops here, before any flag is reset or saved.
            if (!ValidateProxy())
            {
                return;
            }

            OvcLoading.ShowLoading("Checking the A+ server connections");

            // Awaiting a zero-length delay lets the overlay appear before the work below starts.
            await 0.Seconds().Sleep();

            // Reset
            CanConnectToServers = false;

            if (_signInViewModel.CurrentSchoolSetting != null)
            {
                _signInViewModel.CurrentSchoolSetting.CanConnectToServers = false;

                if (_signInViewModel.SchoolSettings.Any(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id))
                {
                    _signInViewModel.SchoolSettings.First(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id).CanConnectToServers = false;
                }

                if (App.AppSettings.SchoolSettings.Any(s =>  s.Id == _signInViewModel.CurrentSchoolSetting.Id))
                {
                    App.AppSettings.SchoolSettings.First(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id).CanConnectToServers = false;
                }

                App.AppSettings.Save();
            }

            // A proxy is built from the inputs only while the toggle is on; the password is
            // trimmed and encrypted as in stored settings. Null means the test runs without a
            // proxy.
            var proxy = TglProxySettings.IsChecked.ToBoolean() ?
                new ProxySetting()
                {
                    Host = TxtProxyHost.Text.Trim(),
                    Port = TxtProxyPort.Text.Trim(),
                    Username = TxtProxyUsername.Text.Trim(),
                    Password = TxtProxyPassword.Password.Trim().Encrypt()
                } : null;

            // The test runs on the thread pool so the dialog stays responsive; the loop below then
            // repaints from the ConnectionStatuses the view model holds afterwards.
            await Task.Run(async () => CanConnectToServers = await _signInViewModel.TestServerConnections(_signInViewModel.CurrentSchoolSetting, proxy, _schoolUrl));

            foreach (var pair in _signInViewModel.ConnectionStatuses)
            {
                UpdateConnectionStatus(pair.Value, pair.Key);
            }

            // On failure the dialog stays open with the error shown; the saved proxy is left
            // unchanged and the flags stay false from the reset above.
            if (!CanConnectToServers)
            {
                SnbConnectionSettings.ShowMessage(_signInViewModel.ErrorMessage, SharedEnums.MessageType.Error, duration: 5.Seconds());
                OvcLoading.HideLoading();
                return;
            }

            SnbConnectionSettings.ShowMessage("Can connect to Admissions+ servers", SharedEnums.MessageType.Info);

            // A null IsChecked is not equal to false, so it takes the else branch and saves a
            // proxy.
            if (TglProxySettings.IsChecked == false)
            {
                App.AppSettings.Proxy = null;
                App.AppTracking.IsUseProxy = false;
            }
            else
            {
                App.AppSettings.Proxy = new ProxySetting()
                {
                    Host = TxtProxyHost.Text.Trim(),
                    Port = TxtProxyPort.Text.Trim(),
                    Username = TxtProxyUsername.Text.Trim(),
                    Password = TxtProxyPassword.Password.Encrypt()
                };
                App.AppTracking.IsUseProxy = true;
            }

            // Same three places as the reset above, now marked as able to connect; they are
            // persisted by the Save call below.
            if (_signInViewModel.CurrentSchoolSetting != null)
            {
                _signInViewModel.CurrentSchoolSetting.CanConnectToServers = true;

                if (_signInViewModel.SchoolSettings.Any(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id))
                {
                    _signInViewModel.SchoolSettings.First(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id).CanConnectToServers = true;
                }

                if (App.AppSettings.SchoolSettings.Any(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id))
                {
                    App.AppSettings.SchoolSettings.First(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id).CanConnectToServers = true;
                }
            }

            // The saved proxy is applied to the API layer before the settings are written.
            ApiExtensions.ConfigureProxy(App.AppSettings.GetProxy(false), true);

            App.AppSettings.Save();

            // Keeps the overlay and success message visible for a second before the dialog closes.
            await 1.Seconds().Sleep();
            OvcLoading.HideLoading();

            Log.Event("Updated connection settings");

            Close();
        }


        /// <summary>
        /// The url picks the row to paint: the API address paints the API row, the file test
        /// address paints the file-storage row, an empty url paints all three rows and any other
        /// value paints the school row. Null isConnected gives gray with a clock icon, true gives
        /// green with a check, and false gives red with a cross. For example, a school address with
        /// false turns the school dot red and its icon to CloseCircle.
        /// </summary>
        private void UpdateConnectionStatus(bool? isConnected, string url = "")
        {
            var color = SharedConstants.COLOR_GRAY;

            if (isConnected.HasValue)
            {
                color = isConnected.ToBoolean() ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_RED;
            }

            var kind = PackIconKind.ClockOutline;

            if (isConnected.HasValue)
            {
                kind = isConnected.ToBoolean() ? PackIconKind.CheckCircle : PackIconKind.CloseCircle;
            }

            if (url == GalroLin.Helpers.Extensions.ToApiUrl("api"))
            {
                IcoApiDot.Foreground = color;
                IcoApiStatus.Foreground = color;
                IcoApiStatus.Kind = kind;
            }
            else if (url == "https://files.example/uploads/global/sims_application/file/TestFile.jpg")
            {
                IcoAwsDot.Foreground = color;
                IcoAwsStatus.Foreground = color;
                IcoAwsStatus.Kind = kind;
            }
            else if (url.IsNullOrWhiteSpace())
            {
                IcoApiDot.Foreground = color;
                IcoApiStatus.Foreground = color;
                IcoApiStatus.Kind = kind;

                IcoAwsDot.Foreground = color;
                IcoAwsStatus.Foreground = color;
                IcoAwsStatus.Kind = kind;

                IcoSchoolDot.Foreground = color;
                IcoSchoolStatus.Foreground = color;
                IcoSchoolStatus.Kind = kind;
            }
            else
            {
                IcoSchoolDot.Foreground = color;
                IcoSchoolStatus.Foreground = color;
                IcoSchoolStatus.Kind = kind;
            }
        }

        private void LoadProxySettings()
        {
            // Setting IsChecked can raise the toggle's Checked or Unchecked handler, which read or
            // overwrite the _last* fields; the explicit assignments below still decide the final
            // cached and displayed values.
            TglProxySettings.IsChecked = App.AppSettings?.Proxy != null;
            SpnProxySettings.IsEnabled = App.AppSettings?.Proxy != null;

            _lastProxyHostValue = App.AppSettings?.Proxy == null ? string.Empty : App.AppSettings.Proxy.Host;
            _lastProxyPortValue = App.AppSettings?.Proxy == null ? string.Empty : App.AppSettings.Proxy.Port;
            _lastProxyUsernameValue = App.AppSettings?.Proxy == null ? string.Empty : App.AppSettings.Proxy.Username;
            // The stored password is encrypted; it is decrypted here so both the cache and the
            // password box hold plain text.
            _lastProxyPasswordValue = App.AppSettings?.Proxy == null ? string.Empty : App.AppSettings.Proxy.Password.Decrypt();

            TxtProxyHost.Text = _lastProxyHostValue;
            TxtProxyPort.Text = _lastProxyPortValue;
            TxtProxyUsername.Text = _lastProxyUsernameValue;
            TxtProxyPassword.Password = _lastProxyPasswordValue;

            Log.Event("Loaded Proxy settings");
        }

        /// <summary>
        /// Passes immediately when the proxy is off. Otherwise host and port must be non-empty and
        /// the port must parse as an unsigned integer; the first failure logs a warning and returns
        /// false.
        /// </summary>
        private bool ValidateProxy()
        {
            var useProxy = TglProxySettings.IsChecked.ToBoolean();
            Log.Event($"Use Proxy: {useProxy}");

            if (!useProxy)
            {
                return true;
            }

            if (!TxtProxyHost.Validate(SnbConnectionSettings, "Please enter proxy host"))
            {
                Log.Event("Proxy host is empty", SharedEnums.LogLevel.Warning);
                return false;
            }

            if (!TxtProxyPort.Validate(SnbConnectionSettings, "Please enter proxy port"))
            {
                Log.Event("Proxy port is empty", SharedEnums.LogLevel.Warning);
                return false;
            }

            // With the default number style, surrounding whitespace is allowed, so " 8080 " passes
            // while "80a" or "-5" fail.
            if (!uint.TryParse(TxtProxyPort.Text, out _))
            {
                Log.Event("Proxy port is invalid integer: " + TxtProxyPort.Text, SharedEnums.LogLevel.Warning);
                SnbConnectionSettings.ShowMessage("Please enter a positive integer for the proxy port", SharedEnums.MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless the confirmation returns true. The reset clears the proxy,
        /// reinitialises the statuses, marks the current school as not connected, saves and reloads
        /// the view. Any exception is reported in the snackbar, and the finally block hides the
        /// overlay on every path.
        /// </summary>
        private async void BtnResetConnectionSettings_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ResetConnectionSettings is OnClick");

            var confirmation = new ConfirmDialog("Are you sure you want to reset connection settings?", "Confirm", "Confirm", "", false);
            confirmation.ShowModal();

            if (confirmation.GetResult().ToBoolean() == false)
            {
                return;
            }

            try
            {
                OvcLoading.ShowLoading("Resetting connection settings");

                await 0.Seconds().Sleep();

                App.AppSettings.Proxy = null;
                // LoadData below repaints from whatever statuses the view model holds after this
                // call.
                _signInViewModel.InitConnectionStatus(_signInViewModel.CurrentSchoolSetting);

                if (_signInViewModel.CurrentSchoolSetting != null)
                {
                    _signInViewModel.CurrentSchoolSetting.CanConnectToServers = false;

                    // Only the current setting and its persisted entry are cleared here; the view
                    // model's SchoolSettings list is left as it is.
                    if (App.AppSettings.SchoolSettings.IsNotEmpty() && App.AppSettings.SchoolSettings.Any(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id))
                    {
                        App.AppSettings.SchoolSettings.First(s => s.Id == _signInViewModel.CurrentSchoolSetting.Id).CanConnectToServers = false;
                    }
                }

                App.AppSettings.Save();

                // With Proxy now null, LoadProxySettings unchecks the toggle and empties the
                // inputs and cache.
                LoadData();

                await 0.Seconds().Sleep();
                SnbConnectionSettings.ShowMessage("Restored default connection settings", SharedEnums.MessageType.Success);
                Log.Event("Restored default connection settings");
            }
            catch (Exception ex)
            {
                SnbConnectionSettings.ShowMessage("Cannot reset connection settings", SharedEnums.MessageType.Error);
                Log.Event("Cannot reset connection settings", ex, SharedEnums.LogLevel.Error);
            }
            finally
            {
                OvcLoading.HideLoading();
            }
        }

        private void BtnSaveConnectionSettings_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button SaveConnectionSettings is OnClick");

            SaveConnectionSettings();
        }

        /// <summary>
        /// False while the masked password box is visible, true while the plain text box is
        /// visible.
        /// </summary>
        private bool _isShowProxyPassword;

        /// <summary>
        /// Swaps which password input is visible; the icon shows Eye while masked and EyeOff while
        /// revealed.
        /// </summary>
        private void BdrShowProxyPassword_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border ShowProxyPassword is OnPreviewMouseLeftButtonDown");

            if (_isShowProxyPassword)
            {
                TxtRevealedProxyPassword.Hide(true);
                TxtProxyPassword.Show();

                IcoShowProxyPassword.Kind = PackIconKind.Eye;
            }
            else
            {
                TxtRevealedProxyPassword.Show();
                TxtProxyPassword.Hide(true);

                IcoShowProxyPassword.Kind = PackIconKind.EyeOff;
            }

            _isShowProxyPassword = !_isShowProxyPassword;
        }

        /// <summary>
        /// PasswordBox.Password is not bindable, so the two password inputs are synced by hand.
        /// Each handler writes to the other control, whose change event would write back; this flag
        /// makes that echo return at once.
        /// </summary>
        private bool _isUpdatingProxyPassword;

        private void TxtProxyPassword_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingProxyPassword)
            {
                return;
            }

            _isUpdatingProxyPassword = true;
            TxtRevealedProxyPassword.Text = TxtProxyPassword.Password;
            _isUpdatingProxyPassword = false;
        }

        private void TxtRevealedProxyPassword_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingProxyPassword)
            {
                return;
            }

            _isUpdatingProxyPassword = true;
            TxtProxyPassword.Password = TxtRevealedProxyPassword.Text;
            _isUpdatingProxyPassword = false;
        }

        /// <summary>
        /// Re-enables the panel and restores the values cached at the last uncheck or load. Setting
        /// the password box also updates the revealed box through its change handler.
        /// </summary>
        private void TglProxySettings_OnChecked(object sender, RoutedEventArgs e)
        {
            Log.Event("Toggle ProxySettings is OnChecked");

            SpnProxySettings.Enable();
            TxtProxyHost.Text = _lastProxyHostValue;
            TxtProxyPort.Text = _lastProxyPortValue;
            TxtProxyUsername.Text = _lastProxyUsernameValue;
            TxtProxyPassword.Password = _lastProxyPasswordValue;
        }

        /// <summary>
        /// Caches the trimmed inputs before clearing them, so the fields stay empty while the proxy
        /// is off and re-checking restores what was typed.
        /// </summary>
        private void TglProxySettings_OnUnchecked(object sender, RoutedEventArgs e)
        {
            Log.Event("Toggle ProxySettings is OnUnchecked");

            SpnProxySettings.Disable();

            _lastProxyHostValue = TxtProxyHost.Text.Trim();
            _lastProxyPortValue = TxtProxyPort.Text.Trim();
            _lastProxyUsernameValue = TxtProxyUsername.Text.Trim();
            _lastProxyPasswordValue = TxtProxyPassword.Password.Trim();

            TxtProxyHost.Text = string.Empty;
            TxtProxyPort.Text = string.Empty;
            TxtProxyUsername.Text = string.Empty;
            TxtProxyPassword.Password = string.Empty;
        }

        /// <summary>
        /// Works only when the sender is a Grid whose Tag is a TextBlock; any other sender is
        /// ignored.
        /// </summary>
        private void GrdUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid Url is OnPreviewMouseLeftButtonDown");

            if (!(sender is Grid grid) || !(grid.Tag is TextBlock textBlock))
            {
                return;
            }

            try
            {
                // Clipboard access can throw, for example while another process holds the
                // clipboard; the failure is logged and shown instead of escaping the handler.
                Clipboard.SetText(textBlock.Text.Trim());

                SnbConnectionSettings.ShowMessage("Copied to the clipboard", SharedEnums.MessageType.Success);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot copy API url to the clipboard", ex, SharedEnums.LogLevel.Error);

                SnbConnectionSettings.ShowMessage("Cannot copy", SharedEnums.MessageType.Error);
            }
        }

        /// <summary>
        /// Not used in hosted sessions. When the main executable exists beside this app, Explorer
        /// opens with it selected through the /select argument; otherwise the base directory is
        /// opened.
        /// </summary>
        private void TxblMainApp_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock MainApp is OnPreviewMouseLeftButtonDown");

            if (Session.IsHosted)
            {
                return;
            }

            string appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "A+ SIMS Application.exe");

            try
            {
                if (!File.Exists(appPath))
                {
                    WindowHelpers.OpenWithShell(AppDomain.CurrentDomain.BaseDirectory);
                    return;
                }

                string argument = "/select, \"" + appPath + "\"";

                System.Diagnostics.Process.Start("explorer.exe", argument);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open app directory and select A+ SIMS Application.exe", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Same as the handler above, but it selects the updater executable.
        /// </summary>
        private void TxblAutoUpdater_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock MainApp is OnPreviewMouseLeftButtonDown");

            if (Session.IsHosted)
            {
                return;
            }

            string appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "A+ SIMS App Updater.exe");

            try
            {
                if (!File.Exists(appPath))
                {
                    WindowHelpers.OpenWithShell(AppDomain.CurrentDomain.BaseDirectory);
                    return;
                }

                string argument = "/select, \"" + appPath + "\"";

                System.Diagnostics.Process.Start("explorer.exe", argument);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open app directory and select A+ SIMS App Updater.exe", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
