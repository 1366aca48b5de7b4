/*
 * Runs a six-step export wizard on the page: it animates the stepper connector, shows the panel
 * for the current step, sets the Back and Next buttons, and opens the court order review and
 * export survey dialogs at most once each. _currentStepIndex is the shared state. AnimateSteppers
 * stores it, and ShowStepperContent and ValidateCurrentStep read whatever value was stored last.
 * When a sync field changes, UpdateAllFieldStatus calls ResetCriteriaSteps, which clears the
 * criteria data, the dialog flag and the later steppers. The other helpers write grid counters,
 * size sync groups and, once the search panel exists, move a grid's extra controls into it.
 */
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Settings.SimsAppSettings;
using Common.Shared;
using Humanizer;
using SIMS.Entities.InTouch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage
    {
        #region METHODS

        /// <summary>
        /// Moves the connector from the stored step to currentIndex and then stores currentIndex.
        /// The assignment sits after the try block, so the index still changes when building or
        /// starting the animation throws. The early return only happens when the index is already
        /// equal.
        /// </summary>
        private void AnimateSteppers(int currentIndex)
        {
            Log.Event($"Animate steppers to index {currentIndex}");

            try
            {
                // Register StConnector to source code
                NameScope.SetNameScope(this, new NameScope());
                // Each call sets a fresh NameScope before registering, so "StConnector" is never
                // registered twice in one scope, which would throw. Begin(this) resolves the
                // storyboard's target name through this scope.
                RegisterName("StConnector", StConnector);

                // Start animation
                if (_currentStepIndex == currentIndex) return;

                // The grid's child count minus one divides the connector's ScaleX into equal
                // parts. With six children, totalSteps is 5, so going from step 1 to step 3
                // animates ScaleX from 0.2 to 0.6 over 250 ms.
                var totalSteps = GrdSteppers.Children.Count - 1;
                var connectorAnimation = new DoubleAnimation
                {
                    From = 1f / totalSteps * _currentStepIndex,
                    To = 1f / totalSteps * currentIndex,
                    Duration = TimeSpan.FromMilliseconds(250)
                };
                Storyboard.SetTargetProperty(connectorAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));
                Storyboard.SetTargetName(connectorAnimation, "StConnector");
                var store = new Storyboard();
                store.Children.Add(connectorAnimation);
                store.Begin(this);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The step index below is still updated.
                Log.Event($"Cannot animate steppers to index: '{currentIndex}'", ex, SharedEnums.LogLevel.Error);
            }

            _currentStepIndex = currentIndex;
        }

        /// <summary>
        /// Shows only the border matching _currentStepIndex (0 to 5), sets Back and Next, and
        /// enables the stepper for the step just reached. Steps reached earlier stay enabled here.
        /// Only ResetCriteriaSteps disables steppers 2 to 5.
        /// </summary>
        private void ShowStepperContent()
        {
            Log.Event($"Show step '{_currentStepIndex}' content");

            BdrForms.Visibility = (_currentStepIndex == 0).ToVisibility();
            BdrStudentsApplications.Visibility = (_currentStepIndex == 1).ToVisibility();
            BdrReceiveParentalEmail.Visibility = (_currentStepIndex == 2).ToVisibility();
            BdrHasParentalLogin.Visibility = (_currentStepIndex == 3).ToVisibility();
            BdrReviewContacts.Visibility = (_currentStepIndex == 4).ToVisibility();
            BdrExport.Visibility = (_currentStepIndex == 5).ToVisibility();

            BtnBack.IsEnabled = _currentStepIndex != 0;

            // Steps 2 and 3 need at least one criteria choice selected before Next is enabled.
            // Every other step enables Next only while BdrFormOverlay is hidden.
            if (_currentStepIndex == 2)
            {
                BtnNext.IsEnabled = ExportApplicationsViewModel.ReceiveParentalEmailChoices.Any(c => c.IsSelected);
            }
            else if (_currentStepIndex == 3)
            {
                BtnNext.IsEnabled = ExportApplicationsViewModel.HasParentalLoginChoices.Any(c => c.IsSelected);
            }
            else
            {
                BtnNext.IsEnabled = !BdrFormOverlay.Visibility.ToBoolean();
            }

            // On the last step, index 5, the Next button becomes the export action.
            var nextContent = _currentStepIndex == 5 ? "EXPORT" : "NEXT";
            BtnNext.Content = nextContent;

            switch (_currentStepIndex)
            {
                case 1:
                    StpStudentsApplications.Enable();
                    break;

                case 2:
                    StpReceiveParentalEmail.Enable();
                    break;

                case 3:
                    StpHasParentalLogin.Enable();
                    break;

                case 4:
                    StpReviewContacts.Enable();
                    
                    // The court order review opens only when both criteria difference lists are
                    // empty and court order differences exist. It opens once until
                    // ResetCriteriaSteps clears _isShownCourtOrderDialog.
                    if (ExportApplicationsViewModel.ReceiveParentalEmailDifferences.IsEmpty() && 
                        ExportApplicationsViewModel.HasParentalLoginDifferences.IsEmpty() && 
                        ExportApplicationsViewModel.CourtOrderDifferences.Any() && 
                        !_isShownCourtOrderDialog)
                    {
                        // Tells the dialog whether any receive-email criterion was chosen (one of
                        // four flags or any priority) and whether any login criterion was chosen
                        // (one of two flags or any priority).
                        var isSelectedParentalResponsibility = _isReceiveParentalEmailParentalResponsibility ||
                                                               _isReceiveParentalEmailLiveWithStudent ||
                                                               _isReceiveParentalEmailCorrespondence ||
                                                               _isReceiveParentalEmailInTouchCommunication ||
                                                               _receiveParentalEmailPriorities.Any();
                        var isSelectedLoginParentalResponsibility = _isHasParentalLoginParentalResponsibility ||
                                                                    _isHasParentalLoginLiveWithStudent ||
                                                                    _hasParentalLoginPriorities.Any();
                        var dlgReviewCourtOrderContact = new Dialogs.ReviewCourtOrderContactDialog(ExportApplicationsViewModel,
                            isSelectedParentalResponsibility,
                            isSelectedLoginParentalResponsibility);
                        dlgReviewCourtOrderContact.ShowModal();
                        // After the modal dialog returns, its contact list replaces
                        // CourtOrderDifferences. The flag then stops the dialog from reopening on
                        // a later visit to step 4.
                        ExportApplicationsViewModel.CourtOrderDifferences = dlgReviewCourtOrderContact.GetCourtOrderContacts();
                        _isShownCourtOrderDialog = true;
                    }
                    break;

                case 5:
                    StpExport.Enable();

                    // The no-data banner follows the summary for the chosen export type. For any
                    // other type the banner keeps its previous visibility.
                    switch (_exportType)
                    {
                        case Helpers.Enums.ExportType.Student:
                            BdrExportNoData.Visibility = ExportApplicationsViewModel.StudentsSummary.IsEmpty().ToVisibility();
                            break;

                        case Helpers.Enums.ExportType.Application:
                            BdrExportNoData.Visibility = ExportApplicationsViewModel.ApplicationsSummary.IsEmpty().ToVisibility();
                            break;
                    }

                    // Show survey dialog
                    var setting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
                    // The survey appears once for this page. It is skipped if it was already
                    // submitted this session, or if the active school setting marks it skipped. A
                    // null setting counts as not skipped. It also needs at least one of the
                    // criteria steppers to be enabled.
                    if (!_isShownSurvey && 
                        !Helpers.Session.IsExportSurveySubmitted && 
                        setting?.IsSkippedExportSurvey != true &&
                        (StpReceiveParentalEmail.IsEnabled || StpHasParentalLogin.IsEnabled || StpReviewContacts.IsEnabled))
                    {
                        var dlgExportSurvey = new Dialogs.ExportSurveyDialog();
                        dlgExportSurvey.ShowModal();
                        _isShownSurvey = true;
                    }
                    break;

                default:
                    break; // Do nothing
            }
        }

        /// <summary>
        /// Returns false and shows a warning for the first failing rule of step 0 or step 1. Every
        /// other step, and step 0 when neither guard matches, passes.
        /// </summary>
        private bool ValidateCurrentStep()
        {
            Log.Event($"Validate step '{_currentStepIndex}'");

            switch (_currentStepIndex)
            {
                // The form is checked before the type, so when both are missing only the form
                // message is shown.
                case 0 when _currentFormId.IsNullOrWhiteSpace():
                    Log.Event("Please select an Application form before exporting applications", SharedEnums.LogLevel.Warn);
                    SnbExportApplications.ShowMessage("Please select an Application form before exporting applications", SharedEnums.MessageType.Warning);
                    return false;

                case 0 when LsbExportTypes.SelectedIndex < 0:
                    Log.Event("Please select a Type in order to continue to next step", SharedEnums.LogLevel.Warn);
                    SnbExportApplications.ShowMessage("Please select a Type in order to continue to next step", SharedEnums.MessageType.Warning);
                    return false;

                case 1:
                    switch (_exportType)
                    {
                        case Helpers.Enums.ExportType.Student:
                            // A visible student overlay is treated as no year group selected.
                            if (BdrStudentOverlay.IsVisible)
                            {
                                Log.Event("Please select at least one Year group to continue!", SharedEnums.LogLevel.Warn);
                                SnbExportApplications.ShowMessage("Please select at least one Year group to continue!", SharedEnums.MessageType.Warning);
                                return false;
                            }

                            // Only persisted selections whose year group is still in
                            // _selectedYearGroups count. A student selected earlier whose year
                            // group was later deselected does not satisfy this check.
                            if (GrdvStudents.PersistentSelectedItems().Cast<Models.App.ExportableStudent>().Where(s => _selectedYearGroups.Contains(s.YearGroup)).ToList().IsEmpty())
                            {
                                Log.Event("Please select at least one Student in order to continue to next step", SharedEnums.LogLevel.Warn);
                                SnbExportApplications.ShowMessage("Please select at least one Student in order to continue to next step", SharedEnums.MessageType.Warning);
                                return false;
                            }
                            break;

                        case Helpers.Enums.ExportType.Application:
                            if (GrdvApplications.PersistentSelectedItems().IsEmpty())
                            {
                                Log.Event("Please select at least one Application in order to continue to next step", SharedEnums.LogLevel.Warn);
                                SnbExportApplications.ShowMessage("Please select at least one Application in order to continue to next step", SharedEnums.MessageType.Warning);
                                return false;
                            }
                            break;
                    }

                    // The sync field check runs after the type-specific checks and applies to both
                    // export types, but only while the sync fields are visible.
                    if (_isSyncFieldsVisible && _selectedSyncFields.IsEmpty())
                    {
                        Log.Event("Please select the Synchronisation fields in order to continue to next step", SharedEnums.LogLevel.Warn);
                        SnbExportApplications.ShowMessage("Please select the Synchronisation fields in order to continue to next step", SharedEnums.MessageType.Warning);
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds _selectedSyncFields from the active fields, resets the criteria steps and
        /// relabels the select-all control. It returns without any change while
        /// _isSyncGroupClicking is set.
        /// </summary>
        private void UpdateAllFieldStatus()
        {
            if (_isSyncGroupClicking) return;

            var bdrAllFields = BdrAllFields;
            // Required fields count as selected here even when inactive, but the list below holds
            // only active fields. With no sync groups, All returns true and the label reads
            // "Deselect all".
            var isAllSelected = ExportApplicationsViewModel.SyncGroups.All(g => g.SyncFields.All(f => f.IsActive || f.IsRequired));

            _selectedSyncFields = new List<SyncFieldsHelpers.SyncField>();
            foreach (var syncGroup in ExportApplicationsViewModel.SyncGroups)
            {
                _selectedSyncFields.AddRange(syncGroup.SyncFields.Where(f => f.IsActive));
            }

            // Any change to the sync fields invalidates the loaded criteria, so the later steps
            // must be passed again.
            ResetCriteriaSteps();
            UpdateAllFieldsUI(bdrAllFields, isAllSelected);
        }

        /// <summary>
        /// Clears the cached criteria, the dialog flag and the right-click state, and disables
        /// steppers 2 to 5. ShowStepperContent re-enables them one by one as they are reached. The
        /// survey flag is not cleared here.
        /// </summary>
        private void ResetCriteriaSteps()
        {
            _isCriteriaDataLoaded = false;
            _isBackingToUserChoices = false;
            _isShownCourtOrderDialog = false;
            _rightClickedRow = null;
            _isRightClickedRowSelected = false;

            StpReceiveParentalEmail.Disable();
            StpHasParentalLogin.Disable();
            StpReviewContacts.Disable();
            StpExport.Disable();

            // Hide In Touch Communication column if the school isn't licensed
            var inTouchCommunicationColumn = GrdvReceiveParentalEmails.Columns.Cast<Telerik.Windows.Controls.GridViewColumn>().FirstOrDefault(c => c.UniqueName == "InTouchCommunication");
            // If no column has that UniqueName, the grid is left unchanged.
            if (inTouchCommunicationColumn != null)
            {
                inTouchCommunicationColumn.IsVisible = Cache.IsLicensed;
            }

            LsbReceiveParentalEmailChoices.SelectedItem = null;
            LsbHasParentalLoginChoices.SelectedItem = null;
            BdrReviewCourtOrderContacts.Hide();

            // Fresh empty lists replace the old ones rather than null, so later code can enumerate
            // them at once.
            _allCriteriaContacts = new List<Models.App.CriteriaContact>();
            _selectedCriteriaReceiveParentalEmails = new List<Models.App.CriteriaContact>();
            _selectedCriteriaHasParentalLogins = new List<Models.App.CriteriaContact>();

            ResetReceiveParentalEmailStep(false);
            ResetHasParentalLoginStep(false);
        }

        /// <summary>
        /// Does nothing when the border is null or has no TextBlock child.
        /// </summary>
        private void UpdateAllFieldsUI(Border bdrAllFields, bool isAllSelected)
        {
            var txblAllFields = bdrAllFields?.FindChildByType<TextBlock>();
            if (txblAllFields == null) return;

            txblAllFields.Text = isAllSelected ? "Deselect all" : "Select all";
        }

        /// <summary>
        /// Fits six sync groups per row. With newWidth 1000 and a visible scrollbar, (1000 - 12 -
        /// 12) / 6 - 21 gives a width of about 141.67 per item. A width of zero or less is ignored.
        /// </summary>
        private void UpdateSyncFieldsSize(ListBox lsbSyncGroups, double newWidth)
        {
            if (newWidth <= 0) return;

            var offset = ScvSyncGroups.ComputedVerticalScrollBarVisibility.ToBoolean() ? 12 : 0;
            var widthOfEachSyncGroup = ((newWidth - offset - 12) / 6) - 20 - 1;

            for (int i = 0; i < lsbSyncGroups.Items.Count; i++)
            {
                // Containers that are not generated yet come back null and are skipped. Those
                // items keep their old width until the next call.
                if (lsbSyncGroups.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement lsbi)
                {
                    lsbi.Width = widthOfEachSyncGroup;
                }
            }

            var wpnSyncGroups = VisualTreeHelpers.FindChildByTag<WrapPanel>(lsbSyncGroups, "WpnSyncGroups");
            if (wpnSyncGroups == null) return;

            // The WrapPanel is given the ListBox's measured height, and a height of zero or less
            // becomes 0.
            wpnSyncGroups.Height = lsbSyncGroups.ActualHeight <= 0 ? 0 : lsbSyncGroups.ActualHeight;
        }

        /// <summary>
        /// Writes a three-part sentence about items with no matching contacts for either the email
        /// step or the login step. For example, 3 remaining on a Student export gives "These", "3",
        /// "students have zero contacts matching your filters, …". Zero or less clears all three
        /// text blocks.
        /// </summary>
        private void UpdateCriteriaSelectedContent(int remainingNumber, bool isReceiveParentalEmail)
        {
            var txblHasNoRemainingPrefix = isReceiveParentalEmail ? TxblReceiveParentalEmailRemainingPrefix : TxblHasParentalLoginRemainingPrefix;
            var txblRemaining = isReceiveParentalEmail ? TxblReceiveParentalEmailRemaining : TxblHasParentalLoginRemaining;
            var txblHasNoRemainingSuffix = isReceiveParentalEmail ? TxblReceiveParentalEmailRemainingSuffix : TxblHasParentalLoginRemainingSuffix;

            if (remainingNumber > 0)
            {
                var suffixContent = isReceiveParentalEmail ? "and therefore will not be emailed by A+" : "therefore none of their parental contacts will be able to login to A+:";
                txblHasNoRemainingPrefix.Text = remainingNumber > 1 ? "These" : "This";
                txblRemaining.Text = remainingNumber.ToString();
                // The plural is built by lowercasing the export type name and appending "s".
                txblHasNoRemainingSuffix.Text = remainingNumber > 1 ? $"{_exportType.ToString().ToLower()}s have zero contacts matching your filters, {suffixContent}" : $"{_exportType.ToString().ToLower()} has zero contacts matching your filters, {suffixContent}";
            }
            else
            {
                txblHasNoRemainingPrefix.Text = string.Empty;
                txblRemaining.Text = string.Empty;
                txblHasNoRemainingSuffix.Text = string.Empty;
            }
        }

        /// <summary>
        /// Looks up the TextBlock tagged "Selected: " under the grid's parent. If there is none,
        /// nothing changes. A blank selectedContent falls back to the grid's current SelectedItems
        /// count.
        /// </summary>
        private void UpdateSelectedContent(RadGridView gridView, string selectedContent = "")
        {
            var txblSelected = gridView.Parent is FrameworkElement fElement ? VisualTreeHelpers.FindChildByTag<TextBlock>(fElement, "Selected: ") : null;
            if (txblSelected == null) return;

            if (selectedContent.IsNullOrWhiteSpace())
            {
                txblSelected.Text = gridView.SelectedItems.Count.ToString();
            }
            else
            {
                txblSelected.Text = selectedContent;
            }
        }

        /// <summary>
        /// Same lookup by the "Total: " tag. If the grid's parent is not a FrameworkElement, or no
        /// tagged TextBlock exists, nothing is written.
        /// </summary>
        private void UpdateTotalContent(RadGridView gridView, string totalContent)
        {
            var txblSelected = gridView.Parent is FrameworkElement fElement ? VisualTreeHelpers.FindChildByTag<TextBlock>(fElement, "Total: ") : null;
            if (txblSelected == null) return;

            txblSelected.Text = totalContent;
        }

        /// <summary>
        /// Polls every 100 ms for the grid's search panel, for roughly ten attempts (about one
        /// second), and logs an error if it never appears. It then sets the watermark and moves the
        /// grid's extra controls into the panel.
        /// </summary>
        private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
        {
            Log.Event("Loading extra UI");

            var searchPanel = default(GridViewSearchPanel);
            var timeout = 0f;
            while (searchPanel == null)
            {
                if (timeout >= 1)
                {
                    Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.Error);
                    break;
                }

                searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
                timeout += 0.1f;
                await ThreadHelpers.Sleep(100.Milliseconds());
            }

            var rwbSearchBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();
            if (rwbSearchBox == null) return;

            rwbSearchBox.WatermarkContent = Helpers.Extensions.CreateWaterMarkContent(watermarkContent);

            var allBorders = searchPanel.ChildrenOfType<Border>().ToList();
            if (allBorders.IsEmpty()) return;

            var bdrExtraControls = allBorders.FirstOrDefault(b => b.Tag?.ToString() == "BdrExtraControls");
            // A border that already has a child means the controls were moved before, so repeated
            // calls leave it alone.
            if (bdrExtraControls == null || bdrExtraControls.Child != null) return;

            // The grid's Tag must hold the extra-controls element. Any other Tag value stops here.
            if (!(gridView.Tag is FrameworkElement wpnExtraControls)) return;

            var child = wpnExtraControls;
            // The element is removed from GrdAdditionalControls first because it can have only one
            // parent. Assigning it to the border while it is still attached would throw.
            GrdAdditionalControls.Children.Remove(wpnExtraControls);
            bdrExtraControls.Child = child;
        }

        #endregion
    }
}
