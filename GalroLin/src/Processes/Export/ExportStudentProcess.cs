/*
 * Builds app-side Student records from SIMS student data for export and data sync, as a partial
 * class over BaseExportProcess. GetStudentsWithParentDetails works through the students given to
 * the constructor. It copies basic identity fields from each ExportableStudent, loads the full
 * SIMS record for that person and adds parent contacts, reporting progress through LoadingHelpers.
 * GenerateStudentData loads one person and runs a fixed sequence of private Get* mappers. Each
 * mapper returns at once unless the inherited SyncFields list holds its field code. Both entry
 * points overwrite SyncFields, HomeAddressId and _studentInformation, and log and record failures
 * rather than throwing them.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Humanizer;
using SIMS.Entities;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Constants = GalroLin.Helpers.Constants;
using Person = SIMS.Entities.Person;
using SimsStudent = SIMS.Entities.Student;
using Student = GalroLin.Models.App.Student;
using MedicalEvent = GalroLin.Models.App.MedicalEvent;
using MedicalCondition = GalroLin.Models.App.MedicalCondition;
using Document = SIMS.Entities.Document;

namespace GalroLin.Processes.Export
{
    public partial class ExportStudentProcess : BaseExportProcess
    {
        /// <summary>
        /// Set only by the list constructor. GetStudentsWithParentDetails iterates it in order and
        /// uses its Count for the progress fraction and the "n/total" label.
        /// </summary>
        private readonly List<ExportableStudent> _selectedStudents;
        /// <summary>
        /// Holds the SIMS editor object loaded for the most recent person. It is replaced for every
        /// student in the bulk loop and on every GenerateStudentData call. It is also passed whole
        /// to GetMedicalConditions, which needs its document loading method.
        /// </summary>
        private EditStudentInformation _studentInformation;

        /// <summary>
        /// Leaves _selectedStudents unset. GenerateStudentData takes everything it needs through
        /// its parameters and never reads that list.
        /// </summary>
        public ExportStudentProcess()
        {
        }
        public ExportStudentProcess(List<ExportableStudent> selectedStudents)
        {
            _selectedStudents = selectedStudents;
        }

        /// <summary>
        /// Returns whatever the last load left behind. It is null before any load. After a bulk run
        /// it may hold a person whose Student came back null, because the loop skips such students
        /// without clearing the field.
        /// </summary>
        public EditStudentInformation GetStudentInformation()
        {
            return _studentInformation;
        }

        /// <summary>
        /// Generates Data Sync list of students providing the basic data requirement only
        /// Student's home address and parent contacts are loaded for data sync
        /// </summary>
        /// <param name="selectedSyncFields">SyncFields selected in DataSync configuration</param>
        /// <returns>List of data sync's students</returns>
        public ObservableCollection<Student> GetStudentsWithParentDetails(List<SyncField> selectedSyncFields)
        {
            var students = new ObservableCollection<Student>();
            // Stored on the inherited SyncFields so that GetParents, called below, sees the same
            // selection that the caller configured.
            SyncFields = selectedSyncFields;
            // One-based position in _selectedStudents. It drives the progress bar and becomes each
            // Student.Number, so skipped students leave gaps in the numbering: with three selected
            // and the second missing from SIMS, the result holds numbers 1 and 3.
            var numberOfGeneratedStudents = 1;
            try
            {
                // Called once before the loop with zero items done, the total count and a 700
                // millisecond span built through Humanizer, before any student has been loaded.
                LoadingHelpers.UpdateEstimatedTime(numberOfGeneratedStudents - 1, _selectedStudents.Count, NumberToTimeSpanExtensions.Milliseconds(700));
                foreach (var selectedStudent in _selectedStudents)
                {
                    // Basic identity fields are copied from the ExportableStudent itself rather
                    // than from SIMS detail, so they are filled even though no sync field checks
                    // are made for them here.
                    var student = new Student()
                    {
                        Number = numberOfGeneratedStudents,
                        SimsStudentId = selectedStudent.PersonID,
                        LegalForename = selectedStudent.Forename,
                        MiddleName = selectedStudent.MiddleName,
                        LegalSurname = selectedStudent.LegalSurname,
                        Gender = selectedStudent.Gender?.Description,
                        Birthday = selectedStudent.DateOfBirth,
                        RegistrationGroup = selectedStudent.RegGroup,
                    };
                    try
                    {
                        // IMPORTANT: Cannot use "ExportableStudent.GetDetailedApplication()" because this API
                        // only works for older Admissions+ students because newer students coming from "Web" are sometimes
                        // not attached with SIMS Applications. Data sync should use "PersonID" instead of "ExportableStudent" SIMS Application.
                        LoadingHelpers.ShowLoading($"Loading contacts data of student: {student.FullName}", numberOfGeneratedStudents * 1.0f / _selectedStudents.Count, $"{numberOfGeneratedStudents}/{_selectedStudents.Count}", null);
                        // Called after ShowLoading with the current position. For the second of
                        // four students the bar shows 0.5 and "2/4".
                        LoadingHelpers.UpdateEstimatedTime(numberOfGeneratedStudents, _selectedStudents.Count);
                        // A fresh editor per student keeps one person's loaded data from leaking
                        // into the next.
                        _studentInformation = new EditStudentInformation();
                        // Loads the person as of the current moment. Exceptions from this load
                        // fall through to the per-student catch below, so one failing person does
                        // not stop the rest.
                        _studentInformation.Load(new Person(selectedStudent.PersonID), DateTime.Now);
                        if (_studentInformation.Student == null)
                        {
                            Log.Debug($"Export Student: Cannot get Student detail '{selectedStudent.PersonID}' from SIMS");
                            // Skips this student without adding it. The finally block still runs
                            // on continue, so the position counter moves on.
                            continue;
                        }
                        // Takes the first address whose type code is "H". An address with no type
                        // is simply not matched, because of the null-conditional.
                        var homeAddress = _studentInformation.Student.StudAddresses.Cast<PersonAddress>().FirstOrDefault(x => x.AddressType?.Code == "H");
                        // Assigned on every iteration, null included, so a student without a home
                        // address never inherits the previous student's id.
                        HomeAddressId = homeAddress?.ID;
                        // The criteria flag lets parents load even when SyncFields is empty. With
                        // a non-empty selection that lacks the Parent field, GetParents still
                        // returns without loading.
                        GetParents(student, _studentInformation.Student, isFetchingDataForCriteria: true);
                        students.Add(student);
                    }
                    catch (Exception ex)
                    {
                        // Per-student failure: logged, the student is left out of the result, and
                        // the loop continues with the next one.
                        Log.Debug($"Export Student: Student id '{selectedStudent.ID}' not found, this Student does not exist or has been deleted in SIMS", ex);
                    }
                    finally
                    {
                        // Runs on success, on continue and on exception alike, so the counter
                        // always equals the next one-based position.
                        numberOfGeneratedStudents++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer failure path returns whatever students were collected before the error
                // instead of propagating it.
                Log.Debug($"Export Student: An unexpected exception occurred while trying to export student to Admissions+", ex);
                return students;
            }

            return students;
        }


        /// <summary>
        /// Generates Admissions+ Student based on current student
        /// data in SIMS. This function aims to get all the data needed for Admissions+ Student
        /// as much as possible.
        /// However, we are using this API only for bulk exporting old students (Currnet Application - Other Admission)
        /// This will retain currently flawed designs, in the sense that this function is not
        /// convenient to pull data for one specific data sync point
        /// </summary>
        /// <param name="studentSummary">SIMS Student Summary</param>
        /// <param name="syncFields">Selected SyncFields from data sync configuration</param>
        /// <param name="simsApplications">List of SIMS Applications of the school the student is enrolled in</param>
        /// <param name="criteriaStudents">List of criteria students</param>
        /// <returns></returns>
        public Student GenerateStudentData(StudentSummary studentSummary,
                                           List<SyncField> syncFields,
                                           ObservableCollection<SIMS.Entities.Admissions.Application> simsApplications,
                                           List<Student> criteriaStudents = null)
        {
            // ExportType and the SIMS person id are set first, so even an early return below
            // yields an identifiable record carrying its errors.
            var student = new Student()
            {
                ExportType = "student",
                SimsStudentId = studentSummary.PersonID,
            };
            // SyncResult must exist before any of the error paths below add to its Errors list.
            student.SyncResult = student.InitSyncResult();
            // Null inputs become empty lists, so every mapper can call Any or All on SyncFields
            // and CriteriaStudents without null checks.
            SyncFields = syncFields ?? new List<SyncField>();
            CriteriaStudents = criteriaStudents ?? new List<Student>();
            ExportType = Enums.ExportType.Student;

            try
            {
                // With no fields selected nothing would be mapped, so the student is returned at
                // once with an explanatory error instead of loading SIMS data.
                if (!SyncFields.Any())
                {
                    var message = "Export Student: There are no sync fields selected, system skips exporting application data";
                    Log.Debug(message);
                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                _studentInformation = new EditStudentInformation();
                // Load failures get their own catch so they are reported as a missing or deleted
                // person, separate from the generic error for mapping failures.
                try
                {
                    // NOTE: This API can be scary on cases where data load can break in here - like "Student_MedicalConditions_Load"
                    // and we cannot decouple this API to decouple student load by data sync fields.
                    _studentInformation.Load(new Person(studentSummary.PersonID), DateTime.Now);
                }
                catch (Exception ex)
                {
                    var message = $"Export Student: Person id '{studentSummary.PersonID}' not found, this student does not exist or has been deleted in SIMS";
                    Log.Debug(message, ex);
                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                // A load that succeeds but yields no Student is reported as a separate error from
                // one that throws.
                if (_studentInformation.Student == null)
                {
                    var message = $"Export Student: Cannot get Student detail '{studentSummary.PersonID}' from SIMS";
                    Log.Debug(message);
                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                var studentDetail = _studentInformation.Student;
                // Same home address rule as the bulk path. HomeAddressId is set before any mapper
                // runs.
                var homeAddress = studentDetail.StudAddresses.Cast<PersonAddress>().FirstOrDefault(x => x.AddressType?.Code == "H");
                HomeAddressId = homeAddress?.ID;
                // Links the SIMS application whose applicant has this person id. It is null when
                // no application in the supplied list belongs to the student.
                student.SimsApplicationId = simsApplications.FirstOrDefault(a => a.Applicant.PersonID == studentDetail.PersonID)?.ID;
                student.SimsStudentId = studentDetail.PersonID;

                // Get all data from fields
                GetLegalSurname(student, studentDetail);
                // Each mapper checks its own sync field and writes only its own properties. If any
                // mapper throws, the remaining ones are skipped, and the outer catch returns the
                // partly filled student with a generic error.
                GetLegalForename(student, studentDetail);
                GetPreferredForename(student, studentDetail);
                GetPreferredSurname(student, studentDetail);
                GetMiddleName(student, studentDetail);
                // GetSimsAdmissionNumber has no sync field check, so the admission number is
                // always copied whenever the mappers run.
                GetSimsAdmissionNumber(student, studentDetail);
                GetUniqueLearnerNumber(student, studentDetail);
                GetUniquePupilNumber(student, studentDetail);
                GetBirthday(student, studentDetail);
                GetGender(student, studentDetail);
                GetReligion(student, studentDetail);
                GetModeOfTravel(student, studentDetail);
                GetHomeLanguage(student, studentDetail);
                GetFirstLanguage(student, studentDetail);
                GetCountryOfBirth(student, studentDetail);
                GetEthnicity(student, studentDetail);
                GetMeals(student, studentDetail);
                GetParentalConsents(student, studentDetail);
                GetServiceChildrenEducation(student, studentDetail);
                GetDisabilities(student, studentDetail);
                GetRoute(student, studentDetail);
                GetDietaryNeeds(student, studentDetail);
                GetParamedicalSupport(student, studentDetail);
                // Receives the editor object rather than the Student, because condition documents
                // are loaded through it.
                GetMedicalConditions(student, _studentInformation);
                GetMedicalNotes(student, studentDetail);
                GetNhsNumber(student, studentDetail);
                GetAddress(student, studentDetail);
                GetEmails(student, studentDetail);
                GetTelephone(student, studentDetail);
                GetNationality(student, studentDetail);
                // GetAgency and GetMedicalAgency are both gated on the Agency field code and run
                // in this order.
                GetAgency(student, studentDetail);
                GetMedicalAgency(student, studentDetail);
                GetLocalAuthority(student, studentDetail);
                GetSen(student, studentDetail);
                // GetSchoolHistory and GetCurrentSchool both use the SchoolHistory field code:
                // previous schools go to SchoolHistories, and the one marked current goes to
                // CurrentSchool.
                GetSchoolHistory(student, studentDetail);
                GetCurrentSchool(student, studentDetail);
                GetYoungCarer(student, studentDetail);
                GetFreeMeal(student, studentDetail);
                GetMealPattern(student, studentDetail);
                GetParents(student, studentDetail);
                GetPhoto(student, studentDetail);
                GetUdfs(student, studentDetail);
                // One WelshFields selection switches on all six Welsh language properties at once.
                GetWelshFields(student, studentDetail);
                GetNationalIdentity(student, studentDetail);
                GetEmergencyConsent(student, studentDetail);
                GetMailingPoint(student, studentDetail);
                GetEnglishAdditionalLanguage(student, studentDetail);
                GetTravellerStatus(student, studentDetail);
                GetBoarderStatus(student, studentDetail);
                GetHouseGroup(student, studentDetail);
                GetMedicalEvent(student, studentDetail);
                GetProficiencyInEnglish(student, studentDetail);
                GetNationalityAndPassport(student, studentDetail);
                GetFamilyLinks(student, studentDetail);
            }
            catch (Exception ex)
            {
                // Catches mapping failures after a successful load. Properties already filled are
                // kept on the returned student.
                var message = "Export Student: An unexpected exception occurred while trying to generate student from SIMS";
                Log.Debug(message, ex);
                student.SyncResult.Errors.Add(new Error(message));
                return student;
            }

            return student;
        }

        private void GetNationalityAndPassport(Student student, SimsStudent studentDetail)
        {
            // Maps every nationality record, unlike GetNationality, which keeps only the first
            // description.
            if (!SyncFields.Any(x => x.Code == Field.NationalityAndPassport)) return;
            var studentNationalities = studentDetail.StudentNationalitys.Value.Cast<StudentNationality>().ToList();
            var nationalityAndPassports = new List<NationalityAndPassport>();
            foreach (var nationality in studentNationalities)
            {
                var nationalityAndPassport = new NationalityAndPassport()
                {
                    SimsId = nationality.NationalityID,
                    IssuingNation = nationality.Nationality?.NationDesc,
                    NameOnPassport = nationality.NameOnPassport,
                    VisaNumber = nationality.VisaNumber,
                    PassportNumber = nationality.PassportNumber,
                };

                // Dates are kept only when strictly between the two SMALL_DATETIME constants and
                // not DateTime.MinValue. Any other value leaves the passport or visa date property
                // unset. The same rule applies to the expiry and visa expiry dates below.
                if (nationality.IssueDate != DateTime.MinValue &&
                    nationality.IssueDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    nationality.IssueDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.PassportIssueDate = nationality.IssueDate;
                }

                if (nationality.ExpiryDate != DateTime.MinValue &&
                    nationality.ExpiryDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    nationality.ExpiryDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.PassportExpiryDate = nationality.ExpiryDate;
                }

                if (nationality.VisaExpiryDate != DateTime.MinValue &&
                    nationality.VisaExpiryDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    nationality.VisaExpiryDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.VisaExpiryDate = nationality.VisaExpiryDate;
                }
                nationalityAndPassports.Add(nationalityAndPassport);
            }
            student.NationalityAndPassports = nationalityAndPassports;
        }

        private void GetProficiencyInEnglish(Student student, SimsStudent studentDetail)
        {
            // Produces one entry per assessment, keeping the assessment date and the level
            // description, which is null when no attribute value is set.
            if (!SyncFields.Any(x => x.Code == Field.ProficiencyInEnglish)) return;
            var studentProficiencyInEnglishes = studentDetail.CulturalDetails.ProficiencyInEnglishDetailsCollection.Value.Cast<StudentProficiencyInEnglish>().ToList();
            var proficiencyInEnglishes = new List<ProficiencyInEnglish>();
            foreach (var proficiencyInEnglish in studentProficiencyInEnglishes)
            {
                var newProficiencyInEnglish = new ProficiencyInEnglish()
                {
                    Date = proficiencyInEnglish.DateOfAssessment,
                    Level = proficiencyInEnglish.ProficiencyAttribute?.Value?.Description,
                };
                proficiencyInEnglishes.Add(newProficiencyInEnglish);
            }
            student.ProficiencyInEnglish = proficiencyInEnglishes;
        }

        private void GetMedicalEvent(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MedicalEvent)) return;
            // Every medical event is mapped. Start and follow-up dates pass the same strict range
            // check as passport dates, and the SIMS event id is carried for matching.
            var studentMedicalEvents = studentDetail.MedicalEvents.Value.Cast<StudentMedicalEvent>().ToList();
            var medicalEvents = new List<MedicalEvent>();
            foreach (var studentMedicalEvent in studentMedicalEvents)
            {
                var medicalEvent = new MedicalEvent()
                {
                    Description = studentMedicalEvent.EventDescription?.Description,
                    Type = studentMedicalEvent.EventTypeDescription?.Description,
                    SimsMedicalEventId = studentMedicalEvent.PerMedicalEventId
                };

                // An event date outside the range is dropped, but the event itself is still added.
                if (studentMedicalEvent.EventDate != DateTime.MinValue &&
                    studentMedicalEvent.EventDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    studentMedicalEvent.EventDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    medicalEvent.StartDate = studentMedicalEvent.EventDate;
                }

                if (studentMedicalEvent.EventFollowUp != DateTime.MinValue &&
                    studentMedicalEvent.EventFollowUp > Constants.SMALL_DATETIME_MIN_DATE &&
                    studentMedicalEvent.EventFollowUp < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    medicalEvent.FollowUpDate = studentMedicalEvent.EventFollowUp;
                }
                medicalEvents.Add(medicalEvent);
            }
            student.MedicalEvents = medicalEvents;
        }

        private void GetHouseGroup(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.HouseGroup)) return;
            // Null when the student has no house, because of the null-conditional.
            student.HouseGroup = studentDetail.House?.Description;
        }

        private void GetEnglishAdditionalLanguage(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.EnglishAdditionalLanguage)) return;
            student.EnglishAdditionalLanguage = studentDetail.DFESEalAttribute?.Value?.Description;
        }

        private void GetMailingPoint(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MailingPoint)) return;
            // Copied straight from the attribute value, with no null-conditional on the attribute.
            student.MailingPoint = studentDetail.MailingPointAttribute.Value;
        }

        private void GetEmergencyConsent(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.EmergencyConsent)) return;
            student.EmergencyConsent = studentDetail.EmergencyConsentAttribute.Value;
        }

        private void GetNationalIdentity(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.NationalIdentity)) return;
            // Both CulturalDetails and NationalIdentity may be null. Either one yields a null
            // NationalIdentity.
            student.NationalIdentity = studentDetail.CulturalDetails?.NationalIdentity?.Description;

        }

        private void GetWelshFields(Student student, SimsStudent studentDetail)
        {
            // Only this method checks the sync field. The six helpers below it write
            // unconditionally and are called only from here.
            if (!SyncFields.Any(x => x.Code == Field.WelshFields)) return;
            GetSpeakWelshAtHome(studentDetail, student);
            GetSpeakWelshWithParents(studentDetail, student);
            GetSpeakWelshWithSiblings(studentDetail, student);
            GetTaughtWelshAtSchool(studentDetail, student);
            GetWelshDataSource(studentDetail, student);
            GetSpeakWelsh(studentDetail, student);
        }

        /// <summary>
        /// Each Welsh helper takes its value from CulturalDetails and returns null when the details
        /// or the chosen item are missing.
        /// </summary>
        private void GetSpeakWelsh(SimsStudent studentDetail, Student student)
        {
            student.SpeakWelsh = studentDetail.CulturalDetails?.SpeakWelsh?.Description;
        }

        private void GetWelshDataSource(SimsStudent studentDetail, Student student)
        {
            student.WelshDataSource = studentDetail.CulturalDetails?.WalesWelshDataSource?.Description;
        }

        private void GetTaughtWelshAtSchool(SimsStudent studentDetail, Student student)
        {
            student.TaughtWelshAtSchool = studentDetail.CulturalDetails?.WalesTaughtWelsh?.Description;
        }

        private void GetSpeakWelshWithSiblings(SimsStudent studentDetail, Student student)
        {
            student.SpeakWelshWithSiblings = studentDetail.CulturalDetails?.WalesSiblingsWelsh?.Description;
        }

        private void GetSpeakWelshWithParents(SimsStudent studentDetail, Student student)
        {
            student.SpeakWelshWithParents = studentDetail.CulturalDetails?.WalesParentsWelsh?.Description;
        }

        private void GetSpeakWelshAtHome(SimsStudent studentDetail, Student student)
        {
            student.SpeakWelshAtHome = studentDetail.CulturalDetails?.WalesHomeWelsh?.Description;
        }

        private void GetUdfs(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Udfs)) return;
            // Creates the list only when IsEmpty reports it empty. Otherwise the SIMS values are
            // appended to what is already there.
            if (student.Udfs.IsEmpty())
            {
                student.Udfs = new List<SimsUdf>();
            }
            //Sort order UDF in ascending order (SIMS prioritizes newer UDF first, order do not matter)
            var udfValues = studentDetail.UDFValues.Cast<UDFValue>().OrderBy(u => u.FieldID).ToList();
            foreach (var udfValue in udfValues)
            {
                student.Udfs.Add(new SimsUdf()
                {
                    SimsUdfId = udfValue.FieldID.ToString(),
                    Value = GetUdfValue(udfValue)
                });
            }
        }

        private void GetPhoto(Student student, SimsStudent studentDetail)
        {
            // Returns early when the field is not selected or SIMS holds no photo, leaving Photo
            // untouched.
            if (SyncFields.All(x => x.Code != Field.Photo) || studentDetail.Photo == null) return;
            try
            {
                // A photo that cannot be cast to Bitmap is recorded as a warning on SyncResult.
                // Other fields are still mapped, because the exception is caught here.
                student.Photo = (Bitmap)studentDetail.Photo;
            }
            catch (Exception ex)
            {
                student.SyncResult.Errors.Add(new Error("Student Photo: Cannot get student photo", Enums.AnalyticCategories.None, Enums.AnalyticTypes.None, ex));
                Log.Debug($"Student Photo: Cannot get student photo", SharedEnums.LogLevel.Warning, ex);
            }
        }

        private void GetNhsNumber(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.NhsNumber)) return;
            student.NhsNumber = studentDetail.NHSNumber;
        }

        private void GetMedicalNotes(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MedicalNotes)) return;
            // Keeps only the summary of the document with the highest ID: with documents 4 and 9,
            // the summary of 9 is used. It is null when there are no documents.
            student.MedicalNotes = studentDetail.MedicalNotes?.Documents?.Cast<Document>()
                .OrderByDescending(x => x.ID)
                .Select(x => x.Summary)
                .FirstOrDefault();
        }

        private void GetMedicalConditions(Student student, EditStudentBase studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MedicalConditions)) return;
            // Null at any level along the chain yields an empty MedicalConditions list rather than
            // null.
            var medicalConditions = studentDetail.Student?.MedicalConditions?.Value?.Cast<StudentMedicalCondition>().ToList();
            var newMedicalConditions = new List<MedicalCondition>();
            if (medicalConditions != null)
            {
                foreach (var medicalCondition in medicalConditions)
                {
                    var newMedicalCondition = new MedicalCondition
                    {
                        Name = medicalCondition.ConditionDescription?.Description
                    };
                    // Documents for a condition are loaded on demand through the editor before
                    // being read. Only the first document's summary becomes the note.
                    studentDetail.LoadMedicalConditionDocuments(medicalCondition);
                    var firstDocument = medicalCondition.Documents.Cast<Document>().FirstOrDefault();
                    if (firstDocument != null)
                    {
                        newMedicalCondition.Note = firstDocument.Summary;
                    }
                    newMedicalConditions.Add(newMedicalCondition);
                }
            }
            student.MedicalConditions = newMedicalConditions;
        }

        private void GetDietaryNeeds(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.DietaryNeeds)) return;
            // Null when the attribute or its value is missing, otherwise one description per
            // dietary need.
            student.SpecificDietaryNeeds =
                studentDetail.DietaryNeedsAttribute?.Value?.Cast<DietaryNeed>().Select(d => d.Description).ToList();
        }

        private void GetParamedicalSupport(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.ParamedicalSupport)) return;
            // Null when the medical details or supports are missing, otherwise one description per
            // support.
            student.ParamedicalSupports =
                studentDetail.MedicalDetails?.ParamedicalSupports?.Cast<ParamedicalSupport>().Select(x => x.Description)
                    .ToList();
        }

        private void GetBoarderStatus(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.BoarderStatus)) return;
            student.BoarderStatus = studentDetail.Boarder?.Description;
        }

        private void GetTravellerStatus(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.TravellerStatus)) return;
            // The status and its source are read from separate attributes, and each is null when
            // its value is unset.
            student.TravellerStatus = studentDetail.TravellerStatusAttribute.Value?.Description;
            student.TravellerStatusSource = studentDetail.TravellerStatusSourceAttribute.Value?.Description;
        }

        private void GetRoute(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Route)) return;
            student.Route = studentDetail.AdditionalInformation?.Route?.Description;
        }

        private void GetDisabilities(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Disabilities)) return;
            // A missing collection gives an empty Disabilities list rather than null.
            var studentDisabilities =
                studentDetail.AdditionalInformation?.StudentDisabilities?.Cast<StudentDisability>().ToList();
            var disabilities = new List<Disability>();
            if (studentDisabilities != null)
            {
                foreach (var studentDisability in studentDisabilities)
                {
                    var disability = new Disability
                    {
                        Name = studentDisability.StudentDisabilityType?.Description,
                        Note = studentDisability.Comment,
                    };
                    disabilities.Add(disability);
                }
            }
            student.Disabilities = disabilities;
        }

        private void GetServiceChildrenEducation(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.ServiceChildrenEducation)) return;
            student.ServiceChildrenEducation = studentDetail.ServiceChildrenEducationAttribute?.Value?.Description;
        }

        private void GetParentalConsents(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.ParentalConsents)) return;
            // Null when SIMS has no consents collection, otherwise the description of each
            // consent.
            student.ParentalConsents = studentDetail.ParentalConsents?.Cast<ParentalConsent>().Select(x => x.Description).ToList();
        }

        private void GetEthnicity(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Ethnicity)) return;
            // Ethnicity and its data source come from separate attributes and are set together.
            student.Ethnicity = studentDetail.EthnicityAttribute?.Value?.Description;
            student.EthnicitySource = studentDetail.EthnicDatasourceAttribute?.Value?.Description;
        }

        private void GetMeals(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Meals)) return;
            // Only the first meal is exported. Without one, Meals keeps its existing value instead
            // of being cleared.
            var meal = studentDetail.MealsAttribute?.Value?.Cast<Meal>().FirstOrDefault();
            if (meal == null) return;
            student.Meals = meal.Description;
        }

        private void GetCountryOfBirth(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.CountryOfBirth)) return;
            // Taken from the country-of-birth name attribute, so it is a name rather than a
            // looked-up description.
            student.CountryOfBirth = studentDetail.CulturalDetails?.CountryOfBirthNameAttribute?.Value;
        }

        private void GetFirstLanguage(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.FirstLanguage)) return;
            // The language comes from cultural details and its source from a separate attribute.
            // Either may be null independently.
            student.FirstLanguage = studentDetail.CulturalDetails?.CurrentMotherTongue?.Description;
            student.FirstLanguageSource = studentDetail.LanguageSourceAttribute?.Value?.Description;
        }

        private void GetHomeLanguage(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.HomeLanguage)) return;
            student.HomeLanguage = studentDetail.HomeLanguageAttribute?.Value?.Description;
        }

        private void GetModeOfTravel(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.ModeOfTravel)) return;
            // Only the first travel mode description is kept, or null when there are none.
            student.ModeOfTravel = studentDetail.AdditionalInformation?.TravelModes?.Cast<Travel>()
                .Select(x => x.Description)
                .FirstOrDefault();
        }

        private void GetReligion(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Religion)) return;
            student.Religion = studentDetail.ReligionAttribute?.Value?.Description;
        }

        private void GetGender(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Gender)) return;
            student.Gender = studentDetail.Gender?.Description;
        }

        private void GetBirthday(Student student, SimsStudent studentDetail)
        {
            // DateTime.MinValue means no date of birth is set, so Birthday is left untouched in
            // that case.
            if (SyncFields.All(x => x.Code != Field.Birthday) || studentDetail.DateOfBirth == DateTime.MinValue) return;
            student.Birthday = studentDetail.DateOfBirth;
        }

        private void GetUniquePupilNumber(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.UniquePupilNumber)) return;
            student.UniquePupilNumber = studentDetail.UPN;
        }

        private void GetUniqueLearnerNumber(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.UniqueLearnerNumber)) return;
            student.UniqueLearnerNumber = studentDetail.ULN;
        }

        private void GetSimsAdmissionNumber(Student student, SimsStudent studentDetail)
        {
            student.SimsAdmissionNumber = studentDetail.AdmissionNumber;
        }

        private void GetMiddleName(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MiddleName)) return;
            student.MiddleName = studentDetail.MiddleName;
        }

        private void GetPreferredSurname(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.PreferredSurname)) return;
            // PreferredSurname is filled from the Surname property, whereas LegalSurname below
            // reads LegalSurname.
            student.PreferredSurname = studentDetail.Surname;
        }

        private void GetPreferredForename(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.PreferredForename)) return;
            // PreferredForename comes from ChosenName and LegalForename from Forename.
            student.PreferredForename = studentDetail.ChosenName;
        }

        private void GetLegalForename(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.LegalForename)) return;
            student.LegalForename = studentDetail.Forename;
        }

        private void GetLegalSurname(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.LegalSurname)) return;
            student.LegalSurname = studentDetail.LegalSurname;
        }

        private void GetParents(Student student, SimsStudent studentDetail, bool isFetchingDataForCriteria = false)
        {
            // Worked cases: an empty selection with the criteria flag loads parents, and an empty
            // selection without it skips. A selection containing Parent loads regardless of the
            // flag, and a non-empty selection without Parent skips.
            if ((SyncFields.IsEmpty() && !isFetchingDataForCriteria) ||
                (SyncFields.IsNotEmpty() && SyncFields.All(x => x.Code != Field.Parent))) return;
            // All contact relations are passed to the inherited LoadParents together with the
            // criteria flag.
            var parents = studentDetail.Contacts.Value.Cast<IContactRelation>().ToList();
            LoadParents(student, parents, isFetchingDataForCriteria);
        }

        private void GetFamilyLinks(Student student, SimsStudent detailedApplication)
        {
            if (!SyncFields.Any(x => x.Code == Field.FamilyLinks)) return;
            // All family links are handed to the inherited LoadFamilyLinks.
            var familyLinkCollection = detailedApplication.FamilyLinks.Value.Cast<FamilyLink>().ToList();
            LoadFamilyLinks(student, familyLinkCollection);
        }
        
        private void GetMealPattern(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.MealPattern))
            {
                return;
            }

            var mealPatterns = studentDetail.MealPatterns.Value.Cast<StudentMealPattern>().ToList();
            var newMealPatterns = new List<SimsMealPattern>();
            foreach (var mealPattern in mealPatterns)
            {
                var newMealPattern = new SimsMealPattern();

                // If any day of the week mealtype is empty, skip exporting meal pattern
                if (string.IsNullOrWhiteSpace(mealPattern.MondayMealType?.Description) ||
                    string.IsNullOrWhiteSpace(mealPattern.TuesdayMealType?.Description) ||
                    string.IsNullOrWhiteSpace(mealPattern.WednesdayMealType?.Description) ||
                    string.IsNullOrWhiteSpace(mealPattern.ThursdayMealType?.Description) ||
                    string.IsNullOrWhiteSpace(mealPattern.FridayMealType?.Description))
                {
                    continue;
                }

                newMealPattern.MondayMealType = mealPattern.MondayMealType.Description;
                newMealPattern.TuesdayMealType = mealPattern.TuesdayMealType.Description;
                newMealPattern.WednesdayMealType = mealPattern.WednesdayMealType.Description;
                newMealPattern.ThursdayMealType = mealPattern.ThursdayMealType.Description;
                newMealPattern.FridayMealType = mealPattern.FridayMealType.Description;
                // The SIMS date range id identifies the pattern for later matching.
                newMealPattern.SimsMealPatternId = mealPattern.DateRangeID;

                // Start and end dates are kept only when strictly inside the SMALL_DATETIME range.
                // An out-of-range date leaves the property unset, but the pattern is still added.
                if (mealPattern.StartDate != DateTime.MinValue &&
                    mealPattern.StartDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    mealPattern.StartDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    newMealPattern.StartDate = mealPattern.StartDate;
                }
                if (mealPattern.EndDate != DateTime.MinValue &&
                    mealPattern.EndDate > Constants.SMALL_DATETIME_MIN_DATE &&
                    mealPattern.EndDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    newMealPattern.EndDate = mealPattern.EndDate;
                }

                newMealPatterns.Add(newMealPattern);
            }
            student.MealPatterns = newMealPatterns;

        }

        private void GetFreeMeal(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.FreeMeal))
            {
                return;
            }

            var freeMealDetails = studentDetail.AdditionalInformation.FreeMealDetails.Cast<StudentFreeMeal>().ToList();
            var freeMeals = new List<SimsFreeMeal>();
            foreach (var freeMealDetail in freeMealDetails)
            {
                var freeMeal = new SimsFreeMeal()
                {
                    StartDate = freeMealDetail?.StartDate == DateTime.MinValue ? null : freeMealDetail?.StartDate,
                    EndDate = freeMealDetail?.EndDate == DateTime.MinValue ? null : freeMealDetail?.EndDate,
                    Country = freeMealDetail?.Country?.Description,
                    Note = freeMealDetail?.Notes,
                };
                freeMeals.Add(freeMeal);
            }
            student.FreeMeals = freeMeals;
        }

        private void GetYoungCarer(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.YoungCarer))
            {
                return;
            }

            var studentYoungCarers = studentDetail.AdditionalInformation.StudentYoungCarers.Cast<StudentYoungCarer>().ToList();
            var youngCarers = new List<SimsYoungCarer>();
            foreach (var studentYoungCarer in studentYoungCarers)
            {
                var youngCarer = new SimsYoungCarer()
                {
                    StartDate = studentYoungCarer?.StartDate == DateTime.MinValue ? null : studentYoungCarer?.StartDate,
                    EndDate = studentYoungCarer?.EndDate == DateTime.MinValue ? null : studentYoungCarer?.EndDate,
                    Comment = studentYoungCarer?.Comment,
                };
                youngCarers.Add(youngCarer);
            }
            student.YoungCarers = youngCarers;
        }

        private void GetCurrentSchool(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.SchoolHistory))
            {
                return;
            }

            // The first history whose Current flag is "T" is taken as the current school.
            var studentCurrentSch = studentDetail.SchoolHistories.Value.Cast<StudentSchoolHistory>()
                .FirstOrDefault(x => x.Current == "T");
            // Without a current record, or with one lacking a school, CurrentSchool keeps its
            // existing value.
            if (studentCurrentSch?.School == null)
            {
                return;
            }

            var currentSchool = new SimsSchoolHistory()
            {
                Name = studentCurrentSch.School.Name,
                StartDate = studentCurrentSch.DOA == DateTime.MinValue ? null : studentCurrentSch?.DOA,
                EndDate = studentCurrentSch.DOL == DateTime.MinValue ? null : studentCurrentSch?.DOL,
                ReasonForLeaving = studentCurrentSch.LeavingReason?.Description,
                Current = true
            };

            student.CurrentSchool = currentSchool;
        }

        private void GetSchoolHistory(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.SchoolHistory))
            {
                return;
            }

            // Every history not flagged "T" counts as a previous school, the complement of
            // GetCurrentSchool's filter.
            var studentPreviousSchs = studentDetail.SchoolHistories.Value.Cast<StudentSchoolHistory>()
                .Where(x => x.Current != "T").ToList();
            var schools = new List<SimsSchoolHistory>();
            foreach (var studentPreviousSch in studentPreviousSchs)
            {
                // Records without a linked school are skipped, since the name is read from the
                // school.
                if (studentPreviousSch?.School == null)
                {
                    continue;
                }

                var school = studentPreviousSch.School;
                var previousSchool = new SimsSchoolHistory()
                {
                    Name = school.Name,
                    StartDate = studentPreviousSch.DOA == DateTime.MinValue ? null : studentPreviousSch?.DOA,
                    EndDate = studentPreviousSch.DOL == DateTime.MinValue ? null : studentPreviousSch?.DOL,
                    ReasonForLeaving = studentPreviousSch.LeavingReason?.Description,
                };
                schools.Add(previousSchool);
            }

            student.SchoolHistories = schools;
        }

        private void GetSen(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Sen)) return;
            // Only the person id is passed. The inherited LoadSen fetches the SEN data itself.
            LoadSen(student, studentDetail.PersonID);
        }

        private void GetNationality(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Nationality)) return;
            // Returns without touching Nationality when the collection is missing or empty.
            if (studentDetail.StudentNationalitys == null ||
                studentDetail.StudentNationalitys.Value.Count <= 0) return;
            // Only the first nationality's description is kept, or null when it has no nationality
            // entry.
            var studentNationality = studentDetail.StudentNationalitys.Value.Cast<StudentNationality>().FirstOrDefault();
            if (studentNationality != null)
            {
                student.Nationality = studentNationality.Nationality?.NationDesc;
            }
        }

        private void GetAddress(Student student, SimsStudent studentDetail)
        {
            // Skips when the field is unselected or the student has no addresses. Otherwise all
            // addresses go to the inherited LoadAddress.
            if (!SyncFields.Any(x => x.Code == Field.Address) || studentDetail.AddressCollection == null ||
                studentDetail.AddressCollection.Count <= 0) return;
            var addresses = studentDetail.AddressCollection.Cast<PersonAddress>().ToList();
            LoadAddress(addresses, student);
        }

        private void GetMedicalAgency(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Agency)) return;
            var medicalCenters = studentDetail.MedicalPractises.Value.Cast<AgencyLinkedStudent>().ToList();
            // Replaces whatever Agencies list is already on the student with a new one before
            // loading each linked practise.
            student.Agencies = new List<SimsAgency>();

            foreach (var medicalCenter in medicalCenters)
            {
                LoadMedicalAgency(student, medicalCenter);
            }

        }

        private void GetAgency(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Agency)) return;
            // Picks the first practise whose relation type description is exactly "Medical
            // Centre". When none matches, null is passed on to LoadAgency as is.
            var medicalCenter =
                studentDetail.MedicalPractises.Value.Cast<AgencyLinkedStudent>().FirstOrDefault(x =>
                    x.RelationType?.Description == "Medical Centre");
            LoadAgency(student, medicalCenter);
        }

        private void GetLocalAuthority(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.LocalAuthority)) return;
            // Null details or an empty list leave LocalAuthority null.
            var trueCareMemberships = studentDetail.AdditionalInformation?.InCareDetails?.Cast<InCareMembership>().ToList();
            string trueCare = null;
            if (trueCareMemberships != null && trueCareMemberships.Any())
            {
                // Prefers the first membership with no end date, meaning EndDate equals
                // DateTime.MinValue. Failing that, it uses the one with the latest end date: of
                // two ended memberships, the one that ended later wins.
                trueCare = trueCareMemberships.FirstOrDefault(ic => ic.EndDate == DateTime.MinValue)?.MemBaseGroup?.Description
                    ?? trueCareMemberships.OrderByDescending(ic => ic.EndDate).FirstOrDefault()?.MemBaseGroup?.Description;
            }
            student.LocalAuthority = trueCare;
        }

        private void GetTelephone(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Telephone)) return;
            // Created before the Communication check, so a selected field with no communication
            // details yields an empty list rather than null.
            student.Telephones = new List<SimsTelephone>();
            if (studentDetail.Communication == null) return;
            var telephones = studentDetail.Communication.Phones.Value.Cast<Telephone>().ToList();
            LoadTelephone(telephones, student);
        }

        private void GetEmails(Student student, SimsStudent studentDetail)
        {
            if (!SyncFields.Any(x => x.Code == Field.Email) || studentDetail.Communication == null) return;
            var emails = studentDetail.Communication.Emails?.Value?.Cast<EMail>().ToList();
            // Email is set through LoadEmail before the null check, so it is assigned even when
            // the emails collection is null.
            student.Email = LoadEmail(emails);
            // Emails is created only when SIMS returned a collection. Otherwise it keeps its
            // existing value.
            if (emails == null) return;
            student.Emails = new List<SimsEmail>();
            foreach (var email in emails)
            {
                var studentAddress = new SimsEmail
                {
                    Address = email.Address,
                    Location = email.Location?.Description,
                    Main = email.Main?.Code == "T",
                    Primary = email.Primary?.Code == "T",
                    Notes = email.Notes,
                };
                student.Emails.Add(studentAddress);
            }
        }
    }
}
