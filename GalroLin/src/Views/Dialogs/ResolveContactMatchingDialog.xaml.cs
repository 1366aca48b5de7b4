using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using Humanizer.Localisation;
using MaterialDesignThemes.Wpf;

namespace GalroLin.Views.Dialogs
{
    public partial class ResolveContactMatchingDialog
    {
        #region Public Members

        /// <summary>
        /// Created on a worker thread by LoadData, and rebuilt by the retry path in
        /// BtnConfirm_OnClick. It is null until the first timer tick has run. Its ErrorMessage
        /// drives CheckError, and its CheckLinkedContacts, UpdateSimsContactData and
        /// UpdateMatchingOptionData calls do the matching work for the entry being shown.
        /// </summary>
        public ContactMatchingViewModel ContactMatchingViewModel;

        /// <summary>
        /// The caller's collection, held by reference, so IsConfirmed, ContactsMatchingOption and
        /// PreviousSelectedPerson changes made here are visible to the owner after the dialog
        /// closes. Its order sets the Previous/Next order, and its counts feed the progress text
        /// and bar.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> AllMatchingContacts
        {
            get;
            set;
        }

        /// <summary>
        /// The entry on screen. After any navigation it equals
        /// AllMatchingContacts[_currentMatchingIndex]. On first load the index is found from this
        /// instance instead.
        /// </summary>
        public SimsMatchingPerson CurrentMatchingContact
        {
            get;
            set;
        }

        #endregion Public Members

        #region Private Members

        /// <summary>
        /// The candidate pool handed to SelectSimsContactDialog whenever a manual match is chosen
        /// or changed.
        /// </summary>
        private readonly List<SimsMatchingPerson> _allSimsPeople;

        /// <summary>
        /// The option last applied by UpdateMatchingSelection. UpdateMatchingStyle ignores hover
        /// events for this option, so the pointer moving over or off the selected card never
        /// replaces its selected colours with the hover or gray ones.
        /// </summary>
        private Enums.ContactsMatchingOptions _selectedContactsMatchingOption;

        /// <summary>
        /// Position of CurrentMatchingContact in AllMatchingContacts. It is -1 when the entry
        /// passed in is not in the list, and LoadMatchingData then draws nothing. It decides
        /// whether Previous is enabled, whether the button reads CONFIRM or CONFIRM &amp; NEXT, and
        /// when a confirm closes the dialog.
        /// </summary>
        private int _currentMatchingIndex;

        /// <summary>
        /// Set at the end of LoadData. A later Loaded event then returns early instead of showing
        /// the loading overlay and starting a second timer.
        /// </summary>
        private bool _isDataLoaded;

        /// <summary>
        /// When true, LoadData shows a snackbar prompt once the first entry has been drawn.
        /// </summary>
        private readonly bool _needShowMessage;

        #region Timers

        /// <summary>
        /// One-shot: LoadingTimer_OnTick stops and clears it on its first tick.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        #endregion Timers

        #region Data Loading

        /// <summary>
        /// Runs once, from the timer tick. The view model is constructed inside Task.Run, off the
        /// UI thread, and the await resumes on the dispatcher before any control is touched. The
        /// entry is then drawn, the error state is checked, and the overlays are removed only after
        /// content and error state are both in place. It is async void, so the caller does not wait
        /// for it.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            await Task.Run(() => ContactMatchingViewModel = new ContactMatchingViewModel(CurrentMatchingContact));

            // IndexOf finds the starting entry in the shared list. A result of -1 makes
            // LoadMatchingData return without drawing, and later navigation then starts from index
            // 0.
            _currentMatchingIndex = AllMatchingContacts.IndexOf(CurrentMatchingContact);

            // LoadMatchingData checks errors itself and may auto-select the best match before the
            // Confirm check below reads ContactsMatchingOption.
            LoadMatchingData();

            // Confirm starts enabled only when the entry already has a real choice; None and
            // Unlink do not count. The view model's result is read after LoadMatchingData, so an
            // auto-selected best match also enables it.
            if ((CurrentMatchingContact.ContactsMatchingOption != Enums.ContactsMatchingOptions.None) &
                (CurrentMatchingContact.ContactsMatchingOption != Enums.ContactsMatchingOptions.Unlink))
            {
                BtnConfirm.Enable();
            }

            await ThreadHelpers.Sleep();

            // Called again after the pause, with the result ignored. An error message from view
            // model construction leaves the error overlay and the TRY AGAIN button visible once
            // the loading overlays go.
            CheckError();

            GrdOverlay.Hide();

            OvcLoading.HideLoading();

            _isDataLoaded = true;

            if (_needShowMessage)
            {
                SnbContactsMatching.ShowMessage("Please resolve this potential match to continue");
            }

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true when the view model reports an error. In that case it shows the error
        /// overlay and restyles Confirm as a TRY AGAIN button with a reload icon.
        /// BtnConfirm_OnClick tests GrdErrorOverlay.IsVisible to route the next click into
        /// rebuilding the view model, so the overlay's visibility is the state that links the two.
        /// Without an error it hides the overlay, shows the progress row and resets Confirm to the
        /// unconfirmed look.
        /// </summary>
        private bool CheckError()
        {
            if (!ContactMatchingViewModel.ErrorMessage.IsNullOrEmpty())
            {
                #region Display error message

                GrdErrorOverlay.Show();

                // Progress is shown in the error state only when every entry is already confirmed.
                // All() is true for an empty list, so an empty list also shows it.
                GrdProgressWrapper.Visibility = AllMatchingContacts.All(c => c.IsConfirmed)
                    .ToVisibility(false);

                PgbPercentage.Visibility = AllMatchingContacts.All(c => c.IsConfirmed)
                    .ToVisibility(false);

                TxblErrorMessage.Text = ContactMatchingViewModel.ErrorMessage;

                // The icon size and colours here mirror the unconfirmed branch of
                // UpdateConfirmButton; only the icon kind and the label differ.
                IcoConfirm.Kind = PackIconKind.Reload;

                IcoConfirm.Width = 19;
                IcoConfirm.Height = 19;

                BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoConfirm.Foreground = SharedConstants.COLOR_WHITE;

                TxblConfirm.Foreground = SharedConstants.COLOR_WHITE;
                TxblConfirm.Text = "TRY AGAIN";

                #endregion

                return true;
            }

            #region Hide error message

            GrdErrorOverlay.Hide();

            GrdProgressWrapper.Show();
            PgbPercentage.Show();

            // Also rewrites the label to CONFIRM or CONFIRM & NEXT, which replaces TRY AGAIN once
            // the error clears.
            UpdateConfirmButton(false);

            #endregion

            return false;
        }

        #endregion Data Loading

        /// <summary>
        /// Draws the current entry in a fixed order. It first checks the index and the error state,
        /// then applies the selection (which may auto-pick the best match), then fills the source
        /// contact panel, the best, second and third candidate panels, and the manual panel, and
        /// finally updates progress and buttons. When it returns early, the panels keep whatever
        /// the previous entry put in them.
        /// </summary>
        private void LoadMatchingData()
        {
            // Guards against an entry that was not found in AllMatchingContacts.
            if (_currentMatchingIndex < 0)
            {
                return;
            }

            Log.Event(
                $"Load contact data '{CurrentMatchingContact.GalroLinParent.FullName}' " +
                $"with option {CurrentMatchingContact.ContactsMatchingOption}");

            #region Check Error

            // On error the candidate panels are not filled, because the view model could not
            // provide valid match data.
            if (CheckError())
            {
                return;
            }

            #endregion

            #region Update all matching options

            // isUpdated is false, so drawing an entry neither clears IsConfirmed nor logs a user
            // selection. A confirmed entry therefore stays confirmed when revisited.
            // Auto-selection replaces the stored option only when CanAutoSelectBestMatch accepts
            // it.
            UpdateMatchingSelection(
                CanAutoSelectBestMatch()
                    ? Enums.ContactsMatchingOptions.BestMatch
                    : CurrentMatchingContact.ContactsMatchingOption,
                false);

            #endregion

            #region Admissions+ Contact Data

            var galroLinParent = CurrentMatchingContact.GalroLinParent;
            // A null telephone list is treated as empty, so the join below yields an empty string
            // instead of failing.
            var telephones = galroLinParent.Telephones ?? new List<SimsTelephone>();

            // The title gets a trailing ". " only when it has text. For example, a title of "Dr"
            // gives the prefix "Dr. ", and a blank or null title gives no prefix at all.
            var contactTitle = !galroLinParent.Title.IsNotNullOrWhiteSpace()
                ? string.Empty
                : galroLinParent.Title + ". ";

            // Blank image URLs fall back to the bundled default avatar in the application's
            // resources.
            var imageUrl = galroLinParent.ImageUrl.IsNullOrWhiteSpace()
                ? "pack://application:,,,/Assets/Images/DefaultUser.png"
                : galroLinParent.ImageUrl;

            // RelativeOrAbsolute accepts both the pack URI above and a URL taken from the contact.
            ImgGalroLinContact.ImageSource = new BitmapImage(new Uri(imageUrl, UriKind.RelativeOrAbsolute));

            TxblGalroLinContactFullName.Text = contactTitle + galroLinParent.FullName;

            TxblGalroLinContactBirthday.Text = galroLinParent.Birthday.FormatDate();
            // The birthday line is shown only when a date exists, so an empty row does not take up
            // space.
            TxblGalroLinContactBirthday.Visibility = galroLinParent.Birthday.HasValue
                .ToVisibility(false);

            IcoGalroLinContactGender.UpdateGenderIcon(galroLinParent.Gender);

            TxblGalroLinProfile.Text = "NORMAL PROFILE";

            TxblGalroLinContactEmail.Text = galroLinParent.Email;

            // Each number is trimmed before Distinct, so " 0123 " and "0123" count as one. The
            // survivors are shown one per line.
            TxblGalroLinContactTelephone.Text = string.Join(Environment.NewLine,
                telephones
                    .Select(t => t.Number.Trim())
                    .Distinct());

            TxblGalroLinContactAddress.Text = galroLinParent.Address;

            TxblGalroLinLinkedApplicant.Text = galroLinParent.StudentFullName;

            // Wraps the relationship for display next to the linked student's name. A relationship
            // of "Mother" shows as "(Mother of)".
            TxblGalroLinLinkedApplicantRelationship.Text = $"({galroLinParent.Relationship} of)";

            // The not-found banner follows the parent's IsNotFound flag.
            BdrNotFoundContactMessage.Visibility = galroLinParent.IsNotFound
                .ToVisibility(false);

            #endregion

            #region Best match

            // A best match is required on this path: unlike the second and third candidates, it is
            // read without a null check.
            var bestMatchSimsPerson = CurrentMatchingContact.BestMatchSimsPerson;

            #region Best match Contact Data

            var bestMatchContactTitle = !bestMatchSimsPerson.Title.IsNotNullOrWhiteSpace()
                ? string.Empty
                : bestMatchSimsPerson.Title + ". ";

            // The score bar's width is the track's laid-out width multiplied by the percentage,
            // which is used as a fraction. A 200-pixel track and 0.75 give 150 pixels. ActualWidth
            // is 0 before the first layout pass, and the bar is then drawn with zero width.
            BdrBestMatchScoreForeground.Width = BdrBestMatchScoreBackground.ActualWidth *
                                                bestMatchSimsPerson.MatchingPercentage;
            BdrBestMatchScoreForeground.Background = bestMatchSimsPerson.MatchingColor;

            LsbBestMatchMatchedBy.ItemsSource = bestMatchSimsPerson.MatchedByData;
            LsbBestMatchMismatchedBy.ItemsSource = bestMatchSimsPerson.MismatchedByData;

            // The mismatch section is hidden when the candidate has no mismatch entries.
            GrdBestMatchMismatchedBy.Visibility = bestMatchSimsPerson.MismatchedByData.Any()
                .ToVisibility(false);

            TxblBestMatchFullName.Text = bestMatchContactTitle + bestMatchSimsPerson.FullName;

            TxblBestMatchBirthday.Text = bestMatchSimsPerson.Birthday.FormatDate();

            IcoBestMatchGender.UpdateGenderIcon(bestMatchSimsPerson.Gender);

            TxblBestMatchEmail.Text = bestMatchSimsPerson.Email;

            TxblBestMatchTelephone.Text = bestMatchSimsPerson.TelephoneNumbers;

            TxblBestMatchAddress.Text = bestMatchSimsPerson.Address;

            // At most three associated people are listed, one per line. The relationship list
            // below uses the same order and the same limit, so line n of each column describes the
            // same person.
            TxblBestMatchFullNames.Text = string.Join(Environment.NewLine,
                bestMatchSimsPerson.SimsAssociatedPeople.Select(p => p.FullName)
                    .Take(3)).Trim();

            TxblBestMatchRelationships.Text = string.Join(Environment.NewLine,
                bestMatchSimsPerson.SimsAssociatedPeople.Select(p => $"({p.Relationship} of)")
                    .Take(3)).Trim();

            #endregion

            #endregion

            #region Second potential match

            var secondPotentialMatchSimsPerson = CurrentMatchingContact.SecondPotentialSimsPerson;

            #region Second potential match Contact Data

            // The second candidate is optional. Its panel is shown and filled only when one
            // exists; otherwise the panel is hidden and its old text is left untouched.
            if (secondPotentialMatchSimsPerson != null)
            {
                GrdSecondPotentialMatch.Show();

                var secondPotentialMatchContactTitle = !secondPotentialMatchSimsPerson.Title.IsNotNullOrWhiteSpace()
                    ? string.Empty
                    : secondPotentialMatchSimsPerson.Title + ". ";

                // Same width rule as the best match bar: track width multiplied by the fraction.
                BdrSecondPotentialMatchScoreForeground.Width = BdrSecondPotentialMatchScoreBackground.ActualWidth *
                                                               secondPotentialMatchSimsPerson.MatchingPercentage;
                BdrSecondPotentialMatchScoreForeground.Background = secondPotentialMatchSimsPerson.MatchingColor;

                LsbSecondPotentialMatchMatchedBy.ItemsSource = secondPotentialMatchSimsPerson.MatchedByData;
                LsbSecondPotentialMatchMismatchedBy.ItemsSource = secondPotentialMatchSimsPerson.MismatchedByData;

                GrdSecondPotentialMatchMismatchedBy.Visibility = secondPotentialMatchSimsPerson.MismatchedByData.Any()
                    .ToVisibility(false);

                TxblSecondPotentialMatchFullName.Text = secondPotentialMatchContactTitle +
                                                        secondPotentialMatchSimsPerson.FullName;

                TxblSecondPotentialMatchBirthday.Text = secondPotentialMatchSimsPerson.Birthday.FormatDate();

                IcoSecondPotentialMatchGender.UpdateGenderIcon(secondPotentialMatchSimsPerson.Gender);

                TxblSecondPotentialMatchEmail.Text = secondPotentialMatchSimsPerson.Email;

                TxblSecondPotentialMatchTelephone.Text = secondPotentialMatchSimsPerson.TelephoneNumbers;

                TxblSecondPotentialMatchAddress.Text = secondPotentialMatchSimsPerson.Address;

                // Only the first three associated people are listed, and they pair up line by line
                // with the relationships below.
                TxblSecondPotentialMatchFullNames.Text = string.Join(Environment.NewLine,
                    secondPotentialMatchSimsPerson.SimsAssociatedPeople.Select(p => p.FullName)
                        .Take(3)).Trim();
                TxblSecondPotentialMatchRelationships.Text = string.Join(Environment.NewLine,
                    secondPotentialMatchSimsPerson.SimsAssociatedPeople.Select(p => $"({p.Relationship} of)")
                        .Take(3)).Trim();
            }
            else
            {
                GrdSecondPotentialMatch.Hide();
            }

            #endregion

            #endregion

            #region Third potential match

            var thirdPotentialMatchSimsPerson = CurrentMatchingContact.ThirdPotentialSimsPerson;

            #region Third potential match Contact Data

            // The third candidate follows the same optional rule as the second: the panel is shown
            // and filled only when one exists.
            if (thirdPotentialMatchSimsPerson != null)
            {
                GrdThirdPotentialMatch.Show();

                var thirdPotentialMatchContactTitle = !thirdPotentialMatchSimsPerson.Title.IsNotNullOrWhiteSpace()
                    ? string.Empty
                    : thirdPotentialMatchSimsPerson.Title + ". ";

                // The score bar is scaled from the track width in the same way as the other
                // candidates.
                BdrThirdPotentialMatchScoreForeground.Width = BdrThirdPotentialMatchScoreBackground.ActualWidth *
                                                              thirdPotentialMatchSimsPerson.MatchingPercentage;
                BdrThirdPotentialMatchScoreForeground.Background = thirdPotentialMatchSimsPerson.MatchingColor;

                LsbThirdPotentialMatchMatchedBy.ItemsSource = thirdPotentialMatchSimsPerson.MatchedByData;
                LsbThirdPotentialMatchMismatchedBy.ItemsSource = thirdPotentialMatchSimsPerson.MismatchedByData;

                GrdThirdPotentialMatchMismatchedBy.Visibility = thirdPotentialMatchSimsPerson.MismatchedByData.Any()
                    .ToVisibility(false);

                TxblThirdPotentialMatchFullName.Text = thirdPotentialMatchContactTitle +
                                                       thirdPotentialMatchSimsPerson.FullName;

                TxblThirdPotentialMatchBirthday.Text = thirdPotentialMatchSimsPerson.Birthday.FormatDate();

                IcoThirdPotentialMatchGender.UpdateGenderIcon(thirdPotentialMatchSimsPerson.Gender);

                TxblThirdPotentialMatchEmail.Text = thirdPotentialMatchSimsPerson.Email;

                TxblThirdPotentialMatchTelephone.Text = thirdPotentialMatchSimsPerson.TelephoneNumbers;

                TxblThirdPotentialMatchAddress.Text = thirdPotentialMatchSimsPerson.Address;

                TxblThirdPotentialMatchFullNames.Text = string.Join(Environment.NewLine,
                    thirdPotentialMatchSimsPerson.SimsAssociatedPeople.Select(p => p.FullName)
                        .Take(3)).Trim();

                TxblThirdPotentialMatchRelationships.Text = string.Join(Environment.NewLine,
                    thirdPotentialMatchSimsPerson.SimsAssociatedPeople.Select(p => $"({p.Relationship} of)")
                        .Take(3)).Trim();
            }
            else
            {
                GrdThirdPotentialMatch.Hide();
            }

            #endregion

            #endregion

            #region Manual match
            // The manual panel shows the chosen person, or reverts to its clickable placeholder
            // when none is set. This way a placeholder never shows data left over from another
            // entry.
            if (CurrentMatchingContact.ManualMatchSimsPerson != null)
            {
                LoadManualMatch(CurrentMatchingContact);
            }
            else
            {
                ResetManualMatch();
            }
            #endregion

            #region Progress bars

            // Counts are taken over the whole shared list, so entries confirmed in earlier visits
            // or before the dialog opened are included.
            var totalConfirmedMatchingIndex =
                AllMatchingContacts.Count(s => s.IsConfirmed);

            var totalUnconfirmedMatchingIndex =
                AllMatchingContacts.Count(s => !s.IsConfirmed);

            // An empty list uses 1 as the divisor to avoid dividing by zero. With no entries the
            // progress reads "0/1" and 0.00%.
            var totalMathingIndex = AllMatchingContacts.Count == 0 ? 1 : AllMatchingContacts.Count;

            TxblCurrentProgress.Text = $" {totalConfirmedMatchingIndex}/{totalMathingIndex}";
            // The 1f factor forces float division. Three confirmed out of eight gives 3/8 × 100 =
            // 37.50%.
            TxblCurrentPercentage.Text = $"{totalConfirmedMatchingIndex * 1f / totalMathingIndex * 100:N2}%";

            PgbPercentage.Value = totalConfirmedMatchingIndex * 1f / totalMathingIndex * 100;
            // The bar turns green only when every entry is confirmed.
            PgbPercentage.Foreground = totalConfirmedMatchingIndex == totalMathingIndex
                ? SharedConstants.COLOR_GREEN
                : SharedConstants.COLOR_ACCENT;

            // The estimate allows 15 seconds for each unconfirmed entry. Five remaining gives 75
            // seconds, which Humanize with precision 2 shows as about "1 minute, 15 seconds".
            var estimatedTime = (15 * totalUnconfirmedMatchingIndex).Seconds();
            TxblEstimatedTime.Text = totalConfirmedMatchingIndex == totalMathingIndex
                ? "Completed"
                : "About " + estimatedTime.Humanize(2, minUnit: TimeUnit.Second) + " remaining";

            // Previous is disabled on the first entry.
            BtnPrevious.IsEnabled = _currentMatchingIndex > 0;

            BtnConfirm.Enable();

            // The button takes the confirmed look (check icon) for an entry confirmed earlier, and
            // the chevron look otherwise.
            UpdateConfirmButton(CurrentMatchingContact.IsConfirmed);

            #endregion
        }

        /// <summary>
        /// Decides whether the best match may be chosen automatically. Every guard must pass: both
        /// people exist, nothing is chosen yet, both genders are in a valid format, and they are
        /// not an explicit female/male pair. After that, one of three evidence rules based on the
        /// best match's MatchedByData tags must hold.
        /// </summary>
        private bool CanAutoSelectBestMatch()
        {
            if ((CurrentMatchingContact.BestMatchSimsPerson == null) ||
                (CurrentMatchingContact.GalroLinParent == null))
            {
                return false;
            }

            // An existing choice, including one restored from an earlier confirm, is never
            // overwritten.
            if (CurrentMatchingContact.ContactsMatchingOption != Enums.ContactsMatchingOptions.None)
            {
                return false;
            }

            if (!CurrentMatchingContact.GalroLinParent.Gender.IsValidGenderFormat() ||
                !CurrentMatchingContact.BestMatchSimsPerson.Gender.IsValidGenderFormat())
            {
                return false;
            }

            // Only an explicit female/male pair in either direction blocks auto-selection. Values
            // are compared after ToLowerTrim, so " Male" matches "male". Any other valid
            // combination, such as two equal genders, passes.
            if ((CurrentMatchingContact.GalroLinParent.Gender.ToLowerTrim() == "female".ToLowerTrim() &&
                 CurrentMatchingContact.BestMatchSimsPerson.Gender.ToLowerTrim() == "male".ToLowerTrim()) ||
                (CurrentMatchingContact.GalroLinParent.Gender.ToLowerTrim() == "male".ToLowerTrim() &&
                 CurrentMatchingContact.BestMatchSimsPerson.Gender.ToLowerTrim() == "female".ToLowerTrim()))
            {
                return false;
            }

            // First rule: the exact same forename and surname plus the same telephone. The tags
            // are compared as literal text, so they must read exactly as the matching code that
            // fills MatchedByData produces them.
            if (CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Exact same forename and surname") &&
                CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Same telephone"))
            {
                return true;
            }

            // Second rule: the exact same full name plus the same date of birth and the same
            // postcode.
            if (CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Exact same forename and surname") &&
                CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Same Date of birth") &&
                CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Same Postcode"))
            {
                return true;
            }

            // Third rule: any one of four name-similarity tags, combined with the same telephone.
            if ((CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                     .Contains("Exact same forename and surname") ||
                 CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                     .Contains("Same nick name") ||
                 CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                     .Contains("Exact same surname and same first two characters in forename") ||
                 CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                     .Contains("Exact same forename and same first two characters in surname")) &&
                CurrentMatchingContact.BestMatchSimsPerson.MatchedByData
                    .Contains("Same telephone"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Undoes unconfirmed changes on the current entry and reverts it to its last confirmed
        /// choice, held in PreviousSelectedPerson. It runs when stepping back and when the dialog
        /// closes. A confirmed entry is left untouched. An entry that was never confirmed goes back
        /// to None and stays unconfirmed.
        /// </summary>
        private void RestoreMatchingData()
        {
            if (CurrentMatchingContact.IsConfirmed)
            {
                return;
            }

            // The option is read from the previously selected person's own ContactsMatchingOption,
            // not from the entry.
            CurrentMatchingContact.ContactsMatchingOption =
                CurrentMatchingContact.PreviousSelectedPerson?.ContactsMatchingOption ??
                Enums.ContactsMatchingOptions.None;

            // Any recorded previous selection, including the placeholder objects created for New
            // contact and Skip contact, marks the entry confirmed again.
            CurrentMatchingContact.IsConfirmed = CurrentMatchingContact.PreviousSelectedPerson != null;

            // The manual person is kept only when the restored option is ManualMatch, so a stale
            // manual pick cannot stay attached to another option.
            CurrentMatchingContact.ManualMatchSimsPerson = CurrentMatchingContact.ContactsMatchingOption !=
                                                           Enums.ContactsMatchingOptions.ManualMatch
                ? null
                : CurrentMatchingContact.PreviousSelectedPerson?.ManualMatchSimsPerson;
        }

        /// <summary>
        /// Switches Confirm between the confirmed look (24-pixel check icon in the accent colour)
        /// and the unconfirmed look (19-pixel chevron in white). It also refreshes the label.
        /// </summary>
        private void UpdateConfirmButton(bool isConfirmed)
        {
            if (isConfirmed)
            {
                BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;

                IcoConfirm.Kind = PackIconKind.CheckCircle;

                IcoConfirm.Width = 24;
                IcoConfirm.Height = 24;

                IcoConfirm.Foreground = SharedConstants.COLOR_ACCENT;

                TxblConfirm.Foreground = SharedConstants.COLOR_ACCENT;
            }
            else
            {
                IcoConfirm.Kind = PackIconKind.ChevronRight;

                IcoConfirm.Width = 19;
                IcoConfirm.Height = 19;

                BtnConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoConfirm.Foreground = SharedConstants.COLOR_WHITE;

                TxblConfirm.Foreground = SharedConstants.COLOR_WHITE;
            }

            // On the last entry the label drops "& NEXT". With five entries, index 4 gives 4 + 1
            // == 5, so the label reads "CONFIRM".
            TxblConfirm.Text = _currentMatchingIndex + 1 == AllMatchingContacts.Count
                ? "CONFIRM"
                : "CONFIRM & NEXT";
        }

        /// <summary>
        /// Hover highlight for one option card: the accent colour on enter and gray on leave. It
        /// changes only the card's border and icon colour, and any exception is logged instead of
        /// thrown back to the event handler.
        /// </summary>
        private void UpdateMatchingStyle(Enums.ContactsMatchingOptions contactsMatchingOption, bool isMouseOver)
        {
            try
            {
                // The selected option is skipped, so hovering never repaints the selected colours
                // set by UpdateMatchingSelection.
                if (contactsMatchingOption == _selectedContactsMatchingOption)
                {
                    return;
                }

                var bdrBackground = isMouseOver
                    ? SharedConstants.COLOR_ACCENT
                    : SharedConstants.COLOR_GRAY;

                var icoBackground = isMouseOver
                    ? SharedConstants.COLOR_ACCENT
                    : SharedConstants.COLOR_GRAY;

                Border bdrMatchingContact;
                PackIcon icoMatchingContact;

                switch (contactsMatchingOption)
                {
                    case Enums.ContactsMatchingOptions.BestMatch:
                        bdrMatchingContact = BdrBestMatch;
                        icoMatchingContact = IcoBestMatch;
                        break;

                    case Enums.ContactsMatchingOptions.SecondPotentialMatch:
                        bdrMatchingContact = BdrSecondPotentialMatch;
                        icoMatchingContact = IcoSecondPotentialMatch;
                        break;

                    case Enums.ContactsMatchingOptions.ThirdPotentialMatch:
                        bdrMatchingContact = BdrThirdPotentialMatch;
                        icoMatchingContact = IcoThirdPotentialMatch;
                        break;

                    case Enums.ContactsMatchingOptions.ManualMatch:
                        bdrMatchingContact = BdrManualMatch;
                        icoMatchingContact = IcoManualMatch;
                        break;

                    case Enums.ContactsMatchingOptions.NewContact:
                        bdrMatchingContact = BdrCreateNewContact;
                        icoMatchingContact = IcoCreateNewContact;
                        break;

                    case Enums.ContactsMatchingOptions.SkipContact:
                        bdrMatchingContact = BdrSkipContact;
                        icoMatchingContact = IcoSkipContact;
                        break;

                    // Options without a card, such as None, need no hover styling.
                    default:
                        return;
                }

                bdrMatchingContact.BorderBrush = bdrBackground;
                icoMatchingContact.Foreground = icoBackground;
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred", exception);
            }
        }

        /// <summary>
        /// Applies an option to the current entry and redraws every card. isUpdated is true for
        /// user clicks, which clears the entry's confirmation and logs the choice. LoadMatchingData
        /// passes false, which redraws without changing confirmation state. ManualMatch without a
        /// chosen person first opens the picker. Failures are logged, not rethrown.
        /// </summary>
        private void UpdateMatchingSelection(
            Enums.ContactsMatchingOptions selectedOption, bool isUpdated = true)
        {
            try
            {
                // Clicking the option that is already confirmed does nothing, so the entry stays
                // confirmed. Both operands of & are evaluated, but the result is the same as &&.
                if ((selectedOption == CurrentMatchingContact.ContactsMatchingOption &&
                     CurrentMatchingContact.IsConfirmed) & isUpdated)
                {
                    return;
                }

                // Choosing manual match with nobody picked yet must go through the picker first.
                if (selectedOption == Enums.ContactsMatchingOptions.ManualMatch &&
                    CurrentMatchingContact.ManualMatchSimsPerson == null)
                {
                    // Because of the guard this saved value is null, so cancelling the picker
                    // leaves the entry with no manual person and its option unchanged.
                    var currentManualMatchSimsPerson = CurrentMatchingContact.ManualMatchSimsPerson;

                    var dialog = new SelectSimsContactDialog(_allSimsPeople, CurrentMatchingContact);

                    dialog.ShowModal();

                    if (!dialog.GetResult().ToBoolean())
                    {
                        CurrentMatchingContact.ManualMatchSimsPerson = currentManualMatchSimsPerson;
                        return;
                    }

                    // The picker is given the entry itself, so the person is read from the dialog
                    // only when the entry still has none after it closes.
                    if (CurrentMatchingContact.ManualMatchSimsPerson == null)
                    {
                        CurrentMatchingContact.ManualMatchSimsPerson = dialog.GetSelectedManuallySimsContact();
                    }

                    LoadManualMatch(CurrentMatchingContact);
                }

                // Both the entry and the hover guard field are updated, so UpdateMatchingStyle
                // stops repainting the newly selected card.
                CurrentMatchingContact.ContactsMatchingOption = selectedOption;
                _selectedContactsMatchingOption = selectedOption;

                if (isUpdated)
                {
                    // Any change of choice must be confirmed again. This is what drops an entry
                    // out of the confirmed count below.
                    CurrentMatchingContact.IsConfirmed = false;

                    Log.Event(
                        $"Selected contact '{CurrentMatchingContact.GalroLinParent.FullName}' " +
                        $"with option {CurrentMatchingContact.ContactsMatchingOption}");
                }

                #region Update

                #region Connect lines

                // Every connecting line, card and icon is reset before one option is highlighted,
                // so exactly one card ever looks selected.
                GrdGalroLinConnectLineTop.Hide();
                GrdGalroLinConnectLineBottom.Hide();

                GrdBestMatchConnectLine.Hide();
                GrdSecondPotentialMatchConnectLine.Hide();
                GrdThirdPotentialMatchConnectLine.Hide();
                GrdManualMatchConnectLine.Hide();
                GrdNewContactConnectLine.Hide();
                GrdSkipContactConnectLine.Hide();

                #endregion

                #region Borders

                BdrGalroLinContact.Background = SharedConstants.COLOR_WHITE;

                BdrBestMatch.Background = SharedConstants.COLOR_WHITE;
                BdrSecondPotentialMatch.Background = SharedConstants.COLOR_WHITE;
                BdrThirdPotentialMatch.Background = SharedConstants.COLOR_WHITE;
                BdrManualMatch.Background = SharedConstants.COLOR_WHITE;
                BdrCreateNewContact.Background = SharedConstants.COLOR_WHITE;
                BdrSkipContact.Background = SharedConstants.COLOR_WHITE;

                BdrGalroLinContact.BorderBrush = SharedConstants.COLOR_GRAY;

                BdrBestMatch.BorderBrush = SharedConstants.COLOR_GRAY;
                BdrSecondPotentialMatch.BorderBrush = SharedConstants.COLOR_GRAY;
                BdrThirdPotentialMatch.BorderBrush = SharedConstants.COLOR_GRAY;
                BdrManualMatch.BorderBrush = SharedConstants.COLOR_GRAY;
                BdrCreateNewContact.BorderBrush = SharedConstants.COLOR_GRAY;
                BdrSkipContact.BorderBrush = SharedConstants.COLOR_GRAY;

                #endregion

                #region Icons

                IcoGalroLinContact.Kind = PackIconKind.RadioboxBlank;

                IcoBestMatch.Kind = PackIconKind.RadioboxBlank;
                IcoSecondPotentialMatch.Kind = PackIconKind.RadioboxBlank;
                IcoThirdPotentialMatch.Kind = PackIconKind.RadioboxBlank;
                IcoManualMatch.Kind = PackIconKind.RadioboxBlank;
                IcoCreateNewContact.Kind = PackIconKind.RadioboxBlank;
                IcoSkipContact.Kind = PackIconKind.RadioboxBlank;

                IcoGalroLinContact.Foreground = SharedConstants.COLOR_GRAY;

                IcoBestMatch.Foreground = SharedConstants.COLOR_GRAY;
                IcoSecondPotentialMatch.Foreground = SharedConstants.COLOR_GRAY;
                IcoThirdPotentialMatch.Foreground = SharedConstants.COLOR_GRAY;
                IcoManualMatch.Foreground = SharedConstants.COLOR_GRAY;
                IcoCreateNewContact.Foreground = SharedConstants.COLOR_GRAY;
                IcoSkipContact.Foreground = SharedConstants.COLOR_GRAY;

                // This resets the button even for a confirmed entry. LoadMatchingData calls
                // UpdateConfirmButton again afterwards with the real IsConfirmed value, so that
                // call has to come after this one.
                UpdateConfirmButton(false);

                #endregion

                #region Progress bar

                // Progress is recomputed here because IsConfirmed may just have been cleared. For
                // example, 4 of 8 confirmed drops to 3 of 8 when a confirmed entry's option is
                // changed.
                var totalConfirmedMatchingIndex =
                    AllMatchingContacts.Count(s => s.IsConfirmed);

                var totalUnconfirmedMatchingIndex =
                    AllMatchingContacts.Count(s => !s.IsConfirmed);

                var totalMathingIndex = AllMatchingContacts.Count == 0 ? 1 : AllMatchingContacts.Count;

                TxblCurrentProgress.Text = $" {totalConfirmedMatchingIndex}/{totalMathingIndex}";
                TxblCurrentPercentage.Text = $"{totalConfirmedMatchingIndex * 1f / totalMathingIndex * 100:N2}%";

                PgbPercentage.Value = totalConfirmedMatchingIndex * 1f / totalMathingIndex * 100;
                PgbPercentage.Foreground = totalConfirmedMatchingIndex == totalMathingIndex
                    ? SharedConstants.COLOR_GREEN
                    : SharedConstants.COLOR_ACCENT;

                var estimatedTime = (15 * totalUnconfirmedMatchingIndex).Seconds();
                TxblEstimatedTime.Text = totalConfirmedMatchingIndex == totalMathingIndex
                    ? "Completed"
                    : "About " + estimatedTime.Humanize(2, minUnit: TimeUnit.Second) + " remaining";

                #endregion

                #region Update option

                // The three candidate options use the top connecting line from the source contact;
                // manual match, new contact and skip use the bottom line.
                switch (selectedOption)
                {
                    case Enums.ContactsMatchingOptions.BestMatch:
                        BdrBestMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrBestMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineTop.Show();
                        GrdBestMatchConnectLine.Show();

                        IcoBestMatch.Kind = PackIconKind.RadioboxMarked;
                        IcoBestMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    case Enums.ContactsMatchingOptions.SecondPotentialMatch:
                        BdrSecondPotentialMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrSecondPotentialMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineTop.Show();
                        GrdSecondPotentialMatchConnectLine.Show();

                        IcoSecondPotentialMatch.Kind = PackIconKind.RadioboxMarked;
                        IcoSecondPotentialMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    case Enums.ContactsMatchingOptions.ThirdPotentialMatch:
                        BdrThirdPotentialMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrThirdPotentialMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineTop.Show();
                        GrdThirdPotentialMatchConnectLine.Show();

                        IcoThirdPotentialMatch.Kind = PackIconKind.RadioboxMarked;
                        IcoThirdPotentialMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    case Enums.ContactsMatchingOptions.ManualMatch:
                        BdrManualMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrManualMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineBottom.Show();
                        GrdManualMatchConnectLine.Show();

                        IcoManualMatch.Kind = PackIconKind.RadioboxMarked;
                        IcoManualMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    case Enums.ContactsMatchingOptions.NewContact:
                        BdrCreateNewContact.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrCreateNewContact.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineBottom.Show();
                        GrdNewContactConnectLine.Show();

                        IcoCreateNewContact.Kind = PackIconKind.RadioboxMarked;
                        IcoCreateNewContact.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    case Enums.ContactsMatchingOptions.SkipContact:
                        BdrSkipContact.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                        BdrSkipContact.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                        GrdGalroLinConnectLineBottom.Show();
                        GrdSkipContactConnectLine.Show();

                        IcoSkipContact.Kind = PackIconKind.RadioboxMarked;
                        IcoSkipContact.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                        break;

                    // None or any other option returns here. All cards are left unselected, the
                    // source card is not highlighted, and Confirm is not re-enabled by this call.
                    default:
                        return;
                }

                // The source contact card is highlighted only once a real option is selected.
                BdrGalroLinContact.Background =
                    SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                BdrGalroLinContact.BorderBrush =
                    SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                IcoGalroLinContact.Foreground =
                    SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                IcoGalroLinContact.Kind =
                    PackIconKind.RadioboxMarked;

                #endregion

                #endregion

                BtnConfirm.Enable();
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred", exception);
            }
        }

        /// <summary>
        /// Fills the manual panel from the entry's manual person, which must be non-null. It
        /// restores the upright, medium-weight, fully opaque name style that ResetManualMatch
        /// replaces with its placeholder style.
        /// </summary>
        private void LoadManualMatch(SimsMatchingPerson matchingContact)
        {
            TxblManualMatchFullName.Text = matchingContact.ManualMatchSimsPerson.FullNameWithTitle;
            TxblManualMatchFullName.FontStyle = FontStyles.Normal;
            TxblManualMatchFullName.FontWeight = FontWeights.Medium;
            TxblManualMatchFullName.Opacity = 1.0;
            TxblManualMatchBirthday.Text = matchingContact.ManualMatchSimsPerson.Birthday.FormatDate();
            IcoManualMatchGender.UpdateGenderIcon(matchingContact.ManualMatchSimsPerson.Gender);
            TxblManualMatchEmail.Text = matchingContact.ManualMatchSimsPerson.Email;
            TxblManualMatchTelephone.Text = matchingContact.ManualMatchSimsPerson.TelephoneNumbers;
            TxblManualMatchAddress.Text = matchingContact.ManualMatchSimsPerson.Address;
            TxblManualMatchFullName.ToolTip = "Click here to update";
            TxblManualMatchFullNames.Text = string.Join(Environment.NewLine,
                matchingContact.ManualMatchSimsPerson.SimsAssociatedPeople.Select(p => p.FullName)
                    .Take(3)).Trim();
            TxblManualMatchRelationships.Text = string.Join(Environment.NewLine,
                matchingContact.ManualMatchSimsPerson.SimsAssociatedPeople.Select(p => $"({p.Relationship} of)")
                    .Take(3)).Trim();
        }

        /// <summary>
        /// Puts the manual panel back to its clickable placeholder: italic text at 0.64 opacity,
        /// with all detail fields cleared and the gender icon hidden.
        /// GrdManualMatchWrapper_OnMouseLeave uses the same 0.64 opacity when no person is set.
        /// </summary>
        private void ResetManualMatch()
        {
            TxblManualMatchFullName.Text = "Click here to choose that person.";
            TxblManualMatchFullName.FontStyle = FontStyles.Italic;
            TxblManualMatchFullName.FontWeight = FontWeights.Normal;
            TxblManualMatchFullName.Foreground = SharedConstants.COLOR_PRIMARY;
            TxblManualMatchFullName.Opacity = 0.64;
            TxblManualMatchBirthday.Clear();
            IcoManualMatchGender.Hide();
            TxblManualMatchEmail.Clear();
            TxblManualMatchTelephone.Clear();
            TxblManualMatchAddress.Clear();
            TxblManualMatchFullNames.Clear();
            TxblManualMatchRelationships.Clear();
        }

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Only stores its arguments; all loading waits for the Loaded event and the timer. The
        /// entry passed in should belong to allMatchingContacts, because LoadData finds its
        /// position with IndexOf.
        /// </summary>
        public ResolveContactMatchingDialog(
            SimsMatchingPerson currentMatchingContact,
            ObservableCollection<SimsMatchingPerson> allMatchingContacts,
            List<SimsMatchingPerson> allSimsPeople,
            bool needShowMessage = false)
        {
            InitializeComponent();

            Log.Event("Initialized");

            CurrentMatchingContact = currentMatchingContact;
            AllMatchingContacts = allMatchingContacts;
            _allSimsPeople = allSimsPeople;
            _needShowMessage = needShowMessage;
        }

        #endregion Constructors

        #region Other Functions

        #region Timers Init

        /// <summary>
        /// Creates a one-second timer at Background priority. The first load therefore runs after
        /// the window has rendered its loading overlay and after higher-priority dispatcher work.
        /// </summary>
        private void InitTimers()
        {
            Log.Event("Initializing timers");

            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        /// <summary>
        /// Opens a modal details view for one person id and waits until it closes.
        /// </summary>
        private void ViewSimsContactDetails(int simsContactId)
        {
            var dialog = new ViewSimsContactDetailsDialog(simsContactId);

            dialog.ShowModal();
        }

        #endregion Timers Init

        #endregion Other Functions

        #region Events

        #region Form Events

        /// <summary>
        /// The _isDataLoaded guard means only the first Loaded event starts loading. The global
        /// loading mode and title set here are switched back in OnClosing.
        /// </summary>
        private void ResolveContactMatchingDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDataLoaded)
            {
                return;
            }

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.IsHide);
            LoadingHelpers.UpdateTitle("Resolve potential duplicate contacts");

            Log.Event("Loaded");

            OvcLoading.ShowLoading();

            InitTimers();
        }

        private void ResolveContactMatchingDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Stops tracking this dialog's snackbar once it leaves the visual tree.
            SnackbarHelpers.Untrack(SnbContactsMatching);
        }

        /// <summary>
        /// An entry left unconfirmed is reverted to its last confirmed choice before the dialog
        /// closes, and the global loading mode and title are put back.
        /// </summary>
        private void ResolveContactMatchingDialog_OnClosing(object sender, CancelEventArgs e)
        {
            RestoreMatchingData();

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.IsShow);
            LoadingHelpers.UpdateTitle("Import Applications");
        }

        #endregion Form Events

        #region Button Events

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");

            var dialog = new RaiseTicketDialog(SharedEnums.FeedbackType.Issue, true);

            dialog.ShowModal();
        }

        /// <summary>
        /// Confirms the current entry and moves to the next one. When the error overlay is visible,
        /// it instead retries building the view model. Options that link to a person may first
        /// check that person's linked contacts, ask for a main profile, and update contact data;
        /// any failure shows the error and stays on the entry. The finally block hides loading and
        /// re-enables both buttons on every exit path, including early returns.
        /// </summary>
        private async void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Event("Button Confirm is OnClick");

                // Both buttons are disabled while this handler runs, which blocks repeated clicks
                // during the awaits below.
                BtnConfirm.Disable();

                BtnPrevious.Disable();

                // Retry path: rebuild the view model off the UI thread and redraw.
                // LoadMatchingData then either clears the error or shows it again.
                if (GrdErrorOverlay.IsVisible)
                {
                    OvcLoading.ShowLoading();

                    await Task.Run(() => ContactMatchingViewModel = new ContactMatchingViewModel(CurrentMatchingContact));

                    LoadMatchingData();
                    return;
                }

                // Confirming without a choice only shows a prompt.
                if (CurrentMatchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.None)
                {
                    SnbContactsMatching.ShowMessage("Please select an option to continue");
                    return;
                }

                SimsMatchingPerson matchingPerson = null;

                // Only the four person-based options produce a person. New contact and skip leave
                // it null, which skips the linking step.
                switch (CurrentMatchingContact.ContactsMatchingOption)
                {
                    #region Best Match

                    case Enums.ContactsMatchingOptions.BestMatch:
                        matchingPerson = CurrentMatchingContact.BestMatchSimsPerson;
                        break;

                    #endregion

                    #region Second Potential Match

                    case Enums.ContactsMatchingOptions.SecondPotentialMatch:
                        matchingPerson = CurrentMatchingContact.SecondPotentialSimsPerson;
                        break;

                    #endregion

                    #region Third Potential Match

                    case Enums.ContactsMatchingOptions.ThirdPotentialMatch:
                        matchingPerson = CurrentMatchingContact.ThirdPotentialSimsPerson;
                        break;

                    #endregion

                    #region Manual Match

                    case Enums.ContactsMatchingOptions.ManualMatch:
                        matchingPerson = CurrentMatchingContact.ManualMatchSimsPerson;
                        break;

                        #endregion
                }

                // The linking step runs only for a person whose main profile is not already
                // selected.
                if ((matchingPerson != null) && !matchingPerson.IsMainProfileSelected)
                {
                    OvcLoading.ShowLoading();

                    // The parent is flagged and given the chosen person's id before the view model
                    // checks and updates linked contacts.
                    CurrentMatchingContact.GalroLinParent.IsCurrentReviewing = true;
                    CurrentMatchingContact.GalroLinParent.SimsContactId = matchingPerson.SimsPersonId;

                    // The current parent is always first in the list sent to
                    // UpdateSimsContactData.
                    var linkedContacts = new List<Parent> { CurrentMatchingContact.GalroLinParent };

                    var result = false;

                    // The check runs off the UI thread. A false result shows the view model's
                    // error message and keeps the user on this entry.
                    await Task.Run(() =>
                        result = ContactMatchingViewModel.CheckLinkedContacts(matchingPerson));

                    if (!result)
                    {
                        SnbContactsMatching.ShowMessage(ContactMatchingViewModel.ErrorMessage,
                            SharedEnums.MessageType.Error);

                        OvcLoading.HideLoading();

                        return;
                    }

                    if (matchingPerson.LinkedContacts.IsNotEmpty())
                    {
                        foreach (var linkedContact in matchingPerson.LinkedContacts)
                        {
                            // Linked contacts are de-duplicated by GalroLinId, so the
                            // current parent, which is already first in the list, is not added
                            // twice.
                            if (!linkedContacts.Any(c => c.GalroLinId == linkedContact.GalroLinId))
                            {
                                linkedContacts.Add(linkedContact);
                            }
                        }

                        // When no new contacts were merged in, the current parent becomes the main
                        // profile directly. Otherwise the user must pick one, and cancelling that
                        // dialog aborts the confirm.
                        if (linkedContacts.Count == 1)
                        {
                            CurrentMatchingContact.GalroLinParent.IsMainProfile = true;
                        }
                        else
                        {
                            var dialog = new SelectMainContactProfileDialog(matchingPerson, linkedContacts);

                            dialog.ShowModal();

                            if (!dialog.GetResult().ToBoolean())
                            {
                                OvcLoading.HideLoading();
                                return;
                            }
                        }
                    }
                    else
                    {
                        CurrentMatchingContact.GalroLinParent.IsMainProfile = true;
                    }

                    // Data is updated for the whole list, including any contacts merged in above.
                    // A failure keeps the user on this entry.
                    await Task.Run(() =>
                        result = ContactMatchingViewModel.UpdateSimsContactData(linkedContacts));

                    if (!result)
                    {
                        SnbContactsMatching.ShowMessage(ContactMatchingViewModel.ErrorMessage,
                            SharedEnums.MessageType.Error);

                        OvcLoading.HideLoading();

                        return;
                    }

                    OvcLoading.HideLoading();
                }

                // A manual person picked earlier is dropped when another option is confirmed, so
                // RestoreMatchingData cannot bring it back.
                if (CurrentMatchingContact.ContactsMatchingOption !=
                    Enums.ContactsMatchingOptions.ManualMatch)
                {
                    CurrentMatchingContact.ManualMatchSimsPerson = null;
                }

                string message;

                // Each branch builds the log line and records PreviousSelectedPerson, which
                // RestoreMatchingData later reverts to, and LinkedSimsContactFullName for the
                // confirmed person.
                switch (CurrentMatchingContact.ContactsMatchingOption)
                {
                    #region Best match

                    case Enums.ContactsMatchingOptions.BestMatch:
                        message = "Confirmed matching A+ contact " +
                                  $"'{CurrentMatchingContact.GalroLinParent.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.GalroLinParent.GalroLinId}' " +
                                  $"to SIMS contact '{CurrentMatchingContact.BestMatchSimsPerson.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.BestMatchSimsPerson.SimsPersonId} with option " +
                                  $"{CurrentMatchingContact.ContactsMatchingOption} and matching score " +
                                  $"'{CurrentMatchingContact.BestMatchSimsPerson.MatchingScore}' and " +
                                  $"matched by data '{string.Join(", ", CurrentMatchingContact.BestMatchSimsPerson.MatchedByData)}' " +
                                  $"and mismatched by data '{string.Join(", ", CurrentMatchingContact.BestMatchSimsPerson.MismatchedByData)}'";

                        CurrentMatchingContact.PreviousSelectedPerson = CurrentMatchingContact.BestMatchSimsPerson;
                        CurrentMatchingContact.LinkedSimsContactFullName = CurrentMatchingContact.BestMatchSimsPerson?.FullName;
                        break;

                    #endregion

                    #region Second potential match

                    case Enums.ContactsMatchingOptions.SecondPotentialMatch:
                        message = "Confirmed matching A+ contact " +
                                  $"'{CurrentMatchingContact.GalroLinParent.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.GalroLinParent.GalroLinId}' " +
                                  $"to SIMS contact '{CurrentMatchingContact.SecondPotentialSimsPerson.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.SecondPotentialSimsPerson.SimsPersonId} with option " +
                                  $"{CurrentMatchingContact.ContactsMatchingOption} and matching score " +
                                  $"'{CurrentMatchingContact.SecondPotentialSimsPerson.MatchingScore}' and " +
                                  $"matched by data '{string.Join(", ", CurrentMatchingContact.SecondPotentialSimsPerson.MatchedByData)}' " +
                                  $"and mismatched by data '{string.Join(", ", CurrentMatchingContact.SecondPotentialSimsPerson.MismatchedByData)}'";

                        CurrentMatchingContact.PreviousSelectedPerson =
                            CurrentMatchingContact.SecondPotentialSimsPerson;
                        CurrentMatchingContact.LinkedSimsContactFullName =
                            CurrentMatchingContact.SecondPotentialSimsPerson?.FullName;
                        break;

                    #endregion

                    #region Third potential match

                    case Enums.ContactsMatchingOptions.ThirdPotentialMatch:
                        message = "Confirmed matching A+ contact " +
                                  $"'{CurrentMatchingContact.GalroLinParent.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.GalroLinParent.GalroLinId}' " +
                                  $"to SIMS contact '{CurrentMatchingContact.ThirdPotentialSimsPerson.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.ThirdPotentialSimsPerson.SimsPersonId} with option " +
                                  $"{CurrentMatchingContact.ContactsMatchingOption} and matching score " +
                                  $"'{CurrentMatchingContact.ThirdPotentialSimsPerson.MatchingScore}' and " +
                                  $"matched by data '{string.Join(", ", CurrentMatchingContact.ThirdPotentialSimsPerson.MatchedByData)}' " +
                                  $"and mismatched by data '{string.Join(", ", CurrentMatchingContact.ThirdPotentialSimsPerson.MismatchedByData)}'";

                        CurrentMatchingContact.PreviousSelectedPerson = CurrentMatchingContact.ThirdPotentialSimsPerson;
                        CurrentMatchingContact.LinkedSimsContactFullName =
                            CurrentMatchingContact.ThirdPotentialSimsPerson?.FullName;
                        break;

                    #endregion

                    #region Manual match

                    case Enums.ContactsMatchingOptions.ManualMatch:
                        message = "Confirmed matching A+ contact " +
                                  $"'{CurrentMatchingContact.GalroLinParent.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.GalroLinParent.GalroLinId}' " +
                                  $"to SIMS contact '{CurrentMatchingContact.ManualMatchSimsPerson?.FullName}' - ID " +
                                  $"'{CurrentMatchingContact.ManualMatchSimsPerson?.SimsPersonId} with option " +
                                  $"{CurrentMatchingContact.ContactsMatchingOption}";

                        CurrentMatchingContact.PreviousSelectedPerson = CurrentMatchingContact.ManualMatchSimsPerson;
                        CurrentMatchingContact.LinkedSimsContactFullName =
                            CurrentMatchingContact.ManualMatchSimsPerson?.FullName;
                        break;

                    #endregion

                    #region New contact

                    case Enums.ContactsMatchingOptions.NewContact:
                        message = "Confirmed creating A+ contact " +
                                  $"{CurrentMatchingContact.GalroLinParent?.FullName} as a new SIMS contact";

                        // New contact and skip have no real person, so a placeholder object with a
                        // marker UniqueId records that a choice was confirmed.
                        CurrentMatchingContact.PreviousSelectedPerson = new SimsMatchingPerson
                        {
                            UniqueId = "New contact"
                        };
                        CurrentMatchingContact.LinkedSimsContactFullName = string.Empty;
                        break;

                    #endregion

                    #region Skip contact

                    case Enums.ContactsMatchingOptions.SkipContact:
                        message = "Confirmed skipping A+ contact " +
                                  $"{CurrentMatchingContact.GalroLinParent?.FullName}";

                        CurrentMatchingContact.PreviousSelectedPerson = new SimsMatchingPerson
                        {
                            UniqueId = "Skip contact"
                        };
                        CurrentMatchingContact.LinkedSimsContactFullName = string.Empty;
                        break;

                        #endregion

                    // Any other option is logged, and PreviousSelectedPerson is cleared, so a
                    // later RestoreMatchingData on an unconfirmed entry resets it to None.
                    default:
                        message = "Confirmed with unexpected error";
                        CurrentMatchingContact.PreviousSelectedPerson = null;
                        CurrentMatchingContact.LinkedSimsContactFullName = string.Empty;
                        break;
                }

                Log.Event(message);

                // The overlay text depends on whether this confirm finishes the list or loads
                // another entry.
                var loadingMessage = _currentMatchingIndex + 1 == AllMatchingContacts.Count
                    ? "Updating matching contact data"
                    : "Loading the next matching contact data";

                OvcLoading.ShowLoading(loadingMessage);

                await ThreadHelpers.Sleep();

                // The button shows the confirmed look for the entry just confirmed.
                // LoadMatchingData then restyles it for the next entry.
                UpdateConfirmButton(true);

                CurrentMatchingContact.IsConfirmed = true;

                // Advancing past the last entry closes the dialog. OnClosing's RestoreMatchingData
                // then returns at once, because the entry is confirmed.
                _currentMatchingIndex++;

                if (_currentMatchingIndex >= AllMatchingContacts.Count)
                {
                    Close();

                    return;
                }

                if (_currentMatchingIndex + 1 > AllMatchingContacts.Count)
                {
                    _currentMatchingIndex = AllMatchingContacts.Count - 1;
                }

                // The next entry becomes current. The view model is told about it before
                // LoadMatchingData draws it.
                CurrentMatchingContact = AllMatchingContacts[_currentMatchingIndex];

                ContactMatchingViewModel.UpdateMatchingOptionData(CurrentMatchingContact);

                LoadMatchingData();

                BtnPrevious.Enable();
                BtnConfirm.Enable();
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred while confirming data", exception);
            }
            finally
            {
                // Runs on success, failure and every early return: the overlay is hidden and both
                // buttons are re-enabled.
                OvcLoading.HideLoading();

                BtnConfirm.Enable();
                BtnPrevious.Enable();
            }
        }

        /// <summary>
        /// Steps back one entry and clamps at 0. The entry being returned to is reverted to its
        /// last confirmed choice if it was left unconfirmed, then handed to the view model and
        /// redrawn. Errors are logged, and the finally block restores the buttons.
        /// </summary>
        private async void BtnPrevious_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Event("Button Previous is OnClick");

                BtnConfirm.Disable();

                BtnPrevious.Disable();

                OvcLoading.ShowLoading("Loading the previous matching contact data");

                await ThreadHelpers.Sleep();

                // The index is decremented, then clamped so that it never goes below the first
                // entry.
                _currentMatchingIndex--;

                if (_currentMatchingIndex < 0)
                {
                    _currentMatchingIndex = 0;
                }

                CurrentMatchingContact = AllMatchingContacts[_currentMatchingIndex];
                // Has an effect only when the entry returned to is unconfirmed.
                RestoreMatchingData();

                ContactMatchingViewModel.UpdateMatchingOptionData(CurrentMatchingContact);

                LoadMatchingData();

                // Previous stays usable only while an earlier entry exists. The finally block
                // repeats the same rule for the error path.
                BtnPrevious.IsEnabled = _currentMatchingIndex > 0;

                BtnConfirm.Enable();

                await ThreadHelpers.Sleep();

                OvcLoading.HideLoading();
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred while going back to previous data", exception);
            }
            finally
            {
                OvcLoading.HideLoading();

                BtnPrevious.IsEnabled = _currentMatchingIndex > 0;
                BtnConfirm.Enable();
            }
        }

        #endregion Button Events

        #region Matching Options Events

        #region Icon Events

        #region MouseEnter

        /// <summary>
        /// Hover handlers for icons and cards both call UpdateMatchingStyle, so pointing at either
        /// part of an option highlights the same card.
        /// </summary>
        private void IcoBestMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.BestMatch, true);
        }

        private void IcoSecondPotentialMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SecondPotentialMatch, true);
        }

        private void IcoThirdPotentialMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ThirdPotentialMatch, true);
        }

        private void IcoManualMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ManualMatch, true);
        }

        private void IcoCreateNewContact_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.NewContact, true);
        }

        private void IcoSkipContact_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SkipContact, true);
        }

        #endregion MouseEnter

        #region MouseLeave

        /// <summary>
        /// Leaving an icon restores the gray look, unless that option is the selected one.
        /// </summary>
        private void IcoBestMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.BestMatch, false);
        }

        private void IcoSecondPotentialMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SecondPotentialMatch, false);
        }

        private void IcoThirdPotentialMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ThirdPotentialMatch, false);
        }

        private void IcoManualMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ManualMatch, false);
        }

        private void IcoCreateNewContact_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.NewContact, false);
        }

        private void IcoSkipContact_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SkipContact, false);
        }

        #endregion MouseLeave

        #region PreviewMouseLeftButtonDown

        /// <summary>
        /// Clicking an option's icon selects it as a user change (isUpdated defaults to true).
        /// </summary>
        private void IcoBestMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.BestMatch);
        }

        private void IcoSecondPotentialMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.SecondPotentialMatch);
        }

        private void IcoThirdPotentialMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.ThirdPotentialMatch);
        }

        private void IcoManualMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.ManualMatch);
        }

        private void IcoCreateNewContact_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.NewContact);
        }

        private void IcoSkipContact_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.SkipContact);
        }

        #endregion PreviewMouseLeftButtonDown

        #endregion Icon Events

        #region Form Events

        #region MouseEnter

        /// <summary>
        /// Card hover handlers use the same styling as the icon handlers above.
        /// </summary>
        private void BdrBestMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.BestMatch, true);
        }

        private void BdrSecondPotentialMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SecondPotentialMatch, true);
        }

        private void BdrThirdPotentialMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ThirdPotentialMatch, true);
        }

        private void BdrManualMatch_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ManualMatch, true);
        }

        private void BdrCreateNewContact_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.NewContact, true);
        }

        private void BdrSkipContact_OnMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SkipContact, true);
        }

        #endregion MouseEnter

        #region MouseLeave

        /// <summary>
        /// Leaving a card returns it to gray, unless it is selected.
        /// </summary>
        private void BdrBestMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.BestMatch, false);
        }

        private void BdrSecondPotentialMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SecondPotentialMatch, false);
        }

        private void BdrThirdPotentialMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ThirdPotentialMatch, false);
        }

        private void BdrManualMatch_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.ManualMatch, false);
        }

        private void BdrCreateNewContact_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.NewContact, false);
        }

        private void BdrSkipContact_OnMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateMatchingStyle(Enums.ContactsMatchingOptions.SkipContact, false);
        }

        #endregion MouseLeave

        #region PreviewMouseLeftButtonDown

        /// <summary>
        /// A click on a text block tagged "ResolveContactMatchingTextBlock" inside the card opens
        /// the person's details instead of selecting the option. e.Handled stops the click there.
        /// Clicks anywhere else on the card select the best match.
        /// </summary>
        private void BdrBestMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element && element is TextBlock textBlock)
            {
                if (textBlock.Tag != null && textBlock.Tag.ToString() == "ResolveContactMatchingTextBlock")
                {
                    if (CurrentMatchingContact.BestMatchSimsPerson?.SimsPersonId != null)
                    {
                        ViewSimsContactDetails(CurrentMatchingContact.BestMatchSimsPerson.SimsPersonId);
                    }
                    e.Handled = true;
                    return;
                }
            }

            UpdateMatchingSelection(Enums.ContactsMatchingOptions.BestMatch);
        }

        /// <summary>
        /// Same tagged-text rule as the best match card: a tagged text block opens details,
        /// anything else selects the option.
        /// </summary>
        private void BdrSecondPotentialMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element && element is TextBlock textBlock)
            {
                if (textBlock.Tag != null && textBlock.Tag.ToString() == "ResolveContactMatchingTextBlock")
                {
                    if (CurrentMatchingContact.SecondPotentialSimsPerson?.SimsPersonId != null)
                    {
                        ViewSimsContactDetails(CurrentMatchingContact.SecondPotentialSimsPerson.SimsPersonId);
                    }

                    e.Handled = true;
                    return;
                }
            }

            UpdateMatchingSelection(Enums.ContactsMatchingOptions.SecondPotentialMatch);
        }

        /// <summary>
        /// Same tagged-text rule for the third candidate's card.
        /// </summary>
        private void BdrThirdPotentialMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element && element is TextBlock textBlock)
            {
                if (textBlock.Tag != null && textBlock.Tag.ToString() == "ResolveContactMatchingTextBlock")
                {
                    if (CurrentMatchingContact.ThirdPotentialSimsPerson?.SimsPersonId != null)
                    {
                        ViewSimsContactDetails(CurrentMatchingContact.ThirdPotentialSimsPerson.SimsPersonId);
                    }

                    e.Handled = true;
                    return;
                }
            }

            UpdateMatchingSelection(Enums.ContactsMatchingOptions.ThirdPotentialMatch);
        }

        /// <summary>
        /// Clicks inside the manual match wrapper are left to
        /// GrdManualMatchWrapper_OnPreviewMouseLeftButtonDown, which opens the picker. Only clicks
        /// elsewhere on the card select manual match here.
        /// </summary>
        private void BdrManualMatch_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element)
            {
                if (VisualTreeHelpers.FindParentByName<Grid>(element, "GrdManualMatchWrapper") != null)
                {
                    return;
                }

                // A click on the wrapper grid itself is checked separately from clicks on its
                // descendants.
                if (element == GrdManualMatchWrapper)
                {
                    return;
                }
            }

            UpdateMatchingSelection(Enums.ContactsMatchingOptions.ManualMatch);
        }

        /// <summary>
        /// The manual name is styled like a link while hovered: hand cursor, secondary colour,
        /// underline and full opacity.
        /// </summary>
        private void GrdManualMatchWrapper_OnMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Cursor = Cursors.Hand;

                TxblManualMatchFullName.Foreground = SharedConstants.COLOR_SECONDARY;
                TxblManualMatchFullName.TextDecorations = TextDecorations.Underline;
                TxblManualMatchFullName.Opacity = 1.0;
                IcoManualMatchFullName.Foreground = SharedConstants.COLOR_SECONDARY;
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred", exception);
            }
        }

        /// <summary>
        /// Undoes the hover look. Opacity goes back to 1.0 when a person is chosen and to the
        /// placeholder's 0.64 otherwise.
        /// </summary>
        private void GrdManualMatchWrapper_OnMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Cursor = Cursors.Arrow;

                TxblManualMatchFullName.TextDecorations = null;
                TxblManualMatchFullName.Foreground = SharedConstants.COLOR_PRIMARY;
                IcoManualMatchFullName.Foreground = SharedConstants.COLOR_PRIMARY;
                TxblManualMatchFullName.Opacity = CurrentMatchingContact.ManualMatchSimsPerson != null
                    ? 1.0
                    : 0.64;
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred", exception);
            }
        }

        /// <summary>
        /// Always opens the picker, even when a manual person exists, so the choice can be changed.
        /// Cancelling restores the person held before the dialog opened. After a successful pick
        /// the entry has a person, so the UpdateMatchingSelection call does not open the picker a
        /// second time.
        /// </summary>
        private void GrdManualMatchWrapper_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var currentManualMatchSimsPerson = CurrentMatchingContact.ManualMatchSimsPerson;

                var dialog = new SelectSimsContactDialog(_allSimsPeople, CurrentMatchingContact);

                dialog.ShowModal();

                if (!dialog.GetResult().ToBoolean())
                {
                    CurrentMatchingContact.ManualMatchSimsPerson = currentManualMatchSimsPerson;
                    return;
                }

                // The person is taken from the dialog only when the picker did not already set it
                // on the entry.
                if (CurrentMatchingContact.ManualMatchSimsPerson == null)
                {
                    CurrentMatchingContact.ManualMatchSimsPerson = dialog.GetSelectedManuallySimsContact();
                }

                LoadManualMatch(CurrentMatchingContact);

                UpdateMatchingSelection(Enums.ContactsMatchingOptions.ManualMatch);
            }
            catch (Exception exception)
            {
                Log.Event("Unexpected error occurred", exception);
            }
        }

        private void BdrCreateNewContact_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.NewContact);
        }

        private void BdrSkipContact_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateMatchingSelection(Enums.ContactsMatchingOptions.SkipContact);
        }

        #endregion PreviewMouseLeftButtonDown

        #endregion Form Events

        #endregion Matching Options Events

        #region Admissions+ Contact Events

        /// <summary>
        /// Opens the linked student's page. It does nothing when there is no student id.
        /// </summary>
        private void TxblGalroLinLinkedApplicant_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock GalroLinLinkedApplicant is OnPreviewMouseLeftButtonDown");

            if (CurrentMatchingContact.GalroLinStudent?.GalroLinId == null)
            {
                return;
            }

            try
            {
                // The URL is built as the school API base plus "students/" plus the id;
                // OpenWithShell hands it to the shell, and any failure is logged.
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + CurrentMatchingContact.GalroLinStudent.GalroLinId);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot view student " + CurrentMatchingContact.GalroLinStudent.FullName + " on Admissions+", exception);
            }
        }

        /// <summary>
        /// Opens the source parent's page by id using the same base URL. Failures are logged with
        /// the parent's name.
        /// </summary>
        private void TxblGalroLinContactFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock GalroLinContactFullName is OnPreviewMouseLeftButtonDown");

            if (CurrentMatchingContact.GalroLinParent?.GalroLinId == null)
            {
                return;
            }

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "parents/" + CurrentMatchingContact.GalroLinParent.GalroLinId);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot view contact " + CurrentMatchingContact.GalroLinParent.FullNameWithTitle + " on Admissions+", exception);
            }
        }

        #endregion Admissions+ Contact Events

        #region SIMS Contact Events

        /// <summary>
        /// Clicking a candidate's name opens that person's details. Nothing happens when no
        /// candidate or id exists.
        /// </summary>
        private void TxblBestMatchFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentMatchingContact.BestMatchSimsPerson?.SimsPersonId == null)
            {
                return;
            }

            ViewSimsContactDetails(CurrentMatchingContact.BestMatchSimsPerson.SimsPersonId);
        }

        /// <summary>
        /// Same behaviour for the second candidate's name.
        /// </summary>
        private void TxblSecondPotentialMatchFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentMatchingContact.SecondPotentialSimsPerson?.SimsPersonId == null)
            {
                return;
            }

            ViewSimsContactDetails(CurrentMatchingContact.SecondPotentialSimsPerson.SimsPersonId);
        }

        /// <summary>
        /// Same behaviour for the third candidate's name.
        /// </summary>
        private void TxblThirdPotentialMatchFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentMatchingContact.ThirdPotentialSimsPerson?.SimsPersonId == null)
            {
                return;
            }

            ViewSimsContactDetails(CurrentMatchingContact.ThirdPotentialSimsPerson.SimsPersonId);
        }

        #endregion SIMS Contact Events

        #region Timer Events

        /// <summary>
        /// The first tick stops and clears the timer, then starts LoadData, so loading begins once.
        /// If stopping fails, the error is logged and a fresh timer is created, and LoadData still
        /// runs on this tick.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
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

        #endregion Timer Events

        #endregion Events
    }
}
