/*
 * Runs the matched-contacts step of the import page. It first makes sure main-profile contact data
 * exists, then decides which linked contact in each group is the main profile, either by asking
 * the user to review it or by filling in defaults, and saves that through the view model. Next it
 * copies each contact match choice onto the parent records of both the source pupil in Students
 * and its import copy in NewApplications, ExistingApplications or ExistingStudents. Last, it
 * pushes main-profile flags onto those copies. The loading overlay shown at the start is hidden
 * before every return.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Views.Dialogs;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Shared;
using static Common.Shared.SharedEnums;

namespace GalroLin.Views.Pages {
    public partial class ImportApplicationsPage : BasePage {
        /// <summary>
        /// Returns true only when every phase completes. A false return always follows either an
        /// error dialog or a review the user did not accept.
        /// </summary>
        private async Task<bool> ProcessMatchedContactsStep() {
            App.MainWindow.OvcLoading.ShowLoading("Checking main contact profile data");

            var result = false;
            // Fetching or creating main-profile data runs off the UI thread. When some already
            // exist they are read back; otherwise new records are created.
            await Task.Run(() => {
                result = ImportApplicationsViewModel.MainProfileContacts.IsNotEmpty()
                    ? ImportApplicationsViewModel.GetMainProfileContacts()
                    : ImportApplicationsViewModel.CreateNewMainProfileContacts();
            });

            // A failed fetch or create stops the step here. The overlay is hidden and its mode
            // reset after the modal error dialog closes.
            if (!result) {
                new ErrorDialog($"Unexpected error while checking linked contact data on Admissions+.{Environment.NewLine}Please try again.").ShowModal();

                App.MainWindow.OvcLoading.HideLoading();
                App.MainWindow.OvcLoading.SwitchMode(LoadingMode.None);

                return false;
            }
            
            // Main-profile handling runs only when there are main-profile contacts. With none, the
            // update call is skipped and matching starts at once.
            if (ImportApplicationsViewModel.MainProfileContacts.IsNotEmpty()) {
                // A group needs review when it has two or more linked contacts and the number
                // flagged as main profile is not exactly one. For example, three linked contacts
                // with two flagged true gives a count of 2, so the dialog opens. A group with a
                // single linked contact never opens it.
                if (ImportApplicationsViewModel.MainProfileContacts.Any(c => c.LinkedContacts.IsNotEmpty()
                                                                             && c.LinkedContacts.Count >= 2
                                                                             && c.LinkedContacts.Count(lc => lc.IsMainProfile.ToBoolean()) != 1
                    )
                ) {
                    var reviewMainContactProfilesDialog = new ReviewMainContactProfilesDialog(ImportApplicationsViewModel.MainProfileContacts);
                    reviewMainContactProfilesDialog.ShowModal();
                    // If the review result is not true, the step stops before
                    // UpdateMainProfileContacts is called.
                    if (!reviewMainContactProfilesDialog.GetResult().ToBoolean()) {
                        App.MainWindow.OvcLoading.HideLoading();
                        App.MainWindow.OvcLoading.SwitchMode(LoadingMode.None);

                        return false;
                    }
                }
                else {
                    // When no group needs review, unset flags are filled in automatically. A
                    // contact that is alone in its group becomes the main profile, and in a larger
                    // group an unset flag becomes false. Contacts that already had a value are
                    // marked as updated; those given a default here are marked as not updated.
                    foreach (var mainProfileContact in ImportApplicationsViewModel.MainProfileContacts) {
                        if (mainProfileContact.LinkedContacts.IsEmpty()) continue;

                        foreach (var linkedContact in mainProfileContact.LinkedContacts) {
                            if (linkedContact.IsMainProfile == null) {
                                linkedContact.IsMainProfile = mainProfileContact.LinkedContacts.HasOneItem();
                                linkedContact.IsUpdatedToGalroLin = false;
                            }
                            else
                                linkedContact.IsUpdatedToGalroLin = true;
                        }
                    }
                }

                // This call runs after either branch, so choices made in the review dialog and the
                // defaults set above both reach UpdateMainProfileContacts. On failure, the view
                // model's ErrorMessage is shown.
                await Task.Run(() => {
                    result = ImportApplicationsViewModel.UpdateMainProfileContacts();
                });

                if (!result) {
                    new ErrorDialog(ImportApplicationsViewModel.ErrorMessage).ShowModal();

                    App.MainWindow.OvcLoading.HideLoading();
                    App.MainWindow.OvcLoading.SwitchMode(LoadingMode.None);

                    return false;
                }
            }

            // Each matching contact is tied back to its pupil by the GalroLinId of its
            // GalroLinStudent. Entries with no such pupil in Students, a null GalroLinStudent or a
            // blank id are skipped.
            foreach (var matchingContact in ImportApplicationsViewModel.MatchingContacts) {
                var galroLinStudent = ImportApplicationsViewModel.Students.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                if (galroLinStudent == null || matchingContact.GalroLinStudent == null || matchingContact.GalroLinStudent.GalroLinId.IsNullOrWhiteSpace()) continue;

                // Auto matches are checked before manual ones, so a pupil found in both lists
                // takes its auto match.
                var matchingStudent =
                    ImportApplicationsViewModel.AutoMatchingStudents.FirstOrDefault(s => s.GalroLinStudent?.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId)
                    ?? ImportApplicationsViewModel.ManualMatchingStudents.FirstOrDefault(s => s.GalroLinStudent?.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);

                Student student;
                // With no pupil match, the import copy is looked up in the list named by the
                // pupil's ImportType. Any other ImportType skips this contact.
                if (matchingStudent == null) {
                    switch (galroLinStudent.ImportType) {
                        case ImportType.NewApplications:
                            student = ImportApplicationsViewModel.NewApplications.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                            break;
                        case ImportType.ExistingApplications:
                            student = ImportApplicationsViewModel.ExistingApplications.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                            break;
                        case ImportType.ExistingStudents:
                            student = ImportApplicationsViewModel.ExistingStudents.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                            break;
                        default:
                            continue;
                    }
                }
                else {
                    // With a pupil match, internal matches are looked up in ExistingStudents and
                    // all others in ExistingApplications. The copy's StudentsMatchingOption then
                    // records whether the pupil match was manual or best.
                    if (matchingStudent.IsInternalStudent) {
                        student = ImportApplicationsViewModel.ExistingStudents.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                    }
                    else {
                        student = ImportApplicationsViewModel.ExistingApplications.FirstOrDefault(s => s.GalroLinId == matchingContact.GalroLinStudent?.GalroLinId);
                    }

                    if (student != null) {
                        student.StudentsMatchingOption = matchingStudent.IsManualMatch ? StudentsMatchingOptions.ManualMatch : StudentsMatchingOptions.BestMatch;
                    }
                }

                if (student != null) {
                    // The same parent is looked up by GalroLinId on both the source pupil
                    // and the import copy. Each choice is applied only when both are found, so the
                    // two stay in step.
                    var galroLinParent = galroLinStudent.Parents.FirstOrDefault(p => p.GalroLinId == matchingContact.GalroLinParent.GalroLinId);
                    var stundentParent = student.Parents.FirstOrDefault(p => p.GalroLinId == matchingContact.GalroLinParent.GalroLinId);

                    if (galroLinParent != null && stundentParent != null) {
                        // The chained assignments give the source parent and the import copy the
                        // same value for each field, starting with the contact match option
                        // itself.
                        galroLinParent.ContactsMatchingOption = stundentParent.ContactsMatchingOption = matchingContact.ContactsMatchingOption;

                        switch (matchingContact.ContactsMatchingOption) {
                            // Like the other match cases, BestMatch sets IsMainProfile on both the
                            // source parent and the import copy.
                            case ContactsMatchingOptions.BestMatch:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = matchingContact.BestMatchSimsPerson.SimsPersonId;
                                galroLinParent.IsMainProfile = stundentParent.IsMainProfile = matchingContact.GalroLinParent.IsMainProfile;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.UpdateExistingContact;
                                break;
                            case ContactsMatchingOptions.SecondPotentialMatch:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = matchingContact.SecondPotentialSimsPerson.SimsPersonId;
                                galroLinParent.IsMainProfile = stundentParent.IsMainProfile = matchingContact.GalroLinParent.IsMainProfile;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.UpdateExistingContact;
                                break;
                            case ContactsMatchingOptions.ThirdPotentialMatch:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = matchingContact.ThirdPotentialSimsPerson.SimsPersonId;
                                galroLinParent.IsMainProfile = stundentParent.IsMainProfile = matchingContact.GalroLinParent.IsMainProfile;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.UpdateExistingContact;
                                break;
                            case ContactsMatchingOptions.ManualMatch:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = matchingContact.ManualMatchSimsPerson.SimsPersonId;
                                galroLinParent.IsMainProfile = stundentParent.IsMainProfile = matchingContact.GalroLinParent.IsMainProfile;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.UpdateExistingContact;
                                break;
                            // New and skipped contacts clear SimsContactId so no earlier match
                            // stays attached, and they leave IsMainProfile unchanged.
                            case ContactsMatchingOptions.NewContact:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = null;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.ImportNewContact;
                                break;
                            case ContactsMatchingOptions.SkipContact:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = null;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.SkipContact;
                                break;
                            // None and Unlink are handled like SkipContact, and they also write a
                            // log event.
                            case ContactsMatchingOptions.None:
                            case ContactsMatchingOptions.Unlink:
                                galroLinParent.SimsContactId = stundentParent.SimsContactId = null;
                                galroLinParent.SyncType = stundentParent.SyncType = ContactSyncType.SkipContact;
                                Log.Event("Unknown issue while checking contact data");
                                break;
                        }
                    }
                }
            }

            // This second pass runs after the matching loop. Any IsMainProfile it sets on an
            // import copy's parent therefore replaces the value the match choices gave that same
            // parent above.
            foreach (var mainProfileContact in ImportApplicationsViewModel.MainProfileContacts) {
                if (mainProfileContact.LinkedContacts.IsEmpty()) continue;

                foreach (var linkedContact in mainProfileContact.LinkedContacts) {
                    // Students supplies the pupil's ImportType, which picks the list holding its
                    // import copy. Only that copy's parent gets the flag; the source pupil's
                    // parent is not touched in this pass.
                    var student = ImportApplicationsViewModel.Students.FirstOrDefault(s => s.GalroLinId == linkedContact.GalroLinStudentId);

                    if (student == null) continue;

                    switch (student.ImportType) {
                        case ImportType.NewApplications:
                            student = ImportApplicationsViewModel.NewApplications.FirstOrDefault(s => s.GalroLinId == linkedContact.GalroLinStudentId);
                            break;
                        case ImportType.ExistingApplications:
                            student = ImportApplicationsViewModel.ExistingApplications.FirstOrDefault(s => s.GalroLinId == linkedContact.GalroLinStudentId);
                            break;
                        case ImportType.ExistingStudents:
                            student = ImportApplicationsViewModel.ExistingStudents.FirstOrDefault(s => s.GalroLinId == linkedContact.GalroLinStudentId);
                            break;
                        default:
                            continue;
                    }

                    // The typed-list lookup can find nothing, so student may be null here and the
                    // parent lookup is guarded.
                    var parent = student?.Parents.FirstOrDefault(p => p.GalroLinId == linkedContact.GalroLinId);

                    if (parent != null)
                        parent.IsMainProfile = linkedContact.IsMainProfile.ToBoolean();
                }
            }

            // Called only after all match choices and main-profile flags have been applied to the
            // parent records.
            ImportApplicationsViewModel.UpdateNotMatchedContacts();

            App.MainWindow.OvcLoading.HideLoading();
            App.MainWindow.OvcLoading.SwitchMode(LoadingMode.None);

            return true;
        }
    }
}
