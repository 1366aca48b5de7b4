/*
 * Shows court order differences for review, with header columns switched on or off by the two
 * criteria flags from the caller. Loading is deferred: the Loaded handler shows a loading
 * indicator and starts a one-second background timer, and the timer's first tick runs LoadData to
 * bind the list. Clicks on a row's grid flip the email or login flag on that row's contact. These
 * changes go straight onto the view model's objects, so the dialog returns nothing on confirm.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.ViewModels;
using Common.Controls;
using Common.Extensions;
using static Common.Log;
using static Common.Shared.SharedEnums;
using Humanizer;
using System;
using SIMS.Entities.InTouch;
using GalroLin.Models.App;

namespace GalroLin.Views.Dialogs
{
    public partial class ReviewCourtOrderContactDialog : BaseDialog
    {
        /// <summary>
        /// Provides CourtOrderDifferences. The dialog mutates the contacts in it directly rather
        /// than working on copies.
        /// </summary>
        private readonly ExportApplicationsViewModel _exportApplicationsViewModel;
        private readonly bool _hasAppliedReceiveParentalEmailCriteria;
        private readonly bool _hasAppliedHasParentalLoginCriteria;

        /// <summary>
        /// Exists only between the Loaded event and the first tick, which stops the timer and
        /// clears this field.
        /// </summary>
        private DispatcherTimer _loadingTimer;
        /// <summary>
        /// Set at the end of LoadData so that a later Loaded event does not show the loading
        /// indicator and load again.
        /// </summary>
        private bool _isDataLoaded;

        private void LoadData()
        {
            Event("Loading data");

            if (_hasAppliedReceiveParentalEmailCriteria)
            {
                GrdHeaderCorrespondence.Show();
                // The InTouch column appears only when the email criterion is applied and
                // Cache.IsLicensed is true.
                GrdHeaderInTouchCommunication.Visibility = Cache.IsLicensed.ToVisibility();
                GrdHeaderDisableParentalEmails.Show();
            }
            else
            {
                GrdHeaderCorrespondence.Hide();
                GrdHeaderInTouchCommunication.Hide();
                GrdHeaderDisableParentalEmails.Hide();
            }

            GrdHeaderDisableParentalLogin.Visibility = _hasAppliedHasParentalLoginCriteria.ToVisibility();

            // Updates the contact list to show the default display to start with all contact to receive parental emails
            if (_hasAppliedReceiveParentalEmailCriteria)
            {
                // Every contact of every difference starts on the receive-parental-email list.
                // When the criterion is not applied, the existing flags are left untouched.
                foreach (var diff in _exportApplicationsViewModel.CourtOrderDifferences)
                {
                    foreach (var contact in diff.AllContacts)
                    {
                        contact.IsReceiveParentalEmailList = true;
                    }
                }
            }

            // Bound after the flags are set, so the list first renders with the defaults.
            LsbCourtOrderContacts.ItemsSource = _exportApplicationsViewModel.CourtOrderDifferences;
            

            // The overlay and loading indicator are removed only once the list has its items.
            BdrOverlay.Hide();

            OvcLoading.HideLoading();

            _isDataLoaded = true;

            Event("Loaded data");
        }

        private void InitTimers()
        {
            Event("Initializing timers");

            // With Background priority and a one-second interval, the tick runs after
            // higher-priority UI work. This lets the loading indicator render before LoadData does
            // its work on the UI thread.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Reads ItemsSource, which stays null until LoadData assigns it, so call this only after
        /// loading.
        /// </summary>
        public ObservableCollection<CriteriaContact> GetCourtOrderContacts()
        {
            return LsbCourtOrderContacts.ItemsSource.Cast<CriteriaContact>().ToObservableCollection();
        }

        /// <summary>
        /// Only stores the arguments. The UI work waits for the Loaded event.
        /// </summary>
        public ReviewCourtOrderContactDialog(ExportApplicationsViewModel exportApplicationsViewModel, bool hasAppliedReceiveParentalEmailCriteria, bool hasAppliedHasParentalLoginCriteria)
        {
            InitializeComponent();
            Event("Initialized");

            _exportApplicationsViewModel = exportApplicationsViewModel;
            _hasAppliedReceiveParentalEmailCriteria = hasAppliedReceiveParentalEmailCriteria;
            _hasAppliedHasParentalLoginCriteria = hasAppliedHasParentalLoginCriteria;
        }

        private void ReviewCourtOrderContactDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
          if (_isDataLoaded) { return; }

          Event("Loaded");

          OvcLoading.ShowLoading();

          InitTimers();
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
          Event("Button Confirm is OnClick");
          // Nothing is copied back here, because the toggles have already changed the view model's
          // contacts.
          Close();
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
          try
          {
              // Stopping the timer on the first tick makes it fire once. Clearing the field lets
              // InitTimers create a fresh timer.
              _loadingTimer.Stop();
              _loadingTimer = null;
          }
          catch (Exception ex)
          {
              // A new timer is started when stopping throws. LoadData below still runs in both
              // cases.
              Event("Loading timer crashed. Try to initialize again", ex, LogLevel.Debug);
              InitTimers();
          }

          LoadData();
        }

        private void GrdDisableParentalEmails_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Event("Grid DisableParentalEmails is OnPreviewMouseLeftButtonDown");

            // Clicks whose source is not a FrameworkElement bound to a CriteriaContact are marked
            // handled, so they go no further.
            if (!(e.OriginalSource is FrameworkElement border))
            {
                e.Handled = true;
                return;
            }

            if (!(border.DataContext is CriteriaContact criteriaContact))
            {
                e.Handled = true;
                return;
            }

            // The event is left unhandled here, so the click still reaches the child elements.
            criteriaContact.CanReceiveParentalEmail = !criteriaContact.CanReceiveParentalEmail;
        }

        private void GrdDisableParentalLogin_OnPreviewMouseWheel(object sender, MouseButtonEventArgs e)
        {
            Event("Grid DisableParentalLogin is OnPreviewMouseLeftButtonDown");

            if (!(e.OriginalSource is FrameworkElement border))
            {
                e.Handled = true;
                return;
            }

            if (!(border.DataContext is CriteriaContact criteriaContact))
            {
                e.Handled = true;
                return;
            }

            // Uses the same filtering as the email handler, but flips HasParentalLogin.
            criteriaContact.HasParentalLogin = !criteriaContact.HasParentalLogin;
        }
    }
}
