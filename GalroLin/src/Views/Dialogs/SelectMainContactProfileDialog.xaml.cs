/*
 * Shows a SIMS contact's details beside a list of linked Admissions+ profiles (Parent objects) and
 * lets the user mark one profile as the main one. The constructor snapshots the linked list. The
 * Loaded handler shows a loading overlay and starts a one-shot timer, whose tick calls LoadData.
 * LoadData fetches the contact on a worker thread, binds the UI, preselects any flagged profile
 * and finally sets _isDataLoaded. Selection changes then keep exactly one IsMainProfile flag set.
 * Confirm copies the choice into the matching person, while closing without Confirm puts the
 * snapshot back into its LinkedContacts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using SIMS.Entities;
using SIMS.Processes;
using Telerik.Windows.Controls;
using static Common.Shared.SharedEnums;
using EMail = SIMS.Entities.EMail;

namespace GalroLin.Views.Dialogs
{
    public partial class SelectMainContactProfileDialog : BaseDialog
    {
        #region Readonly Variables

        /// <summary>
        /// Copy of the linked list taken in the constructor before LoadData or selection changes
        /// touch any flags. The closing handler assigns it back to _matchingContact.LinkedContacts
        /// when the dialog was not confirmed.
        /// </summary>
        private readonly List<Parent> _previousContactData;
        /// <summary>
        /// Bound to LsbLinkedContacts. Its IsMainProfile flags are changed in place by LoadData and
        /// by the selection handler.
        /// </summary>
        private readonly List<Parent> _linkedContacts;
        private readonly SimsMatchingPerson _matchingContact;

        #endregion

        #region Variables

        /// <summary>
        /// Created inside LoadData's worker lambda and used only as a holder for address fields, so
        /// that ToAddress can format the SIMS address text.
        /// </summary>
        private Parent _simsContact;

        /// <summary>
        /// Stays false until LoadData finishes. It stops the Loaded handler from starting a second
        /// load, and it stops the selection handler from rewriting flags when LoadData itself sets
        /// the preselected item.
        /// </summary>
        private bool _isDataLoaded;

        /// <summary>
        /// Null until Confirm sets it to true. The closing handler treats null as not confirmed.
        /// </summary>
        private bool? _dialogResult;

        private DispatcherTimer _loadingTimer;

        #endregion

        #region Signal Functions

        /// <summary>
        /// Returns true only after Confirm succeeded, otherwise null.
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        /// <summary>
        /// Runs on the UI thread from the timer tick. Only the SIMS fetch is pushed to Task.Run,
        /// and every control update happens after the await.
        /// </summary>
        private async void LoadData()
        {
            Log.Event("Loading data");

            #region Validations

            // Two or more flagged profiles are treated as ambiguous. For example, with three
            // contacts of which two are flagged, all three are cleared and the list opens with
            // nothing selected. Exactly one flag survives and is preselected further down.
            var allMainProfiles = _linkedContacts.Count(c => c.IsMainProfile.ToBoolean());

            if (allMainProfiles >= 2)
            {
                foreach (var contact in _linkedContacts)
                {
                    contact.IsMainProfile = false;
                    contact.Telephone = contact.Telephones.ToTelephone();
                }
            }

            #endregion

            #region Get Data

            // Starts as an empty Contact, so the binding code still has an object when Populate
            // yields no contact and the lambda returns early.
            var contactData = new Contact();

            await Task.Run(() =>
            {
                // Assigned before the null check, so the address step below has an object even
                // when the contact is not found.
                _simsContact = new Parent();

                var contactProcess = new EditContact();

                contactProcess.Populate(new SIMS.Entities.Person(_matchingContact.SimsPersonId));

                if (contactProcess.Contact == null)
                {
                    return;
                }

                contactData = contactProcess.Contact;
            });

            #endregion

            #region Bind Data

            // Full name

            if (contactData.Title != null)
            {
                // The title description gets ". " appended, so "Mr" plus "Jo Smith" becomes "Mr.
                // Jo Smith".
                TxblSimsContactFullName.Text = contactData.Title.Description + ". ";
            }

            // Uses += so that any title prefix written above is kept.
            TxblSimsContactFullName.Text += (contactData.Forename + " " + contactData.Surname);

            // Birthday

            if (contactData.DateOfBirth != DateTime.MinValue)
            {
                // DateTime.MinValue counts as unset, and the field is left as it is. Otherwise a
                // date such as 5 March 1980 shows as 05-03-1980.
                TxblSimsContactBirthday.Text = $"{contactData.DateOfBirth:dd-MM-yyyy}";
            }

            // Telephones

            var temTeles = contactData.Phones.Value.Cast<Telephone>().ToList()
                .Select(telephone => telephone.Number).ToList();

            TxblSimsContactTelephones.Text = string.Join(", ", temTeles);

            // Emails

            var temEmails = contactData.Emails.Value.Cast<EMail>().ToList()
                .Select(email => email.Address).ToList();

            TxblSimsContactEmails.Text = string.Join(", ", temEmails);

            // Address

            var temAddress =
                contactData.ContResidencys.Cast<PersonAddress>().FirstOrDefault(x => x.AddressType?.Code == "H") ??
                contactData.ContResidencys.Cast<PersonAddress>().FirstOrDefault();

            // temAddress prefers the residency whose AddressType code is "H" and otherwise takes
            // the first residency. It is null only when there are none, and then _simsContact
            // keeps its default address fields.
            if (temAddress != null)
            {
                _simsContact.Postcode = temAddress.Postcode;
                // Number and house name are joined with a space and then trimmed, so a number "12"
                // with no name gives "12" rather than "12 ".
                _simsContact.HouseName = string.Join(" ", temAddress.HouseNumber, temAddress.HouseName).Trim();
                _simsContact.Street = temAddress.Street;
                _simsContact.PostTown = temAddress.Town;
                _simsContact.District = temAddress.District;
                _simsContact.County = temAddress.County;
                _simsContact.Apartment = temAddress.Apartment;
                _simsContact.SimsAddressId = temAddress.ID;
                _simsContact.Country = temAddress.Country?.Description;
            }

            TxblSimsContactAddress.Text = _simsContact.ToAddress();

            // Photo

            if (contactData.Photo != null)
            {
                try
                {
                    // If the cast or conversion throws, the error is logged and the image is left
                    // unset; the default picture is used only when Photo is null.
                    ImgSimsContactPhoto.ImageSource = ((System.Drawing.Bitmap)contactData.Photo).ToBitmapImage();
                }
                catch (Exception ex)
                {
                    Log.Debug("Cannot get contact photo", LogLevel.ERROR, ex);
                }
            }
            else
            {
                ImgSimsContactPhoto.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute));
            }

            // Associate people

            if (contactData.Relationships != null)
            {
                // Counts relationships so that at most three are listed. The fourth pass raises
                // the count to 4 and breaks before appending anything.
                var iAssociatePeople = 0;

                foreach (StudentRelationshipExt relationship in contactData.Relationships.Value)
                {
                    iAssociatePeople++;

                    if (iAssociatePeople > 3) break;

                    // Each relationship adds one line to each of two text blocks, keeping
                    // relationship labels and names on matching lines.
                    TxblSimsAssociatePeopleRelationships.Text += "(" + relationship.RelationType.Description + " of)" + Environment.NewLine;

                    TxblSimsAssociatePeopleFullNames.Text += (relationship.Forename + " " + relationship.Surname) + Environment.NewLine;
                }
            }

            // Trimming removes the trailing newline left by the last appended line.
            TxblSimsAssociatePeopleRelationships.Text = TxblSimsAssociatePeopleRelationships.Text.Trim();
            TxblSimsAssociatePeopleFullNames.Text = TxblSimsAssociatePeopleFullNames.Text.Trim();

            // Linked contacts

            LsbLinkedContacts.ItemsSource = _linkedContacts;

            // After the validation above, at most one profile can still be flagged. Selecting it
            // raises SelectionChanged while _isDataLoaded is false, so the handler only enables
            // Confirm.
            var linkedContact = _linkedContacts.FirstOrDefault(c => c.IsMainProfile.ToBoolean());

            if (linkedContact != null)
            {
                BdrSimsContact.BorderBrush = SharedConstants.COLOR_GREEN;
                LsbLinkedContacts.SelectedItem = linkedContact;

                BtnConfirm.Enable();
            }

            await ThreadHelpers.Sleep();

            // Logic adjustments

            var scrollViewer = LsbLinkedContacts.FindChildByType<ScrollViewer>();

            // A visible horizontal scrollbar gets a 4-unit bottom margin and no scrollbar gets 12.
            // A missing ScrollViewer counts as no scrollbar.
            var hasHorizontalScrollbar = scrollViewer != null && scrollViewer.ComputedHorizontalScrollBarVisibility.ToBoolean();

            LsbLinkedContacts.Margin = new Thickness(0, 0, 0, hasHorizontalScrollbar ? 4 : 12);

            #endregion

            // The overlay and the loading indicator are hidden before _isDataLoaded is set. Until
            // then, selection changes do not reset flags or show the success message.
            GrdOverlay.Hide(false);

            await ThreadHelpers.Sleep();

            OvcLoading.HideLoading();

            _isDataLoaded = true;

            Log.Event("Loaded data");
        }

        private void InitTimers()
        {
            Log.Event("Initializing timers");

            // The timer runs at Background priority with a one-second interval. The tick handler
            // stops it, so LoadData runs once per InitTimers call.
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = 1.Seconds()
            };

            _loadingTimer.Tick += LoadingTimer_OnTick;

            _loadingTimer.Start();
        }

        private void ViewOnGalroLin(Parent parent)
        {
            // Does nothing when there is no GalroLinId. Otherwise it opens SchoolApiUrl +
            // "parents/" + id in the shell, and any failure is only logged as a warning.
            if (parent?.GalroLinId == null) return;

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "parents/" + parent.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view contact " + parent.FullNameWithTitle + " on Admissions+", ex, LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Same as the Parent overload, but for a linked student under the "students/" path.
        /// </summary>
        private void ViewOnGalroLin(Parent.LinkedStudent student)
        {
            if (student?.GalroLinId == null) return;

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view student " + student.FullName + " on Admissions+", ex, LogLevel.WARNING);
            }
        }

        #endregion

        #region Constructors

        public SelectMainContactProfileDialog(SimsMatchingPerson matchingContact, List<Parent> linkedContacts = null)
        {
            InitializeComponent();

            Log.Event("Initialized");

            _matchingContact = matchingContact;

            // When no list is passed, the matching person's own list is used, so flag changes are
            // made directly on that list. The snapshot is taken here, before any of them.
            _linkedContacts = linkedContacts ?? _matchingContact.LinkedContacts;

            _previousContactData = _linkedContacts.Clone();
        }

        #endregion

        #region Event Handlers

        private void SelectMainContactProfileDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Stops a repeated Loaded event from showing the overlay and starting another timer
            // once the data is in.
            if (_isDataLoaded) return;

            Log.Event("Loaded");

            OvcLoading.ShowLoading();

            InitTimers();
        }

        private void SelectMainContactProfileDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Unloaded");

            // Stops snackbar tracking for this dialog when it leaves the visual tree.
            SnackbarHelpers.Untrack(SnbSelectMainContactProfile);
        }
        
        /// <summary>
        /// Confirm sets _dialogResult before calling Close, so confirmed changes are kept. Any
        /// other close path, including the window's close button, restores the snapshot.
        /// </summary>
        private void SelectMainContactProfileDialog_OnClosing(object sender, CancelEventArgs e)
        {
            // if 'Confirm' button was pressed
            if (_dialogResult.ToBoolean()) return;

            // if exit without pressing 'Confirm' button, restore previous data
            _matchingContact.LinkedContacts = _previousContactData;
        }

        private void BtnRaiseTicket_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button RaiseTicket is OnClick");

            new RaiseTicketDialog(FeedbackType.BugReport, true).ShowModal();
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            // With nothing selected, an error is shown and the dialog stays open.
            var linkedContact = LsbLinkedContacts.SelectedItem as Parent;

            if (linkedContact == null)
            {
                SnbSelectMainContactProfile.ShowMessage("Please select a main Admissions+ profile for this SIMS contact to continue", MessageType.ERROR);

                return;
            }

            _matchingContact.IsMainProfileSelected = true;
            _matchingContact.LinkedSimsContactFullName = linkedContact.FullName;
            // The bare name when the profile has no title, rather than starting with ". ".
            _matchingContact.LinkedSimsContactFullNameWithTitle = linkedContact.Title.IsNullOrWhiteSpace() ? linkedContact.FullName : linkedContact.Title + ". " + linkedContact.FullName;

            // Must be set before Close, because the closing handler reads it to decide whether to
            // restore the snapshot.
            _dialogResult = true;

            OvcLoading.HideLoading();
            
            Close();
        }

        /// <summary>
        /// Tunnelling handler with three cases. A TextBlock tagged as a contact or student link
        /// opens that link. A Run inside such a TextBlock does the same using the Run's
        /// DataContext. Otherwise the row's Parent is selected. Setting Handled stops the click
        /// from reaching the list's own handling.
        /// </summary>
        private void GrdLinkedContacts_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("Grid LinkedContacts is OnPreviewMouseLeftButtonDown");

            var textBlock = e.OriginalSource as TextBlock;

            if (textBlock != null)
            {
                if (textBlock.Tag != null && textBlock.Tag.ToString() == "View Contact on A+")
                {
                    e.Handled = true;

                    ViewOnGalroLin(textBlock.DataContext as Parent);

                    return;
                }
                else if (textBlock.Tag != null && textBlock.Tag.ToString() == "View Student on A+")
                {
                    e.Handled = true;

                    ViewOnGalroLin(textBlock.DataContext as Parent.LinkedStudent);

                    return;
                }
            }

            var run = e.OriginalSource as Run;

            if (run != null)
            {
                textBlock = run.Parent as TextBlock;

                // A Run whose parent is not a TextBlock swallows the click and does nothing.
                if (textBlock == null)
                {
                    e.Handled = true;

                    return;
                }

                if (textBlock.Tag != null && textBlock.Tag.ToString() == "View Contact on A+")
                {
                    e.Handled = true;

                    ViewOnGalroLin(run.DataContext as Parent);

                    return;
                }
                else if (textBlock.Tag != null && textBlock.Tag.ToString() == "View Student on A+")
                {
                    e.Handled = true;

                    ViewOnGalroLin(run.DataContext as Parent.LinkedStudent);

                    return;
                }
            }

            // A sender whose DataContext is not a Parent is left unhandled. A ScrollViewer sender
            // selects directly. Any other element selects only when it sits inside a ScrollViewer,
            // and a sender that is not a FrameworkElement swallows the click.
            if (sender is FrameworkElement frameworkElement)
            {
                if (!(frameworkElement.DataContext is Parent parent)) return;

                if (frameworkElement is ScrollViewer)
                {
                    LsbLinkedContacts.SelectedItem = parent;

                    e.Handled = true;

                    return;
                }
                
                if (frameworkElement.FindParentByType<ScrollViewer>() == null) return;
                
                LsbLinkedContacts.SelectedItem = parent;
                
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void LsbLinkedContacts_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Event("ListBox InvalidLinkedStudents is OnSelectionChanged");

            // Change state
            BtnConfirm.Enable();

            // Confirm is enabled even before loading finishes, but flags change only after it.
            if (!_isDataLoaded) return;

            // Update *IsMainProfile
            foreach (var contact in _linkedContacts)
            {
                contact.IsMainProfile = false;
            }

            // Update UI
            var matchSimsId = LsbLinkedContacts.SelectedItem as Parent;
            
            // A null selection leaves every flag cleared and the border unchanged.
            if (matchSimsId != null)
            {
                matchSimsId.IsMainProfile = true;
                BdrSimsContact.BorderBrush = SharedConstants.COLOR_GREEN;
                
                SnbSelectMainContactProfile.ShowMessage($"Set A+ contact {matchSimsId.FullNameWithTitle} as the primary profile for core details", MessageType.SUCCESS);
            }
        }

        /// <summary>
        /// Stopping and clearing the timer makes the tick one-shot, then LoadData runs on the UI
        /// thread.
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            #region Properties

            try
            {
                _loadingTimer.Stop();

                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                Log.Event("Loading timer crashed. Try to initialize again", ex, LogLevel.WARNING);

                InitTimers();
            }

            #endregion

            #region Populate UI

            LoadData();

            #endregion
        }

        private void TxblGalroLinContact_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock GalroLinContact is OnPreviewMouseLeftButtonDown");

            // Unlike ViewOnGalroLin, this checks only that the DataContext is a Parent and does
            // not check its GalroLinId.
            var parent = (sender as FrameworkElement)?.DataContext as Parent;

            if (parent == null) return;

            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "parents/" + parent.GalroLinId);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot view contact " + parent.FullNameWithTitle + " on Admissions+", ex, LogLevel.WARNING);
            }
        }

        private void TxblSimsContactFullName_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Event("TextBlock ContactFullName is OnPreviewMouseLeftButtonDown");

            // Opens the SIMS details dialog modally for the same SimsPersonId that LoadData
            // fetched.
            new ViewSimsContactDetailsDialog(_matchingContact.SimsPersonId).ShowModal();
        }

        #endregion
    }
}
