/*
 * Shows an error message with a close button, an optional clickable help link, and a button that
 * opens a RaiseTicketDialog on top. GetResult returns true only when the close button was used and
 * null otherwise. The help link is made visible only when help text is supplied, and its target
 * URL is kept for the click handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;

namespace GalroLin.Views.Dialogs
{
    public partial class ErrorDialog : BaseDialog
    {
        private bool? _dialogResult;
        private readonly string _helpUrl;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public ErrorDialog(string message, string header = "ERROR", string closeContent = "CLOSE A+ SIMS APP", string helpContent = "", string helpUrl = "", bool isDisableCloseButton = false)
        {
            InitializeComponent();
            Log.Event("Initialized");
            Log.Event($"Message: {message}");
            // The header is titleized as given, without the lowering ConfirmDialog applies.
            Title = header.Titleize();
            TxblMessage.Text = message;
            BtnClose.Content = closeContent;
            IsDisableCloseButton = isDisableCloseButton;
            // When helpContent is blank, the link is left as the markup declares it and _helpUrl
            // stays null, because a readonly field is never assigned here.
            if (helpContent.IsNotNullOrWhiteSpace())
            {
                TxblHelpUrl.Show();
                TxblHelpUrl.Text = helpContent;
                _helpUrl = helpUrl;
            }
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");
            // Opens a feedback dialog modally while this dialog stays open. The result of the
            // error dialog is not changed by it.
            new RaiseTicketDialog(SharedEnums.FeedbackType.ISSUE, true).ShowModal();
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close is OnClick");
            _dialogResult = true;
            Close();
        }

        /// <summary>
        /// A preview (tunnelling) mouse-down handler, so it runs before the text block's own
        /// handling of the press.
        /// </summary>
        private void TxblHelpUrl_OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Log.Event("TextBlock HelpUrl is OnPreviewMouseLeftButtonDown");
            // OpenWithShell passes the URL to the shell. A missing browser or a bad URL throws, so
            // failures are logged rather than allowed to crash the dialog.
            try
            {
                WindowHelpers.OpenWithShell(_helpUrl);
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open HelpUrl :{_helpUrl}", exception, SharedEnums.LogLevel.ERROR);
            }
        }
    }
}
