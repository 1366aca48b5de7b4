/*
 * Copies individual fields from an imported Student record onto a loaded student-editing entity,
 * and finds the entity to edit. Most Sync methods follow the same path. They return unless
 * SyncFields holds the field's code, skip a blank source value, and match text against a lookup
 * list by comparing both sides through ToLowerTrim. A miss adds a LookupError to Warnings; a match
 * is assigned. The Welsh sub-methods have no SyncFields check of their own and rely on
 * SyncWelshFields for it. SearchStudent tries the person id first and then an admission-number
 * scan, while SyncSalutationAndAddressee works on an already-saved student and saves it again.
 */
using System;
using System.Collections;
using System.Linq;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.Processes.Import.Application;
using Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Emoji.Wpf;
using SIMS.Entities;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using static GalroLin.Helpers.Enums;
using Student = GalroLin.Models.App.Student;
using GroupCache = SIMS.Entities.GroupCache;
using Person = SIMS.Entities.Person;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess
        : BaseImportProcess
    {
        /// <summary>
        /// Sets the student's house from the imported house group text; a missing or unmatched
        /// value leaves the existing house untouched.
        /// </summary>
        private void SyncHouseGroup(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.HouseGroup)) return;

            if (student.HouseGroup.IsNullOrWhiteSpace()) return;

            // A new MaintainApplication is created on each call, and its HouseGroups list is the
            // source of valid house descriptions.
            var mahControllers = new MaintainApplication();

            // If several houses share the same normalised description, FirstOrDefault takes the
            // first one in list order.
            var hGroup = mahControllers.HouseGroups.Cast<House>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.HouseGroup.ToLowerTrim());

            if (hGroup == null)
            {
                // The warning holds the raw imported text so the user sees exactly what failed to
                // match, and returning here skips both the assignment and the date-range call.
                Warnings.Add(new SyncMessage($"Student House Group: '{student.HouseGroup}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.HouseGroup, AnalyticTypes.LookupError));
                return;
            }

            // House is assigned before SetHouseGroup is called with the class's default start and
            // end dates.
            studentDetail.Student.House = hGroup;
            studentDetail.Student.SetHouseGroup(DefaultStartDate, DefaultEndDate);
        }
        /// <summary>
        /// Derives salutation and addressee from parental contacts and saves the student, but only
        /// if it still passes Valid.
        /// </summary>
        private void SyncSalutationAndAddressee(EditStudentInformation savedStudent)
        {
            try
            {
                // Picks the first address whose type code is "H"; the null-conditional means
                // addresses with no type never match, and homeAddress may be null.
                var homeAddress = savedStudent.Student.StudAddresses.Cast<PersonAddress>().FirstOrDefault(x => x.AddressType?.Code == "H");
                // Both setters write onto the same Student object before the single save below, so
                // neither change is saved on its own.
                SyncParentalSalutation(savedStudent, homeAddress);
                SyncParentalAddressee(savedStudent, homeAddress);
                // An invalid student is left unsaved without any warning.
                if (savedStudent.Student.Valid())
                    savedStudent.Save();
            }
            catch (Exception ex)
            {
                // Any failure, including one from Save, is recorded only in Debugs with the
                // message and stack trace, and the import carries on.
                Debugs.Add($"Student Salutation and Addressee: Exception occurs while trying to save data for Student with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }
        /// <summary>
        /// Resolves two parent contacts against the home address and the student's contacts, then
        /// writes a salutation built from them.
        /// </summary>
        private void SyncParentalSalutation(EditStudentInformation studentDetail, IPersonAddress homeAddress)
        {
            GetParentalContacts(out var parent1, out var parent2, homeAddress,
                studentDetail.Student.Contacts.Value);

            var value = GetSalutation(parent1, parent2);
            // An empty result keeps the salutation the student already has instead of blanking it.
            if (value == string.Empty) return;
            studentDetail.Student.Salutation = value;
        }
        /// <summary>
        /// Resolves the parent contacts again in the same way and writes an addressee built from
        /// them.
        /// </summary>
        private void SyncParentalAddressee(EditStudentInformation studentDetail, IPersonAddress homeAddress)
        {
            GetParentalContacts(out var parent1, out var parent2, homeAddress, studentDetail.Student.Contacts.Value);

            var value = GetAddressee(parent1, parent2);

            // An empty result leaves the current addressee in place.
            if (value == string.Empty) return;

            studentDetail.Student.Addressee = value;
        }
        /// <summary>
        /// Copies the nullable emergency consent flag; null means no change, while an explicit
        /// false is still written.
        /// </summary>
        private void SyncEmergencyConsent(Student student, EditStudentInformation studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.EmergencyConsent)) return;

            if (!student.EmergencyConsent.HasValue) return;

            studentDetail.Student.EmergencyConsentAttribute.Value = student.EmergencyConsent.Value;
        }
        /// <summary>
        /// Copies the nullable mailing point flag with the same null-skips, false-writes rule.
        /// </summary>
        private void SyncMailingPoint(Student student, EditStudentInformation studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.MailingPoint)) return;

            if (!student.MailingPoint.HasValue) return;

            studentDetail.Student.MailingPointAttribute.Value = student.MailingPoint.Value;
        }
        /// <summary>
        /// Matches the imported English-as-additional-language text against the cached list, then
        /// sets it with the default date range.
        /// </summary>
        private void SyncEnglishAdditionalLanguage(Student student, EditStudentInformation studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.EnglishAdditionalLanguage)) return;

            if (student.EnglishAdditionalLanguage.IsNullOrWhiteSpace()) return;

            // The cached list is copied with ToList before searching; the first entry whose
            // normalised description matches wins.
            var value = GroupCache.GetDFESEals().Cast<DFESEal>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.EnglishAdditionalLanguage.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student English Additional Language: '{student.EnglishAdditionalLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.EnglishAdditionalLanguage, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.DFESEalAttribute.Value = value;
            // Runs only after a successful match, so an unknown value changes neither the
            // attribute nor its dates.
            studentDetail.Student.SetEngAsAditionalLanguage(DefaultStartDate, DefaultEndDate);
        }
        /// <summary>
        /// A single WelshFields switch gates all six Welsh sub-fields, so they are synced together
        /// or not at all.
        /// </summary>
        private void SyncWelshFields(Student student, EditStudentInformation studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.WelshFields)) return;
            // Each sub-method handles its own blank and unmatched cases, so one bad value does not
            // stop the rest from syncing.
            SyncSpeakWelshAtHome(student, studentDetail);
            SyncSpeakWelshWithParents(student, studentDetail);
            SyncSpeakWelshWithSiblings(student, studentDetail);
            SyncTaughtWelshAtSchool(student, studentDetail);
            SyncWelshDataSource(student, studentDetail);
            SyncSpeakWelsh(student, studentDetail);
        }
        /// <summary>
        /// Sets national identity from the cached list, matched by normalised description.
        /// </summary>
        private void SyncNationalIdentity(Student student, EditStudentInformation studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.NationalIdentity)) return;

            if (student.NationalIdentity.IsNullOrWhiteSpace()) return;

            var value = StudentCache.GetNationalIdentitys().Cast<NationalIdentity>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.NationalIdentity.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student National Identity: '{student.NationalIdentity}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.NationalIdentity, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.NationalIdentity = value;
        }
        /// <summary>
        /// Has no SyncFields check of its own and is meant to be reached through SyncWelshFields.
        /// </summary>
        private void SyncSpeakWelsh(Student student, EditStudentInformation studentDetail)
        {

            if (student.SpeakWelsh.IsNullOrWhiteSpace()) return;

            // For example, "Yes " and "yes" match the same entry if ToLowerTrim lowercases and
            // trims both sides.
            var value = StudentCache.SpeakWelshs.Cast<SpeakWelsh>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelsh.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Speak Welsh: '{student.SpeakWelsh}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.SpeakWelsh = value;
        }
        /// <summary>
        /// Reports a missing match under the WelshFields analytic category like the other Welsh
        /// sub-fields, not under a category of its own.
        /// </summary>
        private void SyncWelshDataSource(Student student, EditStudentInformation studentDetail)
        {
            if (student.WelshDataSource.IsNullOrWhiteSpace()) return;

            var value = StudentCache.WalesWelshDataSources.Cast<WalesWelshDataSource>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.WelshDataSource.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Welsh Data Source: '{student.WelshDataSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.WalesWelshDataSource = value;
        }
        private void SyncTaughtWelshAtSchool(Student student, EditStudentInformation studentDetail)
        {
            if (student.TaughtWelshAtSchool.IsNullOrWhiteSpace()) return;

            var value = StudentCache.WalesTaughtWelshs.Cast<WalesTaughtWelsh>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.TaughtWelshAtSchool.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Taught Welsh at School: '{student.TaughtWelshAtSchool}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.WalesTaughtWelsh = value;
        }
        private void SyncSpeakWelshWithSiblings(Student student, EditStudentInformation studentDetail)
        {
            if (student.SpeakWelshWithSiblings.IsNullOrWhiteSpace()) return;

            var value = StudentCache.WalesSiblingsWelshs.Cast<WalesSiblingsWelsh>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshWithSiblings.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Speaks Welsh with Siblings: '{student.SpeakWelshWithSiblings}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.WalesSiblingsWelsh = value;
        }
        private void SyncSpeakWelshWithParents(Student student, EditStudentInformation studentDetail)
        {
            if (student.SpeakWelshWithParents.IsNullOrWhiteSpace()) return;

            var value = StudentCache.WalesParentsWelshs.Cast<WalesParentsWelsh>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshWithParents.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Speaks Welsh with Parents: '{student.SpeakWelshWithParents}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.WalesParentsWelsh = value;
        }
        private void SyncSpeakWelshAtHome(Student student, EditStudentInformation studentDetail)
        {
            if (student.SpeakWelshAtHome.IsNullOrWhiteSpace()) return;

            var value = StudentCache.WalesHomeWelshs.Cast<WalesHomeWelsh>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshAtHome.ToLowerTrim());
            if (value == null)
            {
                Warnings.Add(new SyncMessage($"Student Speaks Welsh at Home: '{student.SpeakWelshAtHome}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            studentDetail.Student.CulturalDetails.WalesHomeWelsh = value;
        }
        /// <summary>
        /// Records the SIMS id of the first address with type code "H" against the imported
        /// student's id; nothing happens when there is no such address.
        /// </summary>
        private void UpdateAddressSimsId(Student student, EditStudentInformation studentDetail)
        {
            var homeAddress = studentDetail.Student.StudAddresses.Cast<PersonAddress>().FirstOrDefault(x => x.AddressType?.Code == "H");
            if (homeAddress != null)
            {
                UpdateSimsId(student.GalroLinId, homeAddress.ID, UpdateSimsIdType.ApplicationAddress);
            }
        }
        /// <summary>
        /// Returns the loaded student for a person id or an admission number, or null when neither
        /// finds one or an exception occurs.
        /// </summary>
        public EditStudentInformation SearchStudent(int? simsStudentId, string simsAdmissionNumber = null)
        {
            try
            {
                // With no id and a blank admission number there is nothing to search on.
                if (!simsStudentId.HasValue && simsAdmissionNumber.IsNullOrWhiteSpace())
                    return null;
                EditStudentInformation studentDetail;
                if (simsStudentId.HasValue)
                {
                    // If the id does not load, the search falls through to the admission-number
                    // scan instead of returning null.
                    studentDetail = LoadStudentByPersonId(simsStudentId.Value);
                    if (studentDetail != null) return studentDetail;
                }

                if (simsAdmissionNumber.IsNotNullOrWhiteSpace())
                {
                    var studentProcess = new StudentBrowseProcess();
                    // Fetches a student list with the fixed filter arguments shown and today's
                    // date; the admission number is matched locally, not through these filters.
                    var result = studentProcess.GetStudents("Any", "%", "%", "%", "%", "%", "%", DateTime.Today, false);
                    if (result.Count > 0)
                    {
                        // The cast to ArrayList, and to StudentSummary for each element, throws if
                        // the result holds other types; the outer catch then turns that into a
                        // null return.
                        foreach (StudentSummary studentSummary in (ArrayList)result)
                        {
                            // The comparison goes through ToLowerTrim on both sides. If two
                            // summaries share the number, the first one that loads is returned.
                            if (studentSummary.AdmissionNumber.ToLowerTrim() == simsAdmissionNumber.ToLowerTrim())
                            {
                                studentDetail = LoadStudentByPersonId(studentSummary.PersonID);
                                if (studentDetail != null) return studentDetail;
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception exception)
            {
                // Exceptions are logged at debug level and reported to the caller only as null.
                Log.Debug("Exception occurs while retrieving student detail", exception);
                return null;
            }
        }
        /// <summary>
        /// Loads the full edit details for a person as of the current time; any result other than
        /// Successful gives null.
        /// </summary>
        private EditStudentInformation LoadStudentByPersonId(int personId)
        {
            //Load the student's details
            EditStudentInformation ret = new EditStudentInformation();
            if (ret.Load(new Person(personId), DateTime.Now) != StudentEditResult.Successful)
                return null;
            return ret;
        }
        /// <summary>
        /// Copies the unique pupil number only after it passes IsValidUpn.
        /// </summary>
        private void SyncUpn(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.UniquePupilNumber)) return;

            if (student.UniquePupilNumber.IsNullOrWhiteSpace()) return;

            if (!student.UniquePupilNumber.IsValidUpn())
            {
                // A failed check is a ValidationError rather than a LookupError, and the student's
                // existing UPN is kept.
                Warnings.Add(new SyncMessage($"Student Unique Pupil Number: '{student.UniquePupilNumber}' must use the format Annnnnnnnnnnn. The letters I,O and S are not allowed. Temporary UPN's have a trailing letter.", AnalyticCategories.UniquePupilNumber, AnalyticTypes.ValidationError));
                return;
            }

            studentDetail.Student.UPN = student.UniquePupilNumber;
        }
        /// <summary>
        /// Copies the unique learner number as given; unlike the pupil number, there is no format
        /// check, and only blank or whitespace values are skipped.
        /// </summary>
        private void SyncUln(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.UniqueLearnerNumber)) return;

            if (student.UniqueLearnerNumber.IsNullOrWhiteSpace()) return;

            studentDetail.Student.ULN = student.UniqueLearnerNumber;
        }
    }
}
