/*
 * Shows a read-only summary of the running app: the assembly version, the SIMS connection of the
 * active school setting, the proxy settings, and the cached current school's logo, name, LA and
 * API URL. The constructor hides the log button when the session is hosted. The fields are filled
 * only when the Loaded event calls LoadData, so they stay blank until the window is shown. Closing
 * through the button sets the value that GetResult returns. The log and URL handlers catch their
 * own failures and log them, and the log handler also shows a warning in SnbAbout.
 */
using System.Windows;
using System.Windows.Media;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.Settings;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Telerik.Windows.Controls;
using Common.Helpers;
using System;
using System.Diagnostics;
using Common.Controls;
using GalroLin.Helpers;
using SIMS.Entities;
// ReSharper disable UnusedMember.Local
// ReSharper disable InconsistentNaming


namespace GalroLin.Views.Dialogs
{
    public partial class AboutDialog : BaseDialog
    {
        /// <summary>
        /// Stays null unless the close button is used, so closing the window any other way leaves
        /// GetResult returning null.
        /// </summary>
        bool? _dialogResult;

        public AboutDialog()
        {
            InitializeComponent();
            // ReSharper disable once LocalizableElement
            Log.Event("Initialized");
            BtnOpenLog.Visibility = (!Session.IsHosted).ToVisibility();
            Title = "About Admissions+ SIMS App";
        }

        void LoadData()
        {
            var settings = App.AppSettings;
            // This is the first school setting flagged active; when none is, the null-conditional
            // chains below fall back to empty strings.
            var currentSchoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            // app
            TxblVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToShortForm();
            // sims connection
            BdrSimsConnection.Visibility = (!Session.IsHosted).ToVisibility();
            TxtServerName.Text = currentSchoolSetting?.SimsConnection?.Server ?? string.Empty;
            TxtDatabaseName.Text = currentSchoolSetting?.SimsConnection?.Database ?? string.Empty;
            // A non-hosted session whose SIMS access is not trusted shows the stored username; a
            // hosted or trusted setup shows the session's short name instead.
            TxtSimsUsername.Text =
                !Session.IsHosted && !Sims.SimsDllHelper.IsTrusted
                    ? currentSchoolSetting?.SimsConnection?.Username ?? string.Empty
                    : Session.SimsShortName;
            // proxy
            TxtProxyHost.Text = settings?.Proxy?.Host ?? string.Empty;
            TxtProxyPort.Text = settings?.Proxy?.Port ?? string.Empty;
            TxtProxyUsername.Text = settings?.Proxy?.Username ?? string.Empty;
            // With no proxy configured, the three proxy boxes are disabled rather than hidden,
            // after being set to empty strings above.
            if (settings?.Proxy == null)
            {
                TxtProxyHost.Disable();
                TxtProxyPort.Disable();
                TxtProxyUsername.Disable();
            }
            // school
            if (Cache.CurrentSchool?.SchoolLogo != null)
            {
                // The logo is drawn only when its value is a System.Drawing Bitmap; any other type
                // leaves the image unchanged.
                var drawingBitmap = Cache.CurrentSchool?.SchoolLogo.Value as Bitmap;
                if (drawingBitmap != null)
                {
                    var bitmapImage = drawingBitmap.ToBitmapImage();
                    ImgSchoolLogo.ImageSource = bitmapImage;
                    Log.Event("Updated school logo");
                }
            }
            TxblSchoolName.Text = Cache.CurrentSchool?.SchoolName;
            // With no cached school this becomes a single space, because both parts interpolate to
            // empty.
            TxblSchoolLa.Text = $"{Cache.CurrentSchool?.LEANumber} {Cache.CurrentSchool?.LEAName}";
            TxblSchoolUrl.Text = Session.SchoolApiUrl;
        }

        public bool? GetResult() => _dialogResult;


        void AboutDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");
            LoadData();
        }

        void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            _dialogResult = true;
            Close();
        }

        async void BtnOpenLog_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button OpenLog is OnClick");
            // The button is already hidden in a hosted session; this check still covers any other
            // way the handler gets called.
            if (Session.IsHosted)
            {
                SnbAbout.ShowMessage("Cannot execute in hosted environment", SharedEnums.MessageType.Warning);
                return;
            }
            try
            {
                var currentLogPath = Log.GetLatestLogFilePath(SharedEnums.LogType.All);
                // An empty path means no log file exists yet, so the user is asked to retry
                // instead of Explorer being started with no target.
                if (currentLogPath.IsNullOrWhiteSpace())
                {
                    Log.Event("Log folder has not been created yet", SharedEnums.LogLevel.Warning);
                    SnbAbout.ShowMessage("Log folder has not been created yet, please try again later", SharedEnums.MessageType.Warning);
                    return;
                }

                // Any exception from starting Explorer goes to the catch below, which tells the
                // user to run as Administrator.
                Process.Start("explorer.exe", currentLogPath);
                await ThreadHelpers.Sleep();
                Log.Event("Opened log folder");
                SnbAbout.ShowMessage("Opened log folder!");
            }
            catch (Exception ex)
            {
                Log.All("Could not open log folder", ex, SharedEnums.LogLevel.Warning);
                SnbAbout.ShowMessage("Could not open log folder, please run application as Administrator and try again!", SharedEnums.MessageType.Warning);
            }
        }

        void TxblSchoolUrl_OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Log.Event("TextBlock SchoolUrl is OnPreviewMouseLeftButtonDown.");
            try
            {
                // A failure to open the URL is only logged; unlike the log button, the user sees
                // no message.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl);
            }
            catch (System.Exception ex)
            {
                Log.Event($"Cannot open school url :{Session.SchoolApiUrl}", ex, SharedEnums.LogLevel.Warning);
            }
        }
        
    }
}
