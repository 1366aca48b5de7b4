/*
 * Lets the user decide, for each potential mismatch between a local parent contact and an external
 * person record, whether the two are the same person or should be unlinked. The constructor copies
 * the incoming records and shows an estimated review time. On Loaded, a one-second background
 * DispatcherTimer fires once, stops itself and calls LoadData, which builds the view model off the
 * UI thread, binds it and hides the loading overlay. Each radio choice marks its record confirmed
 * and refreshes the progress display. Confirm collects the unlinked parents, asks the view model
 * to reset them, and closes with a true result on success; callers read GetResult and
 * UnlinkedContacts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Humanizer.Localisation;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Dialogs
{
    public partial class ReviewPotentialMismatchContactsDialog : BaseDialog
    {
        /// <summary>
        /// Seconds allowed per record. It is multiplied by the total count for the up-front
        /// estimate and by the unconfirmed count for the remaining time, so 4 records give 60
        /// seconds, shown as "1 minute".
        /// </summary>
        private const int CONTACTS_MISMATCHING_ESTIMATED_TIME = 15; //In seconds

        /// <summary>
        /// Stays null until LoadData assigns it after the timer tick, so handlers that read it
        /// assume loading has finished.
        /// </summary>
        public ReviewPotentialMismatchContactsViewModel ReviewPotentialMismatchContactsViewModel;
        /// <summary>
        /// Set only by Confirm, to the parents whose option is Unlink; it stays null if the dialog
        /// closes any other way.
        /// </summary>
        public List<Models.App.Parent> UnlinkedContacts;
        private readonly List<SimsMatchingPerson> _mismatchingContacts;
        private readonly List<SimsMatchingPerson> _simsApplications;
        /// <summary>
        /// Null until Confirm runs; false when Confirm found an unconfirmed record, true once the
        /// dialog closes after a successful confirm.
        /// </summary>
        private bool? _dialogResult;
        /// <summary>
        /// Checked in the Loaded handler so that a later Loaded event does not show the overlay and
        /// start a second timer once data is in place.
        /// </summary>
        private bool _isDataLoaded;

        private DispatcherTimer _loadingTimer;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Runs from the timer tick on the UI thread; the view model is constructed inside
        /// Task.Run, and the code after the await sets DataContext back on the dispatcher thread.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            await Task.Run(() => ReviewPotentialMismatchContactsViewModel = new ReviewPotentialMismatchContactsViewModel(_mismatchingContacts));

            DataContext = ReviewPotentialMismatchContactsViewModel;

            UpdateProgress();

            await ThreadHelpers.Sleep();

            var scrollViewer = LsbMismatchContacts?.FindChildByType<ScrollViewer>();
            // A missing list or scroll viewer yields false here.
            var notHasVerticalScrollbar = scrollViewer?.ComputedVerticalScrollBarVisibility.ToBoolean() == true;

            // When the conversion above returns true, the header and the bottom separator both get
            // a 17-unit right margin; otherwise they get none.
            BdrMismatchContactsHeader.Margin = new Thickness(0, 0, notHasVerticalScrollbar ? 17 : 0, 0);
            BdrBottomSeparator.Margin = new Thickness(0, 0, notHasVerticalScrollbar ? 17 : 0, 0);

            GrdOverlay.Hide(false);

            await ThreadHelpers.Sleep();

            OvcLoading.HideLoading();

            _isDataLoaded = true;
            Log.Event("Loaded data");
        }

        /// <summary>
        /// Recomputes every figure from the view model's records. For example, 3 confirmed out of 8
        /// shows " 3/8" and "37.50%", sets the bar to 37.5, and estimates 5 × 15 = 75 seconds,
        /// which Humanize renders with at most two units between weeks and seconds. With an empty
        /// list, totalReviewed equals total, so the bar turns green and the text reads Completed.
        /// </summary>
        private void UpdateProgress()
        {
            var totalReviewed = ReviewPotentialMismatchContactsViewModel.MismatchingContacts.Count(s => s.IsConfirmed);
            var totalRemaining = ReviewPotentialMismatchContactsViewModel.MismatchingContacts.Count(s => !s.IsConfirmed);
            var total = ReviewPotentialMismatchContactsViewModel.MismatchingContacts.Count;

            TxblCurrentProgress.Text = $" {totalReviewed}/{total}";
            TxblCurrentPercentage.Text = $"{totalReviewed * 1f / total * 100:N2}%";
            PgbPercentage.Value = totalReviewed * 1f / total * 100;
            // Green only when every record is confirmed; otherwise the accent colour is used.
            PgbPercentage.Foreground = totalReviewed == total ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_ACCENT;

            var remainingEstimatedTime = (CONTACTS_MISMATCHING_ESTIMATED_TIME * totalRemaining).Seconds();
            TxblEstimatedTime.Text = totalReviewed == total ? "Completed" : "About " + remainingEstimatedTime.Humanize(2, null, TimeUnit.Week, TimeUnit.Second) + " remaining";
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // Background priority makes the tick wait behind higher-priority dispatcher work, such
            // as showing the loading overlay started in OnLoaded.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };
            _loadingTimer.Tick += LoadingTimer_OnTick;

            _loadingTimer.Start();
        }

        /// <summary>
        /// Writes to the log only when called with false, which happens in the constructor. Calls
        /// from Confirm pass true and return at once. Each record logs a separator, a 1-based
        /// index, both people and the choice, and any option other than Unlink is logged as the
        /// same person.
        /// </summary>
        private void LogEssentialData(bool isConfirmed)
        {
            if (isConfirmed)
                return;

            var index = 1;

            Log.Event("Essential data:");

            foreach (var contact in _mismatchingContacts)
            {
                Log.Event(new string('-', 50));

                Log.Event($"Record: {index++}");
                Log.Event($"A+ contact: {contact.GalroLinParent}");
                Log.Event("SIMS person: " + contact.ToPersonInfo());

                var selection = contact.ContactsMatchingOption == ContactsMatchingOptions.Unlink;
                Log.Event("Selection: " + (selection ? "Unlinked" : "Marked as the same person"));
            }

            Log.Event(new string('-', 50));
        }

        public ReviewPotentialMismatchContactsDialog(ObservableCollection<SimsMatchingPerson> mismatchingContacts, List<SimsMatchingPerson> simsApplications)
        {
            InitializeComponent();

            Log.Event("Initialized");

            // Gives the dialog its own list, built by ToList and passed through Clone, instead of
            // the caller's ObservableCollection.
            _mismatchingContacts = mismatchingContacts.ToList().Clone();
            LogEssentialData(false);

            // Uses the full record count, because nothing has been confirmed yet.
            var estimatedWaitTime = (CONTACTS_MISMATCHING_ESTIMATED_TIME * _mismatchingContacts.Count).Seconds();
            TxblCheckDuration.Text = estimatedWaitTime.Humanize(2, null, TimeUnit.Week, TimeUnit.Second) ?? "";
            _simsApplications = simsApplications;
        }

        private void ReviewPotentialMismatchContactsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
                return;

            Log.Event("Loaded");

            OvcLoading.ShowLoading();
            InitTimers();
        }

        private void ReviewPotentialMismatchContactsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Stops SnackbarHelpers tracking the snackbar when the dialog leaves the visual tree.
            SnackbarHelpers.Untrack(SnbContactsMismatching);
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");

            new RaiseTicketDialog(SharedEnums.FeedbackType.ThirdPartyFeedback, true).ShowModal();
        }

        private async void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            // The first unconfirmed record blocks Confirm; the list scrolls to it so the user can
            // see which record still needs a choice.
            var contactNotConfirmed = ReviewPotentialMismatchContactsViewModel.MismatchingContacts.FirstOrDefault(s => s.IsConfirmed == false);
            if (contactNotConfirmed != null)
            {
                SnbContactsMismatching.ShowMessage("Please update all records to continue");

                LsbMismatchContacts.ScrollIntoView(contactNotConfirmed);

                _dialogResult = false;

                return;
            }

            OvcLoading.ShowLoading();

            await ThreadHelpers.Sleep();

            var result = false;

            UnlinkedContacts = ReviewPotentialMismatchContactsViewModel.MismatchingContacts.Where(s => s.ContactsMatchingOption == ContactsMatchingOptions.Unlink)
                                                                       .Select(s => s.GalroLinParent)
                                                                       .ToList()
                                                                       .Clone();

            // When nothing was unlinked, there is nothing to reset, so the dialog closes with true
            // without calling the view model.
            if (UnlinkedContacts.IsEmpty())
            {
                LogEssentialData(true);

                _dialogResult = true;

                OvcLoading.HideLoading();

                Close();

                return;
            }

            // The lambda writes result from the worker thread; it is read only after the await
            // completes.
            await Task.Run(() => result = ReviewPotentialMismatchContactsViewModel.ResetUnlinkedContactInfo(UnlinkedContacts));

            await ThreadHelpers.Sleep();
            OvcLoading.HideLoading();

            if (result)
            {
                LogEssentialData(true);

                _dialogResult = true;

                Close();
            }
            else
                SnbContactsMismatching.ShowMessage("An issue occurred while attempting to unlink these profiles. Please try again");
        }

        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping and clearing the timer makes it fire only once. If this throws,
                // InitTimers starts a fresh timer, and LoadData still runs after the try block in
                // either case.
                _loadingTimer.Stop();
                _loadingTimer = null;
            }
            catch (Exception exception)
            {
                Log.Event("Loading timer crashed. Try to initialize again", exception);

                InitTimers();
            }

            LoadData();
        }

        private void RbtnSamePerson_OnChecked(object sender, RoutedEventArgs e)
        {
            // Each radio button's DataContext is the record of its list item; other senders are
            // ignored.
            if (sender is not RadioButton { DataContext: SimsMatchingPerson mismatchingContact })
                return;

            // The same-person choice is stored as BestMatch, which LogEssentialData and Confirm
            // treat as "not Unlink".
            mismatchingContact.ContactsMatchingOption = ContactsMatchingOptions.BestMatch;
            mismatchingContact.IsConfirmed = true;

            UpdateProgress();
        }

        private void RbtnUnlink_OnChecked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton { DataContext: SimsMatchingPerson mismatchingContact })
                return;

            mismatchingContact.ContactsMatchingOption = ContactsMatchingOptions.Unlink;
            mismatchingContact.IsConfirmed = true;

            UpdateProgress();
        }

        private void TxblSimsContactFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A sender that is not a FrameworkElement has its click marked handled; otherwise the
            // event is left unhandled and keeps routing.
            if (sender is not FrameworkElement ctrl)
            {
                e.Handled = true;
                return;
            }

            if (ctrl.DataContext is not SimsMatchingPerson mismatchingContact)
                return;

            new ViewSimsContactDetailsDialog(mismatchingContact.SimsPersonId).ShowModal();
        }

        private void TxblGalroLinContactFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement ctrl)
            {
                e.Handled = true;
                return;
            }

            if (ctrl.DataContext is not SimsMatchingPerson mismatchingContact)
                return;

            // Without a linked parent id there is no page to open, so the click does nothing.
            if (mismatchingContact.GalroLinParent?.GalroLinId is null)
                return;

            try
            {
                // The address is the session's school API base URL plus "parents/{id}"; a failure
                // to launch the shell is logged and not shown to the user.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + $"parents/{mismatchingContact.GalroLinParent?.GalroLinId}");
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view contact {mismatchingContact.FullName} on Admissions+", exception);
            }
        }

        private void TxblGalroLinStudentFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement ctrl)
            {
                e.Handled = true;
                return;
            }

            if (ctrl.DataContext is not SimsMatchingPerson mismatchingContact)
                return;

            // Same pattern as the parent link, keyed on the student id and the "students/" path.
            if (mismatchingContact.GalroLinParent?.GalroLinStudentId is null)
                return;

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + $"students/{mismatchingContact.GalroLinParent?.GalroLinStudentId}");
            }
            catch (Exception exception)
            {
                Log.Event($"Cannot view student {mismatchingContact.FullName} on Admissions+", exception);
            }
        }

        private void TxblSimsApplicantFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement ctrl)
            {
                e.Handled = true;
                return;
            }

            // Applicant rows bind to SimsRelatedPerson rather than SimsMatchingPerson.
            if (ctrl.DataContext is not SimsRelatedPerson applicant)
                return;

            // Internal students open the student details dialog, which also receives the
            // application list passed to the constructor; other applicants open application
            // details by ApplicationId.
            if (applicant.IsInternalStudent)
                new ViewSimsStudentDetailsDialog(applicant.PersonId, _simsApplications).ShowModal();
            else
                new ViewSimsApplicationDetailsDialog(applicant.ApplicationId).ShowModal();
        }
    }
}
