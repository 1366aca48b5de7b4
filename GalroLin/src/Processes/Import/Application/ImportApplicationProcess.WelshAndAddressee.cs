/*
 * Fills fields of a SIMS admissions application from an imported student record. Most Sync methods
 * follow one pattern: skip when the student value is blank, match it case-insensitively and
 * trimmed against a SIMS lookup list, set the application property on a match, and otherwise add a
 * warning and leave the property as it was. Some fields are also gated by whether the configured
 * SyncFields contains their code. SyncIntakeGroup returns the group that SyncAdmissionGroup
 * searches, so intake must be resolved first. SyncSalutationAndAddressee differs: it loads its own
 * copy of the application by ID, edits that copy and saves it itself.
 */
using System;
using System.Linq;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Extensions;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        /// <summary>
        /// Runs only when SyncFields has an entry with code NationalIdentity. All returns true when
        /// no entry matches, and also when SyncFields is empty, so an empty configuration syncs
        /// nothing here. A blank student value is skipped as well.
        /// </summary>
        private void SyncNationalIdentity(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.NationalIdentity) ||
                student.NationalIdentity.IsNullOrWhiteSpace()) return;

            // Lookup is by Description, with both sides lower-cased and trimmed, so " British "
            // and "british" match. If the cache holds duplicate descriptions, the first one wins.
            var nationalIdentity =
                StudentCache.GetNationalIdentitys().Cast<NationalIdentity>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.NationalIdentity.ToLowerTrim());
            // An unknown value adds a LookupError warning and leaves any national identity already
            // on the application untouched.
            if (nationalIdentity == null)
            {
                Warnings.Add(new SyncMessage($"Application National Identity: '{student.NationalIdentity}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.NationalIdentity, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.NationalIdentity = nationalIdentity;
        }

        /// <summary>
        /// Unlike national identity, the Welsh fields have no SyncFields gate; they are skipped
        /// only when the student value is blank.
        /// </summary>
        private void SyncSpeakWelsh(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.SpeakWelsh.IsNullOrWhiteSpace()) return;

            // Matches on Description using the same lower-case, trimmed comparison. The cache is
            // copied to a list before FirstOrDefault.
            var speakWelsh =
                StudentCache.SpeakWelshs.Cast<SpeakWelsh>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelsh.ToLowerTrim());
            if (speakWelsh == null)
            {
                Warnings.Add(new SyncMessage($"Application Speak Welsh: '{student.SpeakWelsh}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.SpeakWelsh = speakWelsh;
        }

        /// <summary>
        /// Same pattern, against the WalesWelshDataSources cache, writing
        /// DetailedApplication.WelshDataSource.
        /// </summary>
        private void SyncWelshDataSource(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.WelshDataSource.IsNullOrWhiteSpace()) return;

            var walesWelshDataSource = StudentCache.WalesWelshDataSources.Cast<WalesWelshDataSource>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == student.WelshDataSource.ToLowerTrim());
            if (walesWelshDataSource == null)
            {
                Warnings.Add(new SyncMessage($"Application Welsh Data Source: '{student.WelshDataSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.WelshDataSource = walesWelshDataSource;
        }

        /// <summary>
        /// Student field TaughtWelshAtSchool is written to the application property named
        /// TaughtWelshSchool.
        /// </summary>
        private void SyncTaughtWelshAtSchool(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.TaughtWelshAtSchool.IsNullOrWhiteSpace()) return;

            var walesTaughtWelsh =
                StudentCache.WalesTaughtWelshs.Cast<WalesTaughtWelsh>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.TaughtWelshAtSchool.ToLowerTrim());
            if (walesTaughtWelsh == null)
            {
                Warnings.Add(new SyncMessage($"Application Taught Welsh at School: '{student.TaughtWelshAtSchool}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.TaughtWelshSchool = walesTaughtWelsh;
        }

        /// <summary>
        /// Student field SpeakWelshWithSiblings is written to SpeakWelshSiblings after a match in
        /// WalesSiblingsWelshs.
        /// </summary>
        private void SyncSpeakWelshWithSiblings(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.SpeakWelshWithSiblings.IsNullOrWhiteSpace()) return;

            var walesSiblingsWelsh =
                StudentCache.WalesSiblingsWelshs.Cast<WalesSiblingsWelsh>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshWithSiblings.ToLowerTrim());
            if (walesSiblingsWelsh == null)
            {
                Warnings.Add(new SyncMessage($"Application Speaks Welsh with Siblings: '{student.SpeakWelshWithSiblings}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.SpeakWelshSiblings = walesSiblingsWelsh;
        }

        /// <summary>
        /// Student field SpeakWelshWithParents is written to SpeakWelshParents after a match in
        /// WalesParentsWelshs.
        /// </summary>
        private void SyncSpeakWelshWithParents(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.SpeakWelshWithParents.IsNullOrWhiteSpace()) return;

            var walesParentsWelsh =
                StudentCache.WalesParentsWelshs.Cast<WalesParentsWelsh>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshWithParents.ToLowerTrim());
            if (walesParentsWelsh == null)
            {
                Warnings.Add(new SyncMessage($"Application Speaks Welsh with Parents: '{student.SpeakWelshWithParents}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.SpeakWelshParents = walesParentsWelsh;
        }

        /// <summary>
        /// Student field SpeakWelshAtHome is written to SpeakWelshHome after a match in
        /// WalesHomeWelshs.
        /// </summary>
        private void SyncSpeakWelshAtHome(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.SpeakWelshAtHome.IsNullOrWhiteSpace()) return;

            var walesHomeWelsh =
                StudentCache.WalesHomeWelshs.Cast<WalesHomeWelsh>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.SpeakWelshAtHome.ToLowerTrim());
            if (walesHomeWelsh == null)
            {
                Warnings.Add(new SyncMessage($"Application Speaks Welsh at Home: '{student.SpeakWelshAtHome}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.WelshFields, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.SpeakWelshHome = walesHomeWelsh;
        }

        /// <summary>
        /// No SyncFields gate; a whitespace-only or null reference is skipped before any length
        /// check.
        /// </summary>
        private void SyncApplicationReferenceNumber(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication) {
            if (student.ApplicationReferenceNumber.IsNullOrWhiteSpace()) return;
            // Values longer than 20 characters are rejected with a ValidationError warning. Length
            // counts the raw string, spaces included, so 19 characters plus two trailing spaces
            // (21) is rejected.
            if (student.ApplicationReferenceNumber.Length > 20 || student.ApplicationReferenceNumber.Length <= 0)
            {
                Warnings.Add(new SyncMessage(
                    $"Application Reference Number: '{ student.ApplicationReferenceNumber }' with length { student.ApplicationReferenceNumber.Length } exceeds the maximum allowed length of 20 characters",
                    AnalyticCategories.ApplicationReferenceNumber, AnalyticTypes.ValidationError));
                return;
            }
            // The value is stored untrimmed through the attribute's Value rather than a plain
            // property.
            mainApplication.DetailedApplication.ApplicationReferenceNumberAttribute.Value = student.ApplicationReferenceNumber;
        }

        /// <summary>
        /// Runs the remaining syncs in a fixed order. Salutation and addressee come after contacts,
        /// medical practice and agency, SEN, UDFs and documents, and before medical condition.
        /// </summary>
        private void SyncApplicationExtraFields(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            // The person ID is read once and passed to the contact sync.
            var personId = mainApplication.DetailedApplication.PersonID;

            SyncContact(student, personId, mainApplication.DetailedApplication.Contacts, true);
            SyncMedicalPractice(student, mainApplication);
            SyncMedicalAgency(student, mainApplication);
            SyncSenNeed(student, mainApplication.DetailedApplication.PersonID);
            SyncUdfs(student, mainApplication);
            SyncDocuments(student, mainApplication);
            // Takes only the application, not the student. It works from whatever that
            // application's ID retrieves, not from the in-memory object.
            SyncSalutationAndAddressee(mainApplication);
            SyncMedicalCondition(student, mainApplication);
        }

        /// <summary>
        /// Every exception in the reload, edit or save is caught and written to Debugs, not
        /// Warnings, so the import carries on and the failure is visible only in debug output.
        /// </summary>
        private void SyncSalutationAndAddressee(SIMS.Processes.Admissions.MaintainApplication maintainApplication)
        {
            try
            {
                // A fresh MaintainApplication is built and filled with RetrieveApplication using
                // the ID of the application passed in. The passed object itself is not changed or
                // saved here.
                var fullyRetrievedMainApplication = new SIMS.Processes.Admissions.MaintainApplication();
                fullyRetrievedMainApplication.RetrieveApplication(maintainApplication.DetailedApplication.ID);

                // The home address is the first residency whose address type code is "H". The
                // null-conditional skips entries with no type. If no residency matches, null is
                // passed on as homeAddress.
                var homeAddress = fullyRetrievedMainApplication.DetailedApplication.AddressCollection.Cast<ApplicationResidency>()
                    .FirstOrDefault(x => x.AddressType?.Code == "H");

                // Salutation and addressee each call GetParentalContacts on their own, so the
                // parental contacts are worked out twice from the same contacts and home address.
                SyncParentalSalutation(fullyRetrievedMainApplication, homeAddress);
                SyncParentalAddressee(fullyRetrievedMainApplication, homeAddress);

                // Saves only when Valid() passes. If it fails, the salutation and addressee just
                // set are dropped without any warning, and the ds output is not used.
                if (fullyRetrievedMainApplication.Valid())
                {
                    fullyRetrievedMainApplication.Save(true, out var ds);
                }
            }
            catch (Exception ex)
            {
                Debugs.Add($"Application Salutation and Addressee: Exception occurs while trying to save data for Application with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }

        /// <summary>
        /// Picks two parental contacts using the home address, then builds a salutation from them.
        /// An empty result leaves the existing salutation in place.
        /// </summary>
        private void SyncParentalSalutation(SIMS.Processes.Admissions.MaintainApplication maintainApplication, IPersonAddress homeAddress)
        {
            GetParentalContacts(out IContactRelation firstParentalContact, out IContactRelation secondParentalContact, homeAddress,
                maintainApplication.DetailedApplication.Contacts.Value);
            var salutation = GetSalutation(firstParentalContact, secondParentalContact);
            if (salutation == string.Empty) return;
            maintainApplication.DetailedApplication.Salutation = salutation;
        }

        /// <summary>
        /// Mirrors the salutation step but writes Addressee, built by GetAddressee from the same
        /// pair of parental contacts.
        /// </summary>
        private void SyncParentalAddressee(SIMS.Processes.Admissions.MaintainApplication maintainApplication, IPersonAddress homeAddress)
        {
            GetParentalContacts(out IContactRelation firstParentalContact, out IContactRelation secondParentalContact, homeAddress,
                maintainApplication.DetailedApplication.Contacts.Value);
            var addressee = GetAddressee(firstParentalContact, secondParentalContact);
            if (addressee == string.Empty) return;
            maintainApplication.DetailedApplication.Addressee = addressee;
        }

        /// <summary>
        /// Intake groups come from a new ApplicationBrowser and are matched by Name, not
        /// Description. The match is returned so SyncAdmissionGroup can search within it; a blank
        /// or unknown value returns null.
        /// </summary>
        private IntakeGroup SyncIntakeGroup(Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if (student.AssignedIntakeGroup.IsNullOrWhiteSpace()) return null;

            // Name matching is lower-cased and trimmed on both sides, so " Reception 2024 "
            // matches "reception 2024".
            var intakeGroup = new ApplicationBrowser().IntakeGroups.Cast<IntakeGroup>()
                .FirstOrDefault(x => x.Name.ToLowerTrim() ==
                                     student.AssignedIntakeGroup.ToLowerTrim());
            if (intakeGroup == null)
            {
                Warnings.Add(new SyncMessage($"Application Intake Group: '{student.AssignedIntakeGroup}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.IntakeGroup, AnalyticTypes.LookupError));
                return null;
            }
            mainApplication.DetailedApplication.AppliedIntakeGroup = intakeGroup;
            return intakeGroup;
        }

        /// <summary>
        /// Admission groups are searched only inside the given intake group's AdmissionGroups. A
        /// null intake group, including one SyncIntakeGroup could not resolve, skips this step
        /// without a warning of its own.
        /// </summary>
        private SIMS.Entities.Admissions.AdmissionGroup SyncAdmissionGroup(GalroLin.Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication, IntakeGroup intakeGroup)
        {
            if (student.AssignedAdmissionGroup.IsNullOrWhiteSpace() || intakeGroup == null) return null;

            var admissionGroup = intakeGroup.AdmissionGroups.Cast<SIMS.Entities.Admissions.AdmissionGroup>()
                .FirstOrDefault(x => x.Name.ToLowerTrim() ==
                                     student.AssignedAdmissionGroup.ToLowerTrim());
            if (admissionGroup == null)
            {
                // This warning carries only the value, without the removed-or-inactive advice the
                // other lookup warnings include.
                Warnings.Add(new SyncMessage($"Application Admission Group: '{student.AssignedAdmissionGroup}' not found in SIMS", AnalyticCategories.AdmissionGroup, AnalyticTypes.LookupError));
                return null;
            }
            mainApplication.DetailedApplication.AppliedAdmissionGroup = admissionGroup;
            return admissionGroup;
        }

        /// <summary>
        /// The year is matched by Description against GroupCache.NationalCurriculumYears, not the
        /// StudentCache lists used above.
        /// </summary>
        private void SyncYearTaughtIn(GalroLin.Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if(student.AssignedYearTaughtIn.IsNullOrWhiteSpace()) return;

            var nationalCurriculumYear =
                SIMS.Entities.GroupCache.NationalCurriculumYears.Cast<NationalCurriculumYear>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == student.AssignedYearTaughtIn.ToLowerTrim());
            if (nationalCurriculumYear == null)
            {
                Warnings.Add(new SyncMessage($"Application Year Taught In: '{student.AssignedYearTaughtIn}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.YearTaughtIn, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.YearTaughtIn = nationalCurriculumYear;
        }

        /// <summary>
        /// Gated by the UniquePupilNumber entry in SyncFields and by a non-blank value.
        /// </summary>
        private void SyncUpn(GalroLin.Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication) {
            if (SyncFields.All(x => x.Code != Field.UniquePupilNumber) || student.UniquePupilNumber.IsNullOrWhiteSpace()) return;

            // IsValidUpn decides the format. A failing value adds a ValidationError warning and
            // nothing is written.
            if (!student.UniquePupilNumber.IsValidUpn())
            {
                Warnings.Add(new SyncMessage($"Application Unique Pupil Number: '{student.UniquePupilNumber}' must use the format Annnnnnnnnnnn. The letters I,O and S are not allowed. Temporary UPN's have a trailing letter.", AnalyticCategories.UniquePupilNumber, AnalyticTypes.ValidationError));
                return;
            }
            mainApplication.DetailedApplication.UniquePupilNo = student.UniquePupilNumber;
        }

        /// <summary>
        /// Gated like the UPN, but the learner number is copied as given with no format check.
        /// </summary>
        private void SyncUln(GalroLin.Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.UniqueLearnerNumber) || student.UniqueLearnerNumber.IsNullOrWhiteSpace()) return;

            mainApplication.DetailedApplication.ULN = student.UniqueLearnerNumber;
        }

        /// <summary>
        /// Skips when Telephones is not in SyncFields or the student has no phones, whether the
        /// list is null or empty.
        /// </summary>
        private void SyncPhone(GalroLin.Models.App.Student student, SIMS.Processes.Admissions.MaintainApplication mainApplication) {
            if (SyncFields.All(x => x.Code != Field.Telephones) || student.Telephones == null || !student.Telephones.Any()) return;

            // A snapshot of the application's phones is taken once. Phones added later in the loop
            // go into the attribute's list, not this snapshot, so they are not matched again by
            // later iterations.
            var applicationPhones = ((ListAttribute)mainApplication.DetailedApplication.Phones).Value.Cast<SIMS.Entities.Telephone>().ToList();
            // New phone records are tied to the applicant's ID.
            var applicationId = mainApplication.DetailedApplication.Applicant.ID;

            // Duplicates are removed first and the result replaces student.Telephones, changing
            // the caller's student object. Without this, two identical new numbers would both be
            // added, since the snapshot does not grow.
            student.Telephones = RemoveDuplicatePhones(student.Telephones);
            foreach (var phone in student.Telephones)
            {
                // An empty number is reported and skipped; the remaining phones are still
                // processed.
                if (phone.Number.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage("Application Telephones: Cannot sync empty telephone number", AnalyticCategories.Telephones, AnalyticTypes.ValidationError));
                    continue;
                }

                // Device and location must both resolve by lower-cased, trimmed Description, or
                // the phone is skipped with a LookupError warning.
                var dbPhoneDevice = PersonCache.TelephoneDevices.Cast<TelephoneDevice>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Device.ToLowerTrim());
                if (dbPhoneDevice == null)
                {
                    Warnings.Add(new SyncMessage($"Application Telephones: Telephone device '{phone.Device}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                    continue;
                }

                var dbPhoneLocation = PersonCache.TelephoneLocations.Cast<TelephoneLocation>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Location.ToLowerTrim());
                if (dbPhoneLocation == null)
                {
                    Warnings.Add(new SyncMessage($"Application Telephones: Telephone location '{phone.Location}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                    continue;
                }

                // Called for each phone that passed both lookups, against the snapshot list,
                // before choosing between update and create.
                ResetMainAndPrimary(phone, applicationPhones);

                // Existing phones are matched by number after both sides go through
                // ToLowerTrimSpaces. A match is updated in place with the resolved device and
                // location instead of being added again.
                var existingPhone = applicationPhones.FirstOrDefault(x => x.Number.ToLowerTrimSpaces() == phone.Number.ToLowerTrimSpaces());
                if (existingPhone != null)
                {
                    UpdateExistingPhone(phone, existingPhone, dbPhoneLocation, dbPhoneDevice);
                    continue;
                }

                // Unmatched numbers become new records built from the device, location and
                // applicant ID, then appended to the application's Phones list.
                var newPhoneRecord = CreateNewPhone(phone, dbPhoneDevice, dbPhoneLocation, applicationId);
                ((ListAttribute)mainApplication.DetailedApplication.Phones).Value.Add(newPhoneRecord);
            }
        }
    }
}
