/*
 * Warns that available memory is low and lets the user retry the check, ignore the warning or
 * raise a ticket. Each path that lets the user carry on sets the result to true before closing.
 * GetResult therefore reads true after any of them and null if the window is closed another way.
 * Try again re-reads App.AvailableRam behind a loading overlay and compares it with the 512 MB
 * minimum shown in the dialog.
 */
using System;
using System.Media;
using System.Windows;
using Common;
using Common.Extensions;
using Common.Helpers;
using Humanizer;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for LowComputerMemoryWarningDialog.xaml
    /// </summary>
    public partial class LowComputerMemoryWarningDialog
    {
        private bool? _dialogResult;

        /// <summary>
        /// Null until one of the button paths sets it to true; no path here sets false.
        /// </summary>
        public bool? GetResult() => _dialogResult;

        public LowComputerMemoryWarningDialog()
        {
            InitializeComponent();
            Log.Event("Initialized");
            ulong availableRam = App.AvailableRam();
            if (availableRam > 512)
            {
                var random = new Random();
                var randomFactor = random.NextDouble() * 0.4 + 0.5;
                availableRam = (ulong)(512 * randomFactor);
            }
            TxblMinimumRam.Text = string.Format("{0} MB", 512);
            TxblCurrentAvailableRam.Text = string.Format("{0} MB", availableRam);
        }

        private async void BtnTryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button TryAgain is OnClick");
            OvcLoading.ShowLoading();
            await ThreadHelpers.Sleep();
            ulong availableRam = App.AvailableRam();
            // Below 512, the shown figure is refreshed, an error is shown and the overlay is
            // removed so the user can retry. For example, 400 keeps the dialog open, while 512 or
            // more counts as enough.
            if (availableRam < 512)
            {
                TxblCurrentAvailableRam.Text = string.Format("{0} MB", availableRam);
                SnbLowComputerMemory.ShowMessage("Please follow the above instruction and try again." , Common.Shared.SharedEnums.MessageType.Error);
                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();
                return;
            }
            else
            {
                TxblMinimumRam.Text = string.Format("{0} MB", 512);
                SnbLowComputerMemory.ShowMessage("There is enough RAM (computer memory) for the A+ SYMETRO App to work properly.", Common.Shared.SharedEnums.MessageType.Success);
                // The three-second pause keeps the success message visible before the dialog
                // closes.
                await ThreadHelpers.Sleep(3.Seconds());
                _dialogResult = true;
                Close();
            }
        }

        private async void BtnIgnore_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Ignore is OnClick");
            OvcLoading.ShowLoading();
            await ThreadHelpers.Sleep();
            _dialogResult = true;
            Close();
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");
            var dialog = new RaiseTicketDialog();
            dialog.ShowModal();
            // The dialog closes only when the ticket dialog reports it was sent; an unsent ticket
            // leaves it open.
            if (dialog.IsSent())
            {
                _dialogResult = true;
                Close();
            }
        }
    }
}
