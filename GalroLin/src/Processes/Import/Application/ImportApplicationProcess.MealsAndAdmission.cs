/*
 * Copies admission data from an incoming Student onto the DetailedApplication of a SIMS
 * MaintainApplication: a five-day meal pattern, free school meal entries, an in-care record, the
 * status, admission date, enrolment mode and medical notes. Most sync methods first check that
 * their field code is in SyncFields and that the student has data for it, and return silently if
 * not. Free-text values are then matched against SIMS lookup lists by comparing descriptions after
 * ToLowerTrim on both sides. Problems go to Warnings as a SyncMessage with a category and type, or
 * to Debugs when a built-in lookup is missing, and the method returns or skips the entry instead
 * of throwing. SyncFreeMeals relies on FindOverlaps to refuse date ranges that collide with
 * existing entries.
 */
using System;
using System.ComponentModel;
using System.Linq;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Emoji.Wpf;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using Student = GalroLin.Models.App.Student;
using Document = SIMS.Entities.Document;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        /// <summary>
        /// Resolves all five weekday meal types before assigning any of them, so one bad day leaves
        /// the application's meal pattern exactly as it was.
        /// </summary>
        private void SyncMealPatterns(Student student, MaintainApplication mainApplication)
        {
            // Skip if meal patterns are not being synced
            if (SyncFields.All(x => x.Code != global::Common.Helpers.SyncFieldsHelpers.Field.MealPattern) ||
                student.MealPatterns == null || !student.MealPatterns.Any())
            {
                // No warning is raised here: an unselected field or a null or empty list is
                // treated as nothing to import.
                return;
            }

            // Several patterns may arrive; only the one with the lowest GalroLinId is used,
            // and entries with no id are ignored. If none has an id, the warning below is raised
            // even though the list was not empty.
            var mealPattern = student.MealPatterns?
                .Where(x => x?.GalroLinId != null)
                .OrderBy(x => x.GalroLinId)
                .FirstOrDefault();

            // Meal pattern is empty we don't need to sync it
            if (mealPattern == null)
            {
                // Reached when every pattern in the list has a null GalroLinId, so the student did
                // send patterns.
                Warnings.Add(new SyncMessage("Application Meal Pattern: Meal pattern is empty",
                    AnalyticCategories.MealPatterns, AnalyticTypes.ValidationError));
                return;
            }

            // If one or more meal types are empty no need for syncing it
            if (mealPattern.MondayMealType.IsNullOrWhiteSpace() ||
                mealPattern.TuesdayMealType.IsNullOrWhiteSpace() ||
                mealPattern.WednesdayMealType.IsNullOrWhiteSpace() ||
                mealPattern.ThursdayMealType.IsNullOrWhiteSpace() ||
                mealPattern.FridayMealType.IsNullOrWhiteSpace())
            {
                // Any single blank weekday blocks the whole pattern; nothing is looked up or
                // assigned.
                Warnings.Add(new SyncMessage("Application Meal Pattern: One or more meal types are empty, please fill in all meal types from Monday to Friday for meal pattern",
                    AnalyticCategories.MealPatterns, AnalyticTypes.ValidationError));
                return;
            }

            // Load meal types list
            var studentMealTypes = SIMS.Entities.DinnerMoney.Cache.GetStudentMealTypes()
                .Cast<SIMS.Entities.DinnerMoney.StudentMealType>().ToList();

            // Entries with a null Description are skipped so ToLowerTrim is never called on null.
            // The first match in cache order wins if several SIMS meal types share a description.
            // The day values are known to be non-blank from the check above.
            var mondayMealType =
                studentMealTypes.FirstOrDefault(x => x?.Description != null &&
                                                     x.Description.ToLowerTrim() ==
                                                     mealPattern.MondayMealType.ToLowerTrim());
            // If monday meal type is not found in SIMS
            if (mondayMealType == null)
            {
                // Returns at the first unresolved day, so later days are not checked. For example,
                // if Monday and Friday are both unknown, only the Monday warning appears. These
                // are LookupErrors, while the blank-day case above is a ValidationError.
                Warnings.Add(new SyncMessage($"Application Meal Pattern: Monday Meal Type '{mealPattern.MondayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.MealPatterns, AnalyticTypes.LookupError));
                return;
            }

            // Tuesday to Friday repeat the Monday lookup, and each returns on its own miss.
            var tuesdayMealType =
                studentMealTypes.FirstOrDefault(x => x?.Description != null &&
                                                     x.Description.ToLowerTrim() ==
                                                     mealPattern.TuesdayMealType.ToLowerTrim());
            // If tuesday meal type is not found in SIMS
            if (tuesdayMealType == null)
            {
                Warnings.Add(new SyncMessage($"Application Meal Pattern: Tuesday Meal Type '{mealPattern.TuesdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.MealPatterns, AnalyticTypes.LookupError));
                return;
            }

            var wednesdayMealType =
                studentMealTypes.FirstOrDefault(x => x?.Description != null &&
                                                     x.Description.ToLowerTrim() ==
                                                     mealPattern.WednesdayMealType.ToLowerTrim());
            // If wednesday meal type is not found in SIMS
            if (wednesdayMealType == null)
            {
                Warnings.Add(new SyncMessage($"Application Meal Pattern: Wednesday Meal Type '{mealPattern.WednesdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.MealPatterns, AnalyticTypes.LookupError));
                return;
            }

            var thursdayMealType =
                studentMealTypes.FirstOrDefault(x => x?.Description != null &&
                                                     x.Description.ToLowerTrim() ==
                                                     mealPattern.ThursdayMealType.ToLowerTrim());
            // If thursday meal type is not found in SIMS
            if (thursdayMealType == null)
            {
                Warnings.Add(new SyncMessage($"Application Meal Pattern: Thursday Meal Type '{mealPattern.ThursdayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.MealPatterns, AnalyticTypes.LookupError));
                return;
            }

            var fridayMealType =
                studentMealTypes.FirstOrDefault(x => x?.Description != null &&
                                                     x.Description.ToLowerTrim() ==
                                                     mealPattern.FridayMealType.ToLowerTrim());
            // If friday meal type is not found in SIMS
            if (fridayMealType == null)
            {
                Warnings.Add(new SyncMessage($"Application Meal Pattern: Friday Meal Type '{mealPattern.FridayMealType}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.MealPatterns, AnalyticTypes.LookupError));
                return;
            }

            // Reached only after all five lookups succeeded, so a partial pattern is never
            // written. Any meal types already on the application are overwritten.
            mainApplication.DetailedApplication.MondayMealType = mondayMealType;
            mainApplication.DetailedApplication.TuesdayMealType = tuesdayMealType;
            mainApplication.DetailedApplication.WednesdayMealType = wednesdayMealType;
            mainApplication.DetailedApplication.ThursdayMealType = thursdayMealType;
            mainApplication.DetailedApplication.FridayMealType = fridayMealType;
        }

        /// <summary>
        /// Each incoming entry is validated and built into a new ApplicationFreeSchoolMeal. It is
        /// added only if it is neither an exact match of an existing entry nor overlapping one. A
        /// failing entry is skipped with continue or a warning, and the remaining entries are still
        /// processed.
        /// </summary>
        private void SyncFreeMeals(Student student, MaintainApplication mainApplication)
        {
            // Skip if free meals are not being synced
            if (SyncFields.All(x => x.Code != global::Common.Helpers.SyncFieldsHelpers.Field.FreeMeal ) ||
                student.FreeMeals == null || !student.FreeMeals.Any())
            {
                // Silent return, as with the other gated sync methods.
                return;
            }

            // Find base group type
            var freeMealBaseGroupType = GroupCache.BaseGroupTypes.ItemByCode("FreeMeal");
            // Load base group ID
            var freeMealBaseGroupID = StudentCache.FreeMealsBaseGroupID;
            // Load application free meals
            var applicantFreeSchoolMeals = mainApplication.DetailedApplication.ApplicantFreeSchoolMeals
                .Cast<ApplicationFreeSchoolMeal>()?.ToList();

            // If base group type with code FreeMeal does not exist we cannot sync the free meal
            if (freeMealBaseGroupType == null)
            {
                // Logged to Debugs rather than Warnings, and every free meal entry is abandoned
                // because none could get a BaseGroupTypeID.
                Debugs.Add($"Application Eligible for Free Meals: Base group type 'FreeMeal' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.");
                return;
            }

            // Go through each free meal entry
            foreach (var freeMeal in student.FreeMeals)
            {
                // Initialize free meal class
                var freeSchoolMeal = new ApplicationFreeSchoolMeal();

                // Set the start date
                if (freeMeal.StartDate != null)
                {
                    // Start date must start after pupil's DOB
                    if (freeMeal.StartDate <= mainApplication.DetailedApplication.Applicant.DateOfBirth)
                    {
                        // The comparison is <=, so a start date on the same day as the date of
                        // birth is also rejected.
                        Warnings.Add(new SyncMessage(
                            string.Format(
                                "Application Eligible for Free Meals: The 'Start Date' value '{0:dd-MM-yyyy}' must start after pupil's DOB value '{1}'",
                                freeMeal.StartDate.Value, mainApplication.DetailedApplication.Applicant.DateOfBirth.ToString("dd-MM-yyyy")),
                            AnalyticCategories.FreeMeals,
                            AnalyticTypes.ValidationError));
                        // Skips only this entry; later entries are still validated.
                        continue;
                    }

                    freeSchoolMeal.StartDate = freeMeal.StartDate.Value;
                }
                else
                {
                    // A missing start date rejects the entry, because the duplicate and overlap
                    // checks below both depend on it.
                    Warnings.Add(new SyncMessage("Application Eligible for Free Meals: 'Start Date' is required",
                        AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                    continue;
                }

                // Set the end date
                if (freeMeal.EndDate != null)
                {
                    // End date must be later than start date
                    if (freeMeal.EndDate <= freeSchoolMeal.StartDate)
                    {
                        // The comparison is <=, so an end date on the same day as the start is
                        // rejected; the end must be at least one day later.
                        Warnings.Add(new SyncMessage(
                            string.Format(
                                "Application Eligible for Free Meals: The 'Start Date' value '{0:dd-MM-yyyy}' must earlier than the 'End Date' value '{1:dd-MM-yyyy}'",
                                freeMeal.StartDate.Value, freeMeal.EndDate.Value), AnalyticCategories.FreeMeals,
                            AnalyticTypes.ValidationError));
                        continue;
                    }

                    // With no end date, EndDate stays unset, and FindOverlaps treats that as
                    // open-ended up to Cache.DBMaxDate.
                    freeSchoolMeal.EndDate = freeMeal.EndDate.Value;
                }

                // Set default country
                var localeCountry = StudentCache.GetDefaultCountry();
                // Countries are searched only in the GetCountryUks list, not the full country
                // list.
                var localeCountries = StudentCache.GetCountryUks();
                // The default is set first so it stays in place both when no country is given and
                // when the lookup fails.
                freeSchoolMeal.CountryAttribute.Value = localeCountry;

                // Country should not be empty but if no country provide we set to default and sync else we find country in DB
                if (freeMeal.Country.IsNotNullOrWhiteSpace())
                {
                    // Find country by description
                    var country = localeCountries.Cast<Country>().FirstOrDefault(x =>
                        x?.Description != null &&
                        x.Description.ToLowerTrim() == freeMeal.Country.ToLowerTrim());
                    // If country is found apply it otherwise it will use default locale country
                    if (country != null)
                    {
                        // The matched country replaces the default set above.
                        freeSchoolMeal.CountryAttribute.Value = country;
                    }
                    else
                    {
                        // Only a warning: the entry is still imported, with the default country.
                        Warnings.Add(new SyncMessage(
                            $"Application Eligible for Free Meals: Country '{freeMeal.Country}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to default country '{localeCountry.Description}'",
                            AnalyticCategories.FreeMeals, AnalyticTypes.LookupError));
                    }
                }
                else
                {
                    // Also not fatal; the entry continues with the default country.
                    Warnings.Add(new SyncMessage(
                        $"Application Eligible for Free Meals: Country is not provided. System will set to default country '{localeCountry.Description}'",
                        AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                }

                // Apply notes if note is provided
                if (freeMeal.Note.IsNotNullOrWhiteSpace())
                {
                    // A blank note leaves NotesAttribute unset, which the duplicate check below
                    // compares as is.
                    freeSchoolMeal.NotesAttribute.Value = freeMeal.Note;
                }

                // Set base group type ID and base group ID
                freeSchoolMeal.BaseGroupTypeID = freeMealBaseGroupType.ID;
                // The same base group ID from StudentCache is used for every entry.
                freeSchoolMeal.BaseGroupID = freeMealBaseGroupID;

                // Only apply free meal if there is no free meal found on application
                if (!applicantFreeSchoolMeals.Any(x =>
                    x.StartDateAttribute.Value == freeSchoolMeal.StartDateAttribute.Value &&
                    x.EndDateAttribute.Value == freeSchoolMeal.EndDateAttribute.Value &&
                    x.NotesAttribute.Value == freeSchoolMeal.NotesAttribute.Value))
                {
                    // Find overlaps before applying free meal to validate user input
                    if (FindOverlaps(mainApplication.DetailedApplication.ApplicantFreeSchoolMeals, freeSchoolMeal))
                    {
                        // The duplicate check uses applicantFreeSchoolMeals, a list built before
                        // the loop, while FindOverlaps reads the live collection. A repeat of an
                        // entry added earlier in this same loop is therefore reported here as an
                        // overlap rather than skipped as a duplicate. The overlapping entry is not
                        // added.
                        Warnings.Add(new SyncMessage($"Application Eligible for Free Meals: The date range is overlapped. Please ensure that the existing entry date ranges have an end date that precedes the start date of the new entry date range",
                            AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                    }
                    else
                    {
                        // Apply free meal to application
                        mainApplication.DetailedApplication.ApplicantFreeSchoolMeals.Add(freeSchoolMeal);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first non-deleted existing entry whose date range touches the
        /// candidate's range. A missing end date on either side is treated as Cache.DBMaxDate.
        /// Bounds are inclusive: an existing entry ending on day D and a candidate starting on day
        /// D count as overlapping, because dateFrom &gt;= startDate and dateFrom &lt;= endDate both
        /// hold.
        /// </summary>
        private bool FindOverlaps(ApplicationFreeSchoolMeals freeSchoolMeals, ApplicationFreeSchoolMeal freeSchoolMeal)
        {
            if (freeSchoolMeals == null)
            {
                // A null collection has nothing to collide with.
                return false;
            }

            var dateFrom = freeSchoolMeal.StartDateAttribute.Value;
            // An open-ended candidate runs to DBMaxDate, so it overlaps any existing entry that
            // ends on or after its start.
            var dateTo = freeSchoolMeal.EndDateAttribute.IsNull
                ? Cache.DBMaxDate
                : freeSchoolMeal.EndDateAttribute.Value;

            foreach (ApplicationFreeSchoolMeal item in freeSchoolMeals)
            {
                // Entries marked Deleted are ignored, so a range freed by a pending deletion can
                // be reused.
                if (item.State != enumEntityState.Deleted)
                {
                    DateTime startDate = item.StartDateAttribute.Value;
                    DateTime endDate = item.EndDateAttribute.IsNull
                        ? Cache.DBMaxDate
                        : item.EndDateAttribute.Value;

                    // The first clause catches a candidate that encloses an existing range. The
                    // other two catch a candidate whose start or end falls inside one. An existing
                    // range that encloses the candidate is caught by the start-inside clause.
                    if (
                        // 1 full overlap
                        (dateFrom <= startDate && dateTo >= endDate)
                        //2 partial overlap
                        || ((dateFrom >= startDate && dateFrom <= endDate) ||
                            (dateTo >= startDate && dateTo <= endDate)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a single care record, only when the application has none yet. The student's
        /// LocalAuthority text is matched against the Northern Ireland health care trusts returned
        /// by BrowseLEA.
        /// </summary>
        private void SyncInCare(Student student, MaintainApplication mainApplication)
        {
            // Skip if care record is not being synced
            if (SyncFields.All(x => x.Code != global::Common.Helpers.SyncFieldsHelpers.Field.CareRecord ) ||
                student.LocalAuthority.IsNullOrWhiteSpace())
            {
                return;
            }

            // If there are entries in app meaning that data is already imported skip care record
            if (mainApplication.DetailedApplication.CareRecords.Count > 0)
            {
                return;
            }

            // Relevant only for the SIMS NI
            var studentLocalAuthority = student.LocalAuthority;
            // Only the text before the first " - " is matched. For example, "A - B" and "A - B -
            // C" both become "A".
            if (studentLocalAuthority.Contains(" - "))
            {
                var splittedLocalAuthority =
                    studentLocalAuthority.Split(new[] { " - " }, StringSplitOptions.None);
                studentLocalAuthority = splittedLocalAuthority[0];
            }

            // Find local authority
            var leaCareAuthorityNames = new BrowseLEA().GetNIHealthCareTrusts("%", "%", "%");
            // The first trust whose description matches wins; trusts with a null Description are
            // skipped.
            var leaCareAuthority = leaCareAuthorityNames.Cast<LocalAuthority>().ToList().FirstOrDefault(x =>
                x?.Description != null && x.Description.ToLowerTrim() == studentLocalAuthority.ToLowerTrim());

            // Only apply if local authority is found
            if (leaCareAuthority == null)
            {
                // The warning shows the original LocalAuthority text, including anything after " -
                // " that was cut off for matching.
                Warnings.Add(new SyncMessage(
                    $"Application In Care: Local authority '{student.LocalAuthority}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.InCare, AnalyticTypes.LookupError));
                return;
            }

            // Find existing LEA Care Authority or create a new one if it doesnt exist
            LEACareAuthority leaCareAuthorityFinal =
                (LEACareAuthority)GroupCache.LEACareAuthoritys.ItemByCode(leaCareAuthority.Code);
            // If GroupCache has no care authority with the trust's code, a new LEACareAuthority is
            // built from the trust's Code and Description.
            if (leaCareAuthorityFinal == null)
            {
                leaCareAuthorityFinal = new LEACareAuthority()
                {
                    Code = leaCareAuthority.Code,
                    Description = leaCareAuthority.Description
                };
            }

            // Care record start is the same day and the end date is exactly one year after start date
            var leaCareAuthorityFinalStart = DateTime.Today;
            // Runs from today to the same date next year. DateTime.AddYears turns a 29 February
            // start into a 28 February end.
            var leaCareAuthorityFinalEnd = leaCareAuthorityFinalStart.AddYears(1);
            // Apply the care record
            var applicationCareRecord = new CareRecord()
            {
                CareAuthority = leaCareAuthorityFinal,
                StartDate = leaCareAuthorityFinalStart,
                EndDate = leaCareAuthorityFinalEnd,
                EntityState = enumEntityState.Added,
            };
            // Marked Added, so it is the only new care record on the application.
            mainApplication.DetailedApplication.CareRecords.Add(applicationCareRecord);
        }

        /// <summary>
        /// No SyncFields check: every call tries to set the status whose description matches
        /// "Applied" after ToLowerTrim.
        /// </summary>
        private void SyncStatus(MaintainApplication mainApplication)
        {
            var statusApplied = new ApplicationBrowser().ApplicationStatusCollection.Cast<ApplicationStatus>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == "Applied".ToLowerTrim());

            if (statusApplied == null)
            {
                // The status is left unchanged, and the message goes to Debugs, not to the
                // user-facing Warnings.
                Debugs.Add("Application Status: 'Applied' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.");
                return;
            }

            mainApplication.DetailedApplication.Status = statusApplied;
        }

        /// <summary>
        /// Copies the admission group's DateOfAdmission onto the application.
        /// </summary>
        private void SyncAdmissionDate(MaintainApplication mainApplication, AdmissionGroup admissionGroup)
        {
            if (admissionGroup == null)
            {
                Warnings.Add(new SyncMessage(
                    $"Application Admission Date: Admission Group is not provided, system can not get Admission Date from Admission Group",
                    AnalyticCategories.AdmissionGroup, AnalyticTypes.ValidationError));
                // The admission date on the application is left untouched.
                return;
            }

            mainApplication.DetailedApplication.AdmissionDate = admissionGroup.DateOfAdmission;
        }

        /// <summary>
        /// Sync Entry Mode
        /// </summary>
        /// <param name="mainApplication"></param>
        private void SyncEnrollmentMode(MaintainApplication mainApplication)
        {
            // Like SyncStatus, this runs regardless of SyncFields and takes the first DFES
            // enrolment status whose description matches "Single Registration".
            var dfesEnrolmentStatusSingle = LookupCache.DFESEnrolmentStatuses.Cast<DFESEnrolmentStatus>()
                .ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == "Single Registration".ToLowerTrim());

            if (dfesEnrolmentStatusSingle == null)
            {
                // The enrolment mode is left unchanged when the lookup is missing.
                Debugs.Add("Application Enrollment Mode: 'Single Registration' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.");
                return;
            }

            mainApplication.DetailedApplication.EnrollmentMode = dfesEnrolmentStatusSingle;
        }

        /// <summary>
        /// Sync Medical notes, only if medical notes don't already exist
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncMedicalNote(Student student, MaintainApplication mainApplication)
        {
            // Skip if medical notes are not being synced
            if (SyncFields.All(x => x.Code != global::Common.Helpers.SyncFieldsHelpers.Field.MedicalNotes) ||
                student.MedicalNotes.IsNullOrWhiteSpace())
            {
                return;
            }

            // The existing documents are gathered so the new note can be compared against their
            // summaries.
            var medicalNotesDocuments = mainApplication.DetailedApplication.MedicalNotes.Documents.Cast<Document>()
                .ToList();

            // Check for duplicate medical notes only if payload contains notes
            // Maximum length of Summary field is 255 chars in SIMS
            var summaryText = student.MedicalNotes;
            // The note is cut to 255 characters so it compares against a stored Summary in the
            // same form. For example, a 300-character note is compared by its first 255
            // characters.
            if (student.MedicalNotes != null && student.MedicalNotes.Length > 255)
            {
                summaryText = student.MedicalNotes.Substring(0, 255);
            }
            var isDuplicateSummary =
                medicalNotesDocuments.Any(
                    d => d.Summary != null && d.Summary.ToLowerTrim() == summaryText.ToLowerTrim());
            // A case- and space-insensitive match on the summary means the note was already
            // imported, so nothing is added.
            if (isDuplicateSummary)
            {
                return;
            }

            // The full, untruncated note text is passed to AttachDocument, and the document it
            // returns is added to the MedicalNotes collection.
            var medicalNotesDocument = AttachDocument(mainApplication.DetailedApplication.MedicalNotes, student.MedicalNotes);
            mainApplication.DetailedApplication.MedicalNotes.Documents.Add(medicalNotesDocument);
        }
    }
}
