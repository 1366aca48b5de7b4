/*
 * Drives the opening load of the Import Applications page. LoadData hides every step panel,
 * disables the steppers, warns modally when available RAM is below the app minimum, builds the
 * view model on a background task and binds it as DataContext. It then runs two checks in order:
 * SIMS registration details first, then active application forms. If either check fails it shows
 * an error dialog whose TRY AGAIN button restarts LoadData from the beginning. Once both pass, the
 * steppers are enabled, page status is reset, and a form is preselected when the session carries
 * selected students and a form id.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Application = System.Windows.Application;

namespace GalroLin.Views.Pages {
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage {
        #region Properties
        /// <summary>
        /// Assigned on a worker thread in LoadData and replaced by a new instance on every reload,
        /// including each TRY AGAIN retry.
        /// </summary>
        public ImportApplicationsViewModel ImportApplicationsViewModel;

        const string MESSAGE_LOADING = "Loading Import Applications page data";
        const int STUDENTS_MATCHING_ESTIMATED_TIME = 15;

        DispatcherTimer _loadingTimer;

        int _currentStepIndex;
        /// <summary>
        /// Form id to reselect in LsbForms after a load; LoadData clears it before ResetPageStatus
        /// and again once the matching list item has been selected.
        /// </summary>
        string _currentFormId;

        /// <summary>
        /// Set as soon as the view model exists and before either check runs, so it stays true even
        /// when a check fails.
        /// </summary>
        bool _isDataLoaded;
        bool _isAllFieldClicking;
        bool _isHyperlinkClicking;

        bool _isStudentsCategorized;
        bool _isContactsCategorized;
        bool _isStudentsMatchingStepLoaded;
        bool _isExistingApplicationsStepLoaded;
        bool _isExistingStudentsStepLoaded;

        bool _isNewApplicationsAnimated;
        bool _isExistingApplicationsAnimated;
        bool _isExistingStudentsAnimated;
        bool _isContactsMatchingAnimated;
        bool _isAddressesAnimated;

        bool _isConfirmedAutoMatch;
        bool _isRefreshing;
        bool _isShownStudentsMatchingSurvey;
        bool _isShownContactsMatchingSurvey;

        Dictionary<int, bool> _stepStatus;
        Dictionary<int, bool> _skipStepStatus;

        ImportType _currentImportType;
        StudentsMatchingOptions _selectedStudentsMatchingOption;
        int _currentMatchingStudentIndex;

        bool _isNewApplicationSyncFieldsVisible;
        bool _isExistingApplicationSyncFieldsVisible;
        bool _isExistingStudentSyncFieldsVisible;

        GridViewRow _rightClickedRow;
        bool _isRightClickedRowSelected;
        #endregion

        #region Private methods
        async void LoadData() {
            Log.Event("Loading data");

            LoadingHelpers.SwitchMode(LoadingMode.MAIN);
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, MessageType.HIGHLIGHT);

            BdrStudentsMatching.Hide();
            BdrNewApplications.Hide();
            BdrExistingApplications.Hide();
            BdrExistingStudents.Hide();
            BdrContactsMatching.Hide();
            BdrAddresses.Hide();
            BdrImport.Hide();

            SpnNoApplicationFormData.Hide();
            SpnSimsDatabaseTimeout.Hide();
            GrdSteppers.Disable();

            BdrMainOverlay.Show();

            // The warning dialog is modal, so loading pauses here until the user closes it.
            if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM) {
                LowComputerMemoryWarningDialog d = new();
                d.ShowModal();
            }

            // Building the view model off the UI thread keeps the loading overlay responsive;
            // DataContext is assigned only after the await has returned to the UI thread.
            await Task.Run(() => ImportApplicationsViewModel = new ImportApplicationsViewModel());
            _isDataLoaded = true;
            DataContext = ImportApplicationsViewModel;

            // The registration-details check must run before the forms check. Each returns false
            // on retry as well as on cancel, because a retry starts a fresh LoadData and this call
            // has to stop here.
            if (!await ValidateSimsDatabaseTimeout()) {
                return;
            }

            if (!await ValidateApplicationForms()) {
                return;
            }

            _currentFormId = string.Empty;

            GrdSteppers.Enable();

            ResetPageStatus(true);

            if (_currentFormId.IsNotNullOrWhiteSpace() && ImportApplicationsViewModel.ApplicationForms.Any(f => f.GalroLinId == _currentFormId)) {
                ApplicationForm applicationForm = ImportApplicationsViewModel.ApplicationForms.FirstOrDefault(f => f.GalroLinId == _currentFormId);

                if (applicationForm is not null) {
                    // Containers are looked up by index. Items with no generated container, such
                    // as virtualized ones, yield null and are skipped, so a match outside the
                    // generated range is not selected.
                    for (int i = 0; i < LsbForms.Items.Count; i++) {
                        if (LsbForms.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem listBoxItem) {
                            continue;
                        }

                        if (listBoxItem.DataContext is ApplicationForm listBoxItemApplicationForm && listBoxItemApplicationForm.GalroLinId == _currentFormId) {
                            LsbForms.SelectedIndex = i;
                            LsbForms.ScrollIntoView(listBoxItemApplicationForm);
                            break;
                        }
                    }
                }

                _currentFormId = string.Empty;
            }

            App.MainWindow.OvcLoading.UpdateTitle("Import Applications");

            SpnNoStudentData.Hide();
            BdrDuplicateStudentsWarning.Hide();
            SpnSimsDatabaseTimeout.Hide();
            SpnNoApplicationFormData.Hide();
            SpnInstructions.Show();
            BdrMainOverlay.Hide();

            // The loading overlay is hidden here only when no form is selected; with a selection
            // it stays up.
            if (LsbForms.SelectedIndex < 0) {
                App.MainWindow.OvcLoading.HideLoading();
            }

            // When the session holds both selected students and a form id, that form is selected
            // in the list. An id with no matching form hides the overlay and ends the load without
            // selecting anything.
            if (Session.SelectedStudentIds.IsNotEmpty() && Session.SelectedApplicationFormId.IsNotNullOrWhiteSpace()) {
                ApplicationForm applicationForm = ImportApplicationsViewModel.ApplicationForms.FirstOrDefault(f => f.GalroLinId == Session.SelectedApplicationFormId);

                if (applicationForm is null) {
                    App.MainWindow.OvcLoading.HideLoading();
                    return;
                }

                LsbForms.SelectedItem = applicationForm;
            }

            Log.Event("Loaded data");
        }

        /// <summary>
        /// Returns true and shows the instructions when at least one application form exists. With
        /// none, it logs the error, shows the empty-forms panel and a modal error dialog. A true
        /// dialog result reopens the loading overlay and calls LoadData again without awaiting it.
        /// The method still returns false in that case so the current load stops.
        /// </summary>
        async Task<bool> ValidateApplicationForms() {
            if (ImportApplicationsViewModel.ApplicationForms.IsNotEmpty()) {
                SpnNoStudentData.Hide();
                BdrDuplicateStudentsWarning.Hide();
                SpnNoApplicationFormData.Hide();
                SpnInstructions.Show();
                BdrMainOverlay.Hide();
                return true;
            }

            string exceptionMessage = "We cannot find any active application forms";

            App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, MessageType.ERROR);
            await ThreadHelpers.Sleep();
            Log.Event(exceptionMessage, LogLevel.ERROR);

            SpnNoStudentData.Hide();
            BdrDuplicateStudentsWarning.Hide();
            SpnInstructions.Hide();
            SpnNoApplicationFormData.Show();
            BdrMainOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
            App.MainWindow.OvcLoading.UpdateMessageColor(null);

            ErrorDialog d = new(exceptionMessage, "ERROR", "TRY AGAIN", "Please click here to see how to activate your application form.", "https://help.example/activate-application-form");
            d.ShowModal();

            if (!d.GetResult().ToBoolean()) {
                return false;
            }

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();
            LoadData();

            return false;
        }

        /// <summary>
        /// Treats a false result from GetRegistrationDetails as a SIMS timeout. It shows the form
        /// overlay and the timeout panel, keeps the error on the loading overlay for one second so
        /// it can be read, then offers a TRY AGAIN dialog. A retry restarts LoadData without
        /// awaiting it; the method returns false for both retry and cancel.
        /// </summary>
        async Task<bool> ValidateSimsDatabaseTimeout() {
            App.MainWindow.OvcLoading.ShowLoading("Loading SIMS registration details");

            if (ImportApplicationsViewModel.GetRegistrationDetails()) {
                BdrMainOverlay.Hide();
                SpnSimsDatabaseTimeout.Hide();
                return true;
            }

            BdrFormOverlay.Show();
            SpnSimsDatabaseTimeout.Show();
            BdrMainOverlay.Hide();

            var errorMessage = "SIMS database query timed out.\r\nPlease contact the support team and try again!";
            Log.Event(errorMessage, LogLevel.ERROR);

            App.MainWindow.OvcLoading.UpdateMessage(errorMessage, MessageType.ERROR);
            await ThreadHelpers.Sleep(1.Seconds());

            App.MainWindow.OvcLoading.HideLoading();

            // Unlike the forms check, this dialog carries no help text or link, only the retry
            // button.
            ErrorDialog d = new(errorMessage, "ERROR", "TRY AGAIN");
            d.ShowModal();

            if (!d.GetResult().ToBoolean()) {
                return false;
            }

            App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
            await ThreadHelpers.Sleep();
            LoadData();

            return false;
        }
        #endregion
    }
}
