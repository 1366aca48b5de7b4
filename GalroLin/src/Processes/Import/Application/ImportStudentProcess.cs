/*
 * Pushes one already-matched student from the application data into the SIMS student record and
 * writes the resulting SIMS ids back to the source records. Update reloads the SIMS record and
 * runs the Sync methods against it in memory. It then repairs the attendance mode, validates and
 * saves, syncs contacts, and re-reads the record so that newly created rows can be mapped back.
 * State inherited from the base process (SyncFields, Errors, Warnings, Debugs, Info, Successes,
 * ResetStudents) is shared by every step, so SyncFields must be assigned before any Sync or Update
 * method reads it. Lookup misses in the shown helpers become warnings that skip only that item,
 * while validation, save or unexpected failures end the update with Fail.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using static GalroLin.Helpers.Session;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Linq;
using Student = GalroLin.Models.App.Student;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        /// <summary>
        /// Only forwards needListenSimsValidation as true to the base process; no other state is
        /// set up here.
        /// </summary>
        public ImportStudentProcess() : base(needListenSimsValidation: true)
        {
        }

        /// <summary>
        /// Returns Success only after the SIMS record is saved and the ids are copied back. On
        /// every failure path it returns Fail with a message added to Errors, and the student
        /// object is then left without the new SIMS values.
        /// </summary>
        public SyncResult Update(Student student, List<SyncField> syncFields, List<SimsMatchingPerson> simsApplications)
        {
            try
            {
                // Runs before any lookup, because the steps below read the static LookupCache,
                // GroupCache and StudentCache collections.
                SimsHelpers.PopulateCaches();
                // Stored on the instance so each Sync and Update helper can check whether its own
                // field code was selected.
                SyncFields = syncFields;
                Info.Add($"Update Existing Student: ({student})");

                // An empty selection is treated as an error, so no SIMS record is loaded and
                // nothing is saved.
                if (!SyncFields.Any())
                {
                    Errors.Add(new Error("Update Student: There are no sync fields selected, system skips syncing student data", AnalyticCategories.UpdateStudent, AnalyticTypes.ProgrammingError));
                    return Fail();
                }

                var studentDetail = SearchStudent(student.SimsStudentId, student.SimsAdmissionNumber);

                if (studentDetail == null)
                {
                    var message = $"Update Student: System tried to match existing Student by id '{student.SimsStudentId}' and " +
                        "Admission Number '" + student.SimsAdmissionNumber + "' but still can not find that Student. The student could not be found or has been deleted in SIMS.";

                    // Only a student that already carries a SIMS id is queued in ResetStudents,
                    // because only then does it hold a link to a record that no longer matches.
                    if (student.SimsStudentId != null)
                    {
                        ResetStudents.Add(student);
                        message += " To fix this, please click on 'FIX APPLICATIONS NOT FOUND IN SIMS' button at the bottom and try to import the students again";
                    }
                    
                    Errors.Add(new Error(message, AnalyticCategories.UpdateStudent, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return Fail();
                }

                // Captured before any sync runs, so FixInvalidAttendanceMode can put the original
                // value back if the record later fails validation on this field.
                var attendanceModeBackup = studentDetail.Student.AttendanceMode;

                // A missing enrolment status is defaulted by a trimmed, case-insensitive match on
                // the description; if the lookup has no such entry, the status stays null.
                if (studentDetail.Student.DFESEnrolmentStatus == null)
                {
                    var dfesEnrolmentStatus = LookupCache.DFESEnrolmentStatuses.Cast<DFESEnrolmentStatus>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == "Single Registration".ToLowerTrim());

                    if (dfesEnrolmentStatus != null)
                    {
                        studentDetail.Student.DFESEnrolmentStatus = dfesEnrolmentStatus; //-- hard-coded to 'Single Registration'
                    }
                }

                SyncPersonInfo(student, studentDetail.Student);
                
                // Year group and year taught in change the student's placement, so they are
                // applied only when the invalid data has been confirmed.
                if (student.IsInvalidDataConfirmed)
                {
                    SyncYearGroup(student, studentDetail);
                    SyncYearTaughtIn(student, studentDetail);
                }

                // Each of these calls edits the loaded studentDetail in memory. Nothing reaches
                // the database until Save below, so a later step sees the changes made by earlier
                // ones.
                SyncPhoto(student, studentDetail.Student.PhotoAttribute);
                SyncUpn(student, studentDetail);
                SyncUln(student, studentDetail);
                SyncAddress(student, studentDetail);
                SyncPhone(student, studentDetail);
                SyncEmail(student, studentDetail);
                SyncDietaryNeed(student, studentDetail);
                SyncParamedicalSupport(student, studentDetail);
                SyncNhsNumber(student, studentDetail);
                SyncEthnicity(student, studentDetail);
                SyncMeals(student, studentDetail);
                SyncFirstLanguage(student, studentDetail);
                SyncHomeLanguage(student, studentDetail);
                SyncReligion(student, studentDetail);
                SyncCountryOfBirth(student, studentDetail);
                SyncNationality(student, studentDetail);
                SyncModeOfTravel(student, studentDetail);
                SyncDisability(student, studentDetail);
                SyncRoute(student, studentDetail);
                SyncMedicalCondition(student, studentDetail);
                SyncParentalConsent(student, studentDetail);
                SyncFreeMeals(student, studentDetail);
                SyncMealPatterns(student, studentDetail);
                SyncInCare(student, studentDetail);
                SyncMedicalNote(student, studentDetail);
                SyncSchoolHistory(student, studentDetail);
                SyncMedicalPractice(student, studentDetail);
                SyncMedicalAgency(student, studentDetail);
                SyncServiceChildrenEducation(student, studentDetail);
                SyncYoungCarer(student, studentDetail);
                SyncSenNeed(student, studentDetail.PersonID);
                SyncDocuments(student, studentDetail);
                SyncUdfs(student, studentDetail);

                SyncWelshFields(student, studentDetail);

                SyncNationalIdentity(student, studentDetail);
                SyncEmergencyConsent(student, studentDetail);
                SyncMailingPoint(student, studentDetail);
                SyncEnglishAdditionalLanguage(student, studentDetail);
                SyncTravellerStatus(student, studentDetail);
                SyncBoarderStatus(student, studentDetail);
                SyncHouseGroup(student, studentDetail);
                SyncMedicalEvent(student, studentDetail);
                SyncNationalityAndPassport(student, studentDetail);
                SyncProficiencyInEnglish(student, studentDetail);

                // Runs after every sync and before the validity check, so a repaired attendance
                // mode can let Valid() pass.
                studentDetail = FixInvalidAttendanceMode(studentDetail, student, attendanceModeBackup);

                // Records the highest existing ids before saving so that rows created by the save
                // can be told apart afterwards. For example, meal patterns with DateRangeID 4 and
                // 7 give 7, and an empty list gives 0.
                var studentMealPatternMaxId = studentDetail.Student.MealPatterns.Value.Cast<StudentMealPattern>().ToList();
                var mealPatternMaxId = studentMealPatternMaxId.Any() ? studentMealPatternMaxId.Max(x => x.DateRangeID) : 0;

                var studentMedicalEventMaxId = studentDetail.Student.MedicalEvents.Value.Cast<StudentMedicalEvent>().ToList();
                var medicalEventMaxId = studentMedicalEventMaxId.Any() ? studentMedicalEventMaxId.Max(x => x.PerMedicalEventId) : 0;

                var studentNationalityMaxId = studentDetail.Student.StudentNationalitys.Value.Cast<StudentNationality>().ToList();
                var nationalityAndPassportMaxId = studentNationalityMaxId.Any() ? studentNationalityMaxId.Max(x => x.NationalityID) : 0;

                // Failing validation stops the update before Save, and every SIMS validation
                // message is copied into the error list.
                if (!studentDetail.Student.Valid())
                {
                    Errors.Add(new Error("Update Student: Could not save student data due to following validations", AnalyticCategories.UpdateStudent, AnalyticTypes.ValidationError));
                    AddErrorMessages(studentDetail.Student.ValidationErrors);

                    return Fail();
                }

                // Any result other than SAVE_OK counts as failure; the detailed messages are
                // expected among those already collected.
                if (studentDetail.Save() != StudentEditResult.SAVE_OK)
                {
                    Errors.Add(new Error("Update Student: Could not save data to the database, please check above error messages for detailed information", AnalyticCategories.UpdateStudent, AnalyticTypes.ValidationError));
                    return Fail();
                }

                // Contacts are synced only after the student has been saved, using the saved
                // PersonID.
                SyncContact(student, studentDetail.Student.PersonID, studentDetail.Student.Contacts);

                // Re-reads the student so the rows added by the save carry their database ids,
                // which the id write-back calls below compare against the captured max ids.
                var studentDetail2 = SearchStudent(student.SimsStudentId, student.SimsAdmissionNumber);
                
                SyncSalutationAndAddressee(studentDetail2);

                // Writes the SIMS person id back to the source record identified by GalroLinId.
                UpdateSimsId(student.GalroLinId, studentDetail.Student.PersonID, UpdateSimsIdType.Student);
                UpdateAddressSimsId(student, studentDetail2);
                UpdateMealPatternId(student, studentDetail2, mealPatternMaxId);
                UpdateMedicalEventSimsId(student, studentDetail2, medicalEventMaxId);
                UpdateNationalityAndPassportSimsId(student, studentDetail2, nationalityAndPassportMaxId);

                // If no matching application has this person id, both SimsApplicationId and
                // ApplicationReferenceNumber become null.
                student.SimsApplicationId = simsApplications.FirstOrDefault(a => a.SimsPersonId == studentDetail.PersonID)?.SimsApplicationId;
                student.SimsStudentId = studentDetail.Student.PersonID;
                student.ApplicationReferenceNumber = simsApplications.FirstOrDefault(a => a.SimsPersonId == studentDetail.PersonID)?.ApplicationReferenceNumber;
                student.UniquePupilNumber = studentDetail.Student.UPN;
                student.SimsAdmissionNumber = studentDetail.Student.AdmissionNumber;

                Successes.Add($"Update Student: Import data for student '{student.LegalForename} {student.LegalSurname}' successfully");

                return Success();
            }
            catch (Exception ex)
            {
                // Catches exceptions from any step above, including the Sync calls, and records
                // the exception with the error before returning Fail.
                Errors.Add(new Error("Update Student: Exception occurs while updating student data", AnalyticCategories.UpdateStudent, AnalyticTypes.ProgrammingError, ex));
                return Fail();
            }
        }

        /// <summary>
        /// Skips a blank year group. Otherwise it matches the description, trimmed and
        /// case-insensitively, against the year groups from a new StudentBrowseProcess, and on a
        /// match assigns the group and calls SetYearGroup on the edit object. A miss only adds a
        /// warning.
        /// </summary>
        private void SyncYearGroup(Student student, EditStudentInformation studentDetail)
        {
            if (student.AssignedYearGroup.IsNullOrWhiteSpace())
            {
                return;
            }

            var yearGroup = new StudentBrowseProcess().YearGroups.OfType<YearGroup>().FirstOrDefault(g => g.Description.ToLowerTrim() == student.AssignedYearGroup.ToLowerTrim());

            if (yearGroup == null)
            {
                Warnings.Add(new SyncMessage($"Student Year Group: '{student.AssignedYearGroup}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.IntakeGroup, AnalyticTypes.LookupError));
                return;
            }

            studentDetail.Student.YearGroup = yearGroup;
            studentDetail.SetYearGroup();
        }

        /// <summary>
        /// Works the same way as SyncYearGroup, using GroupCache.NationalCurriculumYears and
        /// SetNCYearGroup. A blank value is skipped and an unmatched description becomes a warning.
        /// </summary>
        private void SyncYearTaughtIn(Student student, EditStudentInformation studentDetail)
        {
            if (student.AssignedYearTaughtIn.IsNullOrWhiteSpace())
            {
                return;
            }

            var nationalCurriculumYear = GroupCache.NationalCurriculumYears.Cast<NationalCurriculumYear>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.AssignedYearTaughtIn.ToLowerTrim());

            if (nationalCurriculumYear == null)
            {
                Warnings.Add(new SyncMessage($"Student Year Taught In: '{student.AssignedYearTaughtIn}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.YearTaughtIn, AnalyticTypes.LookupError));
                return;
            }

            studentDetail.Student.NationalCurriculumYear = nationalCurriculumYear;
            studentDetail.SetNCYearGroup();
        }

        /// <summary>
        /// Returns the same object on every path. The record is changed only when it is invalid and
        /// one of its messages is the attendance mode error, in which case the backup is restored
        /// or the "X" item is used. Exceptions are written to Debugs, so Update's own validity
        /// check then decides the result.
        /// </summary>
        private EditStudentInformation FixInvalidAttendanceMode(EditStudentInformation studentDetail, Student student, AttendanceMode attendanceModeBackup)
        {
            if (studentDetail.Student.Valid())
            {
                return studentDetail;
            }

            try
            {
                // Reduces the validation errors to distinct messages, then trims and lowercases
                // them. For example, "AttendanceMode is not a valid item." reported twice becomes
                // one entry "attendancemode is not a valid item.", which the check below matches.
                var messages = studentDetail.Student.ValidationErrors.Cast<ValidationError>().GroupBy(x => x.Message).Select(x => x.FirstOrDefault()?.Message).Select(x => x.ToLowerTrim()).ToList();

                if (!messages.Contains("attendanceMode is not a valid item.".ToLowerTrim()))
                {
                    return studentDetail;
                }

                Debugs.Add($"Student '{student.FullName}' validations contain 'attendanceMode is not a valid item.' error message, System will try to fix for this issue");

                // A null backup means the record had no attendance mode before syncing, so the "X"
                // item from GroupCache.AttendanceModes is used instead.
                if (attendanceModeBackup == null)
                {
                    studentDetail.Student.AttendanceMode = GroupCache.AttendanceModes.Item("X");
                }
                else
                {
                    studentDetail.Student.AttendanceMode = attendanceModeBackup;
                }

                studentDetail.SetAttModeGroup();

                return studentDetail;
            }
            catch (Exception ex)
            {
                Debugs.Add($"FixInvalidAttendanceMode: Exception occurs while trying to fix invalid AttendanceMode with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }

            return studentDetail;
        }

        /// <summary>
        /// Runs only when the proficiency field is selected and the student has entries. Each entry
        /// needs a date between SMALL_DATETIME_MIN_DATE and today inclusive, a non-blank level, a
        /// date not earlier than a known DOB, and a level found in the lookup. Any failed check
        /// adds a warning and skips only that entry.
        /// </summary>
        private void SyncProficiencyInEnglish(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.StudentProficiencyInEnglish) || student.ProficiencyInEnglish == null || !student.ProficiencyInEnglish.Any())
            {
                return;
            }

            var englishProficiencies = StudentCache.ProficiencyEnglishCollection.Cast<EnglishProficiency>().ToList(); //--- Proficiency In English Level (lookup values)

            var currentStudentProficiencyInEnglish = studentDetail.Student.CulturalDetails.ProficiencyInEnglishDetailsCollection.Value.Cast<StudentProficiencyInEnglish>().ToList();

            // The list returned by RemoveEmptyAndDuplicateInList replaces the student's list
            // before it is iterated.
            student.ProficiencyInEnglish = student.ProficiencyInEnglish.RemoveEmptyAndDuplicateInList();

            foreach (var proficiencyInEnglishItem in student.ProficiencyInEnglish)
            {
                if (proficiencyInEnglishItem == null)
                {
                    continue;
                }

                if (proficiencyInEnglishItem.Date == null)
                {
                    Warnings.Add(new SyncMessage("Application Proficiency in English: Date of Assessment is required", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                if (proficiencyInEnglishItem.Date.Value < Constants.SMALL_DATETIME_MIN_DATE)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of Assessment '{proficiencyInEnglishItem.Date.Value:d}' must be on or after '{Constants.SMALL_DATETIME_MIN_DATE:d}'", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                if (proficiencyInEnglishItem.Date.Value > DateTime.Today)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of Assessment '{proficiencyInEnglishItem.Date.Value:d}' must be on or before '{DateTime.Today:d}' (TODAY date)", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                if (proficiencyInEnglishItem.Level.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage("Application Proficiency in English: Level is required", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                    continue;
                }

                var dob = studentDetail.Student.DateOfBirth;

                // A DOB equal to DateTime.MinValue or to SMALL_DATETIME_MIN_DATE is treated as
                // unknown, so the DOB check is skipped. For example, a DOB of 1 March 2015 with an
                // assessment on 28 February 2015 adds a warning.
                if (dob != DateTime.MinValue && dob != Constants.SMALL_DATETIME_MIN_DATE)
                {
                    if (proficiencyInEnglishItem.Date.Value < dob)
                    {
                        Warnings.Add(new SyncMessage($"Application Proficiency in English: Date of assessment '{proficiencyInEnglishItem.Date.Value:d}' should not be on or before DOB '{dob:d}'", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.ValidationError));
                        continue;
                    }
                }

                var englishProficiency = englishProficiencies.FirstOrDefault(x => x.Description.ToLowerTrim() == proficiencyInEnglishItem.Level.ToLowerTrim());

                if (englishProficiency == null)
                {
                    Warnings.Add(new SyncMessage($"Application Proficiency in English: Level '{proficiencyInEnglishItem.Level}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ProficiencyInEnglish, AnalyticTypes.LookupError));
                    continue;
                }

                // An existing row is matched by proficiency code. The null-conditional keeps a row
                // without an attribute from throwing; such a row simply never matches.
                var studentProficiencyInEnglish = currentStudentProficiencyInEnglish.FirstOrDefault(x => x.ProficiencyAttribute.Value?.Code == englishProficiency.Code);

                // When a row with the same code already exists, no new row is added; otherwise a
                // row with the assessment date and level is appended.
                if (studentProficiencyInEnglish != null)
                {
                    studentProficiencyInEnglish.ProficiencyAttribute.Value = englishProficiency;
                }
                else
                {
                    studentDetail.Student.CulturalDetails.ProficiencyInEnglishDetailsCollection.Add(new StudentProficiencyInEnglish() { DateOfAssessment = proficiencyInEnglishItem.Date.Value, ProficiencyAttribute = { Value = englishProficiency } });
                }
            }
        }

        /// <summary>
        /// Maps each source nationality and passport item to a SIMS nationality row created by the
        /// save, meaning a row whose NationalityID is greater than maxId, and writes that id back
        /// as a Visa id. Items with a blank issuing nation are skipped. Exceptions only go to
        /// Debugs, so this step cannot fail the update.
        /// </summary>
        private void UpdateNationalityAndPassportSimsId(Student student, EditStudentInformation studentDetail, int maxId = 0)
        {
            try
            {
                if (SyncFields.All(x => x.Code != Field.StudentNationalityCountryOfIssue) || student.NationalityAndPassports == null || !student.NationalityAndPassports.Any())
                {
                    return;
                }

                var currentStudentNationality = studentDetail.Student.StudentNationalitys.Value.Cast<StudentNationality>().ToList();

                foreach (var item in student.NationalityAndPassports)
                {
                    if (item.IssuingNation.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    // Candidates are tried from the highest id down. Text fields match when either
                    // side is null or they are equal after trimming and lowercasing, and dates
                    // compare only their date part when the source has one. For example, with
                    // maxId 7 and rows 5, 8 and 9 for the same nation, row 9 is checked first and
                    // row 5 is never considered.
                    var simsStudentNationality = currentStudentNationality.OrderByDescending(x => x.NationalityID).FirstOrDefault(x => x.NationalityID > maxId && x.Nationality.NationDesc.ToLowerTrim() == item.IssuingNation.ToLowerTrim() 
                        && (item.VisaNumber == null || x.VisaNumber == null || x.VisaNumber.ToLowerTrim() == item.VisaNumber.ToLowerTrim()) 
                        && (item.NameOnPassport == null || x.NameOnPassport == null || x.NameOnPassport.ToLowerTrim() == item.NameOnPassport.ToLowerTrim()) 
                        && (item.PassportNumber == null || x.PassportNumber == null || x.PassportNumber.ToLowerTrim() == item.PassportNumber.ToLowerTrim())
                        && (item.PassportIssueDate == null || x.IssueDate.Date == item.PassportIssueDate.Value.Date)
                        && (item.PassportExpiryDate == null || x.ExpiryDate.Date == item.PassportExpiryDate.Value.Date)
                        && (item.VisaExpiryDate == null || x.VisaExpiryDate.Date == item.VisaExpiryDate.Value.Date));

                    if (simsStudentNationality != null)
                    {
                        UpdateSimsId(item.GalroLinId, simsStudentNationality.NationalityID, UpdateSimsIdType.Visa);
                    }
                }
            }
            catch (Exception ex)
            {
                Debugs.Add($"Update Nationality and Passport Id: Exception occurs while trying to sync back Nationality and Passport id to Admissions+ with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }
    }
}
