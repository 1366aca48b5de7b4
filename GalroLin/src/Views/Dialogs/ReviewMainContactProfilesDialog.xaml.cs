using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ReviewMainContactProfilesDialog.xaml
    /// </summary>
    public partial class ReviewMainContactProfilesDialog : BaseDialog
    {
        public ReviewMainContactProfilesViewModel ReviewMainContactProfilesViewModel;

        private readonly ObservableCollection<SimsMatchingPerson> _mainProfileContacts;
        private bool _isDataLoaded;
        private bool? _dialogResult;

        /// <summary>
        /// True only when Confirm was clicked with a main profile chosen for every listed contact.
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        public ReviewMainContactProfilesDialog(ObservableCollection<SimsMatchingPerson> mainProfileContacts)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _mainProfileContacts = mainProfileContacts;
        }

        /// <summary>
        /// The view model fetches the contacts' photos from SIMS, so it is built off the UI thread.
        /// </summary>
        private async void ReviewMainContactProfilesDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded) return;
            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            await Task.Run(() => ReviewMainContactProfilesViewModel = new ReviewMainContactProfilesViewModel(_mainProfileContacts));
            DataContext = ReviewMainContactProfilesViewModel;

            _isDataLoaded = true;
            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();
        }

        private void ReviewMainContactProfilesDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            SnackbarHelpers.Untrack(SnbReviewMainContactProfiles);
        }

        /// <summary>
        /// The row's contact comes from the button's DataContext; the profile dialog marks it as
        /// selected when its choice is confirmed.
        /// </summary>
        private void BtnSelectMainProfile_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button SelectMainProfile is OnClick");

            if ((sender as FrameworkElement)?.DataContext is not SimsMatchingPerson contact)
            {
                return;
            }

            new SelectMainContactProfileDialog(contact).ShowModal();
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            if (ReviewMainContactProfilesViewModel?.UnselectedContacts?.Any(c => !c.IsMainProfileSelected) ?? false)
            {
                SnbReviewMainContactProfiles.ShowMessage("Please select a main Admissions+ profile for every SIMS contact to continue", SharedEnums.MessageType.Warning);
                return;
            }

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
