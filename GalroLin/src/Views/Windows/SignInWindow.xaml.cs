/*
 * Drives the sign-in window. A background-priority dispatcher timer started on Loaded calls
 * LoadData once; it prepares the DLLs and view model, applies the saved school settings, and then
 * either starts SignIn at once or waits for the user. SignIn validates the form and logs in to the
 * database, then checks permission groups and server connections. It verifies DfE numbers,
 * authenticates and saves the credentials and active school before closing the window. Closing
 * opens MainWindow only when _isSignInOk is set; otherwise it shuts the application down.
 * Session.IsHosted switches both layout and flow between a single school reached through a typed
 * URL and schools picked from CboSchools.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalroLin.Helpers;
using GalroLin.Sims;
using GalroLin.Views.Controls;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using static Common.Settings.SimsAppSettings;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Shared = Common.Shared;

namespace GalroLin.Views.Windows
{
    public partial class SignInWindow : BaseWindow
    {
        #region Fields

        /// <summary>
        /// Assigned on a worker thread in LoadData and then set as DataContext; almost every
        /// handler reads or writes CurrentSchoolSetting on it, so it must exist before those
        /// handlers do any work.
        /// </summary>
        public ViewModels.SignInViewModel SignInViewModel;

        /// <summary>
        /// Cleared at the start of every SignIn and set only after authentication succeeds; the
        /// Closing handler uses it to choose between opening MainWindow and shutting the
        /// application down.
        /// </summary>
        private bool _isSignInOk;
        /// <summary>
        /// Set once LoadData has applied the settings; the Loaded handler checks it so that a later
        /// Loaded event does not start another timer and load everything again.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Re-entrancy guard that stops the password box and the revealed text box from echoing
        /// each other's change events back and forth.
        /// </summary>
        private bool _isUpdatingPassword;
        /// <summary>
        /// True while the plain-text password box is the visible one; flipped by the eye icon
        /// handler.
        /// </summary>
        private bool _isShowPassword;

        /// <summary>
        /// One-shot timer that defers LoadData until after the window has loaded; the tick handler
        /// stops it and clears the reference.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _loadingTimer;

        /// <summary>
        /// Set by the constructor. When true, LoadData reloads the DLLs from the saved directory
        /// and skips the automatic sign-in branch, and the constructor does not show the startup
        /// overlay.
        /// </summary>
        private readonly bool _isSignOut;
        /// <summary>
        /// When true, LoadData stops after the settings are loaded and opens the connection
        /// settings dialog instead of signing in.
        /// </summary>
        private readonly bool _isInvalidProxy;

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs once, from the first timer tick. The order matters: the DLLs are loaded before the
        /// view model is built, and the view model exists before LoadSettings and the button
        /// helpers touch CurrentSchoolSetting. The method ends at one of several exits: a shutdown
        /// prompt, the invalid-proxy dialog, a missing email prompt, a hand-off to SignIn, or the
        /// final repaint.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            if (_isSignOut)
            {
                // On sign-out the DLLs are reloaded from the saved directory, so the version and
                // directory checks below see fresh values.
                SimsDllHelper.LoadSimsDlls(App.AppSettings.SimsDirectory);

                // An outdated version shows a modal error and then shuts the application down.
                if (SimsDllHelper.IsOldSimsVersion)
                {
                    var message = $"I've identified that your SIMS .net version is outdated, currently at {SimsDllHelper.SimsVersion}. " + Environment.NewLine +
                                  "To ensure the application's functionality, I recommend reaching out to your IT Manager to initiate an update process. " + Environment.NewLine +
                                  "After the update is completed, you can try using it again seamlessly.";
                    // Runs the dialog and the shutdown through the window's dispatcher so that
                    // they execute on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        new ErrorDialog(message, "SIMS .net is outdated", "CLOSE A+ SIMS APP").ShowModal();
                        Application.Current.Shutdown();
                    });
                }

                // Persists the directory that the helper actually resolved, so later starts load
                // from that directory.
                if (SimsDllHelper.SimsDotNetDirectory.IsNotNullOrWhiteSpace())
                {
                    App.AppSettings.SimsDirectory = SimsDllHelper.SimsDotNetDirectory;
                    App.AppSettings.Save();
                }
            }

            // Shows the executing assembly's version in its short form.
            TxblAppVersion.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version.ToShortForm()}";

            // The view model constructor runs on a thread-pool thread to keep the window
            // responsive; DataContext is assigned only after the constructor finishes, so bindings
            // see the finished object.
            await Task.Run(() => SignInViewModel = new ViewModels.SignInViewModel());
            DataContext = SignInViewModel;

            // Both the helper and the view model must report the DLLs as loaded. Otherwise the
            // user can choose a directory in the dialog; any result that is not true ends the
            // application.
            if (!SimsDllHelper.IsSimsDllLoaded || !SignInViewModel.IsSimsDllLoaded)
            {
                var dialog = new SimsDirectoryNotFoundErrorDialog();
                dialog.ShowModal();

                if (!dialog.GetResult().ToBoolean())
                {
                    Log.Event("A+ SIMS App will be shut down now");
                    Application.Current.Shutdown();
                    return;
                }
            }

            // The settings are applied and _isDataLoaded is set before the proxy and hosted
            // branches run, so a later Loaded event is ignored whichever branch is taken.
            LoadSettings();
            _isDataLoaded = true;

            Log.Event("Loaded data");

            // Invalid-proxy start: shows the message and lets the user edit the connection
            // settings with an empty URL. It then repaints the button from the school's saved flag
            // and stops without signing in.
            if (_isInvalidProxy)
            {
                SignInViewModel.ErrorMessage = "Cannot connect to A+ server, please check your Proxy settings";
                SignInViewModel.CurrentSchoolSetting = CboSchools.SelectedItem as SchoolSetting;
                new GalroLin.Views.Dialogs.ConnectionSettingsDialog(SignInViewModel, "").ShowModal();
                UpdateConnectionSettingButton(SignInViewModel.CurrentSchoolSetting?.CanConnectToServers);

                OvcLoading.HideLoading();
                return;
            }

            // The first active school. This is null when no school is flagged active, and the
            // hosted branch below treats that as a connection failure.
            var settings = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);

            if (Session.IsHosted)
            {
                if (settings is null || settings.Name.IsNullOrWhiteSpace())
                {
                    Log.Event("Cannot connect to SIMS server");
                    Log.Event($"SIMS server name: {SimsDllHelper.SimsServerName}");
                    Log.Event($"SIMS database name: {SimsDllHelper.SimsDatabaseName}");
                    Log.Event($"SIMS username: {(SimsDllHelper.IsTrusted ? Environment.UserDomainName + "\\" + Environment.UserName : null)}");

                    new ErrorDialog("The app is unable to connect to the SIMS server. Please reach out to SIMS support and try again.", "SIMS Connection Error", "CLOSE A+ SIMS APP").ShowModal();
                    Application.Current.Shutdown();
                }

                // The logo is read from the saved file path. OnLoad caching makes EndInit read the
                // whole stream, so the stream can be disposed straight away. Any failure,
                // including an empty path passed to FileStream, leaves the image null and is
                // logged.
                BitmapImage logo;
                try
                {
                    logo = new BitmapImage();
                    logo.BeginInit();
                    logo.StreamSource = new FileStream(settings?.Logo ?? string.Empty, FileMode.Open, FileAccess.Read);
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.EndInit();
                    logo.StreamSource.Dispose();
                }
                catch (Exception exception)
                {
                    logo = null;
                    Log.Event("Cannot convert file path to image", exception, Shared.SharedEnums.LogLevel.Error);
                }

                ImgSchoolLogo.ImageSource = logo;

                TxblSchoolName.Text = settings?.Name;
                TxblSchoolLocalAuthority.Text = settings?.LocalAuthority;
            }

            // Automatic sign-in happens only on a normal start, never after sign-out.
            if (!_isSignOut)
            {
                // The school last reached the servers: the connection button is repainted,
                // treating a missing current school or URL as not connectable, and sign-in starts
                // without a click.
                if (settings is not null && settings.CanConnectToServers.ToBoolean())
                {
                    var canConnectToServers = SignInViewModel.CurrentSchoolSetting?.CanConnectToServers;

                    if (SignInViewModel.CurrentSchoolSetting is null || SignInViewModel.CurrentSchoolSetting.Url.IsNullOrWhiteSpace())
                    {
                        canConnectToServers = false;
                    }

                    UpdateConnectionSettingButton(canConnectToServers);

                    // In hosted mode, a saved credential without an email stops here with an
                    // information prompt instead of attempting sign-in.
                    if (Session.IsHosted)
                    {
                        if (SignInViewModel.CurrentSchoolSetting?.GalroLinCredential is null || SignInViewModel.CurrentSchoolSetting.GalroLinCredential.Email.IsNullOrWhiteSpace())
                        {
                            if (!TxtEmail.Validate(SnbSignIn, "Please enter your Admissions+ email", Shared.SharedEnums.MessageType.Information))
                            {
                                Log.Event("The Admissions+ email is missing", Shared.SharedEnums.LogLevel.Warning);
                                OvcLoading.HideLoading();
                                return;
                            }
                        }
                    }

                    // From here SignIn controls the loading overlay, so this path returns before
                    // the final repaint.
                    SignIn();
                    return;
                }
                else
                {
                    // Not yet connected. Hosted mode focuses the first empty field among email,
                    // password and URL and prompts for login details; non-hosted mode opens the
                    // connection settings dialog with a proxy message.
                    if (Session.IsHosted)
                    {
                        if (TxtEmail.Text.IsNullOrWhiteSpace())
                        {
                            TxtEmail.Focus();
                        }
                        else if (TxtPassword.Password.IsNullOrWhiteSpace())
                        {
                            TxtPassword.Focus();
                        }
                        else if (TxtGalroLinUrl.Text.IsNullOrWhiteSpace())
                        {
                            TxtGalroLinUrl.Focus();
                        }

                        SnbSignIn.ShowMessage("Enter your Admission+ login details to continue");
                    }
                    else
                    {
                        SignInViewModel.ErrorMessage = "Cannot connect to A+ servers. Please verify the Proxy settings";
                        SignInViewModel.CurrentSchoolSetting = CboSchools.SelectedItem as SchoolSetting;
                        var apUrl = TxtGalroLinUrl.Text.Trim().ToApiUrl();
                        new GalroLin.Views.Dialogs.ConnectionSettingsDialog(SignInViewModel, Session.IsHosted ? apUrl : "").ShowModal();
                    }
                }
            }

            // Final repaint from the saved flag before the overlay is hidden; a non-null flag is
            // also written back to the settings by the helper.
            UpdateConnectionSettingButton(SignInViewModel.CurrentSchoolSetting?.CanConnectToServers);
            OvcLoading.HideLoading();
        }

        /// <summary>
        /// Fills the form from the active school, or from the first school when none is active, and
        /// adjusts the controls for the current mode. It is called once from LoadData, after the
        /// view model exists.
        /// </summary>
        private void LoadSettings()
        {
            Log.Event("Loading settings");

            // Both buttons start from their default look: the school button is green when any
            // school is saved, and the connection button is neutral grey.
            UpdateSchoolSettingsButton();
            UpdateConnectionSettingButton();

            SignInViewModel.CurrentSchoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive) ?? App.AppSettings.SchoolSettings.FirstOrDefault();
            TxtEmail.Text = SignInViewModel.CurrentSchoolSetting?.GalroLinCredential?.Email ?? string.Empty;
            // The stored password is decrypted into the password box; a missing credential leaves
            // the field empty.
            TxtPassword.Password = SignInViewModel.CurrentSchoolSetting?.GalroLinCredential?.Password.Decrypt() ?? string.Empty;

            if (!Session.IsHosted)
            {
                // Non-hosted mode selects the first combo item. When the index changes, this
                // raises CboSchools_OnSelectionChanged, which refills the fields from that school.
                CboSchools.SelectedIndex = 0;
            }
            else
            {
                // Hosted mode puts the value GetSchoolDomain returns for the saved URL into the
                // URL box; the constructor adds the suffix text.
                TxtGalroLinUrl.Text = SignInViewModel.GetSchoolDomain(SignInViewModel.CurrentSchoolSetting?.Url);
            }

            // With no schools saved, hosted mode shows an error. Non-hosted mode opens the school
            // settings dialog so the user can add a school, then resyncs the view model from the
            // settings.
            if (App.AppSettings.SchoolSettings.IsEmpty())
            {
                if (Session.IsHosted)
                {
                    new ErrorDialog("Unexpected error while fetching app settings data", "ERROR", "CLOSE A+ SIMS APP").ShowModal();
                }
                else
                {
                    new SchoolSettingsDialog(SignInViewModel).ShowModal();
                    UpdateSchoolSettings();
                }
            }

            // In hosted mode the connection settings button is usable only once a URL is present;
            // TxtGalroLinUrl_OnTextChanged applies the same rule as the user types.
            if (Session.IsHosted)
            {
                if (TxtGalroLinUrl.Text.IsNullOrWhiteSpace())
                {
                    BtnConnectionSettings.Disable();
                    BtnConnectionSettings.ToolTip = "Please update the Admission+ URL to see the connection settings.";
                }
                else
                {
                    BtnConnectionSettings.Enable();
                    BtnConnectionSettings.ToolTip = null;
                }

                // Focus goes to the first empty field, in the order email, password, URL.
                if (TxtEmail.Text.IsNullOrWhiteSpace())
                {
                    TxtEmail.Focus();
                }
                else if (TxtPassword.Password.IsNullOrWhiteSpace())
                {
                    TxtPassword.Focus();
                }
                else if (TxtGalroLinUrl.Text.IsNullOrWhiteSpace())
                {
                    TxtGalroLinUrl.Focus();
                }
            }

            // Resets the connection icon to neutral; a null argument makes the helper repaint
            // without saving anything.
            UpdateConnectionSettingButton();
            Log.Event("Loaded connection settings");
        }

        /// <summary>
        /// The full sign-in sequence, started from LoadData, from the sign-in button, or by Enter
        /// in a credential box. Most failed steps hide the overlay and return, leaving _isSignInOk
        /// false. Only a run that gets through every step closes the window, which then opens
        /// MainWindow.
        /// </summary>
        private async void SignIn()
        {
            // Cleared first, so that any early return leaves the Closing handler in shutdown mode.
            _isSignInOk = false;

            if (!Session.IsHosted)
            {
                // Only non-hosted mode needs a combo selection; in hosted mode the school comes
                // from the active settings entry.
                if (!CboSchools.Validate(SnbSignIn, "Please select a school to continue", Shared.SharedEnums.MessageType.Warning))
                {
                    Log.Event("A selected school is missing", Shared.SharedEnums.LogLevel.Warning);
                    OvcLoading.HideLoading();
                    return;
                }
            }

            if (!TxtEmail.Validate(SnbSignIn, "Please enter your Admissions+ email"))
            {
                Log.Event("The Admissions+ email is missing", Shared.SharedEnums.LogLevel.Warning);
                OvcLoading.HideLoading();
                return;
            }

            // The format check follows the presence check: Validate handles an empty box and
            // IsValidEmailAddress handles the shape of the address.
            if (!TxtEmail.Text.IsValidEmailAddress())
            {
                SnbSignIn.ShowMessage("Please correct your Admissions+ email to continue", Shared.SharedEnums.MessageType.Warning);
                TxtEmail.Focus();
                Log.Event("The Admissions+ email is missing", Shared.SharedEnums.LogLevel.Warning);
                OvcLoading.HideLoading();
                return;
            }

            if (!TxtPassword.Validate(SnbSignIn, "Please enter your Admissions+ password"))
            {
                Log.Event("The Admissions+ password is missing", Shared.SharedEnums.LogLevel.Warning);
                OvcLoading.HideLoading();
                return;
            }

            // Hosted mode writes the API URL built from the typed text into the active school
            // before anything connects, so the login, the server test and sign-in all use the
            // address just typed.
            if (Session.IsHosted)
            {
                if (!TxtGalroLinUrl.Validate(SnbSignIn, "Please enter your Admissions+ URL"))
                {
                    Log.Event("The Admissions+ URL is missing", Shared.SharedEnums.LogLevel.Warning);
                    OvcLoading.HideLoading();
                    return;
                }

                var selectedSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
                if (selectedSetting != null)
                {
                    selectedSetting.Url = TxtGalroLinUrl.Text.Trim().ToApiUrl();
                    SignInViewModel.CurrentSchoolSetting = selectedSetting;
                }
            }
            else
            {
                // Non-hosted mode falls back to the combo selection only when no current school is
                // set.
                if (SignInViewModel.CurrentSchoolSetting is null)
                {
                    var selectedOnlySetting = CboSchools.SelectedItem as SchoolSetting;
                    if (selectedOnlySetting != null)
                    {
                        SignInViewModel.CurrentSchoolSetting = selectedOnlySetting;
                    }
                }
            }

            // Without a resolved school there is nothing to log in with, so the sequence stops
            // with a warning.
            if (SignInViewModel.CurrentSchoolSetting is null)
            {
                Log.Event("Cannot sign in because the selected school is null", Shared.SharedEnums.LogLevel.Warning);
                SnbSignIn.ShowMessage("Cannot validate SIMS information", Shared.SharedEnums.MessageType.Warning);
                return;
            }

            // Switches the overlay to its progress bar for the multi-step sequence.
            OvcLoading.SwitchMode(Shared.SharedEnums.LoadingMode.ProgressBar);
            OvcLoading.ShowLoading("Sign in to the Admissions+ SIMS App", "Signing in to the SIMS database");

            var canConnected = false;
            // The database login, the permission group reload and, in hosted mode, the settings
            // refresh all run on a worker thread. The lambda captures canConnected, which is read
            // after the await.
            await Task.Run(() =>
            {
                canConnected = SignInViewModel.LoginToSimsDatabase(SignInViewModel.CurrentSchoolSetting);
                SignInViewModel.ReloadPermissionGroups();
                if (Session.IsHosted)
                {
                    var settings = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
                    if (settings is not null)
                    {
                        SignInViewModel.UpdateSchoolSettings(settings, true);
                    }
                }
            });

            // Login failure: the message goes to both the overlay and the snackbar, a one-second
            // pause leaves time to read it, and the school button turns red.
            if (!canConnected)
            {
                Log.Event("Cannot connect to the SIMS database", Shared.SharedEnums.LogLevel.Error);
                OvcLoading.UpdateMessage("Cannot connect to the SIMS database", Shared.SharedEnums.MessageType.Warning);
                SnbSignIn.ShowMessage("Cannot connect to the SIMS database", Shared.SharedEnums.MessageType.Warning);
                await ThreadHelpers.Sleep(1.Seconds());
                UpdateSchoolSettingsButton(false);
                OvcLoading.HideLoading();
                return;
            }

            // The database login succeeded, so the school button turns green.
            UpdateSchoolSettingsButton(true);

            // Any inactive permission group blocks sign-in in non-hosted mode. Hosted mode lists
            // the groups in a dialog and continues only when the dialog result is true.
            if (SignInViewModel.PermissionGroups.Any(p => !p.IsActive))
            {
                Log.Event("One or more required permission groups are not active!", Shared.SharedEnums.LogLevel.Error);
                if (Session.IsHosted)
                {
                    var dialog = new InvalidPermissionsErrorDialog(SignInViewModel.PermissionGroups.ToList());
                    dialog.ShowModal();
                    if (!dialog.GetResult().ToBoolean())
                    {
                        OvcLoading.HideLoading();
                        await ThreadHelpers.Sleep();
                        return;
                    }
                }
                else
                {
                    SnbSignIn.ShowMessage("Please enable all necessary permission groups for the current SIMS user in order to continue", Shared.SharedEnums.MessageType.Warning, duration: 5.Seconds());
                    UpdateSchoolSettingsButton(false);
                    OvcLoading.HideLoading();
                    await ThreadHelpers.Sleep();
                    return;
                }
            }

            OvcLoading.UpdateMessage("Checking the A+ server connections", Shared.SharedEnums.MessageType.Information);
            await ThreadHelpers.Sleep();

            // Stays empty in non-hosted mode. TestServerConnections, the connection dialog and
            // ValidateSchoolDfeNumber all receive this same value.
            var url = "";
            if (Session.IsHosted)
            {
                url = TxtGalroLinUrl.Text.Trim().ToApiUrl();
            }

            // canConnected is reused for the server test. On failure the view model's ErrorMessage
            // is shown and the user can change the connection settings; the button is then
            // repainted from whatever the dialog left in CanConnectToServers.
            canConnected = await SignInViewModel.TestServerConnections(SignInViewModel.CurrentSchoolSetting, App.AppSettings.Proxy, url);

            if (!canConnected)
            {
                OvcLoading.UpdateMessage(SignInViewModel.ErrorMessage, Shared.SharedEnums.MessageType.Warning);
                await ThreadHelpers.Sleep(1.Seconds());
                UpdateConnectionSettingButton(false);
                new GalroLin.Views.Dialogs.ConnectionSettingsDialog(SignInViewModel, url).ShowModal();

                UpdateConnectionSettingButton(SignInViewModel.CurrentSchoolSetting?.CanConnectToServers);
                OvcLoading.HideLoading();
                return;
            }

            if (Session.IsHosted)
            {
                // Hosted mode records the success on the saved school whose Id matches the current
                // one, skipping schools with a blank Id.
                var validSchool = App.AppSettings.SchoolSettings.FirstOrDefault(s => !s.Id.IsNullOrWhiteSpace() && s.Id == SignInViewModel.CurrentSchoolSetting?.Id);
                if (validSchool is not null)
                {
                    validSchool.CanConnectToServers = true;
                    App.AppSettings.Save();
                }
            }

            // Green, and also saved to the current school through the helper.
            UpdateConnectionSettingButton(true);

            OvcLoading.UpdateMessage("Verifying school Dfe number between SIMS and A+", Shared.SharedEnums.MessageType.Information);
            // Only hosted mode checks DfE numbers before authenticating. When the check fails and
            // IsDfeMatched has no value, only the view model's message is shown; when it has a
            // value, the DfeErrorDialog opens with the school's LEA and establishment numbers.
            if (Session.IsHosted)
            {
                if (!SignInViewModel.ValidateSchoolDfeNumber(SignInViewModel.CurrentSchoolSetting, url))
                {
                    if (!SignInViewModel.IsDfeMatched.HasValue)
                    {
                        SnbSignIn.ShowMessage(SignInViewModel.ErrorMessage, Shared.SharedEnums.MessageType.Warning);
                        OvcLoading.HideLoading();
                        await ThreadHelpers.Sleep();
                        return;
                    }
                    new DfeErrorDialog(SignInViewModel.CurrentSchoolSetting.LeaNumber + SignInViewModel.CurrentSchoolSetting.EstablishmentNumber).ShowModal();
                    OvcLoading.HideLoading();
                    await ThreadHelpers.Sleep();
                    return;
                }
            }

            var dfeNumber = SignInViewModel.CurrentSchoolSetting.LeaNumber + SignInViewModel.CurrentSchoolSetting.EstablishmentNumber;

            // On authentication failure the cause is chosen in this order: DfE mismatch when
            // IsDfeMatched.ToBoolean() is false, then a deprecated app version, then the view
            // model's generic message.
            if (!await SignInViewModel.SignIn(SignInViewModel.CurrentSchoolSetting.Url, TxtEmail.Text, TxtPassword.Password, dfeNumber))
            {
                if (!SignInViewModel.IsDfeMatched.ToBoolean())
                {
                    OvcLoading.UpdateMessage(SignInViewModel.ErrorMessage, Shared.SharedEnums.MessageType.Warning);
                    await ThreadHelpers.Sleep(1.Seconds());
                    new DfeErrorDialog(SignInViewModel.CurrentSchoolSetting.LeaNumber + SignInViewModel.CurrentSchoolSetting.EstablishmentNumber).ShowModal();
                    OvcLoading.HideLoading();
                    return;
                }

                if (SignInViewModel.IsCurrentVersionDeprecated)
                {
                    new DeprecatedVersionWarningDialog(SignInViewModel.MinimumSupportedVersion, SignInViewModel.LatestVersion, SignInViewModel.MinimumSupportedVersionDescription).ShowModal();
                    OvcLoading.HideLoading();
                    return;
                }

                SnbSignIn.ShowMessage(SignInViewModel.ErrorMessage, Shared.SharedEnums.MessageType.Warning);
                OvcLoading.HideLoading();
                return;
            }

            // From here the Closing handler opens MainWindow instead of shutting down.
            _isSignInOk = true;

            // The credentials are stored on the saved school with the same Id, with the password
            // encrypted; hosted mode also stores the URL built from the typed text.
            var setting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.Id == SignInViewModel.CurrentSchoolSetting.Id);
            if (setting != null)
            {
                // The chained assignment gives the saved entry and the current school the same
                // GalroLinSetting instance.
                setting.GalroLinCredential = SignInViewModel.CurrentSchoolSetting.GalroLinCredential = new GalroLinSetting
                {
                    Email = TxtEmail.Text,
                    Password = TxtPassword.Password.Encrypt()
                };
                if (Session.IsHosted)
                {
                    setting.Url = TxtGalroLinUrl.Text.Trim().ToApiUrl();
                }
                App.AppSettings.Save();
            }

            // Only schools whose Id matches the current one stay active, so the next start picks
            // this school in LoadData and LoadSettings.
            foreach (var schoolSetting in App.AppSettings.SchoolSettings)
            {
                schoolSetting.IsActive = schoolSetting.Id == SignInViewModel.CurrentSchoolSetting.Id;
            }

            // Records the current user's short name for tracking, or an empty string when no user
            // is cached.
            App.AppTracking.SimsUsername = SIMS.Entities.Cache.CurrentUser?.ShortName ?? String.Empty;

            App.AppSettings.Save();

            Log.All($"School URL: '{SignInViewModel.CurrentSchoolSetting.Url}'");
            Log.Event($"Admissions+ email: '{SignInViewModel.CurrentSchoolSetting?.GalroLinCredential?.Email ?? string.Empty}'");
            Log.Event($"SIMS user name: '{SignInViewModel.CurrentSchoolSetting?.SimsConnection?.Username ?? string.Empty}'");

            OvcLoading.UpdateMessage("Fetching Lookup properties from A+ server", Shared.SharedEnums.MessageType.Information);

            // Lookup properties are fetched on a worker thread before the log folder switches and
            // the window closes.
            await Task.Run(() => SignInViewModel.GetLookupProperties());

            // After this, log output goes to the folder for the signed-in school.
            Log.SwitchLogFolder(SignInViewModel.CurrentSchoolSetting);
            Log.Event("Sign in successfully");

            OvcLoading.UpdateMessage("Sign in successfully", Shared.SharedEnums.MessageType.Information);
            SnbSignIn.ShowMessage("Sign in successfully", Shared.SharedEnums.MessageType.Confirmation);
            // The one-second pause keeps the success message on screen; Close then raises the
            // Closing handler, which opens MainWindow because _isSignInOk is now true.
            await ThreadHelpers.Sleep(1.Seconds());
            Close();
        }

        /// <summary>
        /// Paints the school settings button green with a check, or uses the block and red colours
        /// with an alert icon. Without an argument the state is whether any school is saved, so an
        /// empty list shows the alert. It never saves anything.
        /// </summary>
        private void UpdateSchoolSettingsButton(bool? canConnect = null)
        {
            var connected = canConnect ?? App.AppSettings.SchoolSettings.IsNotEmpty();

            BtnSchoolSettings.BorderBrush = connected ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_BLOCK;
            IcoSimsSettings.Kind = connected ? PackIconKind.CheckCircleOutline : PackIconKind.AlertCircleOutline;
            IcoSimsSettings.Foreground = connected ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_RED;
        }

        /// <summary>
        /// Three states: null gives the neutral grey settings icon, true a green check and false a
        /// red alert. A non-null value is also written to the current school's CanConnectToServers
        /// and saved, so callers that pass null only repaint.
        /// </summary>
        private void UpdateConnectionSettingButton(bool? canConnect = null)
        {
            if (canConnect is null)
            {
                BtnConnectionSettings.BorderBrush = SharedConstants.COLOR_SEPARATOR;
                IcoConnectionSettings.Kind = PackIconKind.SettingsAlertOutline;
                IcoConnectionSettings.Foreground = SharedConstants.COLOR_GRAY;
            }
            else
            {
                BtnConnectionSettings.BorderBrush = canConnect.ToBoolean() ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_BLOCK;
                IcoConnectionSettings.Kind = canConnect.ToBoolean() ? PackIconKind.CheckCircleOutline : PackIconKind.AlertCircleOutline;
                IcoConnectionSettings.Foreground = canConnect.ToBoolean() ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_RED;
            }

            if (SignInViewModel.CurrentSchoolSetting != null && canConnect is not null)
            {
                SignInViewModel.CurrentSchoolSetting.CanConnectToServers = canConnect;
                App.AppSettings.Save();
            }
        }

        /// <summary>
        /// Resyncs the view model after the school settings dialog closes. It reloads the list and
        /// picks the current school: the active or first one in hosted mode, the combo selection
        /// otherwise. It then repaints both buttons and copies the selected school's URL into the
        /// box and into the current school.
        /// </summary>
        private void UpdateSchoolSettings()
        {
            SignInViewModel.SchoolSettings = App.AppSettings.SchoolSettings;
            if (Session.IsHosted)
            {
                SignInViewModel.CurrentSchoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive) ?? App.AppSettings.SchoolSettings.FirstOrDefault();
            }
            else
            {
                SignInViewModel.CurrentSchoolSetting = CboSchools.SelectedItem as SchoolSetting;
            }
            UpdateConnectionSettingButton(SignInViewModel.CurrentSchoolSetting?.CanConnectToServers);

            if (SignInViewModel.SchoolSettings.IsEmpty())
            {
                UpdateSchoolSettingsButton(false);
            }
            else
            {
                UpdateSchoolSettingsButton(true);

                // Each saved school is compared with the combo selection, so the URL copy happens
                // only for a saved school whose Id equals the selected one.
                foreach (var schoolSetting in App.AppSettings.SchoolSettings)
                {
                    var selectedSetting = CboSchools.SelectedItem as SchoolSetting;
                    if (selectedSetting != null && selectedSetting.Id == schoolSetting.Id)
                    {
                        TxtGalroLinUrl.Text = SignInViewModel.GetSchoolDomain(selectedSetting.Url);
                        if (SignInViewModel.CurrentSchoolSetting != null)
                        {
                            SignInViewModel.CurrentSchoolSetting.Url = selectedSetting.Url;
                        }
                    }
                }

                // A lone school is selected automatically; when the index changes, this raises the
                // selection handler, which fills the credentials.
                if (CboSchools.Items.Count == 1)
                {
                    CboSchools.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Background priority lets the window render and finish loading before the one-second tick
        /// runs LoadData.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The flags are stored before Loaded fires; the timer started there later makes LoadData
        /// read them. The URL box gets ApiUrlSuffix, with Remove("/") applied, as its suffix text.
        /// A normal start shows the loading overlay at once; sign-out does not.
        /// </summary>
        public SignInWindow(bool isSignOut = false, bool isInvalidProxy = false)
        {
            InitializeComponent();
            Log.Event("Initialized");

            TextFieldAssist.SetSuffixText(TxtGalroLinUrl, Session.ApiUrlSuffix.Remove("/"));

            _isSignOut = isSignOut;
            _isInvalidProxy = isInvalidProxy;

            if (!_isSignOut)
            {
                OvcLoading.SwitchMode(Shared.SharedEnums.LoadingMode.ProgressBar);
                OvcLoading.ShowLoading("Sign in to the Admissions+ SIMS App", "Loading data");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Sets the size, margins and visibility for each mode. Hosted mode hides the school picker
        /// and the school settings column and makes the URL editable. Non-hosted mode shows both
        /// and makes the URL read-only, since the URL then comes from the chosen school.
        /// </summary>
        private void SignInWindow_OnInitialized(object sender, EventArgs e)
        {
            if (Session.IsHosted)
            {
                Width = 1560;
                Height = 840;

                SpnCredentials.Margin = new Thickness(160, 48, 128, 32);

                GrdSchools.Hide();
                SpnSchoolInfo.Show();

                BtnSignIn.Margin = new Thickness(80, 0, 80, 16);

                GrdSchoolSettings.Hide();
                // A zero-width column collapses the hidden school settings area; non-hosted mode
                // restores it to one star.
                CdSchoolSettings.Width = new GridLength(0);

                GrdSettings.Margin = new Thickness(112, 20, 112, 8);

                TxtGalroLinUrl.IsReadOnly = false;
            }
            else
            {
                Width = 1800;
                Height = 960;

                SpnCredentials.Margin = new Thickness(224, 8, 144, 32);

                GrdSchools.Show();
                SpnSchoolInfo.Hide();

                BtnSignIn.Margin = new Thickness(112, -8, 112, 16);

                GrdSchoolSettings.Show();
                CdSchoolSettings.Width = new GridLength(1, GridUnitType.Star);

                GrdSettings.Margin = new Thickness(0, 20, 0, 8);

                TxtGalroLinUrl.IsReadOnly = true;
            }
        }

        private void SignInWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Once the data is loaded, a repeated Loaded event must not start another timer and
            // reload.
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");

            InitTimers();
        }

        /// <summary>
        /// Any close before success, including the user closing the window, shuts the application
        /// down. After success, MainWindow is shown while this window finishes closing.
        /// </summary>
        private void SignInWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (!_isSignInOk)
            {
                Application.Current.Shutdown();
                return;
            }

            Log.Event("Opening main app");
            Log.Event("Closed");

            var window = new MainWindow();
            window.Show();

            OvcLoading.HideLoading();
        }

        /// <summary>
        /// Clears the shared loading message and stops snackbar tracking for this window's
        /// snackbar.
        /// </summary>
        private void SignInWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            LoadingHelpers.UpdateMessage(string.Empty, Shared.SharedEnums.MessageType.Information);
            SnackbarHelpers.Untrack(SnbSignIn);

            Log.Event("Unloaded");
        }

        private void SignInWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Swallows every key press while the overlay is showing, so Enter in a field cannot
            // start a second sign-in partway through a sequence.
            if (OvcLoading.IsShowing)
            {
                e.Handled = true;
            }
        }

        private void BtnSignIn_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button SignIn is OnClick");
            SignIn();
        }

        /// <summary>
        /// Closes the feedback overlay and opens the knowledge base address through the shell. A
        /// failure to start the process is logged but not shown to the user.
        /// </summary>
        private void BtnKnowledgeBase_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button KnowledgeBase is OnClick.");
            GrdFeedbackOverlay.Hide();
            BtnFeedback.Tag = "HeaderItemInactive";

            try
            {
                Log.Event("Opened Admissions+ SIMS App knowledge base url.");
                Process.Start(new ProcessStartInfo("https://api.pelvania.example/api/sims_apis_v2/sims_app_knowledge_base_url") { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                Log.Event("Cannot open Admissions+ SIMS App knowledge base url.", exception, Shared.SharedEnums.LogLevel.Error);
            }
        }

        private void BtnFeedback_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Feedback is OnClick.");
            // Toggles the feedback overlay; Tag switches between two strings that mark the header
            // item as active or inactive.
            if (GrdFeedbackOverlay.IsVisible)
            {
                GrdFeedbackOverlay.Hide();
                BtnFeedback.Tag = "HeaderItemInactive";
            }
            else
            {
                GrdFeedbackOverlay.Show();
                BtnFeedback.Tag = "HeaderItemActive";
            }
        }

        /// <summary>
        /// Opens the school settings dialog, then resyncs the view model and buttons from whatever
        /// it saved.
        /// </summary>
        private void BtnSchoolSettings_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button SchoolSettings is OnClick");
            new SchoolSettingsDialog(SignInViewModel).ShowModal();
            UpdateSchoolSettings();
        }

        /// <summary>
        /// Opens the connection dialog for the combo selection and, in hosted mode, the API URL
        /// built from the typed text. The dialog's CanConnectToServers result then repaints the
        /// button and, when non-null, is saved.
        /// </summary>
        private void BtnConnectionSettings_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button ConnectionSettings is OnClick");
            SignInViewModel.ErrorMessage = string.Empty;

            var apUrl = string.Empty;
            SignInViewModel.CurrentSchoolSetting = CboSchools.SelectedItem as SchoolSetting;
            if (Session.IsHosted)
            {
                apUrl = TxtGalroLinUrl.Text.Trim().ToApiUrl();
            }

            var connectionSettingDialog = new GalroLin.Views.Dialogs.ConnectionSettingsDialog(SignInViewModel, apUrl);
            connectionSettingDialog.ShowModal();
            UpdateConnectionSettingButton(connectionSettingDialog.CanConnectToServers);
        }

        /// <summary>
        /// Enter in any credential box starts sign-in, except in the URL box in non-hosted mode,
        /// where that box is read-only. Only a TextBox sender is compared, so the password box
        /// always gets past the first check.
        /// </summary>
        private void TxtCredentials_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox && textBox == TxtGalroLinUrl && !Session.IsHosted)
            {
                return;
            }

            if (e.Key != Key.Return)
            {
                return;
            }

            Log.Event("TextBox Credentials is OnKeyDown with Enter key");
            SignIn();
        }

        /// <summary>
        /// Copies the masked password into the revealed box; the guard stops the revealed box's
        /// change handler from copying it back.
        /// </summary>
        private void TxtPassword_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingPassword)
            {
                return;
            }

            _isUpdatingPassword = true;
            TxtRevealedPassword.Text = TxtPassword.Password;
            _isUpdatingPassword = false;
        }

        /// <summary>
        /// Mirror of the password handler: copies visible text into the password box under the same
        /// guard.
        /// </summary>
        private void TxtRevealedPassword_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingPassword)
            {
                return;
            }

            _isUpdatingPassword = true;
            TxtPassword.Password = TxtRevealedPassword.Text;
            _isUpdatingPassword = false;
        }

        /// <summary>
        /// Hosted mode only: the connection settings button is enabled once a URL is present, and
        /// its icon resets to neutral because the new URL is untested.
        /// </summary>
        private void TxtGalroLinUrl_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Log.Event("TextBlock GalroLinUrl is OnTextChanged");
            if (!Session.IsHosted)
            {
                return;
            }

            if (TxtGalroLinUrl.Text.IsNullOrWhiteSpace())
            {
                BtnConnectionSettings.Disable();
                BtnConnectionSettings.ToolTip = "Please update the Admission+ URL to see the connection settings.";
            }
            else
            {
                BtnConnectionSettings.Enable();
                BtnConnectionSettings.ToolTip = null;
            }
            UpdateConnectionSettingButton();
        }

        /// <summary>
        /// Hosted mode hides both hints. Otherwise the helper text shows when no school is
        /// selected, and the message shows when one is.
        /// </summary>
        private void TxblGalroLinUrl_OnGotFocus(object sender, RoutedEventArgs e)
        {
            Log.Event("TextBlock GalroLinUrlHelper is OnGotFocus");
            if (Session.IsHosted)
            {
                TxblGalroLinUrlHelper.Hide();
                TxblGalroLinUrlMessage.Hide();
                return;
            }

            if (CboSchools.SelectedIndex < 0)
            {
                TxblGalroLinUrlHelper.Show();
                TxblGalroLinUrlMessage.Hide();
            }
            else
            {
                TxblGalroLinUrlHelper.Hide();
                TxblGalroLinUrlMessage.Show();
            }
        }

        private void TxblGalroLinUrl_OnLostFocus(object sender, RoutedEventArgs e)
        {
            Log.Event("TextBlock GalroLinUrlHelper is OnLostFocus");
            TxblGalroLinUrlHelper.Hide();
            TxblGalroLinUrlMessage.Hide();
        }

        /// <summary>
        /// Non-hosted mode only: edits the selected school in the settings dialog, then resyncs.
        /// </summary>
        private void TxblOpenSchoolSettings_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock OpenSchoolSettings is OnPreviewMouseLeftButtonDown");
            if (Session.IsHosted)
            {
                return;
            }

            SignInViewModel.CurrentSchoolSetting = CboSchools.SelectedItem as SchoolSetting;
            new SchoolSettingsDialog(SignInViewModel, SignInViewModel.CurrentSchoolSetting).ShowModal();
            UpdateSchoolSettings();
        }

        /// <summary>
        /// Closes the feedback overlay, then opens the ticket dialog for a problem report.
        /// </summary>
        private void GrdReportProblem_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid ReportProblem is OnPreviewMouseLeftButtonDown.");
            GrdFeedbackOverlay.Hide();
            BtnFeedback.Tag = "HeaderItemInactive";
            new RaiseTicketDialog(Shared.SharedEnums.FeedbackType.Problem).ShowModal();
        }

        /// <summary>
        /// Closes the feedback overlay, then opens the ticket dialog for a feature suggestion.
        /// </summary>
        private void GrdSuggestFeature_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid SuggestFeature is OnPreviewMouseLeftButtonDown.");
            GrdFeedbackOverlay.Hide();
            BtnFeedback.Tag = "HeaderItemInactive";
            new RaiseTicketDialog(Shared.SharedEnums.FeedbackType.Suggestion).ShowModal();
        }

        /// <summary>
        /// Stops and drops the timer so that LoadData runs once. If stopping throws, a new timer is
        /// started, and LoadData still runs in this tick.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("Loading timer crashed. Try to initialize again", exception, Shared.SharedEnums.LogLevel.Error);
                InitTimers();
            }

            try
            {
                LoadData();
            }
            catch (Exception exception)
            {
                // If LoadData throws on this thread and the DLLs are missing, the user is asked
                // for the directory, and a result that is not true shuts down. LoadData is then
                // tried once more and the first exception is logged.
                if (!SimsDllHelper.IsSimsDllLoaded || !SignInViewModel.IsSimsDllLoaded)
                {
                    Log.Event("A+ SIMS App cannot find the SIMS .net installation folder", exception, Shared.SharedEnums.LogLevel.Error);

                    var dialog = new SimsDirectoryNotFoundErrorDialog();
                    dialog.ShowModal();

                    if (!dialog.GetResult().ToBoolean())
                    {
                        Log.Event("A+ SIMS App will be shut down now");
                        Application.Current.Shutdown();
                        return;
                    }
                }

                LoadData();

                Log.Event("Cannot load data", exception, Shared.SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Swaps which password box is visible and switches the eye icon; both boxes already hold
        /// the same text through the change handlers.
        /// </summary>
        private void BdrShowPassword_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border ShowPassword is OnPreviewMouseLeftButtonDown");

            if (_isShowPassword)
            {
                TxtRevealedPassword.Hide(true);
                TxtPassword.Show();
                IcoShowPassword.Kind = PackIconKind.EyeOutline;
            }
            else
            {
                TxtRevealedPassword.Show();
                TxtPassword.Hide(true);
                IcoShowPassword.Kind = PackIconKind.EyeOffOutline;
            }

            _isShowPassword = !_isShowPassword;
        }

        /// <summary>
        /// Any mouse press over the credentials area closes the feedback overlay.
        /// </summary>
        private void GrdCredentials_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            GrdFeedbackOverlay.Hide();
            BtnFeedback.Tag = "HeaderItemInactive";
        }

        /// <summary>
        /// Loads the chosen school's credentials and domain into the form. A cleared selection
        /// empties every field and the current school. Focus then goes to the email box if it is
        /// empty, otherwise to the password box if that is empty.
        /// </summary>
        private void CboSchools_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ComboBox Schools is OnSelectionChanged");

            var selectedItem = CboSchools.SelectedItem as SchoolSetting;
            if (selectedItem is null)
            {
                SignInViewModel.CurrentSchoolSetting = null;
                TxtEmail.Text = string.Empty;
                TxtPassword.Password = string.Empty;
                TxtGalroLinUrl.Text = string.Empty;
                return;
            }

            SignInViewModel.CurrentSchoolSetting = selectedItem;
            TxtEmail.Text = selectedItem.GalroLinCredential?.Email ?? string.Empty;
            TxtPassword.Password = selectedItem.GalroLinCredential?.Password.Decrypt() ?? string.Empty;
            TxtGalroLinUrl.Text = SignInViewModel.GetSchoolDomain(selectedItem.Url);

            // Repaints from the school's saved flag; a non-null flag is saved back unchanged.
            UpdateConnectionSettingButton(SignInViewModel.CurrentSchoolSetting.CanConnectToServers);

            if (TxtEmail.Text.IsNullOrWhiteSpace())
            {
                TxtEmail.Focus();
            }
            else
            {
                if (TxtPassword.Password.IsNullOrWhiteSpace())
                {
                    TxtPassword.Focus();
                }
            }
        }

        /// <summary>
        /// Opens the school settings dialog with a new, empty SchoolSetting so the user can add a
        /// school, then resyncs the list and the selection.
        /// </summary>
        private void BdrAddSchool_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Border AddSchool is OnPreviewMouseLeftButtonDown");
            new SchoolSettingsDialog(SignInViewModel, new SchoolSetting()).ShowModal();
            UpdateSchoolSettings();
        }

        #endregion
    }
}
