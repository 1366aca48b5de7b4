/*
 * Runs the students-matching step of the import page for the entry at _currentMatchingStudentIndex
 * in ImportApplicationsViewModel.ManualMatchingStudents. UpdateStudentsMatchingSelection checks
 * and stores the chosen option (best match, manual match, new application or skip). It then
 * restyles the option cards and connector lines and recomputes progress, remaining time and the
 * Next button. For a manual match with no person chosen yet, it opens SelectSimsApplicantDialog
 * and fills the manual-match card through LoadManualMatch. UpdateStudentsMatchingStyle handles
 * hover colours and skips the card stored in _selectedStudentsMatchingOption, which the selection
 * method sets. ResetStudentsMatching sets the index to -1 and clears both cards and the progress
 * display.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common.Controls;
using GalroLin.Views.Dialogs;
using Common.Shared;
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Humanizer;
using Humanizer.Localisation;
using MaterialDesignThemes.Wpf;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalroLin.ViewModels;
using Newtonsoft.Json;

namespace GalroLin.Views.Pages
{
    public partial class ImportApplicationsPage : BasePage
    {
        /// <summary>
        /// Applies an option to the current entry. With isUpdated true the change counts as a user
        /// edit: it is logged and the entry's confirmation is cleared. With isUpdated false the
        /// entry keeps IsConfirmed and the early return for an unchanged confirmed option does not
        /// apply.
        /// </summary>
        private void UpdateStudentsMatchingSelection(GalroLin.Helpers.Enums.StudentsMatchingOptions selectedOption, bool isUpdated = true)
        {
            try
            {
                // A negative index means no entry is loaded, as after ResetStudentsMatching, so
                // there is nothing to apply.
                if (_currentMatchingStudentIndex < 0)
                {
                    return;
                }

                var matchingStudent = ImportApplicationsViewModel.ManualMatchingStudents[_currentMatchingStudentIndex];
                if (matchingStudent == null)
                {
                    return;
                }

                // Picking again the option an entry already has confirmed does nothing, so a
                // repeated click does not clear the confirmation.
                if (selectedOption == matchingStudent.StudentsMatchingOption && matchingStudent.IsConfirmed && isUpdated)
                {
                    return;
                }

                switch (selectedOption)
                {
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.BestMatch:
                        {
                            var _pronoun = matchingStudent.GetPronoun();
                            // If FindLinkedPerson returns an entry whose Index differs from this
                            // one, the selection is refused with an error message. Nothing about
                            // the entry or the cards changes in that case.
                            var _matchedPerson = matchingStudent.FindLinkedPerson(ImportApplicationsViewModel.ManualMatchingStudents);
                            if (_matchedPerson != null && matchingStudent.Index != _matchedPerson.Index)
                            {
                                SnbImportApplications.ShowMessage($"Cannot select {matchingStudent.FullName} since you already matched {_pronoun} to {_matchedPerson.FullName} before", SharedEnums.MessageType.Error);
                                return;
                            }
                            break;
                        }
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.ManualMatch:
                        {
                            // No manual person is chosen yet, so the user must pick one in the
                            // dialog before the option can be stored.
                            if (matchingStudent.ManualMatchSimsPerson == null)
                            {
                                // Saved so that a cancelled dialog leaves ManualMatchSimsPerson as
                                // it was before opening, even though the dialog is handed
                                // matchingStudent itself.
                                var _preChooseSimsPerson = matchingStudent.ManualMatchSimsPerson;
                                var _dialog = new SelectSimsApplicantDialog(matchingStudent, ImportApplicationsViewModel.SimsStudents, ImportApplicationsViewModel.SimsApplications, ImportApplicationsViewModel.ManualMatchingStudents);
                                _dialog.ShowModal();
                                // A false result from GetResult().ToBoolean() ends the call here,
                                // before the option or any styling is changed.
                                if (!_dialog.GetResult().ToBoolean())
                                {
                                    matchingStudent.ManualMatchSimsPerson = _preChooseSimsPerson;
                                    return;
                                }
                                // The dialog's selected applicant is taken only when
                                // matchingStudent does not already hold a person after the dialog
                                // closes.
                                if (matchingStudent.ManualMatchSimsPerson == null)
                                {
                                    matchingStudent.ManualMatchSimsPerson = _dialog.GetSelectedManuallySimsApplicant();
                                }
                                LoadManualMatch(matchingStudent);
                            }
                            else
                            {
                                // A person is already chosen, so the dialog is not reopened. The
                                // same duplicate check as for best match runs, this time on the
                                // chosen SIMS person.
                                var _pronoun = matchingStudent.ManualMatchSimsPerson.GetPronoun();
                                var _matchedPerson = matchingStudent.ManualMatchSimsPerson.FindLinkedPerson(ImportApplicationsViewModel.ManualMatchingStudents);
                                if (_matchedPerson != null && matchingStudent.Index != _matchedPerson.Index)
                                {
                                    SnbImportApplications.ShowMessage($"Cannot select {matchingStudent.ManualMatchSimsPerson.FullName} since you already matched {_pronoun} to {_matchedPerson.FullName} before", SharedEnums.MessageType.Error);
                                    return;
                                }
                            }
                            break;
                        }
                }

                // For a user edit the entry must be confirmed again, which also lowers the
                // progress counts computed below.
                if (isUpdated)
                {
                    Log.Event($@"Selected student '{matchingStudent.GalroLinStudent.FullName}' with option {matchingStudent.StudentsMatchingOption}");
                    matchingStudent.IsConfirmed = false;
                }
                matchingStudent.StudentsMatchingOption = selectedOption;

                DisableCategorizedSteps(isUpdated);
                // UpdateStudentsMatchingStyle compares against this field, so hovering over the
                // chosen card leaves its selected colours alone.
                _selectedStudentsMatchingOption = selectedOption;

                // Every connector, card and icon returns to the unselected look first, so
                // switching options leaves no highlight from the previous choice.
                BdrSmGalroLinStudentConnectLineTop.Hide(false);
                BdrSmGalroLinStudentConnectLineBottom.Hide(false);
                GrdSmBestMatchConnectLine.Hide(false);
                GrdSmManualMatchConnectLine.Hide(false);
                GrdSmNewApplicationConnectLine.Hide(false);
                GrdSmSkipStudentConnectLine.Hide(false);

                BdrSmGalroLinStudent.Background = SharedConstants.COLOR_WHITE;
                BdrSmBestMatch.Background = SharedConstants.COLOR_WHITE;
                BdrSmManualMatch.Background = SharedConstants.COLOR_WHITE;
                BdrSmNewApplication.Background = SharedConstants.COLOR_WHITE;
                BdrSmSkipStudent.Background = SharedConstants.COLOR_WHITE;

                BdrSmGalroLinStudent.BorderBrush = SharedConstants.COLOR_SEPARATOR;
                BdrSmBestMatch.BorderBrush = SharedConstants.COLOR_SEPARATOR;
                BdrSmManualMatch.BorderBrush = SharedConstants.COLOR_SEPARATOR;
                BdrSmNewApplication.BorderBrush = SharedConstants.COLOR_SEPARATOR;
                BdrSmSkipStudent.BorderBrush = SharedConstants.COLOR_SEPARATOR;

                IcoSmGalroLinStudent.Kind = PackIconKind.AccountCircle;
                IcoSmBestMatch.Kind = PackIconKind.AccountCircle;
                IcoSmManualMatch.Kind = PackIconKind.AccountCircle;
                IcoSmNewApplication.Kind = PackIconKind.AccountCircle;
                IcoSmSkipStudent.Kind = PackIconKind.AccountCircle;

                IcoSmGalroLinStudent.Foreground = SharedConstants.COLOR_SEPARATOR;
                IcoSmBestMatch.Foreground = SharedConstants.COLOR_SEPARATOR;
                IcoSmManualMatch.Foreground = SharedConstants.COLOR_SEPARATOR;
                IcoSmNewApplication.Foreground = SharedConstants.COLOR_SEPARATOR;
                IcoSmSkipStudent.Foreground = SharedConstants.COLOR_SEPARATOR;

                // The confirm button goes back to its unconfirmed look. Its label is also reset,
                // depending on whether this is the last entry.
                UpdateStudentsMatchingConfirmButton(false);

                // Progress counts confirmed entries only. For example, 3 confirmed out of 8 gives
                // " 3/8", "37.50%" and a bar value of 37.5.
                var _studentsHavingMatchingOption = ImportApplicationsViewModel.ManualMatchingStudents.Count(s => s.IsConfirmed);
                var _studentsHavingNoMatchingOption = ImportApplicationsViewModel.ManualMatchingStudents.Count(s => !s.IsConfirmed);
                // The denominator is at least 1 so the division cannot be by zero. An empty list
                // shows " 0/1" and "0.00%".
                var _numStudents = ImportApplicationsViewModel.ManualMatchingStudents.Count == 0 ? 1 : ImportApplicationsViewModel.ManualMatchingStudents.Count;

                TxblSmCurrentProgress.Text = $" {_studentsHavingMatchingOption}/{_numStudents}";
                TxblSmCurrentPercentage.Text = $"{_studentsHavingMatchingOption * 1f / _numStudents * 100f:N2}%";
                PgbSmPercentage.Value = _studentsHavingMatchingOption * 1f / _numStudents * 100f;
                // The bar turns green only once every entry is confirmed.
                PgbSmPercentage.Foreground = _studentsHavingMatchingOption == _numStudents ? SharedConstants.COLOR_GREEN : SharedConstants.COLOR_ACCENT;

                // The estimate is STUDENTS_MATCHING_ESTIMATED_TIME seconds times the number of
                // unconfirmed entries, made into a TimeSpan by Humanizer. Humanize(2) shows at
                // most two units, down to seconds. If the constant were 30, five unconfirmed
                // entries would give 150 s, shown as "About 2 minutes, 30 seconds remaining".
                var _remainingTime = (STUDENTS_MATCHING_ESTIMATED_TIME * _studentsHavingNoMatchingOption).Seconds();
                TxblSmEstimatedTime.Text = _studentsHavingMatchingOption != _numStudents ? $@"About {_remainingTime.Humanize(2, minUnit: TimeUnit.Second)} remaining" : "Completed";

                // Highlights only the chosen card. Best and manual match use the top connector
                // from the student card, while new application and skip use the bottom one.
                switch (selectedOption)
                {
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.BestMatch:
                        {
                            BdrSmBestMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                            BdrSmBestMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                            BdrSmGalroLinStudentConnectLineTop.Show();
                            BdrSmGalroLinStudentConnectLineBottom.Hide(false);
                            GrdSmBestMatchConnectLine.Show();

                            IcoSmBestMatch.Kind = PackIconKind.AccountCheck;
                            IcoSmBestMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                            break;
                        }
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.ManualMatch:
                        {
                            BdrSmManualMatch.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                            BdrSmManualMatch.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                            BdrSmGalroLinStudentConnectLineTop.Show();
                            BdrSmGalroLinStudentConnectLineBottom.Hide(false);
                            GrdSmManualMatchConnectLine.Show();

                            IcoSmManualMatch.Kind = PackIconKind.AccountCheck;
                            IcoSmManualMatch.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                            break;
                        }
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.NewApplication:
                        {
                            BdrSmNewApplication.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                            BdrSmNewApplication.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                            BdrSmGalroLinStudentConnectLineTop.Hide(false);
                            BdrSmGalroLinStudentConnectLineBottom.Show();
                            GrdSmNewApplicationConnectLine.Show();

                            IcoSmNewApplication.Kind = PackIconKind.AccountCheck;
                            IcoSmNewApplication.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                            break;
                        }
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.Skip:
                        {
                            BdrSmSkipStudent.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                            BdrSmSkipStudent.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                            BdrSmGalroLinStudentConnectLineTop.Hide(false);
                            BdrSmGalroLinStudentConnectLineBottom.Show();
                            GrdSmSkipStudentConnectLine.Show();

                            IcoSmSkipStudent.Kind = PackIconKind.AccountCheck;
                            IcoSmSkipStudent.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;
                            break;
                        }
                    // None, which ResetStudentsMatching passes, or any other value ends here. All
                    // cards stay unselected, and neither the student card highlight nor the Next
                    // button is updated.
                    default:
                        return;
                }

                // The student card shows as selected whenever one of the four real options is
                // chosen.
                BdrSmGalroLinStudent.Background = SharedConstants.COLOR_MATCHING_SELECTED_BACKGROUND;
                BdrSmGalroLinStudent.BorderBrush = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                IcoSmGalroLinStudent.Kind = PackIconKind.AccountCheck;
                IcoSmGalroLinStudent.Foreground = SharedConstants.COLOR_MATCHING_SELECTED_BORDER;

                // Next is enabled only when every entry is confirmed. All returns true for an
                // empty list.
                BtnNext.IsEnabled = ImportApplicationsViewModel.ManualMatchingStudents.All(s => s.IsConfirmed);
                BtnNext.ToolTip = BtnNext.IsEnabled ? null : $@"First, use the 'Confirm & Next' button above to finish the matching process";
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure partway through leaves the
                // cards partly restyled.
                Log.Event($@"Unexpected error occurred", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Sets hover feedback on one option card: accent border and icon on mouse over, separator
        /// colour otherwise. The card matching _selectedStudentsMatchingOption is skipped so that
        /// moving the mouse off it keeps its selected colours. None or an unknown value changes
        /// nothing.
        /// </summary>
        private void UpdateStudentsMatchingStyle(GalroLin.Helpers.Enums.StudentsMatchingOptions studentsMatchingOption, bool isMouseOver)
        {
            try
            {
                if (studentsMatchingOption == _selectedStudentsMatchingOption)
                {
                    return;
                }

                Border _borderMatchingOption;
                PackIcon _icoMatchingOption;

                var _bdrBorderBrush = isMouseOver ? SharedConstants.COLOR_ACCENT : SharedConstants.COLOR_SEPARATOR;
                var _bdrForeground = isMouseOver ? SharedConstants.COLOR_ACCENT : SharedConstants.COLOR_SEPARATOR;

                switch (studentsMatchingOption)
                {
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.BestMatch:
                        _borderMatchingOption = BdrSmBestMatch;
                        _icoMatchingOption = IcoSmBestMatch;
                        break;
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.ManualMatch:
                        _borderMatchingOption = BdrSmManualMatch;
                        _icoMatchingOption = IcoSmManualMatch;
                        break;
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.NewApplication:
                        _borderMatchingOption = BdrSmNewApplication;
                        _icoMatchingOption = IcoSmNewApplication;
                        break;
                    case GalroLin.Helpers.Enums.StudentsMatchingOptions.Skip:
                        _borderMatchingOption = BdrSmSkipStudent;
                        _icoMatchingOption = IcoSmSkipStudent;
                        break;
                    default:
                        return;
                }

                _borderMatchingOption.BorderBrush = _bdrBorderBrush;
                _icoMatchingOption.Foreground = _bdrForeground;
            }
            catch (Exception ex)
            {
                Log.Event($@"Unexpected error occurred", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Sets the confirm button to one of two looks. Confirmed shows a 20-unit CheckCircle in
        /// the accent colour. Unconfirmed shows a 16-unit CheckBold in white. The border is
        /// COLOR_PRIMARY in both cases.
        /// </summary>
        private void UpdateStudentsMatchingConfirmButton(bool isConfirmed)
        {
            if (isConfirmed)
            {
                BtnSmConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoSmConfirm.Kind = PackIconKind.CheckCircle;
                IcoSmConfirm.Width = 20d;
                IcoSmConfirm.Height = 20d;
                IcoSmConfirm.Foreground = SharedConstants.COLOR_ACCENT;
                TxblSmConfirm.Foreground = SharedConstants.COLOR_ACCENT;
            }
            else
            {
                IcoSmConfirm.Kind = PackIconKind.CheckBold;
                IcoSmConfirm.Width = 16d;
                IcoSmConfirm.Height = 16d;
                BtnSmConfirm.BorderBrush = SharedConstants.COLOR_PRIMARY;
                IcoSmConfirm.Foreground = SharedConstants.COLOR_WHITE;
                TxblSmConfirm.Foreground = SharedConstants.COLOR_WHITE;
            }
            // The label is "CONFIRM" only on the last entry, for example index 4 of 5 entries;
            // every earlier entry shows "CONFIRM & NEXT". With index -1 and an empty list, 0
            // equals 0, so the label reads "CONFIRM".
            TxblSmConfirm.Text = _currentMatchingStudentIndex + 1 == ImportApplicationsViewModel.ManualMatchingStudents.Count ? "CONFIRM" : "CONFIRM & NEXT";
        }

        /// <summary>
        /// Returns the step to its empty state, with no entry loaded and both person cards and the
        /// progress display cleared.
        /// </summary>
        private void ResetStudentsMatching()
        {
            _currentMatchingStudentIndex = -1;

            // Because the index was just set to -1, this call returns at its first check and
            // changes no card styling.
            UpdateStudentsMatchingSelection(GalroLin.Helpers.Enums.StudentsMatchingOptions.None);

            // The best-match card gets back its default title, and every detail field is emptied.
            TxblSmBestMatchTitle.Text = "Match to this SIMS person";
            TxblSmBestMatchFullName.Clear();
            TxblSmBestMatchBirthday.Clear();
            IcoSmBestMatchGender.Hide(false);
            TxblSmBestMatchEmail.Clear();
            TxblSmBestMatchTelephone.Clear();
            TxblSmBestMatchAddress.Clear();
            TxblSmBestMatchAssociatedPersonFullNames.Clear();
            TxblSmBestMatchAssociatedPersonRelationships.Clear();

            // The manual-match card goes back to its clickable placeholder prompt.
            ResetManualMatch();

            // Uses the raw count, unlike the selection method's denominator clamped to 1, so an
            // empty list shows " 0/0".
            TxblSmCurrentProgress.Text = $" 0/{ImportApplicationsViewModel.ManualMatchingStudents.Count}";
            TxblSmCurrentPercentage.Clear();
            PgbSmPercentage.Value = 0;
            PgbSmPercentage.Foreground = SharedConstants.COLOR_ACCENT;

            // Shows the default avatar image from the application's own resources through a pack
            // URI.
            ImgSmGalroLinStudent.ImageSource = new BitmapImage(new Uri($@"pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute));
            TxblSmGalroLinStudentIndex.Clear();
            TxblSmGalroLinStudentFullName.Clear();
            TxblSmGalroLinStudentBirthday.Clear();
            IcoSmGalroLinStudentGender.Hide(false);
            TxblSmGalroLinStudentEmail.Clear();
            TxblSmGalroLinStudentTelephone.Clear();
            TxblSmGalroLinStudentAddress.Clear();
            TxblSmGalroLinStudentAssociatedPersonFullNames.Clear();
            TxblSmGalroLinStudentAssociatedPersonRelationships.Clear();
            TxblSmGalroLinStudentArn.Clear();
            TxblSmGalroLinStudentAppStatus.Clear();
            TxblSmGalroLinStudentOfferStatus.Clear();
            TxblSmGalroLinStudentEnrollmentStatus.Clear();
            TxblSmGalroLinStudentImportedOn.Clear();
            TxblSmGalroLinStudentGroups.Clear();

            // Previous starts disabled and Confirm enabled, the state of the first entry.
            BtnSmPrevious.Disable();
            BtnSmConfirm.Enable();
        }

        /// <summary>
        /// Shows the italic, dimmed placeholder that asks the user to pick a person, and empties
        /// the other manual-match fields. LoadManualMatch later restores the normal font style,
        /// medium weight and full opacity. It does not change Foreground, so COLOR_PRIMARY set here
        /// stays.
        /// </summary>
        private void ResetManualMatch()
        {
            TxblSmManualMatchFullName.Text = "Click here to choose that person.";
            TxblSmManualMatchFullName.FontStyle = FontStyles.Italic;
            TxblSmManualMatchFullName.FontWeight = FontWeights.Normal;
            TxblSmManualMatchFullName.Foreground = SharedConstants.COLOR_PRIMARY;
            TxblSmManualMatchFullName.Opacity = 0.64;
            TxblSmManualMatchBirthday.Clear();
            IcoSmManualMatchGender.Hide(false);
            TxblSmManualMatchEmail.Clear();
            TxblSmManualMatchTelephone.Clear();
            TxblSmManualMatchAddress.Clear();
            TxblSmManualMatchAssociatedPersonFullNames.Clear();
            TxblSmManualMatchAssociatedPersonRelationships.Clear();
        }

        /// <summary>
        /// Fills the manual-match card from matchingStudent.ManualMatchSimsPerson, which must be
        /// non-null because every line reads from it. It is called after the dialog in
        /// UpdateStudentsMatchingSelection.
        /// </summary>
        private void LoadManualMatch(SimsMatchingPerson matchingStudent)
        {
            TxblSmManualMatchFullName.Text = matchingStudent.ManualMatchSimsPerson.FullName;
            TxblSmManualMatchFullName.FontStyle = FontStyles.Normal;
            TxblSmManualMatchFullName.FontWeight = FontWeights.Medium;
            TxblSmManualMatchFullName.Opacity = 1;
            TxblSmManualMatchBirthday.Text = matchingStudent.ManualMatchSimsPerson.Birthday.FormatDate();
            // The gender icon is updated by a shared helper rather than shown or hidden here,
            // unlike the reset, which hides it.
            GalroLin.Helpers.Extensions.UpdateGenderIcon(IcoSmManualMatchGender, matchingStudent.ManualMatchSimsPerson.Gender);
            TxblSmManualMatchEmail.Text = matchingStudent.ManualMatchSimsPerson.Email;
            TxblSmManualMatchTelephone.Text = matchingStudent.ManualMatchSimsPerson.Telephone;
            TxblSmManualMatchAddress.Text = matchingStudent.ManualMatchSimsPerson.Address;
            // Names and relationships go into two parallel newline-joined columns built from the
            // same first four associated people, so line n of each refers to the same person. For
            // example, with six associated people only the first four appear. Trim removes any
            // whitespace at either end.
            TxblSmManualMatchAssociatedPersonFullNames.Text = string.Join(Environment.NewLine, matchingStudent.ManualMatchSimsPerson.SimsAssociatedPeople.Select(p => p.AssociatedPersonFullName).Take(4)).Trim();
            TxblSmManualMatchAssociatedPersonRelationships.Text = string.Join(Environment.NewLine, matchingStudent.ManualMatchSimsPerson.SimsAssociatedPeople.Select(p => p.Relationship).Take(4)).Trim();
        }
    }
}
