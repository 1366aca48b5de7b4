using System.Windows;
using Common;
using Common.Extensions;
using Common.Shared;

namespace GalroLin.Views.Dialogs
{
    public partial class SimsDllVersionMismatchWarningDialog
    {
        /// <summary>
        /// Result of the dialog
        /// </summary>
        private bool? _dialogResult;

        /// <summary>
        /// Get dialog result
        /// </summary>
        /// <returns></returns>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SimsDllVersionMismatchWarningDialog()
        {
            InitializeComponent();

            Log.Event("Initialized");

            // Sets the app-wide flag as soon as the dialog is constructed, so it counts as shown
            // even if it is never displayed or is closed without pressing Close.
            App.IsShowedDllMismatch = true;
        }

        /// <summary>
        /// Click button BtnRaiseTicket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket clicked");

            // Opens modally, so this warning stays open behind the ticket dialog until the ticket
            // dialog is dismissed.
            new RaiseTicketDialog(SharedEnums.FeedbackType.Bug, true).ShowModal();
        }

        /// <summary>
        /// Button click close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Close clicked");

            // Only the Close button sets a result; closing the window another way leaves
            // GetResult() returning null.
            _dialogResult = true;
            Close();
        }
    }
}
