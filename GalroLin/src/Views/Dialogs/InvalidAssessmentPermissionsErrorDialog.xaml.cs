using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using GalroLin.Sims;
using Humanizer;
using SIMS.Entities;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for InvalidAssessmentPermissionsErrorDialog.xaml
    /// </summary>
    public partial class InvalidAssessmentPermissionsErrorDialog : BaseDialog
    {
        /// <summary>
        /// Stays null unless Try again finds an active group in both lists, so closing the dialog
        /// any other way leaves GetResult returning null.
        /// </summary>
        private bool? _dialogResult;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public InvalidAssessmentPermissionsErrorDialog(List<PermissionGroup> assessmentPermissionGroups, List<PermissionGroup> requiredPermissionGroups)
        {
            InitializeComponent();

            Log.Event("Initialized");

            TxblSimsUsername.Text = Cache.CurrentUser.ShortName;
            LsbAssessmentPermissionGroups.ItemsSource = assessmentPermissionGroups;
            LsbRequiredPermissionGroups.ItemsSource = requiredPermissionGroups;
            OvcLoading.HideLoading();
        }

        #region Buttons

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");
            new RaiseTicketDialog(SharedEnums.FeedbackType.Error, true).ShowModal();
        }

        /// <summary>
        /// Fetches both lists again and shows them. The check is the one the transition data page
        /// makes: at least one active group in each list.
        /// </summary>
        private async void BtnTryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button TryAgain is OnClick");
            OvcLoading.ShowLoading();

            await ThreadHelpers.Sleep();

            var requiredPermissionGroups = SimsPermissionHelper.GetRequiredPermissionGroups().ToList();
            var assessmentPermissionGroups = SimsPermissionHelper.GetAssessmentPermissionGroups();
            LsbRequiredPermissionGroups.ItemsSource = requiredPermissionGroups;
            LsbAssessmentPermissionGroups.ItemsSource = assessmentPermissionGroups;

            if (!requiredPermissionGroups.Any(p => p.IsActive) || !assessmentPermissionGroups.Any(p => p.IsActive))
            {
                SnbInvalidPermissions.ShowMessage("Please enable the necessary permission groups for the current SIMS user in order to continue",
                    SharedEnums.MessageType.Warning, duration: 5.Seconds());

                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();

                return;
            }

            SnbInvalidPermissions.ShowMessage("Valid permission groups", SharedEnums.MessageType.Success);

            await ThreadHelpers.Sleep(2.Seconds());
            _dialogResult = true;
            Close();
            OvcLoading.HideLoading();
        }

        #endregion
    }
}
