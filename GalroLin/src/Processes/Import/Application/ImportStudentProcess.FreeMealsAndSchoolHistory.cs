/*
 * Copies four groups of details from an app-side student record into a SIMS student being edited:
 * free meal eligibility periods, in-care local authority memberships, medical notes and school
 * histories. Each Sync method runs only when its field code is in SyncFields and the source data
 * is present, and it changes the collections on the passed EditStudentBase in place rather than
 * saving anything itself. Problems go into Warnings, Debugs or Errors as messages, and in most
 * cases the rest of the data is still processed. Free meal periods are checked against each other
 * through FindOverlaps before they are added.
 */
using System;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Processes;
using BrowseLEA = SIMS.Processes.BrowseLEA;
using LocalAuthority = SIMS.Entities.LocalAuthority;
using SchoolsBrowse = SIMS.Processes.SchoolsBrowse;
using Student = GalroLin.Models.App.Student;
using Document = SIMS.Entities.Document;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;
namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        #region [Free Meals]

        /// <summary>
        /// Turns each incoming free meal period into a SIMS StudentFreeMeal for the student's
        /// person ID. An entry is skipped, with a warning, if its start date is missing or falls on
        /// or before the date of birth, if its end date is on or before the start date, or if it
        /// overlaps a period already on the student. An entry identical to one that was on the
        /// student before the sync is skipped without any message.
        /// </summary>
        private void SyncFreeMeals(Student student, EditStudentBase studentDetail)
        {
            // Skipped when the field is not selected for sync or there are no incoming meals, so
            // nothing is looked up or changed.
            if (SyncFields.All(x => x.Code != Field.StudentEligibleForFreeMeal)
                || student.FreeMeals == null || !student.FreeMeals.Any())
            {
                return;
            }
            var freeMealsBaseGrouptype = GroupCache.BaseGroupTypes.ItemByCode("FreeMeal");
            var freeMealsBaseGroupId = StudentCache.FreeMealsBaseGroupID;
            // A snapshot taken before any additions, so the duplicate test further down compares
            // only against records that were already in SIMS, not against entries added earlier in
            // this loop.
            var startSIMSFreeMeals = studentDetail.Student.AdditionalInformation.FreeMealDetails.Cast<StudentFreeMeal>().ToList();

            // The base group type ID is needed on every new record, so without it the whole free
            // meal sync stops.
            if (freeMealsBaseGrouptype == null)
            {
                Debugs.Add(
                    $"Student Eligible for Free Meals: Base group type 'FreeMeal' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.");
                return;
            }

            foreach (var freeMeal in student.FreeMeals)
            {
                // The record is tied to the student through the PersonID of a new summary object,
                // and this field is later part of the duplicate comparison.
                var freeSchoolMeal = new StudentFreeMeal(new StudentSummary(new PersonSummary()
                {
                    ID = studentDetail.Student.PersonID,
                }));
                if (freeMeal.StartDate != null)
                {
                    // The comparison is inclusive, so a start date equal to the date of birth is
                    // also rejected.
                    if (freeMeal.StartDate != null && freeMeal.StartDate <= studentDetail.Student.DateOfBirth)
                    {
                        var errorMessage = $"Student Eligible for Free Meals: The 'Start Date' value '{freeMeal.StartDate:dd-MM-yyyy}' must start after pupil's DOB value '{studentDetail.Student.DateOfBirth:dd-MM-yyyy}'";

                        Warnings.Add(new SyncMessage(errorMessage, AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                        continue;
                    }

                    freeSchoolMeal.StartDate = freeMeal.StartDate.Value;
                }
                else
                {
                    Warnings.Add(new SyncMessage($"Student Eligible for Free Meals: 'Start Date' is required", AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                    continue;
                }

                if (freeMeal.EndDate != null)
                {
                    // Compared with the start date just set on the SIMS record. An end date equal
                    // to the start date is rejected, so a one-day period is not accepted.
                    if (freeMeal.EndDate != null && freeMeal.EndDate <= freeSchoolMeal.StartDate)
                    {
                        var errorMessage = $"Student Eligible for Free Meals: The 'Start Date' value '{freeMeal.StartDate:dd-MM-yyyy}' must earlier than the 'End Date' value '{freeMeal.EndDate:dd-MM-yyyy}'";
                        Warnings.Add(new SyncMessage(errorMessage, AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                        continue;
                    }

                    freeSchoolMeal.EndDate = freeMeal.EndDate.Value;
                }

                var defaultCountry = StudentCache.GetDefaultCountry(); // we need to use this group function since in SIMS country can ony be unique in UKS ( free meals can be from out of UK as well)
                var allCountries = StudentCache.GetCountryUks();
                freeSchoolMeal.CountryAttribute.Value = defaultCountry;
                if (freeMeal.Country.IsNotNullOrWhiteSpace())
                {
                    // The country is matched on its description, trimmed and case-insensitive. If
                    // there is no match, the default country already set above is kept and a
                    // lookup warning is logged.
                    var country = allCountries.Cast<Country>().FirstOrDefault(x => x.Description.ToLowerTrim() == freeMeal.Country.ToLowerTrim());
                    if (country != null)
                    {
                        freeSchoolMeal.CountryAttribute.Value = country;
                    }
                    else
                    {
                        Warnings.Add(new SyncMessage($"Student Eligible for Free Meals: Country '{freeMeal.Country}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to default country '{defaultCountry.Description}'", AnalyticCategories.FreeMeals, AnalyticTypes.LookupError));
                    }
                }
                else
                {
                    Warnings.Add(new SyncMessage($"Student Eligible for Free Meals: Country is not provided. System will set to default country '{defaultCountry.Description}'", AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                }

                if (freeMeal.Note.IsNotNullOrWhiteSpace())
                {
                    freeSchoolMeal.NotesAttribute.Value = freeMeal.Note;
                }

                // These IDs must be set before the duplicate test, because that test compares them
                // with existing records.
                freeSchoolMeal.BaseGroupTypeID = freeMealsBaseGrouptype.ID;
                freeSchoolMeal.BaseGroupID = freeMealsBaseGroupId;
                // An entry counts as a duplicate only if the start date, end date, country ID,
                // base group, base group type and person all match. A change in any one of them
                // makes it a new entry.
                if (!startSIMSFreeMeals.Any(x => x.StartDateAttribute.Value == freeSchoolMeal.StartDateAttribute.Value
                                                 && x.EndDateAttribute.Value == freeSchoolMeal.EndDateAttribute.Value
                                                 && x.CountryAttribute.Value.ID.ToString() == freeSchoolMeal.CountryAttribute.Value.ID.ToString()
                                                 && x.BaseGroupID == freeSchoolMeal.BaseGroupID
                                                 && x.BaseGroupTypeID == freeSchoolMeal.BaseGroupTypeID
                                                 && x.PersonID == freeSchoolMeal.PersonID))
                {
                    //check Overlapping meals
                    if (FindOverlaps(studentDetail.Student.AdditionalInformation.FreeMealDetails, freeSchoolMeal))
                    {
                        // Overlapping entries are dropped rather than merged. The check uses the
                        // live FreeMealDetails collection, so a later incoming entry can also
                        // clash with one added earlier in this same loop.
                        Warnings.Add(new SyncMessage("Student Eligible for Free Meals: The date range is overlapped. Please ensure that the existing entry date ranges have an end date that precedes the start date of the new entry date range", AnalyticCategories.FreeMeals, AnalyticTypes.ValidationError));
                    }
                    else
                    {
                        // Added to the live collection, which later FindOverlaps calls then see.
                        studentDetail.Student.AdditionalInformation.FreeMealDetails.Add(freeSchoolMeal);
                    }
                }
            }
        }

        /// <summary>
        /// Find overlapping entries in the given collection.
        /// </summary>
        private bool FindOverlaps(StudentMembershipCollection freeSchoolMeals, StudentFreeMeal freeSchoolMeal)
        {
            // With no collection there is nothing to clash with, so the new entry is allowed.
            if (freeSchoolMeals == null)
                return false;

            var startNew = freeSchoolMeal.StartDateAttribute.Value;
            // An open end date is treated as Cache.DBMaxDate, so an open-ended period overlaps
            // every period that starts on or after its start.
            var endNew = (freeSchoolMeal.EndDateAttribute.IsNull ? Cache.DBMaxDate : freeSchoolMeal.EndDateAttribute.Value);

            foreach (StudentFreeMeal membership in freeSchoolMeals)
            {
                var start = membership.StartDateAttribute.Value;
                var end = (membership.EndDateAttribute.IsNull ? Cache.DBMaxDate : membership.EndDateAttribute.Value);

                //check whether the ranges actually overlap
                if ((startNew <= start && endNew >= end)    //new membership contains existing membership
                    || (startNew >= start && startNew <= end)   //new membership overlaps end of past membership
                    || (endNew >= start && endNew <= end))      //new membership overlaps start of past membership
                {
                    // All three tests include their boundaries, so periods that share a single day
                    // overlap. For example, if an existing period ends on the 31st, a new one
                    // starting on the 31st is rejected, and one starting on the 1st of the next
                    // month is accepted.
                    return true;
                }
            }

            return false;
        }
        #endregion
        #region [In Care]
        /// <summary>
        /// Adds one in-care membership for the student's local authority unless the student already
        /// has a membership with that group code. A new membership starts today or the day after
        /// the latest existing end date, whichever is later, and always lasts one year.
        /// </summary>
        private void SyncInCare(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.InCare)
                || student.LocalAuthority.IsNullOrWhiteSpace())
            {
                return;
            }

            var studentLocalAuthority = student.LocalAuthority;
            // A value such as "123 - Some Authority" is reduced to "123", the part before the
            // first " - ", so that it can be matched on code.
            if (studentLocalAuthority.Contains(" - "))
            {
                var splits = studentLocalAuthority.Split(new string[] { " - " }, StringSplitOptions.None);
                studentLocalAuthority = splits[0];
            }

            var inCares = studentDetail.Student.AdditionalInformation.InCareDetails.Cast<InCareMembership>().ToList();
            // Any existing membership with the same group code counts as already in care, whatever
            // its dates, and nothing is added.
            if (inCares.Count(x => x.MemBaseGroup.GroupCodeAttribute.Value == studentLocalAuthority) > 0)
            {
                return;
            }

            // The list comes from GetNIHealthCareTrusts with "%" for each argument, and is
            // searched for an exact, case-sensitive code match on the trimmed-down value.
            var localAuthority = new BrowseLEA().GetNIHealthCareTrusts("%", "%", "%").Cast<LocalAuthority>().ToList()
                .FirstOrDefault(x => x.Code == studentLocalAuthority);

            if (localAuthority == null)
            {
                Warnings.Add(new SyncMessage($"Student In Care: Local authority '{student.LocalAuthority}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.InCare, AnalyticTypes.LookupError));
                return;
            }

            // If the latest existing end date is five days from today, the start becomes six days
            // from today and the end becomes one year after that. If every end date is before
            // today, the start stays today.
            var inCareStartDate = DateTime.Today;

            if (inCares.Any())
            {
                var lastInCare = inCares.Max(i => i.EndDate);
                // An end date of DateTime.MinValue is left out of this test, so it never moves the
                // start date.
                if (lastInCare != DateTime.MinValue && lastInCare >= inCareStartDate)
                {
                    inCareStartDate = lastInCare.AddDays(1);
                }
            }


            // The membership gets a fresh BaseGroup that carries only the authority's code and
            // description taken from the lookup.
            var inCare = new InCareMembership
            {
                MemBaseGroup = new BaseGroup(),
                BaseGroupID = -1,
                StartDate = inCareStartDate,
                EndDate = inCareStartDate.AddYears(1)
            };
            inCare.MemBaseGroup.GroupCodeAttribute.Value = localAuthority.Code;
            inCare.MemBaseGroup.Description = localAuthority.Description;
            studentDetail.Student.AdditionalInformation.InCareDetails.Add(inCare);
        }
        #endregion


        #region [Medical Notes]
        /// <summary>
        /// Attaches the student's medical notes as a new document unless an existing medical
        /// document already has a matching summary.
        /// </summary>
        private void SyncMedicalNote(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalNotes)
                || student.MedicalNotes.IsNullOrWhiteSpace())
            {
                return;
            }

            var medicalDocs = studentDetail.Student.MedicalNotes.Documents.Cast<Document>().ToList();
            var summaryText = student.MedicalNotes;
            // The comparison uses at most the first 255 characters, so two notes that share those
            // characters count as the same document. The full text is still passed to
            // AttachDocument.
            if (student.MedicalNotes != null && student.MedicalNotes.Length > 255)
            {
                summaryText = student.MedicalNotes.Substring(0, 255);
            }

            // The match is case-insensitive and trimmed. Documents with a null summary are
            // ignored.
            if (medicalDocs.Any(d => d.Summary != null && d.Summary.ToLowerTrim() == summaryText.ToLowerTrim()))
            {
                return;
            }

            // The document is created against the student's MedicalNotes and then added to its
            // Documents collection.
            var document = AttachDocument(studentDetail.Student.MedicalNotes, student.MedicalNotes);
            studentDetail.Student.MedicalNotes.Documents.Add(document);
        }
        #endregion

        #region [School Histories]

        /// <summary>
        /// Matches each incoming school history to a SIMS school, creating the school if needed,
        /// and then updates or adds a history record for that school. After the loop the whole
        /// collection is validated. Any exception stops the remaining histories but keeps changes
        /// already made.
        /// </summary>
        private void SyncSchoolHistory(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.SchoolHistories)
                || student.SchoolHistories == null || !student.SchoolHistories.Any())
            {
                return;
            }

            var startSchoolHistories = studentDetail.Student.SchoolHistories.Value.Cast<StudentSchoolHistory>().ToList();
            var rollModes = LookupCache.GetCurrentEnrolmentStatuses().Cast<DFESEnrolmentStatus>().ToList();
            // "Single Registration" is the roll mode for new histories. If it is missing, the
            // first available status is used, which is null when the list is empty.
            var rollMode = rollModes.FirstOrDefault(x => x.Description.ToLowerTrim() == "Single Registration".ToLowerTrim());
            if (rollMode == null)
            {
                Debugs.Add($"Student School Histories: Default enrollment mode 'Single Registration' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to first value in enrollment mode list");
                rollMode = rollModes.FirstOrDefault();
            }
            var leavingReasons = LookupCache.GetLeavingReasons().Cast<LeavingReason>().ToList();
            // This is the leaving reason for new histories. It can be null, and it is replaced
            // when a matching ReasonForLeaving is supplied.
            var leavingReason = leavingReasons.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == "End of phase transfer - Maintained school".ToLowerTrim());

            try
            {
                // Entries without a name are skipped even if they have LA and establishment codes.
                foreach (var sh in student.SchoolHistories)
                {
                    if (sh.Name.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    var schoolsBrowse = new SchoolsBrowse();
                    School selectedSchool = null;

                    // When both codes are given, every school is listed and the exact pair is
                    // matched. This takes priority over matching by name.
                    if (sh.LaCode.IsNotNullOrWhiteSpace() && !sh.EstablishmentNumber.IsNullOrWhiteSpace())
                    {
                        schoolsBrowse.GetSchools("");
                        selectedSchool = schoolsBrowse.Schools.Cast<School>().FirstOrDefault(x => x.LEANumber == sh.LaCode && x.SchoolNumber == sh.EstablishmentNumber);
                        if (selectedSchool != null)
                        {
                            Debugs.Add($"Student School Histories: System found 1 school matching with school LA '{sh.LaCode}' and Establishment Number '{sh.EstablishmentNumber}' in SIMS. System will use this school for syncing school history.");
                        }
                    }

                    if (selectedSchool == null)
                    {
                        // Falls back to an exact, trimmed, case-insensitive name match. If none is
                        // found, CreateNewSchool is tried, and the entry is skipped if creation
                        // fails.
                        schoolsBrowse.GetSchools(sh.Name);
                        var schools = schoolsBrowse.Schools.Cast<School>().Where(schoolBrowserItem => schoolBrowserItem.Name.IsNotNullOrWhiteSpace() && schoolBrowserItem.Name.ToLowerTrim() == sh.Name.ToLowerTrim()).ToList();
                        if (schools.Count == 0)
                        {
                            if (!CreateNewSchool(sh, "Student"))
                            {
                                continue;
                            }
                        }

                        // The search is repeated so that a newly created school is found. If
                        // several schools share the name, the first match is used.
                        schoolsBrowse.GetSchools(sh.Name);
                        schools = schoolsBrowse.Schools.Cast<School>().Where(schoolBrowserItem => schoolBrowserItem.Name.IsNotNullOrWhiteSpace() && schoolBrowserItem.Name.ToLowerTrim() == sh.Name.ToLowerTrim()).ToList();
                        if (schools.Count == 0)
                        {
                            continue;
                        }

                        selectedSchool = schools.FirstOrDefault();
                    }

                    // An existing history for the same school ID is updated in place. Otherwise a
                    // new one is built with the default leaving reason and roll mode.
                    var startSchoolHistory = startSchoolHistories.FirstOrDefault(s => s.School?.ID == selectedSchool.ID);
                    if (startSchoolHistory == null)
                    {
                        startSchoolHistory = new StudentSchoolHistory(studentDetail.PersonID)
                        {
                            School = selectedSchool,
                            Status = SchoolHistoryStatus.Saved
                        };
                        startSchoolHistory.LeavingReasonAttribute.Value = leavingReason;
                        startSchoolHistory.RollModeAttribute.Value = rollMode;
                    }

                    // An unknown reason only adds a warning, so the reason already on the record
                    // stays as it is.
                    if (sh.ReasonForLeaving.IsNotNullOrWhiteSpace())
                    {
                        var lr = leavingReasons.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == sh.ReasonForLeaving.ToLowerTrim());
                        if (lr != null)
                        {
                            startSchoolHistory.LeavingReasonAttribute.Value = lr;
                        }
                        else
                        {
                            Warnings.Add(new SyncMessage($"Student School Histories: Reason for leaving '{sh.ReasonForLeaving}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to default value 'End of phase transfer - Maintained school'", AnalyticCategories.SchoolHistories, AnalyticTypes.LookupError));
                        }
                    }

                    if (sh.StartDate != null)
                    {
                        // A date on or before Constants.SMALL_DATETIME_MIN_DATE is rejected with a
                        // warning, but the history is still processed without it. The same rule
                        // applies to the leaving date below.
                        if (sh.StartDate <= Constants.SMALL_DATETIME_MIN_DATE)
                        {
                            Warnings.Add(new SyncMessage("Student School Histories: 'Date of Arrival' must be after 1/1/1900", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                        }
                        else
                        {
                            startSchoolHistory.DOA = sh.StartDate.Value;
                        }
                    }

                    if (sh.EndDate != null)
                    {
                        if (sh.EndDate <= Constants.SMALL_DATETIME_MIN_DATE)
                        {
                            Warnings.Add(new SyncMessage("Student School Histories: 'Date of Leave' must be after 1/1/1900", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                        }
                        else
                        {
                            startSchoolHistory.DOL = sh.EndDate.Value;
                        }
                    }
                    // Only records whose status is Saved are added. New records get that status
                    // when they are created. An existing record is added only if it already has
                    // that status.
                    if (startSchoolHistory.Status == SchoolHistoryStatus.Saved)
                    {
                        studentDetail.Student.SchoolHistories.Add(startSchoolHistory);
                    }
                }

                // Validation runs once over the whole collection after every entry has been
                // applied, and all its messages are joined into a single warning.
                if (!studentDetail.Student.SchoolHistories.Valid())
                {
                    var errors = studentDetail.Student.SchoolHistories.ValidationErrors.Cast<ValidationError>().Select(x => x.Message);
                    Warnings.Add(new SyncMessage($"Student School Histories: Cannot import with invalid data: '{string.Join(", ", errors)}'", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                }

            }
            catch (Exception e)
            {
                // The exception is kept with the error, and any histories already added or changed
                // before it stay on studentDetail.
                Errors.Add(new Error("Student School Histories: Exception occurs while importing school histories data", AnalyticCategories.SchoolHistories, AnalyticTypes.ProgrammingError, e));
            }
        }

        #endregion
    }
}
