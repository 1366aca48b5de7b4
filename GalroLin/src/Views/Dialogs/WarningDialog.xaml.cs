/*
 * Shows a message with a confirm button and an optional cancel button, and returns true on
 * confirm, false on cancel and null if the window is closed any other way.
 */
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Humanizer;
using Telerik.Windows.Controls;

// ReSharper disable once CheckNamespace
namespace GalroLin.Views.Dialogs;

public partial class WarningDialog : BaseDialog
{
    private const string CONFIRM_CONTENT = "Confirm";
    
    private bool? _dialogResult;

    public bool? GetResult() => _dialogResult;

    /// <summary>
    /// The header is title-cased, and both button captions are upper-cased and trimmed; for
    /// example, a cancelContent of "no thanks" gives a visible NO THANKS button.
    /// </summary>
    public WarningDialog(
        string message,
        string header = CONFIRM_CONTENT,
        string confirmContent = CONFIRM_CONTENT,
        string cancelContent = "")
    {
        InitializeComponent();
        Log.Event("Initialized");

        Title = header.Titleize();
        
        TxblMessage.Text = message;
        
        BtnConfirm.Content = confirmContent.ToUpperTrim();

        BtnCancel.Content = cancelContent.ToUpperTrim();
        // The default empty cancelContent hides the cancel button and makes the dialog
        // confirm-only; text made only of whitespace hides it too.
        BtnCancel.Visibility = cancelContent.IsNotNullOrWhiteSpace().ToVisibility();
    }

    private void BtnConfirm_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button Confirm is OnClick");
        
        _dialogResult = true;
        Close();
    }

    private void BtnCancel_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button Cancel is OnClick");

        _dialogResult = false;
        Close();
    }
}
