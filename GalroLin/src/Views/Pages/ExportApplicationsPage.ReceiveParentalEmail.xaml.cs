/*
 * Finds the selected students, or applications, that have no contact able to receive parental
 * email under the ticked filters and chosen priorities, and lists all their contacts for review.
 * FilterReceiveParentalEmail builds one CriteriaContact row per contact and keeps only groups
 * where every row fails. It numbers the surviving groups into batches and publishes them on the
 * view model. Earlier stored selections in _selectedCriteriaReceiveParentalEmails are reapplied to
 * the new rows by matching ids, and ReceiveParentalCommunication is written back onto each parent
 * model. The page then shows either a success panel or the grid with totals, plus a one-time
 * warning dialog.
 */
namespace GalroLin.Views.Pages;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Humanizer;

/// <summary>
/// Interaction logic for ExportApplicationsPage.xaml.
/// </summary>
public partial class ExportApplicationsPage : BasePage
{
    /// <summary>
    /// Being async void, callers can't await it: control returns to them at the first await and the
    /// rest runs later. The loading overlay shown here is hidden again on both exit paths.
    /// </summary>
    private async void FilterReceiveParentalEmail()
    {
        Log.Event("Filter Receive parental emails");

        App.MainWindow.OvcLoading.ShowLoading("Filtering data for receiving parental emails");

        // Every run waits about two seconds in fixed pauses, here and before hiding the overlay,
        // plus half a second on the early-exit path.
        await ThreadHelpers.Sleep(1.Seconds());

        // With no flag ticked and no priority selected there is nothing to filter on, so the
        // instruction panel is shown and the view model's existing rows are left as they were.
        if (!this._isReceiveParentalEmailParentalResponsibility && !this._isReceiveParentalEmailLiveWithStudent && !this._isReceiveParentalEmailCorrespondence && !this._isReceiveParentalEmailInTouchCommunication && this.LsbReceiveParentalEmailPriorities.SelectedIndex < 0)
        {
            this.GrdReceiveParentalEmailOverlay.Show();
            this.SpnReceiveParentalEmailInstruction.Show();
            this.SpnReceiveParentalEmailSuccess.Hide();

            await ThreadHelpers.Sleep(500.Milliseconds());
            App.MainWindow.OvcLoading.HideLoading();
            return;
        }

        // Cleared before rebuilding, so a run that finds nothing leaves an empty collection and
        // leads to the success panel further down.
        this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails = new ObservableCollection<CriteriaContact>();

        var tempCriteria = new List<CriteriaContact>();

        if (this._exportType == ExportType.Student)
        {
            foreach (var student in this.ExportApplicationsViewModel.SelectedStudents)
            {
                var tempCriteriaPerStudent = new List<CriteriaContact>();

                foreach (var parent in student.Parents)
                {
                    // A contact qualifies when it has every attribute whose filter is ticked (an
                    // unticked filter passes anyone) and, if any priorities are selected, its
                    // priority is among them; a null priority is matched as 0. Example: with only
                    // Correspondence ticked and priorities {1}, a priority 1 contact with
                    // Correspondence passes and a priority 2 one fails.
                    var canReceiveParentalEmail = ((!this._isReceiveParentalEmailParentalResponsibility || parent.LegalParentalResponsibility.ToBoolean()) && 
                                                   (!this._isReceiveParentalEmailLiveWithStudent || parent.SameAddress.ToBoolean()) && 
                                                   (!this._isReceiveParentalEmailCorrespondence || parent.Correspondence.ToBoolean()) &&
                                                   (!this._isReceiveParentalEmailInTouchCommunication || parent.InTouchCommunication.ToBoolean())) && 
                                                  (this._receiveParentalEmailPriorities.IsEmpty() || this._receiveParentalEmailPriorities.Contains(parent.Priority.GetValueOrDefault()));

                    // A court order overrides the filters. The result is stored on the parent
                    // model itself, and the exclusion pass below reads it back from there.
                    parent.ReceiveParentalCommunication = canReceiveParentalEmail && !parent.CourtOrder.ToBoolean();

                    // A row is built for every contact, qualifying or not, so a listed student is
                    // shown with all of their contacts.
                    tempCriteriaPerStudent.Add(new CriteriaContact
                    {
                        SimsStudentId = student.SimsStudentId,
                        SimsContactId = parent.SimsContactId,
                        StudentFullName = student.LegalForename + " " + student.LegalSurname,
                        StudentDateOfBirth = student.Birthday,
                        StudentGender = student.Gender,
                        StudentPhoto = student.SimsPhoto?.ToImage(),
                        StudentRegistrationGroup = student.RegistrationGroup,
                        IsEnrolledStudent = true,
                        ContactFullName = parent.Forename + " " + parent.Surname,
                        ContactTitle = parent.Title,
                        Priority = parent.Priority == null ? "None" : parent.Priority.ToString(),
                        ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                        LiveWithStudent = parent.SameAddress.ToBoolean(),
                        Correspondence = parent.Correspondence.ToBoolean(),
                        InTouchCommunication = parent.InTouchCommunication.ToBoolean(),
                        Relationship = parent.Relationship,
                        CourtOrder = parent.CourtOrder.ToBoolean(),
                        CanReceiveParentalEmail = canReceiveParentalEmail && !parent.CourtOrder.ToBoolean()
                    });
                }

                // Only students with no qualifying contact are kept, together with all their
                // contact rows. A student with no parents passes All on the empty list but adds
                // nothing.
                if (tempCriteriaPerStudent.All(value => value.CanReceiveParentalEmail == false))
                {
                    tempCriteria.AddRange(tempCriteriaPerStudent);
                }
            }

            // Collects rows whose SimsStudentId belongs to a selected student with a flagged
            // parent; removal happens in a separate loop because tempCriteria can't be changed
            // while the Where query over it is being enumerated.
            var excludeCriteria = new List<CriteriaContact>();

            foreach (var student in this.ExportApplicationsViewModel.SelectedStudents)
            {
                if (student.Parents.Any(p => p.ReceiveParentalCommunication.ToBoolean()))
                {
                    foreach (var exclude in tempCriteria.Where(t => t.SimsStudentId == student.SimsStudentId))
                    {
                        // The check on excludeCriteria keeps a row from being queued twice.
                        if (tempCriteria.Contains(exclude) && !excludeCriteria.Contains(exclude))
                        {
                            excludeCriteria.Add(exclude);
                        }
                    }
                }
            }

            foreach (var exclude in excludeCriteria)
            {
                tempCriteria.Remove(exclude);
            }
        }
        else
        {
            // Same steps as the student branch, keyed by SimsApplicationId instead of
            // SimsStudentId, with rows marked as not enrolled and carrying the application status.
            foreach (var application in this.ExportApplicationsViewModel.SelectedApplications)
            {
                var tempCriteriaPerApplication = new List<CriteriaContact>();

                foreach (var parent in application.Parents)
                {
                    // Same qualification rule as for students: ticked attributes must all be set,
                    // selected priorities must include the contact's, and a null priority counts
                    // as 0.
                    var canReceiveParentalEmail = ((!this._isReceiveParentalEmailParentalResponsibility || parent.LegalParentalResponsibility.ToBoolean()) && 
                                                   (!this._isReceiveParentalEmailLiveWithStudent || parent.SameAddress.ToBoolean()) && 
                                                   (!this._isReceiveParentalEmailCorrespondence || parent.Correspondence.ToBoolean()) &&
                                                   (!this._isReceiveParentalEmailInTouchCommunication || parent.InTouchCommunication.ToBoolean())) && 
                                                  (this._receiveParentalEmailPriorities.IsEmpty() || this._receiveParentalEmailPriorities.Contains(parent.Priority.GetValueOrDefault()));

                    // Written back onto the application's parent so the exclusion pass below can
                    // test it.
                    parent.ReceiveParentalCommunication = canReceiveParentalEmail && !parent.CourtOrder.ToBoolean();

                    tempCriteriaPerApplication.Add(new CriteriaContact
                    {
                        SimsApplicationId = application.SimsApplicationId,
                        SimsContactId = parent.SimsContactId,
                        StudentFullName = application.LegalForename + " " + application.LegalSurname,
                        StudentDateOfBirth = application.Birthday,
                        StudentGender = application.Gender,
                        StudentPhoto = application.SimsPhoto?.ToImage(),
                        StudentApplicationStatus = application.ApplicationStatus,
                        IsEnrolledStudent = false,
                        ContactFullName = parent.Forename + " " + parent.Surname,
                        ContactTitle = parent.Title,
                        Priority = parent.Priority == null ? "None" : parent.Priority.ToString(),
                        ParentalResponsibility = parent.LegalParentalResponsibility.ToBoolean(),
                        LiveWithStudent = parent.SameAddress.ToBoolean(),
                        Correspondence = parent.Correspondence.ToBoolean(),
                        InTouchCommunication = parent.InTouchCommunication.ToBoolean(),
                        Relationship = parent.Relationship,
                        CourtOrder = parent.CourtOrder.ToBoolean(),
                        CanReceiveParentalEmail = canReceiveParentalEmail && !parent.CourtOrder.ToBoolean()
                    });
                }

                // Keeps an application only when none of its contacts qualifies; an application
                // with no parents adds nothing.
                if (tempCriteriaPerApplication.All(value => value.CanReceiveParentalEmail == false))
                {
                    tempCriteria.AddRange(tempCriteriaPerApplication);
                }
            }

            // Rows are gathered first and removed afterwards, for the same enumeration reason as
            // in the student branch.
            var excludeCriteria = new List<CriteriaContact>();

            foreach (var application in this.ExportApplicationsViewModel.SelectedApplications)
            {
                if (application.Parents.Any(p => p.ReceiveParentalCommunication.ToBoolean()))
                {
                    foreach (var exclude in tempCriteria.Where(t => t.SimsApplicationId == application.SimsApplicationId))
                    {
                        if (tempCriteria.Contains(exclude) && !excludeCriteria.Contains(exclude))
                        {
                            excludeCriteria.Add(exclude);
                        }
                    }
                }
            }

            foreach (var exclude in excludeCriteria)
            {
                tempCriteria.Remove(exclude);
            }
        }

        if (tempCriteria.Any())
        {
            var rowNo = 0;
            // Rows were added one student or application at a time, so each run of equal ids gets
            // one batch number, starting at 0. Example: ids A, A, B, C, C give batches 0, 0, 1, 2,
            // 2.
            var viewValue = this._exportType == ExportType.Student ? tempCriteria.First().SimsStudentId : tempCriteria.First().SimsApplicationId;
                
            foreach (var criteria in tempCriteria)
            {
                var checkValue = this._exportType == ExportType.Student ? criteria.SimsStudentId : criteria.SimsApplicationId;

                // Only a change from the previous row's id starts a new batch, so an id that
                // reappeared later, not adjacent, would get a new number.
                if (viewValue != checkValue)
                {
                    rowNo++;
                    viewValue = checkValue;
                }

                criteria.Batch = rowNo;
            }

            // Marks the final row of each batch by comparing it with the next row. Example:
            // batches 0, 0, 1 give false, true, true; the last row is always true.
            for (var i = 0; i < tempCriteria.Count; i++)
            {
                var criteria = tempCriteria[i];

                if (tempCriteria.Count <= i + 1)
                {
                    criteria.IsLastBatchItem = true;
                    continue;
                }

                var nextCriteria = tempCriteria[i + 1];

                criteria.IsLastBatchItem = nextCriteria.Batch != criteria.Batch;
            }

            // From here on the view model's rows, not tempCriteria, are the ones updated when
            // earlier selections are reapplied.
            this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails = tempCriteria.ToObservableCollection().Clone();

            // On the first run with results the rows become the stored selection; every row has
            // CanReceiveParentalEmail false at this point, since only all-failing groups survive.
            if (this._selectedCriteriaReceiveParentalEmails.IsEmpty())
            {
                this._selectedCriteriaReceiveParentalEmails = tempCriteria.ToList().Clone();
            }
            else
            {
                // Otherwise an earlier selection is reapplied: a row is switched on when the
                // stored row with the same student or application id and the same contact id has
                // CanReceiveParentalEmail true, and unmatched or unselected rows stay false.
                foreach (var criteriaReceiveParentalEmail in this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails)
                {
                    if (this._exportType == ExportType.Student)
                    {
                        var selectedCriteria = this._selectedCriteriaReceiveParentalEmails.FirstOrDefault(r => r.SimsStudentId == criteriaReceiveParentalEmail.SimsStudentId && r.SimsContactId == criteriaReceiveParentalEmail.SimsContactId);

                        if (selectedCriteria is not { CanReceiveParentalEmail: true })
                        {
                            continue;
                        }

                        criteriaReceiveParentalEmail.CanReceiveParentalEmail = true;
                    }
                    else
                    {
                        var selectedCriteria = this._selectedCriteriaReceiveParentalEmails.FirstOrDefault(r => r.SimsApplicationId == criteriaReceiveParentalEmail.SimsApplicationId && r.SimsContactId == criteriaReceiveParentalEmail.SimsContactId);

                        if (selectedCriteria is not { CanReceiveParentalEmail: true })
                        {
                            continue;
                        }

                        criteriaReceiveParentalEmail.CanReceiveParentalEmail = true;
                    }

                    // After a row is switched on, IsValidReceiveParentalEmail is recomputed for
                    // every row of its student or application, which makes it true for the whole
                    // group because that row now qualifies. Groups with no switched-on row are not
                    // touched here.
                    var validCriterias = this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(r => this._exportType == ExportType.Student ? r.SimsStudentId == criteriaReceiveParentalEmail.SimsStudentId : r.SimsApplicationId == criteriaReceiveParentalEmail.SimsApplicationId).ToList();

                    foreach (var validCriteria in validCriterias)
                    {
                        validCriteria.IsValidReceiveParentalEmail = validCriterias.Any(v => v.CanReceiveParentalEmail);
                    }
                }
            }
        }

        await ThreadHelpers.Sleep(1.Seconds());

        App.MainWindow.OvcLoading.HideLoading();

        // An empty result means each selected student or application has at least one contact who
        // can receive the email, or nothing was selected, so the success panel is shown.
        if (this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.IsEmpty())
        {
            this.GrdReceiveParentalEmailOverlay.Show();
            this.SpnReceiveParentalEmailInstruction.Hide();
            this.SpnReceiveParentalEmailSuccess.Show();
        }
        else
        {
            this.GrdReceiveParentalEmailOverlay.Hide();
            this.SpnReceiveParentalEmailInstruction.Hide();
            this.SpnReceiveParentalEmailSuccess.Hide();

            int totalStudents;
            int totalStudentsWithValidReceiveParentalEmail;
                
            if (this._exportType == ExportType.Student)
            {
                // Counts distinct students among the listed rows; in this branch every row is
                // built as enrolled, so the IsEnrolledStudent test matches all of them.
                totalStudents = this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(d => d.IsEnrolledStudent).Select(d => d.SimsStudentId).Distinct().Count();
                // Counts students with a row that has all four attributes set, whichever filters
                // are ticked, and whose priority is in the selected set. A "None" priority is
                // looked up as -1 here, and other values are parsed back from the string stored on
                // the row.
                totalStudentsWithValidReceiveParentalEmail = this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(d => d.IsEnrolledStudent && d.ParentalResponsibility && d.LiveWithStudent && d.Correspondence && d.InTouchCommunication && _receiveParentalEmailPriorities.Contains(d.Priority == "None" ? -1 : Convert.ToInt32(d.Priority))).Select(d => d.SimsStudentId).Distinct().Count();
            }
            else
            {
                totalStudents = this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(d => d.IsEnrolledStudent == false).Select(d => d.SimsApplicationId).Distinct().Count();
                // Same two counts keyed by SimsApplicationId over the application rows.
                totalStudentsWithValidReceiveParentalEmail = this.ExportApplicationsViewModel.CriteriaReceiveParentalEmails.Where(d => d.IsEnrolledStudent == false && d.ParentalResponsibility && d.LiveWithStudent && d.Correspondence && d.InTouchCommunication && _receiveParentalEmailPriorities.Contains(d.Priority == "None" ? -1 : Convert.ToInt32(d.Priority))).Select(d => d.SimsApplicationId).Distinct().Count();
            }

            // The grid total is the number of listed students or applications, not the number of
            // contact rows.
            this.UpdateTotalContent(this.GrdvReceiveParentalEmails, totalStudents.ToString());
            this.UpdateCriteriaSelectedContent(totalStudentsWithValidReceiveParentalEmail, true);
            this.SpnReceiveParentalEmailLearnMore.Show();

            var schoolSetting = App.AppSettings.SchoolSettings.FirstOrDefault(d => d.IsActive);

            // The warning appears at most once per page instance; the flag is set only when the
            // dialog is actually shown, so while a school setting hides it, later runs check
            // again.
            if (!this._isShownReceiveParentalEmailWarning)
            {
                // Uses the first active school setting; with none, the null-conditional yields
                // null, which is not true, so the dialog is still shown.
                if (schoolSetting?.HideReceiveParentalEmailsConfirmationDialog != true)
                {
                    this._isShownReceiveParentalEmailWarning = true;
                    new CriteriaWarningDialog(true).ShowModal();
                }
            }
        }
    }
}
