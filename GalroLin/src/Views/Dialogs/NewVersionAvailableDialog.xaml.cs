/*
 * Shows a dialog announcing that a newer app version exists. On Loaded it shows an overlay and
 * starts a one-second timer whose first tick runs LoadData. LoadData fills in the running assembly
 * version and the highest version in the supplied list. If Session holds a message, LoadData
 * renders it through an embedded HTML template in a WebView2 and fits the border height to the
 * content; if the message is empty, the template is missing or an error occurs, it falls back to a
 * plain greeting panel. Links clicked in the WebView are intercepted so that http, https and
 * mailto targets open in the shell, and the release-notes text swaps the message for the version
 * list.
 */
using System;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;
using Microsoft.Web.WebView2.Core;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for NewVersionAvailableDialog.xaml
    /// </summary>
    public partial class NewVersionAvailableDialog : BaseDialog
    {
        /// <summary>
        /// Embedded resource path read by LoadHtmlTemplate.
        /// </summary>
        private const string NEW_VERSION_MESSAGE_TEMPLATE = "templates/html/new_version_message.html";
        /// <summary>
        /// Tokens in the template that LoadData replaces with the user name and both versions.
        /// </summary>
        private const string HTML_USER_REPLACE_STRING = "$$$user$$$";
        private const string HTML_CURRENT_VERSION_REPLACE_STRING = "$$$currentVersion$$$";
        private const string HTML_LATEST_VERSION_REPLACE_STRING = "$$$latestVersion$$$";

        /// <summary>
        /// Null until LoadHtmlTemplate reads the resource; a null or blank value sends LoadData to
        /// the default message.
        /// </summary>
        private string _htmlTemplate;
        /// <summary>
        /// Supplied by the caller; it is bound to LsbAppVersions, and its greatest AssemblyVersion
        /// is shown as the latest.
        /// </summary>
        private readonly ObservableCollection<AppVersion> _appVersions;
        private bool? _dialogResult;
        private DispatcherTimer _loadingTimer;
        private bool _isDataLoaded;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        private async void LoadData()
        {
            Log.Event("Loading data");

            var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var latestVersion = _appVersions.Max(v => v.AssemblyVersion);
            TxblCurrentVersion.Text = TxblAppCurrentVersion.Text = appVersion.ToShortForm();
            TxblLatestVersion.Text = TxblAppLatestVersion.Text = latestVersion.ToShortForm();

            if (Session.NewVersionMessage.IsNotNullOrWhiteSpace())
            {
                try
                {
                    // The WebView core must be ready before NavigateToString and
                    // ExecuteScriptAsync are used below.
                    await WvMessage.InitCoreWebView();
                    await ThreadHelpers.Sleep();
                    LoadHtmlTemplate();

                    if (_htmlTemplate.IsNullOrWhiteSpace())
                    {
                        LoadDefaultMessage();
                    }
                    else
                    {
                        BdrMessage.Show();
                        SpnDefaultMessage.Hide();
                        // The message is inserted first, so any user or version tokens inside the
                        // message text are also replaced by the later steps.
                        var html = _htmlTemplate.Replace("$$$data$$$", Session.NewVersionMessage);
                        html = html.Replace("src=\"//www.", "src=\"http://www.");
                        html = html.Replace(HTML_USER_REPLACE_STRING, Session.UserName);
                        html = html.Replace(HTML_CURRENT_VERSION_REPLACE_STRING, appVersion.ToShortForm());
                        html = html.Replace(HTML_LATEST_VERSION_REPLACE_STRING, latestVersion?.ToShortForm() ?? string.Empty);

                        WvMessage.NavigateToString(html);

                        GrdAppVersions.Hide();
                        BdrOverlay.Hide();
                        OvcLoading.HideLoading();
                        WvMessage.Show();
                        // The WebView is shown and the code yields before measuring, so the
                        // container's ActualHeight and the body height reflect laid-out content.
                        await ThreadHelpers.Sleep();

                        var maxHeight = GrdMessageContainer.ActualHeight;
                        var result = await WvMessage.ExecuteScriptAsync("document.body.getBoundingClientRect().height;");

                        // The content height plus 32 is capped at the container height minus 32:
                        // with a 600 container, content of 400 gives 432 and content of 700 gives
                        // 568. A fractional result such as "412.5" fails int.TryParse and falls
                        // back to 568.
                        if (int.TryParse(result, out var webViewContentHeight))
                            BdrMessage.Height = webViewContentHeight + 32 > maxHeight - 32 ? maxHeight - 32 : webViewContentHeight + 32;
                        else
                            BdrMessage.Height = maxHeight - 32;

                        GrdMessageContainer.VerticalAlignment = VerticalAlignment.Top;
                    }
                }
                catch (Exception ex)
                {
                    Log.Event("Cannot load notification on WebView control", ex);
                    LoadDefaultMessage();
                }
            }
            else
            {
                LoadDefaultMessage();
            }

            // Runs on every path, so the list is bound and the grid, overlay and spinner are
            // hidden even after the HTML branch has already hidden them.
            LsbAppVersions.ItemsSource = _appVersions;
            GrdAppVersions.Hide();
            BdrOverlay.Hide();
            OvcLoading.HideLoading();
            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        private void LoadDefaultMessage()
        {
            TxblGreetings.Text = "Hello " + Session.UserName + ",";
            SpnDefaultMessage.Show();
            WvMessage.Hide();
            BdrMessage.Hide();
        }

        private void LoadHtmlTemplate()
        {
            try
            {
                var resourceStream = GalroLin.Helpers.Extensions.GetResourceStream(NEW_VERSION_MESSAGE_TEMPLATE);
                // A missing resource leaves _htmlTemplate null, which LoadData treats as "use the
                // default message".
                if (resourceStream == null)
                    return;

                using (var sr = new StreamReader(resourceStream))
                {
                    _htmlTemplate = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot load HTML template file", ex);
            }
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Loading timer
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) {Interval = 1.Seconds()};
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        private static bool IsWebUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri) &&
                   (parsedUri.Scheme == Uri.UriSchemeHttp || parsedUri.Scheme == Uri.UriSchemeHttps || parsedUri.Scheme == Uri.UriSchemeMailto);
        }

        public NewVersionAvailableDialog(ObservableCollection<AppVersion> appVersions)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _appVersions = appVersions;
        }

        private void NewVersionAvailableDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;
            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");

            BdrMessage.Hide(true);
            new RaiseTicketDialog().ShowModal();

            // A hidden default panel means the HTML message is in use, so its border is shown
            // again after the ticket dialog closes.
            if (SpnDefaultMessage.IsVisible == false)
                BdrMessage.Show();
        }

        private void BtnContinue_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Continue is OnClick");

            _dialogResult = true;
            Close();
        }

        private void BtnDownload_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Download is OnClick");

            try
            {
                WindowHelpers.OpenWithShell("https://www.vendor.example/en-gb/admissions-app");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://www.vendor.example/en-gb/admissions-app", ex);
            }
        }

        private void BtnCloseAppVersions_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button CloseAppVersions is OnClick");

            GrdAppVersions.Hide();

            if (SpnDefaultMessage.IsVisible == false)
                BdrMessage.Show();
        }

        private async void WvMessage_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Message Initialized");

            await WvMessage.InitCoreWebView();
            await ThreadHelpers.Sleep();

            try
            {
                // Popup requests from the page are sent to WvMessage_OnNewWindowRequested instead
                // of opening a new WebView window.
                WvMessage.CoreWebView2.NewWindowRequested += WvMessage_OnNewWindowRequested;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot handle event WvMessage_OnNewWindowRequested", ex);
            }

            Session.ActiveWebViewControl = WvMessage;
        }

        private void WvMessage_OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Log.Event("WebView Message is OnNewWindowRequested");

            try
            {
                if (IsWebUri(e.Uri))
                    WindowHelpers.OpenWithShell(e.Uri);
                // Marked handled for any URI, so non-web targets are dropped rather than opened in
                // a popup.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", ex);
            }
        }

        private void WvMessage_OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event("WebView Message is On Navigation Starting to url");

            try
            {
                // Navigations with a URI accepted by IsValidUri are cancelled, and web ones open
                // in the shell instead; other navigations continue inside the WebView.
                if (e.Uri.IsValidUri())
                {
                    if (IsWebUri(e.Uri))
                        WindowHelpers.OpenWithShell(e.Uri);
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", ex);
            }
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and clearing the timer makes it fire once, so LoadData runs once per
                // InitTimers call.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex);
                InitTimers();
            }

            LoadData();
        }

        private void TxblReleaseNotes_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock ReleaseNotes is OnPreviewMouseLeftButtonDown");

            // Replaces the message with the version list; BtnCloseAppVersions_OnClick reverses
            // this.
            BdrMessage.Hide();
            GrdAppVersions.Show();
        }
    }
}
