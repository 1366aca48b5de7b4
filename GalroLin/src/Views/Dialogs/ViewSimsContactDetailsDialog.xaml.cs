/*
 * Shows a read-only view of one SIMS contact, fetched by the id given to the constructor. When the
 * dialog loads, it shows a loading overlay and starts a one-second background DispatcherTimer. The
 * first tick stops the timer and calls LoadData. LoadData populates the contact on a worker
 * thread, then fills text fields and lists on the UI thread, or shows the error grid if loading
 * failed. Choosing a group in the group list scrolls the details viewer to the Border section
 * tagged with that group's name.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalroLin.Helpers;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using SIMS.Entities;
using SIMS.Processes;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Dialogs
{
    public partial class ViewSimsContactDetailsDialog : BaseDialog
    {
        #region Global Variables

        /// <summary>
        /// Passed to Populate and also shown in the hidden person-id text block.
        /// </summary>
        private readonly int _simsContactId;
        /// <summary>
        /// Stays null until LoadData's worker task finishes, and may still be null if populating
        /// failed; the group selection handler reads it.
        /// </summary>
        private Contact _simsContact;
        /// <summary>
        /// Set only after every field is filled; the Loaded handler checks it so a repeated Loaded
        /// event does not start a second load.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Holds a value only between InitTimers and the first tick, which stops it and clears it.
        /// </summary>
        private DispatcherTimer _loadingTimer;

        #endregion

        #region Set Window Data

        /// <summary>
        /// Load data
        /// </summary>
        private async void LoadData()
        {
            // Log
            Log.Event("Loading data");

            // Created on the UI thread and used inside Task.Run; its Contact property is read back
            // after the await.
            EditContact editContactProcess = new EditContact();
            // Captured by the worker lambda and set true only when both Add and Populate return
            // without throwing.
            var isContactDataLoaded = false;

            System.Drawing.Bitmap contactPhoto = null;
            string contactAddress = null;

            //Load Contact data
            await Task.Run(() =>
            {
                // Exceptions are logged and swallowed so the await always completes; the flag and
                // a null Contact are how failure is detected afterwards.
                try
                {
                    editContactProcess.Add();
                    editContactProcess.Populate(new PersonID(_simsContactId));
                    isContactDataLoaded = true;
                }
                catch (Exception ex)
                {
                    Log.Event($"Cannot load Contact data with SIMS Contact ID: {_simsContactId}", ex,
                        SharedEnums.LogLevel.Error);
                }
            });

            // Read even when loading failed, so it may be null here.
            _simsContact = editContactProcess.Contact;

            // Either failure leads to the error grid and an early return.
            if (!isContactDataLoaded || _simsContact == null)
            {
                #region Display Error

                //Hide overlay
                GrdOverlay.Hide(false);

                //Hide loading information
                await ThreadHelpers.Sleep();
                OvcLoading.HideLoading();

                //Display error
                GrdError.Show();

                #endregion

                // Leaves _isDataLoaded false, so a later Loaded event starts the loading sequence
                // again.
                return;
            }

            // Get Contact photo
            try
            {
                // If the getter or the cast throws, the failure is logged as a warning and
                // contactPhoto stays null, so the default image is shown.
                contactPhoto = (Bitmap)_simsContact.Photo;
            }
            catch (Exception ex)
            {
                Log.Debug("Cannot get contact photo", SharedEnums.LogLevel.Warn, ex);
            }

            // Get Contact address
            try
            {
                // A home address (type code "H") is preferred, otherwise the first address of any
                // type is used; for example [work, home] gives home, and [work] gives work. With
                // no addresses contactAddress stays null and the address box is empty.
                var simsAddresses = _simsContact.ContResidencys.Cast<PersonAddress>().ToList();
                var simsAddress = simsAddresses.FirstOrDefault(x => x.AddressType?.Code == "H") //Home
                                  ?? simsAddresses.FirstOrDefault();

                if (simsAddress != null)
                {
                    var person = new Models.App.Person
                    {
                        Postcode = simsAddress.Postcode,
                        HouseName = string.Join(" ", simsAddress.HouseNumber, simsAddress.HouseName).Trim(),
                        Street = simsAddress.Street,
                        PostTown = simsAddress.Town,
                        District = simsAddress.District,
                        County = simsAddress.County,
                        Apartment = simsAddress.Apartment,
                        SimsAddressId = simsAddress.ID,
                        Country = simsAddress.Country?.Description
                    };

                    // The lines from MultiLineAddress are joined with newlines to make a single
                    // multi-line string for the text box.
                    contactAddress = string.Join(Environment.NewLine, person.MultiLineAddress()).Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Cannot get contact photo", SharedEnums.LogLevel.Warn, ex);
            }

            // Get default image
            Uri defaultUri = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);

            #region Set data

            // Image
            ImgGalroLin.ImageSource = contactPhoto.ToBitmapImage() 
                                            ?? new BitmapImage(defaultUri);

            // The full name, id and role text blocks are filled before the detail fields.
            TxblFullName.Text = _simsContact.ChosenFullName;
            TxblHiddenSimsPersonId.Text = _simsContactId.ToString();
            TxblHiddenSimsRole.Text = _simsContact.RoleText;

            // The same group list is rebuilt in the selection handler to match groups against
            // Border tags, so names and order must agree between the two calls.
            LsbSimsContactGroups.ItemsSource = _simsContact.GetSimsContactGroups();

            // EscapeBlank is applied to every free-text field.
            TxtForename.Text = _simsContact.Forename.EscapeBlank();
            TxtMiddleName.Text = _simsContact.MiddleName.EscapeBlank();
            TxtSurname.Text = _simsContact.Surname.EscapeBlank();
            // Lookup values fall back to an empty string before EscapeBlank, so a missing Title or
            // Gender takes the same path as a blank one.
            TxtTitle.Text = (_simsContact.Title?.Description ?? string.Empty).EscapeBlank();
            TxtGender.Text = (_simsContact.Gender?.Description ?? string.Empty).EscapeBlank();
            TxtDateOfBirth.Text = _simsContact.DateOfBirth.ToSimsFormattedDate();
            TxtHonours.Text = _simsContact.Honours.EscapeBlank();
            TxtSalutation.Text = _simsContact.Salutation.EscapeBlank();
            TxtAddressee.Text = _simsContact.Addressee.EscapeBlank();
            TxtParentalBallot.Text = _simsContact.ParentalBallot.ToYesNo();
            TxtAddress.Text = contactAddress ?? string.Empty;

            // Main and Primary are true only when the code matches "T" after ToLowerTrim on both
            // sides; a null Main or Primary makes the whole comparison null, which compares as
            // false.
            LsbTelephones.ItemsSource = _simsContact.Phones.Value.Cast<Telephone>()
                .Select(t => new Models.Sims.SimsTelephone
                {
                    Location = t.Location?.Description,
                    Device = t.Device?.Description,
                    Main = t.Main?.Code.ToLowerTrim() == "T".ToLowerTrim(),
                    Primary = t.Primary?.Code.ToLowerTrim() == "T".ToLowerTrim(),
                    Number = t.Number,
                    Notes = t.Notes
                })
                .ToList();

            // Email flags follow the same "T" rule as the telephone flags above.
            LsbEmails.ItemsSource = _simsContact.Emails.Value.Cast<EMail>()
                .Select(e => new Models.Sims.SimsEmail
                {
                    Address = e.Address,
                    Location = e.Location?.Description,
                    Main = e.Main?.Code.ToLowerTrim() == "T".ToLowerTrim(),
                    Primary = e.Primary?.Code.ToLowerTrim() == "T".ToLowerTrim(),
                    Notes = e.Notes
                })
                .ToList();

            // No ToList here, so the projection is deferred and runs each time the list box
            // enumerates its source.
            LsbContacts.ItemsSource = _simsContact.RelationshipsAttribute.Value.Cast<StudentRelationshipExt>()
                .Select(r => new Models.Sims.SimsAssociatedPerson
                {
                    PersonId = r.PersonID,
                    Priority = r.Priority,
                    Relationship = r.RelationType.Description,
                    Forename = r.Forename,
                    Surname = r.Surname,
                    Gender = r.Gender,
                    RegistrationGroup = r.RegGroup,
                    YearGroup = r.YearGroup,
                    CourtOrder = r.LegalOrder.ToYesNo()
                });

            // The same empty-string fallback applies to the language, nationality and occupation
            // lookups.
            TxtFirstLanguage.Text = (_simsContact.FirstLanguage?.Description ?? string.Empty).EscapeBlank();
            TxtTranslatorRequired.Text = _simsContact.Translator.ToYesNo();
            TxtNationality.Text = (_simsContact.Nation?.Description ?? string.Empty).EscapeBlank();
            TxtPlaceOfWork.Text = _simsContact.WorkPlace.EscapeBlank(); 
            TxtJobTitle.Text = _simsContact.JobTitle.EscapeBlank(); 
            TxtOccupation.Text = (_simsContact.Occupation?.Description ?? string.Empty).EscapeBlank();

            #endregion

            //Hide overlay
            GrdOverlay.Hide(false);

            //Hide loading information
            await ThreadHelpers.Sleep();
            // Only here, on the success path, does _isDataLoaded become true after the overlay and
            // loading control are hidden.
            OvcLoading.HideLoading();

            // Complete data loading
            _isDataLoaded = true;

            // Log
            Log.Event("Loaded data");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize timers
        /// </summary>
        private void InitTimers()
        {
            // Log
            Log.Event("Initializing timers");

            // Simulate loading data
            _loadingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = 1.Seconds() };
            // The handler stops the timer on its first tick, so LoadData runs once per InitTimers
            // call.
            _loadingTimer.Tick += LoadingTimer_OnTick;
            _loadingTimer.Start();
        }

        #endregion

        #region Events

        /// <summary>
        /// Constructor
        /// </summary>
        public ViewSimsContactDetailsDialog(int simsContactId)
        {
            // Must run before anything touches named controls such as the overlay or the list
            // boxes.
            InitializeComponent();

            // Log
            Log.Event("Initialized");

            // Only stores the id; loading is deferred to the Loaded event and the timer tick.
            _simsContactId = simsContactId;
        }

        /// <summary>
        /// Window OnLoaded
        /// </summary>
        private void ViewSimsContactDetailsDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Guards against reloading when Loaded is raised again after a successful load.
            if (_isDataLoaded)
                return;

            // Log
            Log.Event("Loaded");

            // Show overlay
            OvcLoading.ShowLoading();

            // Initialize timers
            InitTimers();
        }

        /// <summary>
        /// Window OnUnloaded
        /// </summary>
        private void ViewSimsContactDetailsDialog_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Log
            Log.Event("Unloaded");

            // Stop tracking
            SnackbarHelpers.Untrack(SnbViewSimsContactDetails);
        }

        /// <summary>
        /// Event Close OnClick
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Log
            Log.Event("Button Close is OnClick");

            // Closing raises Unloaded, which stops snackbar tracking.
            Close();
        }

        /// <summary>
        /// Tick Timer
        /// </summary>
        private void LoadingTimer_OnTick(object sender, EventArgs e)
        {
            // If stopping the timer throws, a new timer is started, but LoadData below still runs
            // in both cases.
            try
            {
                // Stop timer
                _loadingTimer.Stop();
                // Clearing the field lets a later InitTimers create a fresh timer.
                _loadingTimer = null;
            }
            catch (Exception ex)
            {
                // Log
                Log.Event("Loading timer crashed. Try to initialize again",
                    ex,
                    SharedEnums.LogLevel.Error);

                // Restart timer
                InitTimers();
            }

            // Load data
            LoadData();
        }

        /// <summary>
        /// LsbSimsApplicantGroups OnSelectionChanged
        /// </summary>
        private void LsbSimsApplicantGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Scrolling errors are logged and not rethrown.
            try
            {
                // A cleared selection gives null and nothing scrolls.
                var newSelectedSimsContactGroup = LsbSimsContactGroups.SelectedItem as Models.App.SimsPersonGroup;
                if (newSelectedSimsContactGroup == null)
                    return;

                var allGroups = _simsContact.GetSimsContactGroups();

                // Group sections are the Borders in the scroll viewer whose Tag matches a group
                // name, ignoring case.
                var simsContactGroupControls = ScvSimsDetails.ChildrenOfType<Border>()
                    .Where(b => b.Tag != null && allGroups.Any(g => g.Name.ToLower() == b.Tag.ToString().ToLower()))
                    .ToList();

                if (simsContactGroupControls.IsEmpty())
                    return;

                // Accumulates the height of every section placed before the selected one.
                double? offset = 0;

                // Walks the groups in order, adding each earlier section's ActualHeight plus its
                // top margin until the selected index is reached.
                foreach (var simsContactGroup in allGroups)
                {
                    if (simsContactGroup.Index == newSelectedSimsContactGroup.Index)
                    {
                        // 32 is added only when some section precedes the selected one. For
                        // example, two earlier sections 200 and 150 high with top margins of 10
                        // give 210 + 160 + 32 = 402, while selecting the first group scrolls to 0.
                        offset += offset == 0 ? 0 : 32;
                        ScvSimsDetails.ScrollToVerticalOffset(offset.Value);
                        break;
                    }

                    // A group with no matching Border adds nothing to the offset.
                    var borderControl = simsContactGroupControls.FirstOrDefault(g =>
                        g.Tag.ToString().ToLower() == simsContactGroup.Name.ToLower());

                    if (borderControl != null)
                        offset += borderControl.ActualHeight + borderControl.Margin.Top;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot scroll into selected group", ex, SharedEnums.LogLevel.Error);
            }
        }

        #endregion
    }
}
