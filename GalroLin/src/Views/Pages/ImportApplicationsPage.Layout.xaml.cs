/*
 * Binds the page's named XAML elements to typed fields and attaches their event handlers. The
 * constructor loads the markup with InitializeComponent, then ConnectLayout looks each name up
 * with FindName, casts the result to the field's declared type and subscribes handler methods of
 * this class. Many handlers are shared: Stepper_OnChecked serves eight steppers, the GridView_On*
 * handlers serve six grids, and the sync-fields filter, list and select-all handlers each serve
 * several controls. Shared handlers can only tell their sources apart by the sender argument. The
 * fields stay null until ConnectLayout returns, and ConnectLayout must run only once, or each
 * handler would run twice per event.
 */
#region Directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using AccessControlProcesses;
using AdmissionsEntities;
using AdmissionsEntities.ReadModels;
using AssessmentProcesses;
using AssessmentProcesses.CourseworkAssessments;
using Common;
using Common.Controls;
using Ookii.Dialogs.Wpf;
using SchoolOrganiserEntities.ReadModels;
using Shared.Models;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Charting.Models;

#endregion

namespace GalroLin.Views.Pages {
    /// <summary>
    /// Interaction logic for ImportApplications.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage {
        #region Named Elements

        /// <summary>
        /// Held as a transform rather than an element: setting its ScaleX or ScaleY rescales
        /// whatever element it is applied to, with no need to find that element.
        /// </summary>
        internal System.Windows.Media.ScaleTransform StConnector;
        internal Grid GrdSteppers;
        /// <summary>
        /// First of the eight Stepper fields (StpForms through StpImport). All of them raise
        /// Checked into the one Stepper_OnChecked handler.
        /// </summary>
        internal Common.Controls.Stepper StpForms;
        internal Common.Controls.Stepper StpStudentsMatching;
        internal Common.Controls.Stepper StpNewApplications;
        internal Common.Controls.Stepper StpExistingApplications;
        internal Common.Controls.Stepper StpExistingStudents;
        internal Common.Controls.Stepper StpContactsMatching;
        internal Common.Controls.Stepper StpAddresses;
        internal Common.Controls.Stepper StpImport;
        internal Border BdrMainContainer;
        internal Border BdrForms;
        /// <summary>
        /// Fully qualified because both System.Windows.Controls and System.Windows.Forms are
        /// imported and each defines ListBox, so the short name would be ambiguous and would not
        /// compile. The same applies to the RadioButton and ProgressBar fields below.
        /// </summary>
        internal System.Windows.Controls.ListBox LsbForms;
        /// <summary>
        /// The only grid in this page that also subscribes SelectionChanging, which runs before a
        /// selection change is applied, as well as SelectionChanged, which runs after it.
        /// </summary>
        internal RadGridView GrdvStudents;
        internal Border BdrStudentsNotFound;
        internal Border BdrFormOverlay;
        internal StackPanel SpnNoStudentData;
        internal Border BdrDuplicateStudentsWarning;
        internal StackPanel SpnInstructions;
        internal StackPanel SpnNoApplicationFormData;
        internal TextBlock TxblHelpUrl;
        internal StackPanel SpnInvalidApplicationFormData;
        internal StackPanel SpnSimsDatabaseTimeout;
        internal Border BdrStudentsMatching;
        internal StackPanel SpnStudentsMatchingHeader;
        /// <summary>
        /// The auto-match and manual-match radio buttons share RbtnStudentsMatching_OnChecked. Only
        /// Checked is subscribed, so a button that turns off raises nothing here.
        /// </summary>
        internal System.Windows.Controls.RadioButton RbtnSmAutoMatch;
        internal System.Windows.Controls.RadioButton RbtnSmManualMatch;
        internal Border BdrSmAutoMatchWrapper;
        /// <summary>
        /// A Run is an inline segment inside a TextBlock, so setting its Text replaces only that
        /// part of the surrounding sentence. The same holds for the other Run fields.
        /// </summary>
        internal Run TxblSmTotalAutoMatchStudents;
        internal RadGridView GrdvSmAutoMatchStudents;
        internal Border BdrSmAutoMatchStudentsNotFound;
        internal Border BdrSmManualMatchWrapper;
        internal Border BdrSmGalroLinStudent;
        /// <summary>
        /// An ImageBrush rather than an Image element; setting its ImageSource changes the picture
        /// painted by whatever element uses the brush as a fill or background.
        /// </summary>
        internal ImageBrush ImgSmGalroLinStudent;
        internal TextBlock TxblSmGalroLinStudentIndex;
        internal TextBlock TxblSmGalroLinStudentFullName;
        internal TextBlock TxblSmGalroLinStudentBirthday;
        /// <summary>
        /// A Material Design PackIcon; its Kind property picks the glyph that is drawn.
        /// </summary>
        internal PackIcon IcoSmGalroLinStudentGender;
        internal TextBlock TxblSmGalroLinStudentEmail;
        internal TextBlock TxblSmGalroLinStudentTelephone;
        internal TextBlock TxblSmGalroLinStudentAddress;
        internal TextBlock TxblSmGalroLinStudentAssociatedPersonFullNames;
        internal TextBlock TxblSmGalroLinStudentAssociatedPersonRelationships;
        internal TextBlock TxblSmGalroLinStudentArn;
        internal TextBlock TxblSmGalroLinStudentAppStatus;
        internal TextBlock TxblSmGalroLinStudentOfferStatus;
        internal TextBlock TxblSmGalroLinStudentEnrollmentStatus;
        internal TextBlock TxblSmGalroLinStudentImportedOn;
        internal TextBlock TxblSmGalroLinStudentGroups;
        /// <summary>
        /// Six connector-line grids, through BdrSmGalroLinStudentConnectLineBottom. The Top and
        /// Bottom fields are typed as Grid despite their prefix, and the casts in ConnectLayout
        /// must keep matching the element type in the markup.
        /// </summary>
        internal Grid GrdSmBestMatchConnectLine;
        internal Grid GrdSmManualMatchConnectLine;
        internal Grid BdrSmGalroLinStudentConnectLineTop;
        internal Grid GrdSmNewApplicationConnectLine;
        internal Grid GrdSmSkipStudentConnectLine;
        internal Grid BdrSmGalroLinStudentConnectLineBottom;
        internal PackIcon IcoSmGalroLinStudent;
        /// <summary>
        /// Holds the four matching choices below: best match, manual match, new application and
        /// skip student. Each choice has an icon and a border wired to the same set of mouse
        /// events.
        /// </summary>
        internal Grid GrdStudentsMatchingOptions;
        internal PackIcon IcoSmBestMatch;
        internal Border BdrSmBestMatch;
        internal TextBlock TxblSmBestMatchTitle;
        internal TextBlock TxblSmBestMatchFullName;
        internal TextBlock TxblSmBestMatchBirthday;
        internal PackIcon IcoSmBestMatchGender;
        internal TextBlock TxblSmBestMatchEmail;
        internal TextBlock TxblSmBestMatchTelephone;
        internal TextBlock TxblSmBestMatchAddress;
        internal TextBlock TxblSmBestMatchAssociatedPersonFullNames;
        internal TextBlock TxblSmBestMatchAssociatedPersonRelationships;
        internal PackIcon IcoSmManualMatch;
        internal Border BdrSmManualMatch;
        internal Grid GrdSmManualMatchWrapper;
        internal TextBlock TxblSmManualMatchFullName;
        internal PackIcon IcoSmManualMatchFullName;
        internal TextBlock TxblSmManualMatchBirthday;
        internal PackIcon IcoSmManualMatchGender;
        internal TextBlock TxblSmManualMatchEmail;
        internal TextBlock TxblSmManualMatchTelephone;
        internal TextBlock TxblSmManualMatchAddress;
        internal TextBlock TxblSmManualMatchAssociatedPersonFullNames;
        internal TextBlock TxblSmManualMatchAssociatedPersonRelationships;
        internal PackIcon IcoSmNewApplication;
        internal Border BdrSmNewApplication;
        internal PackIcon IcoSmSkipStudent;
        internal Border BdrSmSkipStudent;
        internal Grid GrdSmActions;
        internal Grid GrdSmProgressWrapper;
        internal Run TxblSmCurrentProgress;
        internal Run TxblSmEstimatedTime;
        internal TextBlock TxblSmCurrentPercentage;
        /// <summary>
        /// Together with the two Runs and the percentage TextBlock above, this makes up the
        /// progress readout for the matching pass.
        /// </summary>
        internal System.Windows.Controls.ProgressBar PgbSmPercentage;
        internal RadButton BtnSmPrevious;
        internal RadButton BtnSmConfirm;
        internal PackIcon IcoSmConfirm;
        internal TextBlock TxblSmConfirm;
        internal Border BdrSmOverlay;
        internal Border BdrNewApplications;
        internal StackPanel SpnNewApplicationsHeaders;
        internal System.Windows.Controls.RadioButton RbtnNewApplicationList;
        internal System.Windows.Controls.RadioButton RbtnNewApplicationSyncFields;
        internal Grid GrdNewApplicationList;
        internal Border BdrRegistrationDetails;
        /// <summary>
        /// Of the three registration combo boxes, only CboIntakeGroups has a handler attached in
        /// ConnectLayout. The admission group and year taught in boxes are looked up but not
        /// subscribed.
        /// </summary>
        internal RadComboBox CboIntakeGroups;
        internal RadComboBox CboAdmissionGroups;
        internal RadComboBox CboYearTaughtIns;
        internal RadGridView GrdvNewApplications;
        internal Border BdrNewApplicationsNotFound;
        internal Grid GrdNewApplicationSyncFields;
        internal Border BdrNewApplicationsAllFields;
        /// <summary>
        /// One of three filter boxes, one each for new applications, existing applications and
        /// existing students. All three raise TextChanged into TxtFilter_OnTextChanged, so the
        /// sender is what identifies the list being filtered.
        /// </summary>
        internal RadWatermarkTextBox TxtNewApplicationsFilter;
        internal RadButton BtnClearNewApplicationsFilter;
        internal System.Windows.Controls.ListBox LsbNewApplicationSyncGroups;
        internal Border BdrExistingApplications;
        internal StackPanel SpnExistingApplicationsHeaders;
        internal System.Windows.Controls.RadioButton RbtnExistingApplicationList;
        internal System.Windows.Controls.RadioButton RbtnExistingApplicationSyncFields;
        internal Grid GrdExistingApplicationList;
        internal RadGridView GrdvExistingApplications;
        internal Border BdrExistingApplicationsNotFound;
        internal Grid GrdExistingApplicationSyncFields;
        internal Border BdrExistingApplicationsAllFields;
        internal RadWatermarkTextBox TxtExistingApplicationsFilter;
        internal RadButton BtnClearExistingApplicationsFilter;
        internal System.Windows.Controls.ListBox LsbExistingApplicationSyncGroups;
        internal Border BdrExistingStudents;
        internal StackPanel SpnExistingStudentsHeaders;
        internal System.Windows.Controls.RadioButton RbtnExistingStudentList;
        internal System.Windows.Controls.RadioButton RbtnExistingStudentSyncFields;
        internal Grid GrdExistingStudentList;
        internal RadGridView GrdvExistingStudents;
        internal Border BdrExistingStudentsNotFound;
        internal Grid GrdExistingStudentSyncFields;
        internal Border BdrExistingStudentsAllFields;
        internal RadWatermarkTextBox TxtExistingStudentsFilter;
        internal RadButton BtnClearExistingStudentsFilter;
        internal System.Windows.Controls.ListBox LsbExistingStudentSyncGroups;
        internal Border BdrContactsMatching;
        internal Run TxblContactsMatchingEstimationTime;
        internal RadGridView GrdvContactsMatching;
        internal Border BdrContactsMatchingNotFound;
        internal TextBlock TxblContactsMatchingProgress;
        internal Border BdrAddresses;
        internal Border BdrStayAllAtSameAddress;
        /// <summary>
        /// Twelve named ColumnDefinitions for the address review layout. Holding them lets code
        /// read or set each column's Width at run time.
        /// </summary>
        internal ColumnDefinition CdAddressNumber;
        internal ColumnDefinition CdCurrentSimsAddress;
        internal ColumnDefinition CdGalroLinAddress;
        internal ColumnDefinition CdSimsAddress;
        internal ColumnDefinition CdGalroLinFullName;
        internal ColumnDefinition CdGalroLinRole;
        internal ColumnDefinition CdGalroLinNewAddress;
        internal ColumnDefinition CdGalroLinApplicant;
        internal ColumnDefinition CdSimsFullName;
        internal ColumnDefinition CdSimsRole;
        internal ColumnDefinition CdSimsLinkPeople;
        internal ColumnDefinition CdSimsAddresses;
        /// <summary>
        /// Unlike the other six grids, this one gets no event handlers in ConnectLayout.
        /// </summary>
        internal RadGridView GrdvAddresses;
        internal Border BdrImport;
        /// <summary>
        /// First of five summary groups on the import step: new applications, existing
        /// applications, existing students, contacts matching and addresses. Each group has a pie
        /// chart, its doughnut series, a summary list, a button that jumps back to that step and a
        /// no-data control.
        /// </summary>
        internal RadPieChart CrtNewApplications;
        internal DoughnutSeries CrtsNewApplications;
        internal System.Windows.Controls.ListBox LsbNewApplicationsSummary;
        internal RadButton BtnGoToNewApplicationsStep;
        internal GalroLin.Views.Controls.NoDataControl CtrlNewApplicationsNoData;
        internal RadPieChart CrtExistingApplications;
        internal DoughnutSeries CrtsExistingApplications;
        internal System.Windows.Controls.ListBox LsbExistingApplicationsSummary;
        internal RadButton BtnGoToExistingApplicationsStep;
        internal GalroLin.Views.Controls.NoDataControl CtrlExistingApplicationsNoData;
        internal RadPieChart CrtExistingStudents;
        internal DoughnutSeries CrtsExistingStudents;
        internal System.Windows.Controls.ListBox LsbExistingStudentsSummary;
        internal RadButton BtnGoToExistingStudentsStep;
        internal GalroLin.Views.Controls.NoDataControl CtrlExistingStudentsNoData;
        internal RadPieChart CrtContactsMatching;
        internal DoughnutSeries CrtsContactsMatching;
        internal System.Windows.Controls.ListBox LsbContactsMatchingSummary;
        internal RadButton BtnGoToContactsMatchingStep;
        internal GalroLin.Views.Controls.NoDataControl CtrlContactsMatchingNoData;
        internal RadPieChart CrtAddresses;
        internal DoughnutSeries CrtsAddresses;
        internal System.Windows.Controls.ListBox LsbAddressesSummary;
        internal RadButton BtnGoToReviewAddressesStep;
        internal GalroLin.Views.Controls.NoDataControl CtrlAddressesNoData;
        /// <summary>
        /// The main overlay and the snackbar are looked up but have no events attached here. The
        /// snackbar is the Material Design control, which shows queued messages.
        /// </summary>
        internal Border BdrMainOverlay;
        internal Snackbar SnbImportApplications;
        internal RadButton BtnBack;
        internal RadButton BtnNext;
        internal Grid GrdAdditionalControls;
        /// <summary>
        /// Four "select all" borders, for students, new applications, existing applications and
        /// existing students. All of them send PreviewMouseDown to
        /// BdrSelectAllRows_OnPreviewMouseDown.
        /// </summary>
        internal Border BdrAllStudents;
        internal Border BdrAllNewApplications;
        internal Border BdrAllExistingApplications;
        internal Border BdrAllExistingStudents;

        #endregion

        #region Constructors

        /// <summary>
        /// InitializeComponent loads the markup and registers its names, so it must come before
        /// ConnectLayout. Every FindName call made earlier would return null.
        /// </summary>
        public ImportApplicationsPage() {
            InitializeComponent();
            ConnectLayout();
        }
        #endregion

        #region Layout

        /// <summary>
        /// Each lookup casts the FindName result directly. If a name is missing from the markup,
        /// the field becomes null and the following += throws NullReferenceException. If the
        /// element in the markup has a different type, the cast throws InvalidCastException.
        /// Renaming either the field or the XAML element therefore needs the other renamed too,
        /// because nameof ties the lookup to the field name.
        /// </summary>
        private void ConnectLayout() {
            // GotFocus is a bubbling routed event, so this handler also runs whenever a control
            // inside the page gains focus, not only the page itself.
            GotFocus += ImportApplicationsPage_OnGotFocus;
            // Loaded and Unloaded can fire more than once as the page leaves and rejoins the
            // visual tree. Subscribing here, once, in the constructor keeps those repeats from
            // adding duplicate handlers.
            Loaded += ImportStudentsPage_OnLoaded;
            Unloaded += ImportApplicationsPage_OnUnloaded;

            // FindName resolves any object registered in the page's name scope, including
            // non-visual ones such as this transform, the ImageBrush, the ColumnDefinitions and
            // the DoughnutSeries.
            StConnector = (System.Windows.Media.ScaleTransform)FindName(nameof(StConnector));
            GrdSteppers = (Grid)FindName(nameof(GrdSteppers));

            // Every stepper goes to the same handler. If the markup sets one of them checked, that
            // happens inside InitializeComponent, before this subscription exists, so the handler
            // does not see the initial state.
            StpForms = (Common.Controls.Stepper)FindName(nameof(StpForms));
            StpForms.Checked += Stepper_OnChecked;
            StpStudentsMatching = (Common.Controls.Stepper)FindName(nameof(StpStudentsMatching));
            StpStudentsMatching.Checked += Stepper_OnChecked;
            StpNewApplications = (Common.Controls.Stepper)FindName(nameof(StpNewApplications));
            StpNewApplications.Checked += Stepper_OnChecked;
            StpExistingApplications = (Common.Controls.Stepper)FindName(nameof(StpExistingApplications));
            StpExistingApplications.Checked += Stepper_OnChecked;
            StpExistingStudents = (Common.Controls.Stepper)FindName(nameof(StpExistingStudents));
            StpExistingStudents.Checked += Stepper_OnChecked;
            StpContactsMatching = (Common.Controls.Stepper)FindName(nameof(StpContactsMatching));
            StpContactsMatching.Checked += Stepper_OnChecked;
            StpAddresses = (Common.Controls.Stepper)FindName(nameof(StpAddresses));
            StpAddresses.Checked += Stepper_OnChecked;
            StpImport = (Common.Controls.Stepper)FindName(nameof(StpImport));
            StpImport.Checked += Stepper_OnChecked;

            BdrMainContainer = (Border)FindName(nameof(BdrMainContainer));
            BdrForms = (Border)FindName(nameof(BdrForms));

            // The preview event tunnels, so it runs before the ListBoxItem processes the click and
            // before any SelectionChanged that click causes. If the preview handler marks the
            // event handled, the click does not change the selection.
            LsbForms = (System.Windows.Controls.ListBox)FindName(nameof(LsbForms));
            LsbForms.PreviewMouseLeftButtonDown += LsbForms_OnPreviewMouseLeftButtonDown;
            LsbForms.SelectionChanged += LsbForms_OnSelectionChanged;

            // DataLoaded runs once the grid has bound its rows. Filtering runs before a column
            // filter is applied and Filtered after it. DistinctValuesLoading and
            // FilterOperatorsLoading run while a column's filter popup is being filled. Searched
            // runs after a search-panel search. Five other grids share these filter and search
            // handlers.
            GrdvStudents = (RadGridView)FindName(nameof(GrdvStudents));
            GrdvStudents.DataLoaded += GrdvStudents_OnDataLoaded;
            GrdvStudents.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvStudents.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvStudents.Filtered += GridView_OnFiltered;
            GrdvStudents.Filtering += GridView_OnFiltering;
            // IsVisible also turns false when an ancestor is hidden or the grid leaves the tree,
            // so this handler runs when the containing step is hidden or shown, not only when the
            // grid's own Visibility changes.
            GrdvStudents.IsVisibleChanged += GrdvStudents_OnIsVisibleChanged;
            GrdvStudents.Searched += GridView_OnSearched;
            GrdvStudents.SelectionChanged += GrdvStudents_OnSelectionChanged;
            GrdvStudents.SelectionChanging += GrdvStudents_OnSelectionChanging;

            BdrStudentsNotFound = (Border)FindName(nameof(BdrStudentsNotFound));
            BdrFormOverlay = (Border)FindName(nameof(BdrFormOverlay));
            SpnNoStudentData = (StackPanel)FindName(nameof(SpnNoStudentData));
            BdrDuplicateStudentsWarning = (Border)FindName(nameof(BdrDuplicateStudentsWarning));
            SpnInstructions = (StackPanel)FindName(nameof(SpnInstructions));
            SpnNoApplicationFormData = (StackPanel)FindName(nameof(SpnNoApplicationFormData));

            // A TextBlock has no Click event, so the mouse-down preview is what makes this help
            // text respond to a click.
            TxblHelpUrl = (TextBlock)FindName(nameof(TxblHelpUrl));
            TxblHelpUrl.PreviewMouseLeftButtonDown += TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown;

            SpnInvalidApplicationFormData = (StackPanel)FindName(nameof(SpnInvalidApplicationFormData));
            SpnSimsDatabaseTimeout = (StackPanel)FindName(nameof(SpnSimsDatabaseTimeout));
            BdrStudentsMatching = (Border)FindName(nameof(BdrStudentsMatching));
            SpnStudentsMatchingHeader = (StackPanel)FindName(nameof(SpnStudentsMatchingHeader));

            // Only the button that becomes checked raises Checked, so one switch between auto and
            // manual matching gives one call to the shared handler.
            RbtnSmAutoMatch = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnSmAutoMatch));
            RbtnSmAutoMatch.Checked += RbtnStudentsMatching_OnChecked;
            RbtnSmManualMatch = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnSmManualMatch));
            RbtnSmManualMatch.Checked += RbtnStudentsMatching_OnChecked;

            BdrSmAutoMatchWrapper = (Border)FindName(nameof(BdrSmAutoMatchWrapper));
            TxblSmTotalAutoMatchStudents = (Run)FindName(nameof(TxblSmTotalAutoMatchStudents));

            // Same filter, search and visibility wiring as GrdvStudents, but this grid has no
            // SelectionChanged or SelectionChanging subscription.
            GrdvSmAutoMatchStudents = (RadGridView)FindName(nameof(GrdvSmAutoMatchStudents));
            GrdvSmAutoMatchStudents.DataLoaded += GrdvSmAutoMatchStudents_OnDataLoaded;
            GrdvSmAutoMatchStudents.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvSmAutoMatchStudents.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvSmAutoMatchStudents.Filtered += GridView_OnFiltered;
            GrdvSmAutoMatchStudents.Filtering += GridView_OnFiltering;
            GrdvSmAutoMatchStudents.IsVisibleChanged += GrdvSmAutoMatchStudents_OnIsVisibleChanged;
            GrdvSmAutoMatchStudents.Searched += GridView_OnSearched;

            BdrSmAutoMatchStudentsNotFound = (Border)FindName(nameof(BdrSmAutoMatchStudentsNotFound));
            BdrSmManualMatchWrapper = (Border)FindName(nameof(BdrSmManualMatchWrapper));
            BdrSmGalroLinStudent = (Border)FindName(nameof(BdrSmGalroLinStudent));
            ImgSmGalroLinStudent = (ImageBrush)FindName(nameof(ImgSmGalroLinStudent));
            TxblSmGalroLinStudentIndex = (TextBlock)FindName(nameof(TxblSmGalroLinStudentIndex));

            // The full-name text is made clickable through its mouse-down preview. None of the
            // other student detail fields below has a handler.
            TxblSmGalroLinStudentFullName = (TextBlock)FindName(nameof(TxblSmGalroLinStudentFullName));
            TxblSmGalroLinStudentFullName.PreviewMouseLeftButtonDown += TxblSmViewOnGalroLin_OnPreviewMouseLeftButtonDown;

            TxblSmGalroLinStudentBirthday = (TextBlock)FindName(nameof(TxblSmGalroLinStudentBirthday));
            IcoSmGalroLinStudentGender = (PackIcon)FindName(nameof(IcoSmGalroLinStudentGender));
            TxblSmGalroLinStudentEmail = (TextBlock)FindName(nameof(TxblSmGalroLinStudentEmail));
            TxblSmGalroLinStudentTelephone = (TextBlock)FindName(nameof(TxblSmGalroLinStudentTelephone));
            TxblSmGalroLinStudentAddress = (TextBlock)FindName(nameof(TxblSmGalroLinStudentAddress));
            TxblSmGalroLinStudentAssociatedPersonFullNames = (TextBlock)FindName(nameof(TxblSmGalroLinStudentAssociatedPersonFullNames));
            TxblSmGalroLinStudentAssociatedPersonRelationships = (TextBlock)FindName(nameof(TxblSmGalroLinStudentAssociatedPersonRelationships));
            TxblSmGalroLinStudentArn = (TextBlock)FindName(nameof(TxblSmGalroLinStudentArn));
            TxblSmGalroLinStudentAppStatus = (TextBlock)FindName(nameof(TxblSmGalroLinStudentAppStatus));
            TxblSmGalroLinStudentOfferStatus = (TextBlock)FindName(nameof(TxblSmGalroLinStudentOfferStatus));
            TxblSmGalroLinStudentEnrollmentStatus = (TextBlock)FindName(nameof(TxblSmGalroLinStudentEnrollmentStatus));
            TxblSmGalroLinStudentImportedOn = (TextBlock)FindName(nameof(TxblSmGalroLinStudentImportedOn));
            TxblSmGalroLinStudentGroups = (TextBlock)FindName(nameof(TxblSmGalroLinStudentGroups));
            // The connector grids are only looked up here. Any hover or selection styling on them
            // has to be set from the option handlers below.
            GrdSmBestMatchConnectLine = (Grid)FindName(nameof(GrdSmBestMatchConnectLine));
            GrdSmManualMatchConnectLine = (Grid)FindName(nameof(GrdSmManualMatchConnectLine));
            BdrSmGalroLinStudentConnectLineTop = (Grid)FindName(nameof(BdrSmGalroLinStudentConnectLineTop));
            GrdSmNewApplicationConnectLine = (Grid)FindName(nameof(GrdSmNewApplicationConnectLine));
            GrdSmSkipStudentConnectLine = (Grid)FindName(nameof(GrdSmSkipStudentConnectLine));
            BdrSmGalroLinStudentConnectLineBottom = (Grid)FindName(nameof(BdrSmGalroLinStudentConnectLineBottom));
            IcoSmGalroLinStudent = (PackIcon)FindName(nameof(IcoSmGalroLinStudent));
            GrdStudentsMatchingOptions = (Grid)FindName(nameof(GrdStudentsMatchingOptions));

            // MouseEnter and MouseLeave are direct events and do not route to parent elements.
            // Each icon and each border that should react to hover is therefore subscribed on its
            // own.
            IcoSmBestMatch = (PackIcon)FindName(nameof(IcoSmBestMatch));
            IcoSmBestMatch.MouseEnter += IcoSmBestMatch_OnMouseEnter;
            IcoSmBestMatch.MouseLeave += IcoSmBestMatch_OnMouseLeave;
            IcoSmBestMatch.PreviewMouseLeftButtonDown += IcoSmBestMatch_OnPreviewMouseLeftButtonDown;

            // The best-match border repeats the icon's enter, leave and mouse-down wiring with its
            // own handlers, so hovering or clicking either the icon or the card reaches this
            // option.
            BdrSmBestMatch = (Border)FindName(nameof(BdrSmBestMatch));
            BdrSmBestMatch.MouseEnter += BdrSmBestMatch_OnMouseEnter;
            BdrSmBestMatch.MouseLeave += BdrSmBestMatch_OnMouseLeave;
            BdrSmBestMatch.PreviewMouseLeftButtonDown += BdrSmBestMatch_OnPreviewMouseLeftButtonDown;

            TxblSmBestMatchTitle = (TextBlock)FindName(nameof(TxblSmBestMatchTitle));
            TxblSmBestMatchFullName = (TextBlock)FindName(nameof(TxblSmBestMatchFullName));
            TxblSmBestMatchBirthday = (TextBlock)FindName(nameof(TxblSmBestMatchBirthday));
            IcoSmBestMatchGender = (PackIcon)FindName(nameof(IcoSmBestMatchGender));
            TxblSmBestMatchEmail = (TextBlock)FindName(nameof(TxblSmBestMatchEmail));
            TxblSmBestMatchTelephone = (TextBlock)FindName(nameof(TxblSmBestMatchTelephone));
            TxblSmBestMatchAddress = (TextBlock)FindName(nameof(TxblSmBestMatchAddress));
            TxblSmBestMatchAssociatedPersonFullNames = (TextBlock)FindName(nameof(TxblSmBestMatchAssociatedPersonFullNames));
            TxblSmBestMatchAssociatedPersonRelationships = (TextBlock)FindName(nameof(TxblSmBestMatchAssociatedPersonRelationships));

            IcoSmManualMatch = (PackIcon)FindName(nameof(IcoSmManualMatch));
            IcoSmManualMatch.MouseEnter += IcoSmManualMatch_OnMouseEnter;
            IcoSmManualMatch.MouseLeave += IcoSmManualMatch_OnMouseLeave;
            IcoSmManualMatch.PreviewMouseLeftButtonDown += IcoSmManualMatch_OnPreviewMouseLeftButtonDown;

            BdrSmManualMatch = (Border)FindName(nameof(BdrSmManualMatch));
            BdrSmManualMatch.MouseEnter += BdrSmManualMatch_OnMouseEnter;
            BdrSmManualMatch.MouseLeave += BdrSmManualMatch_OnMouseLeave;
            BdrSmManualMatch.PreviewMouseLeftButtonDown += BdrSmManualMatch_OnPreviewMouseLeftButtonDown;

            // The manual-match option has a third hover and click target, its wrapper grid, in
            // addition to its icon and border.
            GrdSmManualMatchWrapper = (Grid)FindName(nameof(GrdSmManualMatchWrapper));
            GrdSmManualMatchWrapper.MouseEnter += GrdSmManualMatchWrapper_OnMouseEnter;
            GrdSmManualMatchWrapper.MouseLeave += GrdSmManualMatchWrapper_OnMouseLeave;
            GrdSmManualMatchWrapper.PreviewMouseLeftButtonDown += GrdSmManualMatchWrapper_OnPreviewMouseLeftButtonDown;

            TxblSmManualMatchFullName = (TextBlock)FindName(nameof(TxblSmManualMatchFullName));
            IcoSmManualMatchFullName = (PackIcon)FindName(nameof(IcoSmManualMatchFullName));
            TxblSmManualMatchBirthday = (TextBlock)FindName(nameof(TxblSmManualMatchBirthday));
            IcoSmManualMatchGender = (PackIcon)FindName(nameof(IcoSmManualMatchGender));
            TxblSmManualMatchEmail = (TextBlock)FindName(nameof(TxblSmManualMatchEmail));
            TxblSmManualMatchTelephone = (TextBlock)FindName(nameof(TxblSmManualMatchTelephone));
            TxblSmManualMatchAddress = (TextBlock)FindName(nameof(TxblSmManualMatchAddress));
            TxblSmManualMatchAssociatedPersonFullNames = (TextBlock)FindName(nameof(TxblSmManualMatchAssociatedPersonFullNames));
            TxblSmManualMatchAssociatedPersonRelationships = (TextBlock)FindName(nameof(TxblSmManualMatchAssociatedPersonRelationships));

            // New-application option: the icon and the border are wired the same way as the match
            // options above.
            IcoSmNewApplication = (PackIcon)FindName(nameof(IcoSmNewApplication));
            IcoSmNewApplication.MouseEnter += IcoSmNewApplication_OnMouseEnter;
            IcoSmNewApplication.MouseLeave += IcoSmNewApplication_OnMouseLeave;
            IcoSmNewApplication.PreviewMouseLeftButtonDown += IcoSmNewApplication_OnPreviewMouseLeftButtonDown;

            BdrSmNewApplication = (Border)FindName(nameof(BdrSmNewApplication));
            BdrSmNewApplication.MouseEnter += BdrSmNewApplication_OnMouseEnter;
            BdrSmNewApplication.MouseLeave += BdrSmNewApplication_OnMouseLeave;
            BdrSmNewApplication.PreviewMouseLeftButtonDown += BdrSmNewApplication_OnPreviewMouseLeftButtonDown;

            // Skip-student option, again with separate icon and border handlers.
            IcoSmSkipStudent = (PackIcon)FindName(nameof(IcoSmSkipStudent));
            IcoSmSkipStudent.MouseEnter += IcoSmSkipStudent_OnMouseEnter;
            IcoSmSkipStudent.MouseLeave += IcoSmSkipStudent_OnMouseLeave;
            IcoSmSkipStudent.PreviewMouseLeftButtonDown += IcoSmSkipStudent_OnPreviewMouseLeftButtonDown;

            BdrSmSkipStudent = (Border)FindName(nameof(BdrSmSkipStudent));
            BdrSmSkipStudent.MouseEnter += BdrSmSkipStudent_OnMouseEnter;
            BdrSmSkipStudent.MouseLeave += BdrSmSkipStudent_OnMouseLeave;
            BdrSmSkipStudent.PreviewMouseLeftButtonDown += BdrSmSkipStudent_OnPreviewMouseLeftButtonDown;

            // These fields are only looked up here. The action area, the progress wrapper and the
            // progress texts get no events.
            GrdSmActions = (Grid)FindName(nameof(GrdSmActions));
            GrdSmProgressWrapper = (Grid)FindName(nameof(GrdSmProgressWrapper));
            TxblSmCurrentProgress = (Run)FindName(nameof(TxblSmCurrentProgress));
            TxblSmEstimatedTime = (Run)FindName(nameof(TxblSmEstimatedTime));
            TxblSmCurrentPercentage = (TextBlock)FindName(nameof(TxblSmCurrentPercentage));
            PgbSmPercentage = (System.Windows.Controls.ProgressBar)FindName(nameof(PgbSmPercentage));

            // Previous and Confirm step through the students being matched, separately from the
            // page-level Back and Next buttons at the end.
            BtnSmPrevious = (RadButton)FindName(nameof(BtnSmPrevious));
            BtnSmPrevious.Click += BtnSmPrevious_OnClick;
            BtnSmConfirm = (RadButton)FindName(nameof(BtnSmConfirm));
            BtnSmConfirm.Click += BtnSmConfirm_OnClick;

            IcoSmConfirm = (PackIcon)FindName(nameof(IcoSmConfirm));
            TxblSmConfirm = (TextBlock)FindName(nameof(TxblSmConfirm));
            BdrSmOverlay = (Border)FindName(nameof(BdrSmOverlay));
            BdrNewApplications = (Border)FindName(nameof(BdrNewApplications));
            SpnNewApplicationsHeaders = (StackPanel)FindName(nameof(SpnNewApplicationsHeaders));

            // The list and sync-fields radio buttons switch the new-applications step between its
            // two views. They share RbtnNewApplications_OnChecked, and each of the two later steps
            // has its own pair and handler.
            RbtnNewApplicationList = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnNewApplicationList));
            RbtnNewApplicationList.Checked += RbtnNewApplications_OnChecked;
            RbtnNewApplicationSyncFields = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnNewApplicationSyncFields));
            RbtnNewApplicationSyncFields.Checked += RbtnNewApplications_OnChecked;

            GrdNewApplicationList = (Grid)FindName(nameof(GrdNewApplicationList));
            BdrRegistrationDetails = (Border)FindName(nameof(BdrRegistrationDetails));

            CboIntakeGroups = (RadComboBox)FindName(nameof(CboIntakeGroups));
            CboIntakeGroups.SelectionChanged += CboIntakeGroups_OnSelectionChanged;
            CboAdmissionGroups = (RadComboBox)FindName(nameof(CboAdmissionGroups));
            CboYearTaughtIns = (RadComboBox)FindName(nameof(CboYearTaughtIns));

            // Same grid wiring as GrdvStudents, minus SelectionChanging.
            GrdvNewApplications = (RadGridView)FindName(nameof(GrdvNewApplications));
            GrdvNewApplications.DataLoaded += GrdvNewApplications_OnDataLoaded;
            GrdvNewApplications.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvNewApplications.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvNewApplications.Filtered += GridView_OnFiltered;
            GrdvNewApplications.Filtering += GridView_OnFiltering;
            GrdvNewApplications.IsVisibleChanged += GrdvNewApplications_OnIsVisibleChanged;
            GrdvNewApplications.Searched += GridView_OnSearched;
            GrdvNewApplications.SelectionChanged += GrdvNewApplications_OnSelectionChanged;

            BdrNewApplicationsNotFound = (Border)FindName(nameof(BdrNewApplicationsNotFound));
            GrdNewApplicationSyncFields = (Grid)FindName(nameof(GrdNewApplicationSyncFields));

            // PreviewMouseDown fires for any mouse button, including the right and middle buttons,
            // unlike the left-button previews used elsewhere. All three "all fields" borders share
            // this handler.
            BdrNewApplicationsAllFields = (Border)FindName(nameof(BdrNewApplicationsAllFields));
            BdrNewApplicationsAllFields.PreviewMouseDown += BdrAllFields_OnPreviewMouseDown;

            TxtNewApplicationsFilter = (RadWatermarkTextBox)FindName(nameof(TxtNewApplicationsFilter));
            TxtNewApplicationsFilter.TextChanged += TxtFilter_OnTextChanged;

            // The clear buttons of the three sync-fields filters share
            // BtnClearSyncFieldsFilter_OnClick, so the sender decides which filter box is cleared.
            BtnClearNewApplicationsFilter = (RadButton)FindName(nameof(BtnClearNewApplicationsFilter));
            BtnClearNewApplicationsFilter.Click += BtnClearSyncFieldsFilter_OnClick;

            // The three sync-group lists share all three of these handlers. PreviewMouseWheel
            // tunnels, so it runs before the list's own scroll viewer consumes the wheel.
            // SizeChanged runs after layout, once the new size is known.
            LsbNewApplicationSyncGroups = (System.Windows.Controls.ListBox)FindName(nameof(LsbNewApplicationSyncGroups));
            LsbNewApplicationSyncGroups.IsVisibleChanged += LsbSyncGroups_OnIsVisibleChanged;
            LsbNewApplicationSyncGroups.PreviewMouseWheel += LsbSyncGroups_OnPreviewMouseWheel;
            LsbNewApplicationSyncGroups.SizeChanged += LsbSyncGroups_OnSizeChanged;

            // The existing-applications step repeats the new-applications wiring: view radio
            // buttons, grid, all-fields border, filter box, clear button and sync-group list. It
            // has no registration combo boxes.
            BdrExistingApplications = (Border)FindName(nameof(BdrExistingApplications));
            SpnExistingApplicationsHeaders = (StackPanel)FindName(nameof(SpnExistingApplicationsHeaders));

            RbtnExistingApplicationList = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnExistingApplicationList));
            RbtnExistingApplicationList.Checked += RbtnExistingApplications_OnChecked;
            RbtnExistingApplicationSyncFields = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnExistingApplicationSyncFields));
            RbtnExistingApplicationSyncFields.Checked += RbtnExistingApplications_OnChecked;

            GrdExistingApplicationList = (Grid)FindName(nameof(GrdExistingApplicationList));

            // Besides the shared GridView handlers, this grid's DataLoaded, IsVisibleChanged and
            // SelectionChanged each go to handlers specific to existing applications.
            GrdvExistingApplications = (RadGridView)FindName(nameof(GrdvExistingApplications));
            GrdvExistingApplications.DataLoaded += GrdvExistingApplications_OnDataLoaded;
            GrdvExistingApplications.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvExistingApplications.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvExistingApplications.Filtered += GridView_OnFiltered;
            GrdvExistingApplications.Filtering += GridView_OnFiltering;
            GrdvExistingApplications.IsVisibleChanged += GrdvExistingApplications_OnIsVisibleChanged;
            GrdvExistingApplications.Searched += GridView_OnSearched;
            GrdvExistingApplications.SelectionChanged += GrdvExistingApplications_OnSelectionChanged;

            BdrExistingApplicationsNotFound = (Border)FindName(nameof(BdrExistingApplicationsNotFound));
            GrdExistingApplicationSyncFields = (Grid)FindName(nameof(GrdExistingApplicationSyncFields));

            BdrExistingApplicationsAllFields = (Border)FindName(nameof(BdrExistingApplicationsAllFields));
            BdrExistingApplicationsAllFields.PreviewMouseDown += BdrAllFields_OnPreviewMouseDown;

            TxtExistingApplicationsFilter = (RadWatermarkTextBox)FindName(nameof(TxtExistingApplicationsFilter));
            TxtExistingApplicationsFilter.TextChanged += TxtFilter_OnTextChanged;

            BtnClearExistingApplicationsFilter = (RadButton)FindName(nameof(BtnClearExistingApplicationsFilter));
            BtnClearExistingApplicationsFilter.Click += BtnClearSyncFieldsFilter_OnClick;

            LsbExistingApplicationSyncGroups = (System.Windows.Controls.ListBox)FindName(nameof(LsbExistingApplicationSyncGroups));
            LsbExistingApplicationSyncGroups.IsVisibleChanged += LsbSyncGroups_OnIsVisibleChanged;
            LsbExistingApplicationSyncGroups.PreviewMouseWheel += LsbSyncGroups_OnPreviewMouseWheel;
            LsbExistingApplicationSyncGroups.SizeChanged += LsbSyncGroups_OnSizeChanged;

            // The existing-students step follows the same layout and wiring as the
            // existing-applications step.
            BdrExistingStudents = (Border)FindName(nameof(BdrExistingStudents));
            SpnExistingStudentsHeaders = (StackPanel)FindName(nameof(SpnExistingStudentsHeaders));

            RbtnExistingStudentList = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnExistingStudentList));
            RbtnExistingStudentList.Checked += RbtnExistingStudents_OnChecked;
            RbtnExistingStudentSyncFields = (System.Windows.Controls.RadioButton)FindName(nameof(RbtnExistingStudentSyncFields));
            RbtnExistingStudentSyncFields.Checked += RbtnExistingStudents_OnChecked;

            GrdExistingStudentList = (Grid)FindName(nameof(GrdExistingStudentList));

            // The shared filter handlers see this grid as the sender, next to five other grids,
            // while DataLoaded, IsVisibleChanged and SelectionChanged use handlers specific to
            // existing students.
            GrdvExistingStudents = (RadGridView)FindName(nameof(GrdvExistingStudents));
            GrdvExistingStudents.DataLoaded += GrdvExistingStudents_OnDataLoaded;
            GrdvExistingStudents.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvExistingStudents.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvExistingStudents.Filtered += GridView_OnFiltered;
            GrdvExistingStudents.Filtering += GridView_OnFiltering;
            GrdvExistingStudents.IsVisibleChanged += GrdvExistingStudents_OnIsVisibleChanged;
            GrdvExistingStudents.Searched += GridView_OnSearched;
            GrdvExistingStudents.SelectionChanged += GrdvExistingStudents_OnSelectionChanged;

            BdrExistingStudentsNotFound = (Border)FindName(nameof(BdrExistingStudentsNotFound));
            GrdExistingStudentSyncFields = (Grid)FindName(nameof(GrdExistingStudentSyncFields));

            BdrExistingStudentsAllFields = (Border)FindName(nameof(BdrExistingStudentsAllFields));
            BdrExistingStudentsAllFields.PreviewMouseDown += BdrAllFields_OnPreviewMouseDown;

            TxtExistingStudentsFilter = (RadWatermarkTextBox)FindName(nameof(TxtExistingStudentsFilter));
            TxtExistingStudentsFilter.TextChanged += TxtFilter_OnTextChanged;

            BtnClearExistingStudentsFilter = (RadButton)FindName(nameof(BtnClearExistingStudentsFilter));
            BtnClearExistingStudentsFilter.Click += BtnClearSyncFieldsFilter_OnClick;

            LsbExistingStudentSyncGroups = (System.Windows.Controls.ListBox)FindName(nameof(LsbExistingStudentSyncGroups));
            LsbExistingStudentSyncGroups.IsVisibleChanged += LsbSyncGroups_OnIsVisibleChanged;
            LsbExistingStudentSyncGroups.PreviewMouseWheel += LsbSyncGroups_OnPreviewMouseWheel;
            LsbExistingStudentSyncGroups.SizeChanged += LsbSyncGroups_OnSizeChanged;

            // The contacts-matching step has one grid plus two texts, one for an estimated time
            // and one for progress.
            BdrContactsMatching = (Border)FindName(nameof(BdrContactsMatching));
            TxblContactsMatchingEstimationTime = (Run)FindName(nameof(TxblContactsMatchingEstimationTime));

            // Like GrdvSmAutoMatchStudents, this grid is wired for loading, filtering, search and
            // visibility but not for selection.
            GrdvContactsMatching = (RadGridView)FindName(nameof(GrdvContactsMatching));
            GrdvContactsMatching.DataLoaded += GrdvContactsMatching_OnDataLoaded;
            GrdvContactsMatching.DistinctValuesLoading += GridView_OnDistinctValuesLoading;
            GrdvContactsMatching.FilterOperatorsLoading += GridView_OnFilterOperatorsLoading;
            GrdvContactsMatching.Filtered += GridView_OnFiltered;
            GrdvContactsMatching.Filtering += GridView_OnFiltering;
            GrdvContactsMatching.IsVisibleChanged += GrdvContactsMatching_OnIsVisibleChanged;
            GrdvContactsMatching.Searched += GridView_OnSearched;

            BdrContactsMatchingNotFound = (Border)FindName(nameof(BdrContactsMatchingNotFound));
            TxblContactsMatchingProgress = (TextBlock)FindName(nameof(TxblContactsMatchingProgress));
            BdrAddresses = (Border)FindName(nameof(BdrAddresses));

            // PreviewMouseDown reacts to any mouse button pressed on this border.
            BdrStayAllAtSameAddress = (Border)FindName(nameof(BdrStayAllAtSameAddress));
            BdrStayAllAtSameAddress.PreviewMouseDown += BdrStayAllAtSameAddress_OnPreviewMouseDown;

            // The column lookups have no events; they exist so the column widths can be reached
            // from code.
            CdAddressNumber = (ColumnDefinition)FindName(nameof(CdAddressNumber));
            CdCurrentSimsAddress = (ColumnDefinition)FindName(nameof(CdCurrentSimsAddress));
            CdGalroLinAddress = (ColumnDefinition)FindName(nameof(CdGalroLinAddress));
            CdSimsAddress = (ColumnDefinition)FindName(nameof(CdSimsAddress));
            CdGalroLinFullName = (ColumnDefinition)FindName(nameof(CdGalroLinFullName));
            CdGalroLinRole = (ColumnDefinition)FindName(nameof(CdGalroLinRole));
            CdGalroLinNewAddress = (ColumnDefinition)FindName(nameof(CdGalroLinNewAddress));
            CdGalroLinApplicant = (ColumnDefinition)FindName(nameof(CdGalroLinApplicant));
            CdSimsFullName = (ColumnDefinition)FindName(nameof(CdSimsFullName));
            CdSimsRole = (ColumnDefinition)FindName(nameof(CdSimsRole));
            CdSimsLinkPeople = (ColumnDefinition)FindName(nameof(CdSimsLinkPeople));
            CdSimsAddresses = (ColumnDefinition)FindName(nameof(CdSimsAddresses));
            GrdvAddresses = (RadGridView)FindName(nameof(GrdvAddresses));
            BdrImport = (Border)FindName(nameof(BdrImport));

            // Each summary chart subscribes IsVisibleChanged, which also fires when the import
            // step's container is shown or hidden, not only when the chart's own Visibility
            // changes.
            CrtNewApplications = (RadPieChart)FindName(nameof(CrtNewApplications));
            CrtNewApplications.IsVisibleChanged += CrtNewApplications_OnIsVisibleChanged;
            CrtsNewApplications = (DoughnutSeries)FindName(nameof(CrtsNewApplications));
            LsbNewApplicationsSummary = (System.Windows.Controls.ListBox)FindName(nameof(LsbNewApplicationsSummary));
            // Each "go to step" button has its own Click handler.
            BtnGoToNewApplicationsStep = (RadButton)FindName(nameof(BtnGoToNewApplicationsStep));
            BtnGoToNewApplicationsStep.Click += BtnGoToNewApplicationsStep_OnClick;
            CtrlNewApplicationsNoData = (GalroLin.Views.Controls.NoDataControl)FindName(nameof(CtrlNewApplicationsNoData));

            // Existing-applications summary group, with the same five parts and wiring as the
            // new-applications group.
            CrtExistingApplications = (RadPieChart)FindName(nameof(CrtExistingApplications));
            CrtExistingApplications.IsVisibleChanged += CrtExistingApplications_OnIsVisibleChanged;
            CrtsExistingApplications = (DoughnutSeries)FindName(nameof(CrtsExistingApplications));
            LsbExistingApplicationsSummary = (System.Windows.Controls.ListBox)FindName(nameof(LsbExistingApplicationsSummary));
            BtnGoToExistingApplicationsStep = (RadButton)FindName(nameof(BtnGoToExistingApplicationsStep));
            BtnGoToExistingApplicationsStep.Click += BtnGoToExistingApplicationsStep_OnClick;
            CtrlExistingApplicationsNoData = (GalroLin.Views.Controls.NoDataControl)FindName(nameof(CtrlExistingApplicationsNoData));

            // Existing-students summary group.
            CrtExistingStudents = (RadPieChart)FindName(nameof(CrtExistingStudents));
            CrtExistingStudents.IsVisibleChanged += CrtExistingStudents_OnIsVisibleChanged;
            CrtsExistingStudents = (DoughnutSeries)FindName(nameof(CrtsExistingStudents));
            LsbExistingStudentsSummary = (System.Windows.Controls.ListBox)FindName(nameof(LsbExistingStudentsSummary));
            BtnGoToExistingStudentsStep = (RadButton)FindName(nameof(BtnGoToExistingStudentsStep));
            BtnGoToExistingStudentsStep.Click += BtnGoToExistingStudentsStep_OnClick;
            CtrlExistingStudentsNoData = (GalroLin.Views.Controls.NoDataControl)FindName(nameof(CtrlExistingStudentsNoData));

            // Contacts-matching summary group.
            CrtContactsMatching = (RadPieChart)FindName(nameof(CrtContactsMatching));
            CrtContactsMatching.IsVisibleChanged += CrtContactsMatching_OnIsVisibleChanged;
            CrtsContactsMatching = (DoughnutSeries)FindName(nameof(CrtsContactsMatching));
            LsbContactsMatchingSummary = (System.Windows.Controls.ListBox)FindName(nameof(LsbContactsMatchingSummary));
            BtnGoToContactsMatchingStep = (RadButton)FindName(nameof(BtnGoToContactsMatchingStep));
            BtnGoToContactsMatchingStep.Click += BtnGoToContactsMatchingStep_OnClick;
            CtrlContactsMatchingNoData = (GalroLin.Views.Controls.NoDataControl)FindName(nameof(CtrlContactsMatchingNoData));

            // Addresses summary group. Its button is named BtnGoToReviewAddressesStep, and the
            // handler name matches that field name.
            CrtAddresses = (RadPieChart)FindName(nameof(CrtAddresses));
            CrtAddresses.IsVisibleChanged += CrtAddresses_OnIsVisibleChanged;
            CrtsAddresses = (DoughnutSeries)FindName(nameof(CrtsAddresses));
            LsbAddressesSummary = (System.Windows.Controls.ListBox)FindName(nameof(LsbAddressesSummary));
            BtnGoToReviewAddressesStep = (RadButton)FindName(nameof(BtnGoToReviewAddressesStep));
            BtnGoToReviewAddressesStep.Click += BtnGoToReviewAddressesStep_OnClick;
            CtrlAddressesNoData = (GalroLin.Views.Controls.NoDataControl)FindName(nameof(CtrlAddressesNoData));

            BdrMainOverlay = (Border)FindName(nameof(BdrMainOverlay));
            SnbImportApplications = (Snackbar)FindName(nameof(SnbImportApplications));

            // Back and Next are the page-level navigation buttons, separate from the Previous and
            // Confirm buttons of the matching step.
            BtnBack = (RadButton)FindName(nameof(BtnBack));
            BtnBack.Click += BtnBack_OnClick;
            BtnNext = (RadButton)FindName(nameof(BtnNext));
            BtnNext.Click += BtnNext_OnClick;

            GrdAdditionalControls = (Grid)FindName(nameof(GrdAdditionalControls));

            // The four select-all borders share BdrSelectAllRows_OnPreviewMouseDown, so the sender
            // identifies which grid's rows the click refers to. Like the other PreviewMouseDown
            // borders, it fires for any mouse button.
            BdrAllStudents = (Border)FindName(nameof(BdrAllStudents));
            BdrAllStudents.PreviewMouseDown += BdrSelectAllRows_OnPreviewMouseDown;
            BdrAllNewApplications = (Border)FindName(nameof(BdrAllNewApplications));
            BdrAllNewApplications.PreviewMouseDown += BdrSelectAllRows_OnPreviewMouseDown;
            BdrAllExistingApplications = (Border)FindName(nameof(BdrAllExistingApplications));
            BdrAllExistingApplications.PreviewMouseDown += BdrSelectAllRows_OnPreviewMouseDown;
            BdrAllExistingStudents = (Border)FindName(nameof(BdrAllExistingStudents));
            BdrAllExistingStudents.PreviewMouseDown += BdrSelectAllRows_OnPreviewMouseDown;
        }
        #endregion
    }
}
