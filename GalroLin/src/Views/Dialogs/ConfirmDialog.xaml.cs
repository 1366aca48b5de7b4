/*
 * Shows a modal confirmation with a message, a confirm button and an optional cancel button, and
 * records which button closed it. Callers read the outcome through GetResult after the dialog
 * closes: true for confirm, false for cancel, and null if the window was closed any other way. The
 * size is picked in the Initialized handler from the flag the constructor stores.
 */
using System;
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Humanizer;

namespace GalroLin.Views.Dialogs
{
    public partial class ConfirmDialog : BaseDialog
    {
        private bool? _dialogResult;
        private const string CONFIRM_CONTENT = "Confirm";

        private readonly bool _isEnlarge;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public ConfirmDialog(string message, string header = CONFIRM_CONTENT, string confirmContent = CONFIRM_CONTENT, string cancelContent = "", bool isEnlarge = false)
        {
            // Stored before InitializeComponent so the flag is already set when the Initialized
            // handler reads it.
            _isEnlarge = isEnlarge;
            InitializeComponent();

            Log.Event("Initialized");
            // Lowering first lets Titleize recapitalise each word, for example "DELETE ITEM"
            // becomes "Delete Item".
            Title = header.ToLower().Titleize();
            TxblMessage.Text = message;
            BtnConfirm.Content = confirmContent.ToUpperTrim();
            BtnCancel.Content = cancelContent.ToUpperTrim();
            // With the default empty cancelContent the cancel button is hidden, leaving a single
            // confirm button.
            BtnCancel.Visibility = cancelContent.IsNotNullOrWhiteSpace().ToVisibility();
        }

        private void ConfirmDialog_OnInitialized(object sender, EventArgs e)
        {
            if (_isEnlarge)
            {
                Width = 800;
                Height = 480;
            }
            else
            {
                Width = 640;
                Height = 400;
            }
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");
            _dialogResult = true;
            Close();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Cancel is OnClick");
            _dialogResult = false;
            Close();
        }
    }
}
