/*
 * Asks the user for the SIMS .net installation folder, checks the chosen folder and stores it in
 * the app settings. The path lives in the text box, which the user can type into or fill from a
 * folder browser opened by the text block or its border. Try Again checks that path, loads the
 * SIMS DLLs from it and saves it, and only then sets a true result. Close sets false, and raising
 * a ticket leaves the dialog open.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalroLin.Sims;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Humanizer;
using Ookii.Dialogs.Wpf;
using Telerik.Windows.Controls;

// ReSharper disable once CheckNamespace
namespace GalroLin.Views.Dialogs;

public partial class SimsDirectoryNotFoundErrorDialog : BaseDialog
{
    /// <summary>
    /// Stays null until Close or a successful Try Again sets it, so closing the window any other
    /// way leaves it null.
    /// </summary>
    private bool? _dialogResult;

    public bool? GetResult() => _dialogResult;

    /// <summary>
    /// Copies the chosen path into the text box only when the browser returns true, so cancelling
    /// keeps the previous text. A failure to create or show the browser is logged and shown in the
    /// snackbar instead of propagating.
    /// </summary>
    private void OpenFolderBrowser()
    {
        try
        {
            var folderBrowserDialog = new VistaFolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.MyComputer
            };
                
            var dialogResult = folderBrowserDialog.ShowDialog();
            if (dialogResult == true)
            {
                TxtSimsInstallationFolder.Text = folderBrowserDialog.SelectedPath;
            }
        }
        catch (Exception exception)
        {
            Log.Event("Cannot initialize folder browser", exception, SharedEnums.LogLevel.Error);
            
            SnbSimsDirectoryNotFound.ShowMessage("Cannot initialize folder browser", SharedEnums.MessageType.Error);
        }
    }

    public SimsDirectoryNotFoundErrorDialog()
    {
        InitializeComponent();
        Log.Event("Initialized");
    }

    private void BtnRaiseTicket_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button RaiseTicket is OnClick");

        new RaiseTicketDialog(SharedEnums.FeedbackType.Error, true).ShowModal();
    }

    private void BtnClose_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button Close is OnClick");
        
        _dialogResult = false;
        Close();
    }

    private async void BtnTryAgain_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Log.Event("Button TryAgain is OnClick");
        try
        {
            string simsInstallationFolder = TxtSimsInstallationFolder.Text;

            // The folder counts as a SIMS installation only if Pulsar.exe sits directly inside it.
            bool simsExecutableExists =
                File.Exists(System.IO.Path.Combine(simsInstallationFolder, "Pulsar.exe"));

            if (!simsExecutableExists)
            {
                SnbSimsDirectoryNotFound.ShowMessage(
                    "Cannot find SIMS .net system files",
                    SharedEnums.MessageType.Error);
                return;
            }

            SimsDllHelper.LoadSimsDlls(simsInstallationFolder);

            // Success is read from the helper's flag rather than from an exception, so a load that
            // fails quietly shows the same message as a missing executable.
            bool isSimsDllLoaded = SimsDllHelper.IsSimsDllLoaded;
            if (!isSimsDllLoaded)
            {
                SnbSimsDirectoryNotFound.ShowMessage(
                    "Cannot find SIMS .net system files",
                    SharedEnums.MessageType.Error);
                return;
            }

            // The directory is saved only after both checks pass, so a rejected path never reaches
            // the settings.
            App.AppSettings.SimsDirectory = simsInstallationFolder;
            App.AppSettings.Save();

            SnbSimsDirectoryNotFound.ShowMessage("Updated SIMS directory", SharedEnums.MessageType.Success);

            // The buttons are disabled so no other click can change the result during the pause
            // before closing.
            BtnClose.Disable();
            BtnRaiseTicket.Disable();
            BtnTryAgain.Disable();
            
            // Pauses for the 1200 ms span before setting the result and closing, so the success
            // message stays on screen in the meantime.
            await Task.Run(()
                => Dispatcher.Invoke(() => ThreadHelpers.Sleep(1200.Milliseconds())));
            
            _dialogResult = true;
            Close();
        }
        catch (Exception exception)
        {
            Log.Event("Cannot verify SIMS .net installation folder", exception, SharedEnums.LogLevel.Error);
            
            SnbSimsDirectoryNotFound.ShowMessage("Cannot verify SIMS .net installation folder", SharedEnums.MessageType.Error);
        }
    }

    private void TxblSimsDirectoryBrowser_OnPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        Log.Event("TextBlock SimsDirectoryBrowser is OnPreviewMouseLeftButtonDown");

        OpenFolderBrowser();
    }

    private void BdrFileBrowser_OnPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        Log.Event("Border FileBrowser is OnPreviewMouseLeftButtonDown");

        OpenFolderBrowser();
    }
}
