using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.DinnerMoney;
using System;
using System.Linq;
using Document = SIMS.Entities.Document;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        /// <summary>
        /// Adds the applicant's medical conditions to the SIMS record, matching each by name
        /// against the SIMS condition lookup. A condition the student already has in SIMS is never
        /// duplicated; only a new note document may be added to it. Names not in the lookup produce
        /// a warning and are skipped. A null or empty list leaves SIMS unchanged.
        /// </summary>
        private void SyncMedicalCondition(GalroLin.Models.App.Student student,
            SIMS.Processes.EditStudentBase studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MedicalConditions) ||
                student.MedicalConditions == null || !student.MedicalConditions.Any()) return;
            var simsMedicalConditions = studentDetail.Student.MedicalConditions.Value.Cast<StudentMedicalCondition>()
                .ToList();

            var medicalConditionLookups =
                SIMS.Entities.LookupCache.GetMedicalConditions().Cast<SIMS.Entities.MedicalCondition>().ToList();

            // Duplicates are removed first, so the same condition is never added to SIMS twice in
            // one run.
            student.MedicalConditions = student.MedicalConditions.RemoveEmptyAndDuplicateInList();
            foreach (var medicalCondition in student.MedicalConditions)
            {
                if (!medicalCondition.Name.IsNullOrWhiteSpace())
                {
                    // Matching ignores case and surrounding spaces, so " Asthma" and "asthma"
                    // resolve to the same lookup entry.
                    var medicalConditionType =
                        medicalConditionLookups.FirstOrDefault(x =>
                            x.Description.ToLowerTrim() == medicalCondition.Name.ToLowerTrim());

                    if (medicalConditionType == null)
                    {
                        Warnings.Add(new SyncMessage(
                            message:
                            $"Student Medical Condition: Type '{medicalCondition.Name}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                            category: AnalyticCategories.MedicalConditions,
                            type: AnalyticTypes.LookupError));
                        continue;
                    }

                    // Existing conditions are matched by lookup SimsId, not by text, so a renamed
                    // lookup description still finds the same record.
                    var existingSimsMedicalCondition = simsMedicalConditions.FirstOrDefault(x =>
                        x.ConditionDescription.SimsId == medicalConditionType.SimsId);
                    if (existingSimsMedicalCondition != null)
                    {
                        if (medicalCondition.Note.IsNotNullOrWhiteSpace())
                        {
                            // Documents must be loaded before they are read below. Otherwise the
                            // duplicate check sees no documents and the same note could be
                            // attached again.
                            studentDetail.LoadMedicalConditionDocuments(existingSimsMedicalCondition);
                            var simsDocuments = existingSimsMedicalCondition.Documents.Cast<Document>().ToList();

                            var summaryText = medicalCondition.Note;
                            // The duplicate check compares against only the first 255 characters.
                            // For example, a 300-character note is matched on characters 0 to 254,
                            // but the full note is still passed to AttachDocument.
                            if (medicalCondition.Note is { Length: > 255 })
                            {
                                summaryText = medicalCondition.Note.Substring(0, 255);
                            }

                            // A note is attached only if no existing document has the same
                            // summary, ignoring case and spacing. Re-importing the same applicant
                            // therefore does not stack identical notes.
                            if (!simsDocuments.Any(d =>
                                    d.Summary != null &&
                                    d.Summary.ToLowerTrim() == summaryText.ToLowerTrim()))
                            {
                                var doc = AttachDocument(existingSimsMedicalCondition, medicalCondition.Note);
                                existingSimsMedicalCondition.Documents.Add(doc);
                            }
                        }

                        // An existing condition with no received date gets today's date and is set
                        // to Active. A condition that already has a date keeps both its date and
                        // its status.
                        if (existingSimsMedicalCondition.InformationReceivedOn == DateTime.MinValue)
                        {
                            existingSimsMedicalCondition.InformationReceivedOnAttribute.Value = DateTime.Today;
                            existingSimsMedicalCondition.Status = MedicalConditionStatus.Active;
                        }
                    }

                    else
                    {
                        // Conditions created by the import start as Active and are dated today.
                        var newMedicalCondition = new SIMS.Entities.StudentMedicalCondition
                        {
                            ConditionDescription = medicalConditionType,
                            Status = MedicalConditionStatus.Active,
                            PersonId = studentDetail.PersonID
                        };

                        if (medicalCondition.Note.IsNotNullOrWhiteSpace())
                        {
                            var doc = AttachDocument(newMedicalCondition, medicalCondition.Note);
                            newMedicalCondition.Documents.Add(doc);
                        }

                        newMedicalCondition.InformationReceivedOn = DateTime.Today;
                        studentDetail.Student.MedicalConditions.Add(newMedicalCondition);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the student's SIMS parental consents with the matched consents from the
        /// applicant. A null list leaves SIMS untouched. An empty list clears all consents in SIMS.
        /// </summary>
        private void SyncParentalConsent(GalroLin.Models.App.Student student,
            SIMS.Processes.EditStudentBase studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.ParentalConsents) || student.ParentalConsents == null) return;
            var consents = new ParentalConsents();
            // Unlike medical conditions, an empty list is a real value here: it assigns an empty
            // consent set instead of returning.
            if (!student.ParentalConsents.Any())
            {
                studentDetail.Student.ParentalConsents = consents;
                return;
            }

            var parentalConsents = SIMS.Entities.LookupCache.ParentalConsents.Cast<SIMS.Entities.ParentalConsent>()
                .ToList();
            student.ParentalConsents = student.ParentalConsents.RemoveEmptyAndDuplicateInList();
            foreach (var consentTypeItem in student.ParentalConsents)
            {
                if (!consentTypeItem.IsNullOrWhiteSpace())
                {
                    // Consents are matched by description, ignoring case and surrounding spaces.
                    var consentType = parentalConsents.FirstOrDefault(x =>
                        x.Description.ToLowerTrim() == consentTypeItem.ToLowerTrim());
                    if (consentType == null)
                    {
                        Warnings.Add(new SyncMessage(
                            message:
                            $"Student Parental Consent: Consent type with name '{consentTypeItem}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                            category: AnalyticCategories.ParentalConsent,
                            type: AnalyticTypes.LookupError));
                        // An unmatched consent is dropped from the new set. Because the whole set
                        // is replaced at the end, SIMS loses that consent even if it was held
                        // before.
                        continue;
                    }

                    consents.Add(consentType);
                }
            }

            // Assigned once after the loop, so the student's consents are only ever replaced in
            // full, never merged.
            studentDetail.Student.ParentalConsents = consents;
        }

        /// <summary>
        /// Syncs the meal patterns from the student model to the SIMS student detail.
        /// This system does: 
        /// - Checks if Meal Patterns field is in the sync fields
        /// - Checks if the student has any meal patterns to sync
        /// - Gets all student meal patterns and meal types from SIMS
        /// - Iterates through each meal pattern in the student model
        ///   - Validates that all required days have meal types (if meal types are missing, a warning is added and the meal pattern is skipped)
        ///   - Finds matching meal types in SIMS for each day (if any meal type doesn't found in SIMS, a warning is added and the meal pattern is skipped)
        ///   - If SimsMealPatternId is provided and > 0:
        ///     - Attempts to find existing meal pattern with that ID
        ///     - If found, updates its Status to Inactive. This is part of an edge-case situation.
        ///     - If not found, adds a debug message and treats it as a new meal pattern. This part is to prepare for the default in DinnerMoney when SimsMealPatternId is not provided, which is to create a new meal pattern.
        ///   - If SimsMealPatternId is null or <= 0, treat it as a new meal pattern
        ///   - Creates or assigns the meal pattern in SIMS:
        ///     - Creates new pattern if SimsMealPatternId was null or not found
        ///     - Updates existing pattern from edge-case situation found in previous step
        ///   - Sets meal type assignments for each day of the week
        ///   - Configures date ranges (start date required, end date optional)
        ///   - Finally calls AddStudentMealPattern to persist only new meal patterns
        /// </summary>
        /// <param name="student">The student model containing meal pattern data to sync from.</param>
        /// <param name="studentDetail">The SIMS student detail object to sync meal patterns to.</param>
        private void SyncMealPatterns(GalroLin.Models.App.Student student,
            SIMS.Processes.EditStudentBase studentDetail)
        {
            // A null or empty list returns early, so existing SIMS meal patterns are never removed
            // by this method.
            if(!SyncFields.Any(x => x.Code == Field.MealPatterns) ||
                student.MealPatterns == null || !student.MealPatterns.Any()) return;

            var studentMealPatterns =
                studentDetail.Student.MealPatterns.Value.Cast<StudentMealPattern>().ToList();

            var mealTypes =
                SIMS.Entities.DinnerMoney.Cache.GetStudentMealTypes().Cast<SIMS.Entities.DinnerMoney.StudentMealType>().ToList();

            // Meal patterns are not deduplicated, so two identical entries produce two new
            // patterns.
            foreach (var mealPattern in student.MealPatterns)
            {
                if(mealPattern is null)
                {
                    Warnings.Add(new SyncMessage(
                        message: $"Student Meal Pattern: Meal pattern is empty",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.ValidationError));
                    continue;
                }

                // A default DateTime is treated the same as a missing start date.
                if(mealPattern.StartDate is null || mealPattern.StartDate == DateTime.MinValue)
                {
                    Warnings.Add(new SyncMessage(
                        message: $"Student Meal Pattern: Start date is required",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.ValidationError));
                    continue;
                }

                // All five weekdays are required. A blank day skips the whole pattern rather than
                // saving a partial week.
                if(mealPattern.MondayMealType.IsNullOrWhiteSpace() || mealPattern.TuesdayMealType.IsNullOrWhiteSpace()
                    || mealPattern.WednesdayMealType.IsNullOrWhiteSpace()
                    || mealPattern.ThursdayMealType.IsNullOrWhiteSpace()
                    || mealPattern.FridayMealType.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: One or more meal types are empty, please fill in all meal types from Monday to Friday for meal pattern",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.ValidationError));
                    continue;
                }

                // Each day is checked in order and the loop moves on at the first unmatched day.
                // Only that day is reported, even if later days would also fail.
                var mondayMealType = mealTypes.FirstOrDefault(x =>
                     x?.Description != null && x.Description.ToLowerTrim() == mealPattern.MondayMealType.ToLowerTrim());
                if (mondayMealType == null)
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: Monday Meal Type '{mealPattern.MondayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.LookupError));
                    continue;
                }
                var tuesdayMealType = mealTypes.FirstOrDefault(x =>
                    x?.Description != null && x.Description.ToLowerTrim() == mealPattern.TuesdayMealType.ToLowerTrim());
                if (tuesdayMealType == null)
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: Tuesday Meal Type '{mealPattern.TuesdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.LookupError));
                    continue;
                }
                var wedMealType = mealTypes.FirstOrDefault(x =>
                    x?.Description != null && x.Description.ToLowerTrim() == mealPattern.WednesdayMealType.ToLowerTrim());
                if (wedMealType == null)
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: Wednesday Meal Type '{mealPattern.WednesdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.LookupError));
                    continue;
                }
                var thursMealType = mealTypes.FirstOrDefault(x =>
                    x?.Description != null && x.Description.ToLowerTrim() == mealPattern.ThursdayMealType.ToLowerTrim());
                if (thursMealType == null)
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: Thursday Meal Type '{mealPattern.ThursdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.LookupError));
                    continue;
                }
                var friMealType = mealTypes.FirstOrDefault(x =>
                    x?.Description != null && x.Description.ToLowerTrim() == mealPattern.FridayMealType.ToLowerTrim());
                if (friMealType == null)
                {
                    Warnings.Add(new SyncMessage(
                        message:
                        $"Student Meal Pattern: Friday Meal Type '{mealPattern.FridayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        category: AnalyticCategories.MealPatterns,
                        type: AnalyticTypes.LookupError));
                    continue;
                }

                StudentMealPattern? existingMealPattern = null;
                var isNewMealPattern = false;

                // A provided meal pattern id that no longer exists in SIMS is cleared so the pattern is imported as new
                if (mealPattern.SimsMealPatternId > 0)
                {
                    existingMealPattern = studentMealPatterns.FirstOrDefault(x=>x.DateRangeID == mealPattern.SimsMealPatternId);
                    if (existingMealPattern == null)
                    {
                        // Clearing the id on the input model also sends the failed lookup through
                        // the "new pattern" path below.
                        Debugs.Add($"Student Meal Pattern: Meal Pattern id '{mealPattern.SimsMealPatternId}' not found, this meal pattern does not exist or has been deleted in SIMS. System will import as a NEW record!"); 
                        mealPattern.SimsMealPatternId = null; 
                    }
                }

                // Reached only when the earlier lookup succeeded, so existingMealPattern here is
                // an existing SIMS pattern, which is then marked Inactive and updated in place.
                if(mealPattern.SimsMealPatternId > 0)
                {
                    existingMealPattern = studentMealPatterns.FirstOrDefault(x
                        => x.DateRangeID == mealPattern.SimsMealPatternId);

                    // This is an edge-case situation, need to set the status to Inactive
                    existingMealPattern.Status = StatusEnum.Inactive;
                }

                // No id, or an id that was cleared above, leads to a freshly created pattern
                // flagged as new.
                if (existingMealPattern == null)
                {
                    existingMealPattern = studentDetail.CreateNewStudentMealPattern();
                    isNewMealPattern = true;
                }


                // Day assignments overwrite any values the existing pattern held.
                existingMealPattern.MondayMealType = mondayMealType;
                existingMealPattern.TuesdayMealType = tuesdayMealType;
                existingMealPattern.WednesdayMealType = wedMealType;
                existingMealPattern.ThursdayMealType = thursMealType;
                existingMealPattern.FridayMealType = friMealType;
                // StartDate cannot be null here because of the check at the top of the loop.
                if (mealPattern.StartDate != null)
                {
                    existingMealPattern.StartDate = (DateTime)mealPattern.StartDate;
                }
                if (mealPattern.EndDate != null)
                {
                    existingMealPattern.EndDate = (DateTime)mealPattern.EndDate;
               }else{
                    // With no end date the attribute is set to null, so the pattern is open-ended.
                    // On an existing pattern, this also clears any end date it had before.
                    existingMealPattern.EndDateAttribute.IsNull = true;

                }
                // Only new patterns are added. Changes to existing patterns are made directly on
                // objects already held by studentDetail.
                if (isNewMealPattern)
                {
                    try{                       
                        // A failure to add one pattern is caught and reported as a warning, so the
                        // remaining patterns are still processed.
                        studentDetail.AddStudentMealPattern(existingMealPattern);
                    }
                    catch (Exception ex)
                    {
                        Warnings.Add(new SyncMessage(
                            message: $"Student Meal Pattern: '{ex.Message}'",
                            category: AnalyticCategories.None,
                            type: AnalyticTypes.None));
                    }


                }
            }
        }
    }
}
