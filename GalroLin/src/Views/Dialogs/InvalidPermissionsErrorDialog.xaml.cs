/*
 * Shows the current SIMS user's short name and a list of permission groups. It lets the user
 * either raise an error ticket or re-check the required groups. Try Again fetches the required
 * groups again and displays them. It closes the dialog with a true result only when every group is
 * active; otherwise it warns and stays open. Callers read the outcome through GetResult after the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using SIMS.Entities;
using System.Windows.Media;
using GalroLin.Sims;
using Humanizer;
using Brushes = System.Windows.Media.Brushes;
using SnackbarMessageQueue = MaterialDesignThemes.Wpf.SnackbarMessageQueue;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for InvalidPermissionsErrorDialog.xaml
    /// </summary>
    public partial class InvalidPermissionsErrorDialog : BaseDialog
    {
        /// <summary>
        /// Stays null unless Try Again finds every group active, so closing the dialog any other
        /// way leaves GetResult returning null.
        /// </summary>
        private bool? _dialogResult;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        public InvalidPermissionsErrorDialog(List<PermissionGroup> permissionGroups)
        {
            InitializeComponent();

            Log.Event("Initialized");

            TxblSimsUsername.Text = Cache.CurrentUser.ShortName;
            LsbPermissionGroups.ItemsSource = permissionGroups;
            OvcLoading.HideLoading();
        }

        #region Buttons

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");
            new RaiseTicketDialog(SharedEnums.FeedbackType.Error, true).ShowModal();
        }

        private async void BtnTryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button TryAgain is OnClick");
            OvcLoading.ShowLoading();

            await ThreadHelpers.Sleep();

            // The new list replaces the displayed one even when the check fails, so the user sees
            // which groups are still inactive.
            var defaultSimsPermissionGroups = SimsPermissionHelper.GetRequiredPermissionGroups();
            LsbPermissionGroups.ItemsSource = defaultSimsPermissionGroups;

            // If missing any permissions, stay here and hide the loading overlay
            if (defaultSimsPermissionGroups.Any(p => !p.IsActive))
            {
                SnbInvalidPermissions.ShowMessage("Please enable all necessary permission groups for the current SIMS user in order to continue",
                    SharedEnums.MessageType.Warning, duration: 5.Seconds());

                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();

                return;
            }

            SnbInvalidPermissions.ShowMessage("Valid permission groups", SharedEnums.MessageType.Success);

            // The pause keeps the success message visible before the dialog closes.
            await ThreadHelpers.Sleep(2.Seconds());
            // Set before Close so GetResult already returns true once the dialog has closed.
            _dialogResult = true;
            Close();
            OvcLoading.HideLoading();
        }
        #endregion
    } 
}
