/*
 * Copies imported student fields onto an admissions application held by a MaintainApplication,
 * with one sync method per field or field group. Each method first returns early unless its field
 * code is in SyncFields and the input has a value. Text values are matched against cached lookup
 * lists, ignoring case. An unmatched or invalid value adds a SyncMessage to Warnings and skips
 * only that value or list item, so the other fields and items still sync. Matched values are
 * written into DetailedApplication attributes or collections. Medical events also report a matched
 * record id back through UpdateSimsId and log notes to Debugs.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes.Admissions;
using System;
using System.Linq;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        /// <summary>
        /// Checks each input proficiency entry, then upserts it into the application's proficiency
        /// collection, keyed on the assessment date. An entry is rejected with a validation warning
        /// if its date is missing, before the lower bound, after today or before a known date of
        /// birth, or if its level is blank. An unknown level gives a lookup warning instead. A date
        /// equal to an existing record's DateOfAssessment overwrites that record's level; any other
        /// date appends a new record.
        /// </summary>
        private void SyncProficiencyInEnglish(Student student, MaintainApplication mainApplication)
        {
            // A null or empty input list returns before any cache is read.
            if (SyncFields.All(x => x.Code != Field.ProficiencyInEnglish) || student.ProficiencyInEnglish == null || !student.ProficiencyInEnglish.Any())
                return;

            // The lookup options are copied to a list once, so each item's search below reuses the
            // same list.
            var sConfigEnglish = StudentCache.ProficiencyEnglishCollection.Cast<EnglishProficiency>().ToList();
            // This is a snapshot of the existing records, taken before the loop. Records appended
            // later in the loop are not in it, so a later input with the same date as one just
            // appended creates another record instead of updating it.
            var sProficiencyEnglish = ((ListAttribute)mainApplication.DetailedApplication.ProficiencyInEnglishDetailsCollection).Value.Cast<StudentProficiencyInEnglish>().ToList();
            student.ProficiencyInEnglish = student.ProficiencyInEnglish.RemoveEmptyAndDuplicateInList();

            foreach (var proficiencyInEnglishItem in student.ProficiencyInEnglish)
            {
                // Null entries are skipped silently, with no warning.
                if (proficiencyInEnglishItem == null)
                    continue;

                if (proficiencyInEnglishItem.Date == null)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of Assessment is required"
                        , AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }
                if (proficiencyInEnglishItem.Date < Constants.SMALL_DATETIME_MIN_DATE)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of Assessment '{proficiencyInEnglishItem.Date:d}' must be on or after '{Constants.SMALL_DATETIME_MIN_DATE:d}'"
                        , AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                // DateTime.Today is midnight, so the time part counts. An assessment dated today
                // at 09:30 is greater than today at 00:00 and is rejected here.
                if (proficiencyInEnglishItem.Date > DateTime.Today)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of Assessment '{proficiencyInEnglishItem.Date:d}' must be on or before '{DateTime.Today:d}' (TODAY date)"
                        , AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                if (proficiencyInEnglishItem.Level.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Level is required"
                        , AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                // A date of birth equal to DateTime.MinValue or SMALL_DATETIME_MIN_DATE is treated
                // as unknown, and the birth-date check is skipped. The comparison is strict, so an
                // assessment on the birth date itself passes.
                var studentDoB = mainApplication.DetailedApplication.Applicant.DateOfBirth;

                if (studentDoB != DateTime.MinValue && studentDoB != Constants.SMALL_DATETIME_MIN_DATE && proficiencyInEnglishItem.Date < studentDoB)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of assessment '{proficiencyInEnglishItem.Date:d}' should not be on or before DOB '{studentDoB:d}'"
                        , AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));

                    continue;
                }

                // The match ignores case but does not trim, so an input level with a trailing
                // space finds no option and falls into the lookup warning.
                var sEnglish = sConfigEnglish.FirstOrDefault(x => x.Value.ToUpper() == proficiencyInEnglishItem.Level.ToUpper());

                if (sEnglish == null)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Level '{proficiencyInEnglishItem.Level}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.LookupError));
                    continue;
                }

                // DateTime equality includes the time part. Two dates on the same day with
                // different times do not match, and the input is appended as a new record.
                var sProficientRecord = sProficiencyEnglish.FirstOrDefault(x => x.DateOfAssessment == proficiencyInEnglishItem.Date);

                if (sProficientRecord != null)
                {
                    sProficientRecord.ProficiencyAttribute.Value = sEnglish;
                }
                else
                {
                    // Date is not null here because the check above skipped null dates, so
                    // Date.Value cannot throw.
                    StudentProficiencyInEnglish proficiencyInEnglish = new StudentProficiencyInEnglish()
                    {
                        DateOfAssessment = proficiencyInEnglishItem.Date.Value
                    };
                    proficiencyInEnglish.ProficiencyAttribute.Value = sEnglish;

                    mainApplication.DetailedApplication.ProficiencyInEnglishDetailsCollection.Add(proficiencyInEnglish);
                }
            }
        }

        /// <summary>
        /// Resolves each input medical event's name and type against the cached lookups and
        /// requires the name to belong to that type. It then either updates the existing
        /// application event given by the input's stored id, or matches an existing event by
        /// content, or creates a new one. A content match only reports the found id back and leaves
        /// that event's fields as they are.
        /// </summary>
        private void SyncMedicalEvent(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalEvents) || student.MedicalEvents == null || !student.MedicalEvents.Any())
                return;

            var medicalEventEntities = LookupCache.MedicalEvents.Cast<SIMS.Entities.MedicalEvent>().ToList();
            var medicalEventTypeEntities = LookupCache.MedicalEventTypes.Cast<SIMS.Entities.MedicalEventType>().ToList();
            // This is a snapshot of the application's events, taken before the loop. Events
            // created and added during this loop are not searched by later inputs.
            var applicationMedicalEvents = mainApplication.DetailedApplication.MedicalEvents.Cast<ApplicationMedicalEvent>().ToList();

            foreach (var medicalEventInput in student.MedicalEvents)
            {
                if (medicalEventInput == null)
                    continue;

                if (medicalEventInput.Description.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Event name is required for medical event Admissions+ id {medicalEventInput.GalroLinId}"
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                if (medicalEventInput.Type.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Event type is required for medical event Admissions+ id {medicalEventInput.GalroLinId}"
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                // Both sides are lowered and trimmed before comparing. Lookup entries with a null
                // description are passed over instead of throwing.
                var medicalEventDescription = medicalEventEntities.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == medicalEventInput.Description.ToLowerTrim());
                if (medicalEventDescription == null)
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Event name '{medicalEventInput.Description}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.LookupError));
                    continue;
                }
                var medicalEventType = medicalEventTypeEntities.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == medicalEventInput.Type.ToLowerTrim());
                if (medicalEventType == null)
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Event type '{medicalEventInput.Type}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.LookupError));
                    continue;
                }

                // A name belongs to exactly one type through MedicalEventTypeId. A name paired
                // with the wrong type is refused even though both exist as options.
                if (medicalEventDescription.MedicalEventTypeId != medicalEventType.ID)
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Cannot sync event name '{medicalEventInput.Description}' with event type '{medicalEventInput.Type}' for Admissions+ Id '{medicalEventInput.GalroLinId}' because its description does not belong to its type!"
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                // This check applies only when both dates are set and neither is MinValue. The
                // follow-up must be at least one whole day after the start. For example, a start
                // of 10 Mar 09:00 with a follow-up of 10 Mar 20:00 gives 0.46 days and is
                // rejected. A follow-up of 11 Mar 09:00 gives exactly 1 and passes. A follow-up
                // before the start gives a negative value and is rejected.
                if (medicalEventInput.StartDate != null && medicalEventInput.StartDate != DateTime.MinValue
                    && medicalEventInput.FollowUpDate != null && medicalEventInput.FollowUpDate != DateTime.MinValue
                    && (medicalEventInput.FollowUpDate.Value - medicalEventInput.StartDate.Value).TotalDays < 1)
                {
                    Warnings.Add(new SyncMessage($"Application Medical Event: Cannot sync event name '{medicalEventInput.Description}' for Admissions+ Id " +
                        $"'{medicalEventInput.GalroLinId}' because its start date '{medicalEventInput.StartDate:dd-MM-yyyy}' is equal or greater than its follow up date '{medicalEventInput.FollowUpDate:dd-MM-yyyy}'!"
                        , AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;

                }

                // This flag records that the event was built new in this pass, so it is added to
                // the collection only after its fields are filled.
                var isAdded = false;
                // A stored id that no longer matches any application event is cleared on the input
                // object itself. The branch below then treats the input as new and tries a content
                // match first.
                if (medicalEventInput.SimsMedicalEventId != null && medicalEventInput.SimsMedicalEventId > 0)
                {
                    var medicalEventBySimsId = applicationMedicalEvents.FirstOrDefault(x => x.ID == medicalEventInput.SimsMedicalEventId);

                    if (medicalEventBySimsId == null)
                    {
                        Debugs.Add($"Application Medical Event: Event SIMS id '{medicalEventInput.SimsMedicalEventId}' with name '{medicalEventInput.Description}' not found in SIMS, the medical event could not be found or has been deleted in SIMS. System will import as a NEW record!");
                        medicalEventInput.SimsMedicalEventId = null;
                    }
                }

                ApplicationMedicalEvent medicalEventExisting;
                // Without a usable id, an existing event matches on the same name and type
                // objects. Each date is compared by day only when the input supplies it, so a
                // missing input date matches any stored date.
                if (medicalEventInput.SimsMedicalEventId == null || medicalEventInput.SimsMedicalEventId <= 0)
                {
                    medicalEventExisting = applicationMedicalEvents.FirstOrDefault(x => x.Event == medicalEventDescription && x.EventTypeDescription == medicalEventType
                        && (!medicalEventInput.StartDate.HasValue || x.EventDate.Date == medicalEventInput.StartDate.Value.Date)
                        && (!medicalEventInput.FollowUpDate.HasValue || x.FollowUpDate.Date == medicalEventInput.FollowUpDate.Value.Date));

                    // When a content match is found, its id is sent back for this input and the
                    // item is skipped. The matched event's fields are not overwritten.
                    if (medicalEventExisting != null)
                    {
                        UpdateSimsId(medicalEventInput.GalroLinId, medicalEventExisting.ID, UpdateSimsIdType.MedicalEvent);
                        Debugs.Add($"Application Medical Event: Event name '{medicalEventInput.Description}' with Admissions+ '{medicalEventInput.GalroLinId}' already existed!");
                        continue;
                    }

                    // The new event is tied to the application through its ID. It joins the
                    // collection only at the end of the loop body.
                    medicalEventExisting = new ApplicationMedicalEvent(mainApplication.DetailedApplication.ID);
                    isAdded = true;
                }
                else
                {
                    // This search cannot return null. The same id was found in the same snapshot
                    // above; otherwise it would have been cleared.
                    medicalEventExisting = applicationMedicalEvents.FirstOrDefault(x => x.ID == medicalEventInput.SimsMedicalEventId);
                }

                medicalEventExisting.Event = medicalEventDescription;
                medicalEventExisting.EventTypeDescription = medicalEventType;
                // A missing or MinValue start date marks the attribute as null. Updating an
                // existing event with no start date therefore blanks its stored date.
                if (medicalEventInput.StartDate != null && medicalEventInput.StartDate != DateTime.MinValue)
                {
                    medicalEventExisting.EventDate = medicalEventInput.StartDate.Value;
                }
                else
                {
                    medicalEventExisting.EventDateAttribute.IsNull = true;
                }

                // Follow-up dates follow the same rule: a missing or MinValue value marks the
                // attribute null instead of keeping the old date.
                if (medicalEventInput.FollowUpDate != null && medicalEventInput.FollowUpDate != DateTime.MinValue)
                {
                    medicalEventExisting.FollowUpDate = medicalEventInput.FollowUpDate.Value;
                }
                else
                {
                    medicalEventExisting.FollowUpDateAttribute.IsNull = true;
                }

                // Updated events already belong to the collection, so only newly built ones are
                // added.
                if (isAdded)
                {
                    mainApplication.DetailedApplication.MedicalEvents.Add(medicalEventExisting);
                }
            }
        }

        /// <summary>
        /// The house is matched against the application's own HouseGroups list, not a global cache,
        /// ignoring case and surrounding spaces. No match leaves the current house unchanged.
        /// </summary>
        private void SyncHouseGroup(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Housegroup) || student.HouseGroup.IsNullOrWhiteSpace())
                return;

            var houseSIMS = mainApplication.HouseGroups.Cast<House>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.HouseGroup.ToLowerTrim());

            if (houseSIMS == null)
            {
                Warnings.Add(new SyncMessage($"Application House Group: '{student.HouseGroup}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.HouseGroup, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.House = houseSIMS;
        }

        private void SyncBoarderStatus(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.BoarderStatus) || student.BoarderStatus.IsNullOrWhiteSpace())
                return;

            // The first boarder option whose trimmed, lower-cased description equals the input
            // wins. If nothing matches, the current boarder status is kept.
            var boarderSIMS = GroupCache.Boarders.Cast<Boarder>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.BoarderStatus.ToLowerTrim());

            if (boarderSIMS == null)
            {
                Warnings.Add(new SyncMessage($"Application Boarder Status: '{student.BoarderStatus}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.BoarderStatus, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.BoarderStatus = boarderSIMS;
        }

        /// <summary>
        /// The traveller status is written before the source is looked up. A failed source lookup
        /// warns but does not undo the status.
        /// </summary>
        private void SyncTravellerStatus(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.TravellerStatus) || student.TravellerStatus.IsNullOrWhiteSpace())
                return;

            // The source is optional; an unmatched source only warns and the status is still set.
            var travellerSIMS = StudentCache.TravellerTypes.Cast<AbstractDataLookup>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.TravellerStatus.ToLowerTrim());

            if (travellerSIMS == null)
            {
                Warnings.Add(new SyncMessage($"Application Traveller Status: '{student.TravellerStatus}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.TravellerStatus, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.TravellerStatusAttribute.Value = travellerSIMS;

            // A blank source returns with the status already set and leaves any existing source
            // value untouched.
            if (student.TravellerStatusSource.IsNullOrWhiteSpace())
                return;

            var sourceSIMS = StudentCache.TravellerDataSources.Cast<AbstractDataLookup>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.TravellerStatusSource.ToLowerTrim());
            if (sourceSIMS == null)
            {
                Warnings.Add(new SyncMessage($"Application Traveller Status Source: '{student.TravellerStatusSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.TravellerStatus, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.TravellerStatusSourceAttribute.Value = sourceSIMS;
        }

        /// <summary>
        /// The EAL options are fetched through GetDFESEals and matched ignoring case and
        /// surrounding spaces. No match leaves the current value unchanged.
        /// </summary>
        private void SyncEnglishAdditionalLanguage(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.EnglishAdditionalLanguage) || student.EnglishAdditionalLanguage.IsNullOrWhiteSpace())
                return;

            var englishAddtionalLanguageSIMS = GroupCache.GetDFESEals().Cast<DFESEal>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.EnglishAdditionalLanguage.ToLowerTrim());

            if (englishAddtionalLanguageSIMS == null)
            {
                Warnings.Add(new SyncMessage($"Application English Additional Language: '{student.EnglishAdditionalLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.EnglishAdditionalLanguage, AnalyticTypes.LookupError));
                return;
            }
            mainApplication.DetailedApplication.EnglishAdditionalLanguage = englishAddtionalLanguageSIMS;
        }

        private void SyncEmergencyConsent(Student student, MaintainApplication mainApplication)
        {
            // A null value means the input gave no answer, and the application's existing consent
            // is kept. Any non-null value, including false, is written.
            if (SyncFields.All(x => x.Code != Field.EmergencyConsent) || student.EmergencyConsent == null)
                return;
            mainApplication.DetailedApplication.EmergencyConsentAttribute.Value = student.EmergencyConsent.Value;
        }

        private void SyncMailingPoint(Student student, MaintainApplication mainApplication)
        {
            // As with emergency consent, only a non-null value overwrites the stored mailing
            // point.
            if (SyncFields.All(x => x.Code != Field.MailingPoint) || student.MailingPoint == null)
                return;

            mainApplication.DetailedApplication.MailingPointAttribute.Value = student.MailingPoint.Value;
        }

        /// <summary>
        /// The single SpeakWelsh field code gates all six Welsh sub-syncs. They run in this fixed
        /// order, with SpeakWelsh last, and this method adds no checks of its own.
        /// </summary>
        private void SyncWelshFields(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.SpeakWelsh))
                return;

            SyncSpeakWelshAtHome(student, mainApplication);
            SyncSpeakWelshWithParents(student, mainApplication);
            SyncSpeakWelshWithSiblings(student, mainApplication);
            SyncTaughtWelshAtSchool(student, mainApplication);
            SyncWelshDataSource(student, mainApplication);
            SyncSpeakWelsh(student, mainApplication);
        }
    }
}
