/*
 * Prepares the contacts review step of the export wizard. The criteria students' contacts first
 * receive the parental email and parental login results computed for them elsewhere on the page.
 * Each contact is then compared with the same contact on the matching student in the view model's
 * Students. Contacts that have access there but not under the criteria go into three view-model
 * collections: lost email access, lost login access, and court-order cases. Those collections then
 * drive the step's overlays, its court-order message and whether the step is enabled. The file
 * also holds two helpers: one shows a grid's not-found overlay, the other resets the parental
 * email step's toggles and the criteria fields that the preparation reads.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.Models.Sims;
using GalroLin.Properties;
using GalroLin.Views.Controls;
using GalroLin.Views.Windows;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using static Common.Shared.SharedEnums;
using Humanizer;
using SIMS.Entities.InTouch;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace GalroLin.Views.Pages
{
    public partial class ExportApplicationsPage : BasePage
    {
        #region ReviewContacts Step

        /// <summary>
        /// Returns true only when at least one of the three difference collections ends up
        /// non-empty, and the same value becomes StpReviewContacts.IsEnabled. The early false
        /// returns leave the collections and the step's enabled state as they were.
        /// </summary>
        private async Task<bool> PrepareStepReviewContacts()
        {
            Log.Event("Prepare step ReviewContacts");

            // FirstOrDefault gives null when no option in a choice list is selected, and either
            // null ends the method with false.
            ExportContactOption receiveParentalEmailUserChoice = ExportApplicationsViewModel.ReceiveParentalEmailChoices.FirstOrDefault(c => c.IsSelected);
            ExportContactOption hasParentalLoginUserChoice = ExportApplicationsViewModel.HasParentalLoginChoices.FirstOrDefault(c => c.IsSelected);

            if (receiveParentalEmailUserChoice == null || hasParentalLoginUserChoice == null)
            {
                return false;
            }

            // Both answers being No means neither parental email nor parental login is wanted, so
            // there is nothing to review.
            if (receiveParentalEmailUserChoice.UserChoice == UserChoice.No && hasParentalLoginUserChoice.UserChoice == UserChoice.No)
            {
                Log.Event("Skipped step 'Receive Parental Emails' & 'Enable Parental Login'.");

                return false;
            }

            // A step counts as having criteria if any of its toggles is on or at least one
            // priority is picked. For example, email toggles all off with priorities [1] still
            // gives true. The login step has only two toggles plus priorities.
            var receiveParentalEmailHasCriteria = _isReceiveParentalEmailParentalResponsibility ||
                _isReceiveParentalEmailLiveWithStudent ||
                _isReceiveParentalEmailCorrespondence ||
                _isReceiveParentalEmailInTouchCommunication ||
                _receiveParentalEmailPriorities.Any();

            var hasParentalLoginHasCriteria = _isHasParentalLoginParentalResponsibility ||
                _isHasParentalLoginLiveWithStudent ||
                _hasParentalLoginPriorities.Any();

            if (!receiveParentalEmailHasCriteria && !hasParentalLoginHasCriteria)
            {
                Log.Event("Has not apply criteria for 2 steps: 'Receive Parental Emails' & 'Enable Parental Login'.");

                return false;
            }

            // New collections are created on every pass, so entries from an earlier pass never
            // carry over when the user returns to this step.
            ExportApplicationsViewModel.ReceiveParentalEmailDifferences = new ObservableCollection<CriteriaContact>();
            ExportApplicationsViewModel.HasParentalLoginDifferences = new ObservableCollection<CriteriaContact>();
            ExportApplicationsViewModel.CourtOrderDifferences = new ObservableCollection<CriteriaContact>();

            switch (_exportType)
            {
                case ExportType.Student:
                    // Only persistently selected students whose year group was chosen are
                    // exported. The criteria students come from a Clone of the selection when the
                    // CriteriaStudent sync field is selected, and are empty otherwise. With an
                    // empty list no differences arise and the method returns false.
                    _exportStudents = GrdvStudents.PersistentSelectedItems().Cast<ExportableStudent>().Where(s => _selectedYearGroups.Contains(s.YearGroup)).ToList();
                    _criteriaStudents = _selectedSyncFields.Any(s => s.Code == Field.CriteriaStudent) ?
                        ExportApplicationsViewModel.SelectedStudents.ToList().Clone() :
                        new List<Student>();
                    break;

                case ExportType.Application:
                    // Application exports take every persistently selected application, with no
                    // year-group filter.
                    _exportApplications = GrdvApplications.PersistentSelectedItems().Cast<ExportableApplication>().ToList();
                    _criteriaStudents = _selectedSyncFields.Any(s => s.Code == Field.CriteriaStudent) ?
                        ExportApplicationsViewModel.SelectedApplications.ToList().Clone() :
                        new List<Student>();
                    break;
            }

            // This first pass writes the computed criteria values onto the criteria students'
            // contacts. The comparison below reads them back from these same objects, so this pass
            // must run first.
            foreach (var criteriaStudent in _criteriaStudents)
            {
                foreach (var criteriaContact in criteriaStudent.Parents)
                {
                    // Without email criteria the value is nulled, and the email comparison below
                    // is skipped anyway because it also requires criteria. With criteria but no
                    // computed record for this student and contact pair, the contact keeps
                    // whatever value it already had.
                    if (!receiveParentalEmailHasCriteria)
                    {
                        criteriaContact.ReceiveParentalCommunication = null;

                        continue;
                    }

                    var criteriaReceiveParentalEmail = ExportApplicationsViewModel.CriteriaReceiveParentalEmails.FirstOrDefault(c =>
                        c.SimsStudentId == criteriaStudent.SimsStudentId &&
                        c.SimsContactId == criteriaContact.SimsContactId);

                    if (criteriaReceiveParentalEmail != null)
                    {
                        criteriaContact.ReceiveParentalCommunication = criteriaReceiveParentalEmail.CanReceiveParentalEmail;
                    }
                }

                // Same treatment as the email loop, applied to LoginEnabled using the computed
                // parental login records.
                foreach (var criteriaContact in criteriaStudent.Parents)
                {
                    if (!hasParentalLoginHasCriteria)
                    {
                        criteriaContact.LoginEnabled = null;

                        continue;
                    }

                    var criteriaHasParentalLogin = ExportApplicationsViewModel.CriteriaHasParentalLogins.FirstOrDefault(c =>
                        c.SimsStudentId == criteriaStudent.SimsStudentId &&
                        c.SimsContactId == criteriaContact.SimsContactId);

                    if (criteriaHasParentalLogin != null)
                    {
                        criteriaContact.LoginEnabled = criteriaHasParentalLogin.HasParentalLogin;
                    }
                }
            }

            foreach (var criteriaStudent in _criteriaStudents)
            {
                // Student exports match on SimsStudentId and application exports on
                // SimsApplicationId. A criteria student with no counterpart in Students is
                // skipped, and so is a contact with no SimsContactId match.
                var matchingParentStudent = _exportType == ExportType.Student
                    ? ExportApplicationsViewModel.Students.FirstOrDefault(s => s.SimsStudentId == criteriaStudent.SimsStudentId)
                    : ExportApplicationsViewModel.Students.FirstOrDefault(s => s.SimsApplicationId == criteriaStudent.SimsApplicationId);

                if (matchingParentStudent == null)
                {
                    continue;
                }

                foreach (var criteriaParent in criteriaStudent.Parents)
                {
                    var matchingParent = matchingParentStudent.Parents.FirstOrDefault(p => p.SimsContactId == criteriaParent.SimsContactId);
                    if (matchingParent == null)
                    {
                        continue;
                    }

                    #region Receive Parental Emails

                    // An email difference means the user answered Yes, criteria exist, the
                    // criteria result is false, and the matching contact currently has parental
                    // communication. For example, a criteria value of false against a current
                    // value of true produces an entry, while true against true produces none.
                    if (receiveParentalEmailUserChoice.UserChoice == UserChoice.Yes &&
                        receiveParentalEmailHasCriteria &&
                        !criteriaParent.ReceiveParentalCommunication.ToBoolean() &&
                        matchingParent.ReceiveParentalCommunication.ToBoolean())
                    {
                        // CanReceiveParentalEmail is the inverse of the court-order flag, so a
                        // court-order contact enters with false. Priority shows as the text "None"
                        // when the contact has no priority.
                        var criteriaReceiveParentalEmail = new CriteriaContact
                        {
                            SimsStudentId = criteriaStudent.SimsStudentId,
                            SimsApplicationId = criteriaStudent.SimsApplicationId,
                            SimsContactId = criteriaParent.SimsContactId,
                            GalroLinContactId = matchingParent.GalroLinId,
                            StudentFullName = $"{criteriaStudent.LegalForename} {criteriaStudent.LegalSurname}",
                            StudentDateOfBirth = criteriaStudent.Birthday,
                            StudentGender = criteriaStudent.Gender,
                            StudentPhoto = criteriaStudent.SimsPhoto?.ToImage(),
                            IsEnrolledStudent = _exportType == ExportType.Student,
                            StudentRegistrationGroup = criteriaStudent.RegistrationGroup,
                            StudentApplicationStatus = criteriaStudent.ApplicationStatus,
                            ContactFullName = $"{criteriaParent.Forename} {criteriaParent.Surname}",
                            ContactTitle = criteriaParent.Title,
                            Priority = criteriaParent.Priority.HasValue ? criteriaParent.Priority.ToString() : "None",
                            ParentalResponsibility = criteriaParent.LegalParentalResponsibility.ToBoolean(),
                            LiveWithStudent = criteriaParent.SameAddress.ToBoolean(),
                            Correspondence = criteriaParent.Correspondence.ToBoolean(),
                            InTouchCommunication = criteriaParent.InTouchCommunication.ToBoolean(),
                            Relationship = criteriaParent.Relationship,
                            CourtOrder = criteriaParent.CourtOrder.ToBoolean(),
                            CanReceiveParentalEmail = !criteriaParent.CourtOrder.ToBoolean(),
                            HasParentalLogin = false,
                            IsInTouchCommunicationEnabled = Cache.IsLicensed,
                            IsReceiveParentalEmailList = true
                        };

                        // Every criteria contact for the same student and application is gathered
                        // here. CriteriaContact is a class, so the flags set below change the
                        // shared objects held in _allCriteriaContacts, not copies.
                        var allContacts = _allCriteriaContacts.Where(c =>
                            c.SimsStudentId == criteriaReceiveParentalEmail.SimsStudentId &&
                            c.SimsApplicationId == criteriaReceiveParentalEmail.SimsApplicationId
                        ).ToList();

                        if (allContacts.Any())
                        {
                            // Exactly one contact, the last in the batch, gets IsLastBatchItem. In
                            // this email branch every contact in the batch is also flagged as
                            // belonging to the email list.
                            allContacts.LastOrDefault().IsLastBatchItem = true;
                            foreach (var contact in allContacts)
                            {
                                contact.IsReceiveParentalEmailList = true;
                            }
                        }

                        criteriaReceiveParentalEmail.AllContacts = allContacts;

                        // A court-order contact goes only to CourtOrderDifferences, flagged for
                        // each step that has criteria. An entry already there for the same
                        // student, application and contact is not added again. Instead its email
                        // permission is set to false.
                        if (!criteriaReceiveParentalEmail.CourtOrder)
                        {
                            ExportApplicationsViewModel.ReceiveParentalEmailDifferences.Add(criteriaReceiveParentalEmail);
                        }
                        else
                        {
                            criteriaReceiveParentalEmail.IsReceiveParentalEmailList = receiveParentalEmailHasCriteria;
                            criteriaReceiveParentalEmail.IsHasParentalLoginList = hasParentalLoginHasCriteria;

                            var duplicatedCourtOrderContact = ExportApplicationsViewModel.CourtOrderDifferences.FirstOrDefault(c =>
                                c.SimsStudentId == criteriaReceiveParentalEmail.SimsStudentId &&
                                c.SimsApplicationId == criteriaReceiveParentalEmail.SimsApplicationId &&
                                c.SimsContactId == criteriaReceiveParentalEmail.SimsContactId);

                            if (duplicatedCourtOrderContact == null)
                            {
                                ExportApplicationsViewModel.CourtOrderDifferences.Add(criteriaReceiveParentalEmail);
                            }
                            else
                            {
                                duplicatedCourtOrderContact.CanReceiveParentalEmail = false;
                            }
                        }
                    }

                    #endregion

                    #region Has Parental Login

                    if (hasParentalLoginUserChoice.UserChoice == UserChoice.Yes &&
                        hasParentalLoginHasCriteria &&
                        !criteriaParent.LoginEnabled.ToBoolean() &&
                        matchingParent.LoginEnabled.ToBoolean())
                    {
                        // This mirrors the email entry but leaves Correspondence,
                        // InTouchCommunication and IsInTouchCommunicationEnabled unset. It starts
                        // with CanReceiveParentalEmail false, and HasParentalLogin is true only
                        // when there is no court order.
                        var criteriaHasParentalLogin = new CriteriaContact
                        {
                            SimsStudentId = criteriaStudent.SimsStudentId,
                            SimsApplicationId = criteriaStudent.SimsApplicationId,
                            SimsContactId = criteriaParent.SimsContactId,
                            GalroLinContactId = matchingParent.GalroLinId,
                            StudentFullName = $"{criteriaStudent.LegalForename} {criteriaStudent.LegalSurname}",
                            StudentDateOfBirth = criteriaStudent.Birthday,
                            StudentGender = criteriaStudent.Gender,
                            StudentPhoto = criteriaStudent.SimsPhoto?.ToImage(),
                            IsEnrolledStudent = _exportType == ExportType.Student, 
                            StudentRegistrationGroup = criteriaStudent.RegistrationGroup,
                            StudentApplicationStatus = criteriaStudent.ApplicationStatus,
                            ContactFullName = $"{criteriaParent.Forename} {criteriaParent.Surname}",
                            ContactTitle = criteriaParent.Title,
                            Priority = criteriaParent.Priority.HasValue ? criteriaParent.Priority.ToString() : "None",
                            ParentalResponsibility = criteriaParent.LegalParentalResponsibility.ToBoolean(),
                            LiveWithStudent = criteriaParent.SameAddress.ToBoolean(),
                            Relationship = criteriaParent.Relationship,
                            CourtOrder = criteriaParent.CourtOrder.ToBoolean(),
                            CanReceiveParentalEmail = false,
                            HasParentalLogin = !criteriaParent.CourtOrder.ToBoolean(),
                        };

                        var allContacts = _allCriteriaContacts.Where(c =>
                            c.SimsStudentId == criteriaHasParentalLogin.SimsStudentId &&
                            c.SimsApplicationId == criteriaHasParentalLogin.SimsApplicationId
                        ).ToList();

                        // Unlike the email branch, this one only marks the last batch item and
                        // does not set any list flag on the batch.
                        if (allContacts.Any())
                        {
                            allContacts.LastOrDefault().IsLastBatchItem = true;
                        }

                        criteriaHasParentalLogin.AllContacts = allContacts;

                        // Same court-order routing as the email branch. A contact that lost both
                        // email and login access is added once, by the email branch, and this
                        // branch then only clears HasParentalLogin on that existing entry.
                        if (!criteriaHasParentalLogin.CourtOrder)
                        {
                            ExportApplicationsViewModel.HasParentalLoginDifferences.Add(criteriaHasParentalLogin);
                        }
                        else
                        {
                            criteriaHasParentalLogin.IsReceiveParentalEmailList = receiveParentalEmailHasCriteria;
                            criteriaHasParentalLogin.IsHasParentalLoginList = hasParentalLoginHasCriteria;

                            var duplicatedCourtOrderContact = ExportApplicationsViewModel.CourtOrderDifferences.FirstOrDefault(c =>
                                c.SimsStudentId == criteriaHasParentalLogin.SimsStudentId &&
                                c.SimsApplicationId == criteriaHasParentalLogin.SimsApplicationId &&
                                c.SimsContactId == criteriaHasParentalLogin.SimsContactId);

                            if (duplicatedCourtOrderContact == null)
                            {
                                ExportApplicationsViewModel.CourtOrderDifferences.Add(criteriaHasParentalLogin);
                            }
                            else
                            {
                                duplicatedCourtOrderContact.HasParentalLogin = false;
                            }
                        }
                    }

                    #endregion
                }
            }

            // Awaits a 100 ms pause before the step's controls are updated.
            await ThreadHelpers.Sleep(100.Milliseconds());

            // The court-order dialog flag is cleared only when the step was disabled going into
            // this pass, that is, before IsEnabled is reassigned below.
            if (!StpReviewContacts.IsEnabled)
            {
                _isShownCourtOrderDialog = false;
            }

            // Each "no differences" overlay follows whether its own list is empty, and the
            // court-order border appears only when that list has entries.
            BdrNoReceiveParentalEmailOverlay.Visibility = ExportApplicationsViewModel.ReceiveParentalEmailDifferences.IsEmpty().ToVisibility(false);
            BdrNoHasParentalLoginOverlay.Visibility = ExportApplicationsViewModel.HasParentalLoginDifferences.IsEmpty().ToVisibility(false);
            BdrReviewCourtOrderContacts.Visibility = ExportApplicationsViewModel.CourtOrderDifferences.Any().ToVisibility();
            // The wording follows the count: 1 gives "There is 1 contact with a ", and 3 gives
            // "There are 3 contacts with a ".
            TxblReviewCourtOrderContactsMessagePrefix.Text = ExportApplicationsViewModel.CourtOrderDifferences.Count > 1 ?
                $"There are {ExportApplicationsViewModel.CourtOrderDifferences.Count} contacts with a " :
                $"There is {ExportApplicationsViewModel.CourtOrderDifferences.Count} contact with a ";
            TxblReviewCourtOrderContactsMessageSuffix.Text = " taken out against them, but they already have access to receive emails or login. Please review them carefully!";

            // The step needs review when any of the three collections has an entry. That result
            // both enables the step and is returned.
            var needReview = ExportApplicationsViewModel.ReceiveParentalEmailDifferences.Any()
                || ExportApplicationsViewModel.HasParentalLoginDifferences.Any()
                || ExportApplicationsViewModel.CourtOrderDifferences.Any();

            StpReviewContacts.IsEnabled = needReview;

            return needReview;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The grid is compared with each not-found border's Tag, which is an object comparison by
        /// reference. The matching border shows by whether the grid has no items, and a grid
        /// matching neither Tag changes nothing.
        /// </summary>
        private void UpdateNotFoundOverlay(RadGridView gridView)
        {
            if (gridView == BdrStudentsNotFound.Tag)
            {
                BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
            }
            else if (gridView == BdrApplicationsNotFound.Tag)
            {
                BdrApplicationsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility(false);
            }
        }

        /// <summary>
        /// Returns the parental email step to its initial state: overlay and instruction shown,
        /// success and learn-more panels hidden, all toggles and priorities cleared. Clearing the
        /// backing fields means PrepareStepReviewContacts sees no email criteria until the user
        /// sets them again.
        /// </summary>
        private void ResetReceiveParentalEmailStep(bool needHideUserChoice = false)
        {
            Log.Event("Reset Receive parental emails status");

            // When returning to the user choices the choice border is always visible. Otherwise it
            // is hidden only when the caller passes needHideUserChoice as true.
            BdrReceiveParentalEmailUserChoice.Visibility = _isBackingToUserChoices ? Visibility.Visible : (!needHideUserChoice).ToVisibility();

            GrdReceiveParentalEmailOverlay.Show();
            SpnReceiveParentalEmailInstruction.Show();
            SpnReceiveParentalEmailSuccess.Hide(false);
            SpnReceiveParentalEmailLearnMore.Hide(false);

            TglReceiveParentalEmailParentalResponsibility.Uncheck();
            TglReceiveParentalEmailLiveWithStudent.Uncheck();
            TglReceiveParentalEmailCorrespondence.Uncheck();
            TglReceiveParentalEmailInTouchCommunication.Uncheck();
            LsbReceiveParentalEmailPriorities.UnselectAll();

            _isReceiveParentalEmailParentalResponsibility = false;
            _isReceiveParentalEmailLiveWithStudent = false;
            _isReceiveParentalEmailCorrespondence = false;
            _isReceiveParentalEmailInTouchCommunication = false;
            // A new empty list makes the priorities check in PrepareStepReviewContacts return
            // false.
            _receiveParentalEmailPriorities = new List<int>();

            // The InTouch communication toggle row is shown according to the licence state.
            GrdReceiveParentalEmailInTouchCommunication.Visibility = Cache.IsLicensed.ToVisibility(false);
        }

        #endregion
    }
}
