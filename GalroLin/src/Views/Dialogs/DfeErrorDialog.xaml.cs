/*
 * Shows an error dialog for a given DFE number and records how the user left it: true once an
 * error ticket raised from it is reported as sent, false after the Close button, and null if the
 * window closes any other way.
 */
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Telerik.Windows.Controls;

// ReSharper disable once CheckNamespace
namespace GalroLin.Views.Dialogs;

public partial class DfeErrorDialog : BaseDialog
{
    private bool? _dialogResult;

    public bool? GetResult() => _dialogResult;

    public DfeErrorDialog(string dfeNumber)
    {
        InitializeComponent();
        Log.Event("Initialized");
        
        TxblDfeNumber.Text = dfeNumber;
        
        IcoQuoteOpen.Show();
        IcoQuoteClose.Show();
    }

    private void BtnRaiseTicket_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button RaiseTicket is OnClick");

        var raiseTicketDialog = new RaiseTicketDialog(SharedEnums.FeedbackType.Error);

        raiseTicketDialog.ShowModal();

        // If the ticket was not sent, this dialog stays open with its result unchanged, so the
        // user can try again or close it.
        if (!raiseTicketDialog.IsSent()) { return; }

        _dialogResult = true;
        Close();
    }

    private void BtnClose_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button Close is OnClick");
        
        _dialogResult = false;
        Close();
    }
}
