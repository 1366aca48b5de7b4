/*
 * Offers a Try Again button and a clickable text that opens a fixed download address through the
 * shell. GetResult returns true only after Try Again is clicked, and null if the window is closed
 * any other way.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Common;
using Common.Helpers;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for PrerequisiteDialog.xaml
    /// </summary>
    public partial class PrerequisiteDialog
    {
        private bool? _dialogResult;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public PrerequisiteDialog()
        {
            InitializeComponent();

            Log.Event("Initialized");
        }

        private void BtnTryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            _dialogResult = true;

            Close();
        }
        private void TxblDownloadPrerequisite_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock DownloadPrerequisite is OnPreviewMouseLeftButtonDown.");

            // A failure to open the address is logged as an error instead of being rethrown, so
            // the dialog stays usable and the user can still retry.
            try
            {
                WindowHelpers.OpenWithShell("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot open prerequisite url :https://go.microsoft.com/fwlink/p/?LinkId=2124703", exception, Common.Shared.SharedEnums.LogLevel.Error);
            }
        }
    }
}
