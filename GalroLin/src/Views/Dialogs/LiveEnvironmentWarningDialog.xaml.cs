using System.Windows;
using Common;
using Common.Controls;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for LiveEnvironmentWarningDialog.xaml
    /// </summary>
    public partial class LiveEnvironmentWarningDialog : BaseDialog
    {
        /// <summary>
        /// isSchoolInStaging is true when the signed-in user is staff, who should work on a testing
        /// school, and the school is live; false when a school user has signed in to a testing
        /// school, which signs them out after this dialog.
        /// </summary>
        public LiveEnvironmentWarningDialog(bool isSchoolInStaging)
        {
            InitializeComponent();
            Log.Event("Initialized");

            if (isSchoolInStaging)
            {
                TxblHeader.Text = "You are signed in to a live school";
                TxblMessage.Text = "This school is not a testing school. Everything you import or export changes the school's real SIMS and Admissions+ data.";
            }
            else
            {
                TxblHeader.Text = "This is a testing school";
                TxblMessage.Text = "This school is only for testing and cannot be used with your account. You will be signed out.";
            }
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            Close();
        }
    }
}
