/*
 * Copies a student's nationality/passport entries and medical events from the incoming student
 * model onto a SIMS student being edited. It also reports SIMS ids for medical events and meal
 * patterns back through UpdateSimsId. Each method returns at once unless its field code is in
 * SyncFields and the incoming list is non-null and non-empty. The two sync methods validate each
 * item and resolve lookups by comparing descriptions after ToLowerTrim on both sides. They then
 * either update the SIMS record named by the item's stored SIMS id or build a new record and add
 * it to the student's collection. Input problems go to Warnings and informational notes to Debugs;
 * the two id methods also catch any exception and log it to Debugs.
 */
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Humanizer;
using Newtonsoft.Json;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using System;
using System.Data;
using System.Linq;
using String = System.String;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        /// <summary>
        /// Links each incoming medical event to a SIMS event whose PerMedicalEventId is above
        /// maxMedicalEventId and whose description, type and given dates match. Among candidates,
        /// the highest id wins. For example, with maxMedicalEventId 40 and matching SIMS ids 38, 41
        /// and 45, id 45 is reported. With the default of 0, any positive id qualifies.
        /// </summary>
        private void UpdateMedicalEventSimsId(GalroLin.Models.App.Student student,
            SIMS.Processes.EditStudentInformation studentDetail, int maxMedicalEventId = 0)
        {
            try
            {
                if (SyncFields.All(x => x.Code != Field.StudentMedicalEvent) || student.MedicalEvents == null ||
                    !student.MedicalEvents.Any())
                {
                    return;
                }

                // A snapshot list of the student's SIMS medical events, searched for every
                // incoming event.
                var currentMedicalEvents = studentDetail.Student.MedicalEvents.Value.Cast<SIMS.Entities.StudentMedicalEvent>().ToList();
                foreach (var medicalEventInput in student.MedicalEvents)
                {
                    // Items without both a description and a type are skipped without a message,
                    // which matches SyncMedicalEvent: it rejects such items and so never creates a
                    // SIMS record for them.
                    if (!medicalEventInput.Description.IsNullOrWhiteSpace() && !medicalEventInput.Type.IsNullOrWhiteSpace())
                    {
                        // A null StartDate or FollowUpDate in the input matches any SIMS date.
                        // When a date is present, only the date part is compared, so time-of-day
                        // differences do not prevent a match.
                        var matched = currentMedicalEvents.OrderByDescending(x => x.PerMedicalEventId).FirstOrDefault(x => x.PerMedicalEventId > maxMedicalEventId && x.EventDescription.Description.ToLowerTrim() == medicalEventInput.Description.ToLowerTrim()
                            && x.EventTypeDescription.Description.ToLowerTrim() == medicalEventInput.Type.ToLowerTrim()
                            && (medicalEventInput.StartDate == null || x.EventDate.Date == medicalEventInput.StartDate.Value.Date)
                            && (medicalEventInput.FollowUpDate == null || x.EventFollowUp.Date == medicalEventInput.FollowUpDate.Value.Date));

                        if (matched != null)
                        {
                            UpdateSimsId(medicalEventInput.GalroLinId, matched.PerMedicalEventId,
                                UpdateSimsIdType.MedicalEvent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so a failure to report ids never stops the rest
                // of the import. Only the message and stack trace are kept in Debugs.
                Debugs.Add($"Update Medical Event Id: Exception occurs while trying to sync back medical event id to Admissions+ with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }

        /// <summary>
        /// Creates or updates one SIMS StudentNationality per incoming nationality/passport item.
        /// An item is skipped with a warning when its issuing nation is empty or unknown.
        /// </summary>
        private void SyncNationalityAndPassport(GalroLin.Models.App.Student student, SIMS.Processes.EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.StudentNationalityAndPassport) || student.NationalityAndPassports == null || !student.NationalityAndPassports.Any())
            {
                return;
            }

            var currentNationalityAndPassports = studentDetail.Student.StudentNationalitys.Value.Cast<SIMS.Entities.StudentNationality>().ToList();
            foreach (var item in student.NationalityAndPassports)
            {
                // The issuing nation is the only required field, because it is the key used to
                // find the SIMS Nation below.
                if (item.IssuingNation.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage("Student Nationality and Passport: Issuing nation is required", AnalyticCategories.NationalityAndPassport, AnalyticTypes.ValidationError));
                    continue;
                }

                // The nation is resolved against the cached SIMS Nations lookup by description.
                // The first entry whose trimmed, lower-cased description matches is used.
                var nation = SIMS.Entities.LookupCache.Nations.Cast<SIMS.Entities.Nation>().FirstOrDefault(x => x.Description.ToLowerTrim() == item.IssuingNation.ToLowerTrim());
                if (nation == null)
                {
                    Warnings.Add(new SyncMessage($"Student Nationality and Passport: Nation '{item.IssuingNation}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.NationalityAndPassport, AnalyticTypes.LookupError));
                    continue;
                }

                SIMS.Entities.StudentNationality studentNationality;
                // A stored SIMS id that is no longer among the student's nationalities is cleared
                // on the input item itself. The item then goes down the new-record path below, and
                // the cleared id stays on the input model afterwards.
                if (item.SimsId != null && item.SimsId > 0)
                {
                    studentNationality = currentNationalityAndPassports.FirstOrDefault(x => x.NationalityID == item.SimsId);
                    if (studentNationality == null)
                    {
                        Debugs.Add($"Student Nationality and Passport: Nation '{item.IssuingNation}' with SIMS ID '{item.SimsId}' does not exist or has been deleted in SIMS. System will import as a NEW record!");
                        item.SimsId = null;
                    }
                }

                if (item.SimsId != null)
                {
                    // An existing record is edited in place and marked Current.
                    studentNationality = currentNationalityAndPassports.FirstOrDefault(x => x.NationalityID == item.SimsId);
                    studentNationality.Status = SIMS.Entities.NationalityStatus.Current;
                }
                else
                {
                    // A new record is tied to the SIMS student by its ID and marked New. It is
                    // added to the collection only at the end of the loop body.
                    studentNationality = new SIMS.Entities.StudentNationality(studentDetail.Student.ID)
                    {
                        Status = SIMS.Entities.NationalityStatus.New,
                    };
                }

                // A fresh Nationality is built from the lookup on every pass, so an existing
                // record always has its nation replaced with the one named by the input.
                var nationality = new SIMS.Entities.Nationality
                {
                    NationID = nation.ID,
                    NationCode = nation.Code,
                    NationDesc = nation.Description,
                };
                studentNationality.Nationality = nationality;
                studentNationality.PassportNumber = item.PassportNumber;
                studentNationality.NameOnPassport = item.NameOnPassport;
                studentNationality.VisaNumber = item.VisaNumber;
                // Null and DateTime.MinValue both count as "no date". In that case, IsNull is set
                // on the matching attribute rather than leaving the old value, so an existing
                // record loses a date the input no longer carries. The same rule applies to the
                // expiry dates below.
                if (item.PassportIssueDate != null && item.PassportIssueDate != DateTime.MinValue)
                    studentNationality.IssueDate = item.PassportIssueDate.Value;
                else
                    studentNationality.IssueDateAttribute.IsNull = true;

                if (item.PassportExpiryDate != null && item.PassportExpiryDate != DateTime.MinValue)
                    studentNationality.ExpiryDate = item.PassportExpiryDate.Value;
                else
                    studentNationality.ExpiryDateAttribute.IsNull = true;

                if (item.VisaExpiryDate != null && item.VisaExpiryDate != DateTime.MinValue)
                    studentNationality.VisaExpiryDate = item.VisaExpiryDate.Value;
                else
                    studentNationality.VisaExpiryDateAttribute.IsNull = true;

                // Existing records are changed in place; only a new record is passed to Add.
                if (item.SimsId == null)
                    studentDetail.Student.StudentNationalitys.Add(studentNationality);

            }
        }

        /// <summary>
        /// Creates or updates SIMS medical events from the incoming list. Each item must pass
        /// several checks first: description and type are present, both are found in the SIMS
        /// lookups, the description belongs to the type, and the dates are in order.
        /// </summary>
        private void SyncMedicalEvent(GalroLin.Models.App.Student student, SIMS.Processes.EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.StudentMedicalEvent) || student.MedicalEvents == null || !student.MedicalEvents.Any())
            {
                return;
            }

            // Lookup lists and the student's current events are read once per call and reused for
            // every item.
            var existingMedicalEvents = SIMS.Entities.LookupCache.MedicalEvents.Cast<SIMS.Entities.MedicalEvent>().ToList();
            var existingMedicalEventTypes = SIMS.Entities.LookupCache.MedicalEventTypes.Cast<SIMS.Entities.MedicalEventType>().ToList();
            var currentStudentMedicalEvents = studentDetail.Student.MedicalEvents.Value.Cast<SIMS.Entities.StudentMedicalEvent>().ToList();

            foreach (var medicalEventInput in student.MedicalEvents)
            {
                // Null entries are skipped without any message.
                if (medicalEventInput == null)
                {
                    continue;
                }

                if (medicalEventInput.Description.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Event name is required for medical event Admissions+ id {medicalEventInput.GalroLinId}", AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                if (medicalEventInput.Type.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Event type is required for medical event Admissions+ id {medicalEventInput.GalroLinId}", AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                // Lookup entries with no description are ignored, so ToLowerTrim is never called
                // on a null.
                var medicalEventDescription = existingMedicalEvents.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == medicalEventInput.Description.ToLowerTrim());
                if (medicalEventDescription == null)
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Event name '{medicalEventInput.Description}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.MedicalEvents, AnalyticTypes.LookupError));
                    continue;
                }

                var medicalEventType = existingMedicalEventTypes.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == medicalEventInput.Type.ToLowerTrim());
                if (medicalEventType == null)
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Event type '{medicalEventInput.Type}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.MedicalEvents, AnalyticTypes.LookupError));
                    continue;
                }

                // A SIMS event description carries the id of the type it belongs to. Pairing a
                // description with a different type is rejected rather than saved.
                if (medicalEventDescription.MedicalEventTypeId != medicalEventType.ID)
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Cannot sync event name '{medicalEventInput.Description}' with event type '{medicalEventInput.Type}' for Admissions+ Id '{medicalEventInput.GalroLinId}' because its description does not belong to its type!", AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                // Only applies when both dates are real. The check uses the full DateTime
                // difference, not calendar days. For example, start 10-03 09:00 and follow-up
                // 11-03 08:00 give 0.96 days and are rejected, while follow-up 11-03 09:00 gives
                // exactly 1 day and passes.
                if (medicalEventInput.StartDate != null && medicalEventInput.StartDate != DateTime.MinValue &&
                    medicalEventInput.FollowUpDate != null && medicalEventInput.FollowUpDate != DateTime.MinValue
                    && (medicalEventInput.FollowUpDate.Value - medicalEventInput.StartDate.Value).TotalDays < 1)
                {
                    Warnings.Add(new SyncMessage($"Student Medical Event: Cannot sync event name '{medicalEventInput.Description}' for Admissions+ Id '{medicalEventInput.GalroLinId}' because its start date '{medicalEventInput.StartDate.Value:dd-MM-yyyy}' is equal or greater than its follow up date '{medicalEventInput.FollowUpDate.Value:dd-MM-yyyy}'!", AnalyticCategories.MedicalEvents, AnalyticTypes.ValidationError));
                    continue;
                }

                var createNew = false;
                SIMS.Entities.StudentMedicalEvent studentMedicalEvent;
                // Same rule as for nationalities: an id pointing to a missing SIMS event is
                // cleared on the input item, and the item is then treated as new.
                if (medicalEventInput.SimsMedicalEventId != null && medicalEventInput.SimsMedicalEventId > 0)
                {
                    studentMedicalEvent = currentStudentMedicalEvents.FirstOrDefault(x => x.PerMedicalEventId == medicalEventInput.SimsMedicalEventId);
                    if (studentMedicalEvent == null)
                    {
                        Debugs.Add($"Student Medical Event: Event SIMS id '{medicalEventInput.SimsMedicalEventId}' with name '{medicalEventInput.Description}' not found in SIMS, the medical event could not be found or has been deleted in SIMS. System will import as a NEW record!");
                        medicalEventInput.SimsMedicalEventId = null;
                    }
                }

                if (medicalEventInput.SimsMedicalEventId == null)
                {
                    // Should not add duplicate medical events from Admissions+ connector.
                    var matched = currentStudentMedicalEvents.FirstOrDefault(x => x.EventDescription == medicalEventDescription && x.EventTypeDescription == medicalEventType && (medicalEventInput.StartDate == null || x.EventDate.Date == medicalEventInput.StartDate.Value.Date) && (medicalEventInput.FollowUpDate == null || x.EventFollowUp.Date == medicalEventInput.FollowUpDate.Value.Date));
                    if (matched != null)
                    {
                        UpdateSimsId(medicalEventInput.GalroLinId, matched.PerMedicalEventId, UpdateSimsIdType.MedicalEvent);
                        Debugs.Add($"Student Medical Event: Event name '{medicalEventInput.Description}' with Admissions+ '{medicalEventInput.GalroLinId}' already existed!");
                        continue;
                    }

                    studentMedicalEvent = new SIMS.Entities.StudentMedicalEvent
                    {
                        Status = SIMS.Entities.MedicalEventStatus.New
                    };
                    // createNew marks the only case in which the record is added to the student's
                    // collection after its fields are set.
                    createNew = true;
                }
                else
                {
                    studentMedicalEvent = currentStudentMedicalEvents.FirstOrDefault(x => x.PerMedicalEventId == medicalEventInput.SimsMedicalEventId);
                    // Existing events are edited in place and marked Current.
                    studentMedicalEvent.Status = SIMS.Entities.MedicalEventStatus.Current;
                }

                studentMedicalEvent.EventDescription = medicalEventDescription;
                studentMedicalEvent.EventTypeDescription = medicalEventType;
                // Null or DateTime.MinValue sets the attribute to null, so an existing event loses
                // any date the input omits.
                if (medicalEventInput.StartDate != null && medicalEventInput.StartDate != DateTime.MinValue)
                    studentMedicalEvent.EventDate = medicalEventInput.StartDate.Value;
                else
                    studentMedicalEvent.EventDateAttribute.IsNull = true;

                if (medicalEventInput.FollowUpDate != null && medicalEventInput.FollowUpDate != DateTime.MinValue)
                    studentMedicalEvent.EventFollowUp = medicalEventInput.FollowUpDate.Value;
                else
                    studentMedicalEvent.EventFollowUpAttribute.IsNull = true;
                if (createNew)
                {
                    studentDetail.Student.MedicalEvents.Add(studentMedicalEvent);
                }
            }
        }

        /// <summary>
        /// Reports DateRangeID values of SIMS meal patterns back for incoming patterns. Unlike
        /// UpdateMedicalEventSimsId, the caller must supply maxMealPatternId; only patterns with a
        /// DateRangeID above it are considered, and the highest matching one is chosen.
        /// </summary>
        private void UpdateMealPatternId(GalroLin.Models.App.Student student,
            SIMS.Processes.EditStudentInformation savedStudent, int maxMealPatternId)
        {
            try
            {
                if (SyncFields.All(x => x.Code != Field.StudentMealPattern) || student.MealPatterns == null ||
                    !student.MealPatterns.Any())
                {
                    return;
                }

                var currentStudentMealPatterns = savedStudent.Student.MealPatterns.Value.Cast<SIMS.Entities.DinnerMoney.StudentMealPattern>().ToList();
                foreach (var mealPattern in student.MealPatterns)
                {
                    // Only patterns with a real start date and a meal type for all five weekdays
                    // are matched. Any other pattern is skipped silently.
                    if (mealPattern?.StartDate != null && mealPattern.StartDate != DateTime.MinValue &&
                        !mealPattern.MondayMealType.IsNullOrWhiteSpace() &&
                        !mealPattern.TuesdayMealType.IsNullOrWhiteSpace() &&
                        !mealPattern.WednesdayMealType.IsNullOrWhiteSpace() &&
                        !mealPattern.ThursdayMealType.IsNullOrWhiteSpace() &&
                        !mealPattern.FridayMealType.IsNullOrWhiteSpace())
                    {
                        // A match needs all five weekday meal-type descriptions and the start date
                        // to be equal. The end date is compared only when the input has one, and
                        // only date parts are compared.
                        var matched = currentStudentMealPatterns.OrderByDescending(x=>x.DateRangeID).FirstOrDefault(x => x.DateRangeID > maxMealPatternId && x.MondayMealType.Description.ToLowerTrim() == mealPattern.MondayMealType.ToLowerTrim() && x.TuesdayMealType.Description.ToLowerTrim() == mealPattern.TuesdayMealType.ToLowerTrim() && x.WednesdayMealType.Description.ToLowerTrim() == mealPattern.WednesdayMealType.ToLowerTrim() && x.ThursdayMealType.Description.ToLowerTrim() == mealPattern.ThursdayMealType.ToLowerTrim() && x.FridayMealType.Description.ToLowerTrim() == mealPattern.FridayMealType.ToLowerTrim()
                            && x.StartDate.Date == mealPattern.StartDate.Value.Date
                            && (mealPattern.EndDate == null || x.EndDate.Date == mealPattern.EndDate.Value.Date));
                        if (matched != null)
                        {
                            UpdateSimsId(mealPattern.GalroLinId, matched.DateRangeID, UpdateSimsIdType.MealPattern);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As with medical events, the error is logged and swallowed so the import carries
                // on.
                Debugs.Add($"Update Meal Pattern Id: Exception occurs while trying to sync back meal pattern id to Admissions+ with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }
    }
}
