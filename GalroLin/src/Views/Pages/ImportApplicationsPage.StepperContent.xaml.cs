/*
 * Runs the import wizard's step content on the page. UpdateMatchingPeople splits the view model's
 * auto-matched students into automatic matches and manual ones. It rebuilds the manual list with
 * fresh 1-based indices and cleared choices, then reloads the matching step from its first
 * student. ShowStepperContent shows the border that belongs to the current step and sets the Back
 * and Next buttons. On the first visit to steps 2 to 4 it preselects grid rows under a loading
 * overlay, with a loaded flag for each step; on step 7 it rebuilds every chart summary. Both
 * methods share _currentStepIndex, _stepStatus and the view model's collections.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using static GalroLin.Models.App.MatchingAddress.SimsAddress;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Controls;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Common.Settings;
using Humanizer;
using Humanizer.Localisation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Views.Pages
{
    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage
    {
        #region Private methods

        /// <summary>
        /// Updates manual matching students.
        /// </summary>
        void UpdateMatchingPeople()
        {
            /// Get existing manual students
            List<SimsMatchingPerson> existingManualMatchingSimsPeople = ImportApplicationsViewModel.AutoMatchingStudents.Where(s => s.IsManualMatch).ToList();
            // Holds the auto-matched entries that are not flagged manual. These are logged as
            // automatic matches and taken out of the manual list below.
            List<SimsMatchingPerson> newManualMatchingPeople = ImportApplicationsViewModel.AutoMatchingStudents.Where(s => !s.IsManualMatch).ToList();

            // Manual rows are numbered from 1, so three manual students get indices 1, 2 and 3 in
            // the loop further down.
            int index = 1;

            Log.Event(new string('-', 50));
            Log.Event("STUDENTS MATCHING: AUTO-MATCH");
            Log.Event(new string('-', 50));

            /// Remove the confirmed matching people from the manual matching students
            foreach (SimsMatchingPerson student in newManualMatchingPeople)
            {
                // The log wording depends on IsInternalStudent: internal students are logged as
                // SIMS students without an application ID, and the others as applications with
                // their SIMS application ID appended.
                Log.Event($"Auto match A+ student '{student.GalroLinStudent.FullName}' with ID '{student.GalroLinStudent.GalroLinId}' " +
                    $"to SIMS {(student.IsInternalStudent ? "student" : "application")} " +
                    $"'{student.FullName}' " +
                    $"with SIMS person ID {student.SimsPersonId}" +
                    $"{(student.IsInternalStudent ? string.Empty : " and SIMS application ID " + student.SimsApplicationId)}");
                // The lookup compares UniqueId, so an automatic match that was never in the manual
                // list is only logged and leaves the list unchanged.
                if (ImportApplicationsViewModel.ManualMatchingStudents.Any(s => s.UniqueId == student.UniqueId))
                    ImportApplicationsViewModel.ManualMatchingStudents.Remove(student);
            }
            Log.Event(new string('-', 50));

            /// Reload manual matching students
            foreach (SimsMatchingPerson student in existingManualMatchingSimsPeople)
            {
                // The UniqueId check keeps repeated calls from adding the same manual student
                // twice.
                if (!ImportApplicationsViewModel.ManualMatchingStudents.Any(s => s.UniqueId == student.UniqueId))
                {
                    // Only students newly added to the manual list are logged here; ones already
                    // present are skipped silently.
                    Log.Event($"Move A+ student '{student.GalroLinStudent.FullName}' with ID '{student.GalroLinStudent.GalroLinId}' to manual match");
                    ImportApplicationsViewModel.ManualMatchingStudents.Add(student);
                }
            }

            // Every manual row is reset, including rows that were already in the list. The option,
            // the chosen SIMS person and the confirmation are all cleared, so the user has to
            // match each student again from the start.
            foreach (SimsMatchingPerson simsMatchingPerson in ImportApplicationsViewModel.ManualMatchingStudents)
            {
                simsMatchingPerson.Index = index;
                simsMatchingPerson.StudentsMatchingOption = StudentsMatchingOptions.None;
                simsMatchingPerson.IsManualMatch = true;
                simsMatchingPerson.IsConfirmed = false;
                simsMatchingPerson.ManualMatchSimsPerson = null;
                index++;
            }
            Log.Event(new string('-', 50));

            /// Change the status of some previous matching steps to not confirmed
            ResetStudentsMatching();

            // The estimate is the per-student constant times the number of manual students, turned
            // into a TimeSpan in seconds. For example, 30 seconds per student and 4 students gives
            // 120 seconds.
            var estimate = (STUDENTS_MATCHING_ESTIMATED_TIME * ImportApplicationsViewModel.ManualMatchingStudents.Count).Seconds();
            // Humanize keeps at most two units, between weeks and seconds, joined by ", ". So 125
            // seconds reads "2 minutes, 5 seconds" and 120 seconds reads "2 minutes".
            TxblSmEstimatedTime.Text = $" About {estimate.Humanize(2, null, TimeUnit.Week, TimeUnit.Second, ", ", false)} remaining";

            // Resetting the position before LoadStudentsMatching makes the matching view start at
            // the first manual student.
            _currentMatchingStudentIndex = 0;
            LoadStudentsMatching();
        }

        /// <summary>
        /// Show content of each step.
        /// </summary>
        async void ShowStepperContent()
        {
            // Logs the step index before any UI changes, so each step change can be traced in the
            // event log.
            Log.Event($"Show step '{_currentStepIndex}' content");

            // The step numbers come from the order in which the steppers appear under GrdSteppers.
            // The switch below uses fixed numbers 1 to 7, so the stepper order must match those
            // cases.
            List<Stepper> steppers = GrdSteppers.ChildrenOfType<Stepper>().ToList();

            // Each border is shown only when its stepper's position equals the current index, so
            // one step's content is visible at a time.
            BdrForms.Visibility = (_currentStepIndex == steppers.IndexOf(StpForms)).ToVisibility(false);
            BdrStudentsMatching.Visibility = (_currentStepIndex == steppers.IndexOf(StpStudentsMatching)).ToVisibility(false);
            BdrNewApplications.Visibility = (_currentStepIndex == steppers.IndexOf(StpNewApplications)).ToVisibility(false);
            BdrExistingApplications.Visibility = (_currentStepIndex == steppers.IndexOf(StpExistingApplications)).ToVisibility(false);
            BdrExistingStudents.Visibility = (_currentStepIndex == steppers.IndexOf(StpExistingStudents)).ToVisibility(false);
            BdrContactsMatching.Visibility = (_currentStepIndex == steppers.IndexOf(StpContactsMatching)).ToVisibility(false);
            BdrAddresses.Visibility = (_currentStepIndex == steppers.IndexOf(StpAddresses)).ToVisibility(false);
            BdrImport.Visibility = (_currentStepIndex == steppers.IndexOf(StpImport)).ToVisibility(false);

            // Back is disabled on the first step, since there is no earlier step to go back to.
            BtnBack.IsEnabled = _currentStepIndex != 0;
            // Next stays disabled while the form overlay is visible.
            BtnNext.IsEnabled = !BdrFormOverlay.Visibility.ToBoolean();
            BtnNext.ToolTip = null;
            // FirstOrDefault gives null when no school setting is active. The null-conditional
            // check below then treats the survey as not skipped.
            SimsAppSettings.SchoolSetting currentSchoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);

            // The last step turns the Next button into the IMPORT action.
            string nextContent = _currentStepIndex == steppers.IndexOf(StpImport) ? "IMPORT" : "NEXT";
            BtnNext.Content = nextContent;
            // The survey appears at most once per page instance, because of
            // _isShownStudentsMatchingSurvey. It only appears after the user moves past step 1,
            // and only if it has not already been submitted in this session.
            if (_currentStepIndex > 1 && !_isShownStudentsMatchingSurvey && !Session.IsStudentsMatchingSurveySubmitted)
            {
                // The survey is suppressed when the active school chose to skip it, or when the
                // students matching step is disabled.
                if (currentSchoolSetting?.IsSkippedStudentsMatchingSurvey != true && StpStudentsMatching.IsEnabled)
                {
                    (new StudentsMatchingSurveyDialog()).ShowModal();
                    _isShownStudentsMatchingSurvey = true;
                }
            }

            switch (_currentStepIndex)
            {
                // The matching view is reloaded on every visit to step 1, not just the first one.
                case 1:
                    LoadStudentsMatching();
                    break;
                case 2:
                    // The import type is set on every visit, even when the one-time preselection
                    // below is skipped.
                    _currentImportType = ImportType.NewApplications;

                    // The flag makes the preselection run once. Later visits keep whatever
                    // selection the user has changed in the grid.
                    if (!_isStudentsMatchingStepLoaded)
                    {
                        App.MainWindow.OvcLoading.ShowLoading("Loading New application data");
                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        // The work inside Task.Run is sent back through Dispatcher.Invoke, so the
                        // grid selection still runs on the UI thread while this handler awaits it.
                        await Task.Run(() =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                foreach (Student newApplication in ImportApplicationsViewModel.NewApplications)
                                {
                                    // A new application with no manual matching entry is always
                                    // preselected. One with an entry is preselected only if the
                                    // user chose NewApplication for it, so students matched to
                                    // existing SIMS records stay unselected.
                                    SimsMatchingPerson currentPerson = ImportApplicationsViewModel.ManualMatchingStudents.FirstOrDefault(s => s.GalroLinStudent.GalroLinId == newApplication.GalroLinId);
                                    if (currentPerson == null)
                                    {
                                        GrdvNewApplications.SelectedItems.Add(newApplication);
                                        continue;
                                    }

                                    if (currentPerson.StudentsMatchingOption == StudentsMatchingOptions.NewApplication)
                                    {
                                        GrdvNewApplications.SelectedItems.Add(newApplication);
                                    }
                                }
                            });
                        });

                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        // The flag is set before the overlay is hidden, so the next visit to this
                        // step skips the preselection.
                        _isStudentsMatchingStepLoaded = true;

                        App.MainWindow.OvcLoading.HideLoading();
                    }

                    // Opens the intake group drop-down when no group is chosen yet, to prompt for
                    // one on this step.
                    if (CboIntakeGroups.SelectedItem == null) CboIntakeGroups.IsDropDownOpen = true;

                    break;
                case 3:
                    // The import type is set on every visit, even when the one-time preselection
                    // below is skipped.
                    _currentImportType = ImportType.ExistingApplications;

                    if (!_isExistingApplicationsStepLoaded)
                    {
                        App.MainWindow.OvcLoading.ShowLoading("Loading Existing applications data");
                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        await Task.Run(() =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                // On the first visit every existing application is selected. Later
                                // visits keep the user's changes, because the loaded flag blocks
                                // this code.
                                GrdvExistingApplications.SelectAll();
                            });
                        });

                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        _isExistingApplicationsStepLoaded = true;

                        App.MainWindow.OvcLoading.HideLoading();
                    }

                    break;
                case 4:
                    _currentImportType = ImportType.ExistingStudents;

                    if (!_isExistingStudentsStepLoaded)
                    {
                        App.MainWindow.OvcLoading.ShowLoading("Loading Existing students data");
                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        await Task.Run(() =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                // On the first visit every existing student is selected. Later
                                // visits keep the user's changes, because the loaded flag blocks
                                // this code.
                                GrdvExistingStudents.SelectAll();
                            });
                        });

                        _isExistingStudentsStepLoaded = true;

                        await ThreadHelpers.Sleep(TimeSpan.Zero);

                        App.MainWindow.OvcLoading.HideLoading();
                    }

                    break;
                case 5:
                    // Reaching the contacts step clears the contacts reload flag.
                    _needReloadContacts = false;
                    break;
                case 6:
                    // Reaching the addresses step clears both reload flags.
                    _needReloadContacts = false;
                    _needReloadAddresses = false;
                    break;
                case 7:
                    // Reaching the import step clears both reload flags, then rebuilds the
                    // summaries shown on it.
                    _needReloadContacts = false;
                    _needReloadAddresses = false;
                    
                    /// Set data for NoData control
                    CtrlNewApplicationsNoData.Visibility = (ImportApplicationsViewModel.NewApplicationsSummary.IsEmpty() && !StpNewApplications.IsEnabled).ToVisibility(false);
                    // A no-data panel is shown when its summary is empty or its step is disabled.
                    // These checks read the summaries as they were before this visit rebuilds them
                    // below.
                    CtrlExistingApplicationsNoData.Visibility = (ImportApplicationsViewModel.ExistingApplicationsSummary.IsEmpty() || !StpExistingApplications.IsEnabled).ToVisibility(false);
                    CtrlExistingStudentsNoData.Visibility = (ImportApplicationsViewModel.ExistingStudentsSummary.IsEmpty() || !StpExistingStudents.IsEnabled).ToVisibility(false);
                    CtrlContactsMatchingNoData.Visibility = (ImportApplicationsViewModel.ContactsMatchingSummary.IsEmpty() || !StpContactsMatching.IsEnabled).ToVisibility(false);
                    CtrlAddressesNoData.Visibility = (ImportApplicationsViewModel.AddressesSummary.IsEmpty() || !StpAddresses.IsEnabled).ToVisibility(false);

                    /// Summary of new applications
                    var totalNewApplications = ImportApplicationsViewModel.NewApplications.Count * 1f;
                    // The selected rows decide the create count, and the rest of the new
                    // applications count as skipped. The total is a float, so 4 selected out of 10
                    // gives 40 and 60 percent. With zero applications the float division gives NaN
                    // instead of throwing.
                    var newApplicationsNeedToCreate = GrdvNewApplications.PersistentSelectedItems().Cast<Student>().ToList();

                    ImportApplicationsViewModel.NewApplicationsSummary = new()
                    {
                        new ChartItem
                        {
                            // Pluralize(true) treats the label as singular and makes it plural, so
                            // this reads "Create new applications".
                            Label = "Create new application".Pluralize(true),
                            Value = newApplicationsNeedToCreate.Count,
                            Percentage = newApplicationsNeedToCreate.Count / totalNewApplications * 100,
                            Color = SharedConstants.COLOR_CHART_PURPLE
                        },
                        new ChartItem
                        {
                            Label = "Skip application".Pluralize(true),
                            Value = totalNewApplications - newApplicationsNeedToCreate.Count,
                            Percentage = (totalNewApplications - newApplicationsNeedToCreate.Count) / totalNewApplications * 100,
                            Color = SharedConstants.COLOR_CHART_GRAY
                        },
                    };

                    /// Summary of existing applications
                    var totalExistingApplications = ImportApplicationsViewModel.ExistingApplications.Count * 1f;
                    // Same split as for new applications: the selected rows are updates and the
                    // rest are skips. For example, 3 of 5 gives 60 and 40 percent.
                    var existingApplicationsNeedToUpdate = GrdvExistingApplications.PersistentSelectedItems().Cast<Student>().ToList();

                    ImportApplicationsViewModel.ExistingApplicationsSummary = new()
                    {
                        new ChartItem
                        {
                            Label = "Update application".Pluralize(true),
                            Value = existingApplicationsNeedToUpdate.Count,
                            Percentage = existingApplicationsNeedToUpdate.Count / totalExistingApplications * 100,
                            Color = SharedConstants.COLOR_CHART_BROWN
                        },
                        new ChartItem
                        {
                            Label = "Skip application".Pluralize(true),
                            Value = totalExistingApplications - existingApplicationsNeedToUpdate.Count,
                            Percentage = (totalExistingApplications - existingApplicationsNeedToUpdate.Count) / totalExistingApplications * 100,
                            Color = SharedConstants.COLOR_CHART_GRAY
                        },
                    };

                    /// Summary of existing students
                    var totalExistingStudents = ImportApplicationsViewModel.ExistingStudents.Count * 1f;
                    // Same split for existing students: the selected rows are updates and the rest
                    // are skips. With zero students the percentages come out NaN.
                    var existingStudentsNeedToChange = GrdvExistingStudents.PersistentSelectedItems().Cast<Student>().ToList();

                    ImportApplicationsViewModel.ExistingStudentsSummary = new()
                    {
                        new ChartItem
                        {
                            Label = "Update student".Pluralize(true),
                            Value = existingStudentsNeedToChange.Count,
                            Percentage = existingStudentsNeedToChange.Count / totalExistingStudents * 100,
                            Color = SharedConstants.COLOR_CHART_PINK
                        },
                        new ChartItem
                        {
                            Label = "Skip student".Pluralize(true),
                            Value = totalExistingStudents - existingStudentsNeedToChange.Count,
                            Percentage = (totalExistingStudents - existingStudentsNeedToChange.Count) / totalExistingStudents * 100,
                            Color = SharedConstants.COLOR_CHART_GRAY
                        },
                    };

                    // If building the contacts summary throws, the catch below puts an all-zero
                    // chart in its place, so the import step still shows it.
                    try
                    {
                        /// Summary of contacts matching
                        var newContacts = ImportApplicationsViewModel.MatchingContacts.Count(c => c.ContactsMatchingOption == ContactsMatchingOptions.NewContact) * 1f;
                        var skipContacts = ImportApplicationsViewModel.MatchingContacts.Count(c => c.ContactsMatchingOption == ContactsMatchingOptions.SkipContact) * 1f;
                        var totalContacts = ImportApplicationsViewModel.MatchingContacts.Count * 1f;
                        ImportApplicationsViewModel.ContactsMatchingSummary = new()
                        {
                            new ChartItem
                            {
                                Label = "Create new contact".Pluralize(true),
                                Value = newContacts,
                                Percentage = newContacts / totalContacts * 100,
                                Color = SharedConstants.COLOR_CHART_GREEN
                            },
                            new ChartItem
                            {
                                Label = "Matched contact".Pluralize(true),
                                Value = totalContacts - newContacts - skipContacts,
                                Percentage = (totalContacts - newContacts - skipContacts) / totalContacts * 100,
                                Color = SharedConstants.COLOR_CHART_BLUE
                            },
                            new ChartItem
                            {
                                Label = "Skip Contact".Pluralize(true),
                                Value = skipContacts,
                                Percentage = skipContacts / totalContacts * 100,
                                Color = SharedConstants.COLOR_CHART_GRAY
                            },
                        };
                    }
                    catch (Exception)
                    {
                        // The fallback chart keeps the same three labels and colours with zero
                        // values, so the layout stays the same.
                        ImportApplicationsViewModel.ContactsMatchingSummary = new()
                        {
                            new ChartItem
                            {
                                Label = "Create new contact".Pluralize(true),
                                Value = 0,
                                Percentage = 0,
                                Color = SharedConstants.COLOR_CHART_GREEN
                            },
                            new ChartItem
                            {
                                Label = "Matched contact".Pluralize(true),
                                Value = 0,
                                Percentage = 0,
                                Color = SharedConstants.COLOR_CHART_BLUE
                            },
                            new ChartItem
                            {
                                Label = "Skip Contact".Pluralize(true),
                                Value = 0,
                                Percentage = 0,
                                Color = SharedConstants.COLOR_CHART_GRAY
                            },
                        };
                    }

                    try
                    {
                        /// Summary of addresses matching
                        List<SimsMatchingAddress> selectedAddresses = ImportApplicationsViewModel.MatchingAddresses.SelectMany(a => a.SimsAddresses).SelectMany(a => a.Addresses).Where(a => a.Match).ToList();

                        // Each selected address is either moving or not, so the two counts always
                        // add up to the total. For example, 2 moving out of 8 gives 25 and 75
                        // percent.
                        var movingAddresses = selectedAddresses.Count(a => a.IsMoving) * 1f;
                        var notMovingAddresses = selectedAddresses.Count(a => !a.IsMoving) * 1f;
                        var totalAddresses = selectedAddresses.Count * 1f;

                        ImportApplicationsViewModel.AddressesSummary = new()
                        {
                            new ChartItem
                            {
                                Label = "Move to new address".Pluralize(true),
                                Value = movingAddresses,
                                Percentage = movingAddresses / totalAddresses * 100,
                                Color = SharedConstants.COLOR_CHART_ORANGE
                            },
                            new ChartItem
                            {
                                Label = "Stay at same address".Pluralize(true),
                                Value = notMovingAddresses,
                                Percentage = notMovingAddresses / totalAddresses * 100,
                                Color = SharedConstants.COLOR_CHART_GRAY
                            },
                        };
                    }
                    catch (Exception)
                    {
                        // Fallback used when building the addresses summary throws: same labels
                        // and colours with zero values.
                        ImportApplicationsViewModel.AddressesSummary = new()
                        {
                            new ChartItem
                            {
                                Label = "Move to new address".Pluralize(true),
                                Value = 0,
                                Percentage = 0,
                                Color = SharedConstants.COLOR_CHART_ORANGE
                            },
                            new ChartItem
                            {
                                Label = "Stay at same address".Pluralize(true),
                                Value = 0,
                                Percentage = 0,
                                Color = SharedConstants.COLOR_CHART_GRAY
                            },
                        };
                    }
                    break;
            }

            /// Get the current highest step step
            var maxStepIndex = _stepStatus.Where(s => s.Value).Max(s => s.Key);
            // The step just shown counts as reached even if _stepStatus had not marked it yet. Max
            // needs at least one true entry in _stepStatus, or it throws.
            if (maxStepIndex < _currentStepIndex) maxStepIndex = _currentStepIndex;

            /// Update the step status. The steps until the highest step are set to "true" (grey tick) and others are set to "false" (white tick) 
            for (int index = 0; index <= maxStepIndex; index++)
            {
                // Every step up to the highest one reached is marked true. For example, jumping
                // back to step 2 after reaching step 5 keeps steps 0 to 5 marked.
                _stepStatus[index] = true;
            }

            /// Update the step UI
            UpdateStepStatus();
        }

        #endregion
    }
}
