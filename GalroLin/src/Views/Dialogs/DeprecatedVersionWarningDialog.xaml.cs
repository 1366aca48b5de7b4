/*
 * Shows a warning that the running build is no longer supported, comparing the executing
 * assembly's version with the latest version passed in. On Loaded it shows a loading overlay and
 * starts a one-second background timer, whose tick stops the timer and calls LoadData. LoadData
 * either renders an embedded HTML template in the WebView with its placeholders filled, sizing the
 * message to the page height, or falls back to a plain text greeting. Navigations and new-window
 * requests in the WebView are intercepted so that http, https and mailto links open through the
 * shell instead of inside the dialog. The buttons set the value GetResult returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Reflection;
using System.Windows.Threading;
using GalroLin.Helpers;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Shared;
using Microsoft.Web.WebView2.Core;
using Common.Helpers;
using Humanizer;
using GalroLin.Views.Controls;

namespace GalroLin.Views.Dialogs
{
    public partial class DeprecatedVersionWarningDialog : BaseDialog
    {
        /// <summary>
        /// Set by the constructor; the latest version and the description feed both the header text
        /// blocks and the HTML placeholders.
        /// </summary>
        public Version _latestVersion;
        public string _minimumSupportedVersion;
        public string _minimumSupportedVersionDescription;

        /// <summary>
        /// Embedded resource path passed to GetResourceStream; each token below is swapped in with
        /// string.Replace, so every occurrence in the template is substituted.
        /// </summary>
        private const string DEPRECATED_VERSION_WARNING_MESSAGE_TEMPLATE = "templates/html/deprecated_version_warning_message.html";
        private const string HTML_USER_REPLACE_STRING = "$$$user$$$";
        private const string HTML_CURRENT_VERSION_REPLACE_STRING = "$$$currentVersion$$$";
        private const string HTML_LATEST_VERSION_REPLACE_STRING = "$$$latestVersion$$$";

        private string _htmlTemplate;
        /// <summary>
        /// Stays null until the Close or Download button sets it, so GetResult returns null if the
        /// dialog is closed any other way.
        /// </summary>
        private bool? _dialogResult;
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Set at the end of LoadData so a repeated Loaded event does not restart the timer and
        /// rebuild the message.
        /// </summary>
        private bool _isDataLoaded;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Runs once from the timer tick and fills the version labels before choosing between the
        /// HTML view and the default text.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            TxblCurrentVersion.Text = appVersion.ToShortForm();
            TxblLatestVersion.Text = _latestVersion.ToShortForm();

            // Only a non-blank description leads to the WebView path; a blank or null one goes
            // straight to the default message.
            if (Common.Extensions.StringExtensions.IsNotNullOrWhiteSpace(_minimumSupportedVersionDescription))
            {
                try
                {
                    // The core must be ready before NavigateToString and ExecuteScriptAsync can be
                    // used on the control.
                    await WvMessage.InitCoreWebView();
                    await ThreadHelpers.Sleep();
                    LoadHtmlTemplate();

                    if (Common.Extensions.StringExtensions.IsNullOrWhiteSpace(_htmlTemplate))
                    {
                        LoadDefaultMessage();
                    }
                    else
                    {
                        BdrMessage.Show();
                        SpnDefaultMessage.Hide();
                        // Protocol-relative image sources are given an explicit http scheme, since
                        // the page comes from a string rather than a URL.
                        var html = _htmlTemplate.Replace("$$$data$$$", $"{_minimumSupportedVersionDescription}");
                        html = html.Replace("src=\"//www.", "src=\"http://www.");
                        html = html.Replace(HTML_USER_REPLACE_STRING, Session.UserName);
                        html = html.Replace(HTML_CURRENT_VERSION_REPLACE_STRING, appVersion.ToShortForm());
                        html = html.Replace(HTML_LATEST_VERSION_REPLACE_STRING,
                            _latestVersion?.ToShortForm() ?? string.Empty);

                        WvMessage.NavigateToString(html);
                        BdrOverlay.Hide();
                        OvcLoading.HideLoading();
                        WvMessage.Show();
                        await ThreadHelpers.Sleep();

                        // Read after the pause so the container has been laid out and reports a
                        // real height.
                        var maxHeight = GrdMessageContainer.ActualHeight;
                        var getJsHeightCode = "document.body.getBoundingClientRect().height;";
                        // The script result comes back as JSON text, so a fractional height such
                        // as "412.5" fails int.TryParse and takes the else branch.
                        var heightValue =
                            await WvMessage.ExecuteScriptAsync(getJsHeightCode);

                        if (int.TryParse(heightValue, out var browserHeight))
                        {
                            // Adds 32 of padding but keeps 32 below the container height: with
                            // maxHeight 500, a page height of 300 gives 332, while 480 gives 512,
                            // which is capped to 468.
                            BdrMessage.Height = browserHeight + 32 > maxHeight - 32 ? maxHeight - 32 : browserHeight + 32;
                        }
                        else
                        {
                            BdrMessage.Height = maxHeight - 32;
                        }

                        GrdMessageContainer.VerticalAlignment = VerticalAlignment.Top;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while preparing or measuring the WebView falls back to the plain
                    // text message.
                    Log.Event("Cannot load notification on WebView control", ex, SharedEnums.LogLevel.Error);
                    LoadDefaultMessage();
                }
            }
            else
            {
                LoadDefaultMessage();
            }

            // Runs on every path, so the loading overlay is always removed once LoadData finishes.
            BdrOverlay.Hide();
            OvcLoading.HideLoading();
            _isDataLoaded = true;

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Shows the text panel with a greeting built from the session user name and hides both the
        /// WebView and its border.
        /// </summary>
        private void LoadDefaultMessage()
        {
            TxblGreetings.Text = "Hello " + Session.UserName + ",";
            SpnDefaultMessage.Show();
            WvMessage.Hide();
            BdrMessage.Hide();
        }

        /// <summary>
        /// On a missing resource or an exception, _htmlTemplate keeps its previous value, which
        /// LoadData treats as blank and answers with the default message.
        /// </summary>
        private void LoadHtmlTemplate()
        {
            try
            {
                var resourceStream = GalroLin.Helpers.Extensions.GetResourceStream(DEPRECATED_VERSION_WARNING_MESSAGE_TEMPLATE);

                if (resourceStream == null)
                {
                    return;
                }

                using (var streamReader = new StreamReader(resourceStream))
                {
                    _htmlTemplate = streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot load HTML template file", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// One-second interval at Background priority, so the first tick comes after the dialog has
        /// rendered its loading overlay.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Only stores the arguments; nothing is loaded until the Loaded event starts the timer.
        /// </summary>
        public DeprecatedVersionWarningDialog(string minimumVersionSupported, Version latestVersion,
            string minimumVersionSupportedDescription)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _minimumSupportedVersion = minimumVersionSupported;
            _latestVersion = latestVersion;
            _minimumSupportedVersionDescription = minimumVersionSupportedDescription;
        }

        private void DeprecatedVersionWarningDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            Log.Event("Loaded");
            OvcLoading.ShowLoading();
            InitTimers();
        }

        /// <summary>
        /// The message border is hidden while the modal bug-feedback dialog is open and shown again
        /// only if the HTML message, not the default text panel, is in use.
        /// </summary>
        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");
            BdrMessage.Hide(true);
            var raiseTicketDialog = new RaiseTicketDialog(SharedEnums.FeedbackType.Bug, true);
            raiseTicketDialog.ShowModal();

            if (!SpnDefaultMessage.IsVisible)
            {
                BdrMessage.Show();
            }
        }

        /// <summary>
        /// Records false for GetResult, then asks the application to shut down before closing the
        /// dialog.
        /// </summary>
        private void BtnCloseApp_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button CloseApp is OnClick");
            _dialogResult = false;
            Log.Event("A+ SIMS App will be shut down now");
            System.Windows.Application.Current.Shutdown();
            Close();
        }

        /// <summary>
        /// Records true but leaves the dialog open; a failure to launch the page is only logged.
        /// </summary>
        private void BtnDownload_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Download is OnClick");
            _dialogResult = true;

            try
            {
                WindowHelpers.OpenWithShell("https://home.example/en-gb/admissions-sims-app");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot open HelpUrl :https://home.example/en-gb/admissions-sims-app", ex,
                    SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// The NewWindowRequested handler can only be attached once CoreWebView2 exists, hence the
        /// initialization first.
        /// </summary>
        private async void WvMessage_OnInitialized(object sender, EventArgs e)
        {
            Log.Event("WebView Message Initialized");
            await WvMessage.InitCoreWebView();
            await ThreadHelpers.Sleep();

            try
            {
                WvMessage.CoreWebView2.NewWindowRequested += WvMessage_OnNewWindowRequested;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot handle event WvMessage_OnNewWindowRequested", ex, SharedEnums.LogLevel.Error);
            }

            Session.ActiveWebViewControl = WvMessage;
        }

        /// <summary>
        /// Marks every request as handled so no popup window is created, opening only
        /// external-scheme links in the shell.
        /// </summary>
        private void WvMessage_OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Log.Event("WebView Message is OnNewWindowRequested");

            try
            {
                if (IsExternalLinkUri(e.Uri))
                {
                    WindowHelpers.OpenWithShell(e.Uri);
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Navigations that pass IsValidUri are cancelled inside the WebView, external ones being
        /// handed to the shell; others continue normally.
        /// </summary>
        private void WvMessage_OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Event("WebView Message is On Navigation Starting to url");

            try
            {
                if (e.Uri.IsValidUri())
                {
                    if (IsExternalLinkUri(e.Uri))
                    {
                        WindowHelpers.OpenWithShell(e.Uri);
                    }

                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot view student {e.Uri} on user browser", ex, SharedEnums.LogLevel.Error);
            }
        }

        private static bool IsExternalLinkUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                   && (parsed.Scheme == Uri.UriSchemeHttp
                       || parsed.Scheme == Uri.UriSchemeHttps
                       || parsed.Scheme == Uri.UriSchemeMailto);
        }

        /// <summary>
        /// Works as a one-shot: stopping and clearing the timer on the first tick means LoadData
        /// starts once; if stopping fails, a fresh timer is started and logged.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, SharedEnums.LogLevel.Error);
                InitTimers();
            }

            LoadData();
        }
    }
}
