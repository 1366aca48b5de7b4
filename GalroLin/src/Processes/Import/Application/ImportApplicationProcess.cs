using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using Application = SIMS.Entities.Admissions.Application;
using Student = GalroLin.Models.App.Student;
using LookupCache = SIMS.Entities.LookupCache;
using Person = SIMS.Entities.Person;

namespace GalroLin.Processes.Import.Application
{
    /// <summary>
    /// Import application data to SIMS
    /// </summary>
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        /// <summary>
        /// Runs on a background worker so a long import does not block the WPF UI thread.
        /// </summary>
        public ImportApplicationProcess() : base(needListenSimsValidation: true) { }

        #region CREATE APPLICATION DATA

        /// <summary>
        /// Create new applications
        /// </summary>
        /// <returns>
        /// 1 - An Application is created from a new person
        /// 2 - An Application is created from an existing person
        ///   a) The person SIMS ID is synced and found in SIMS -> continues to create an Application from this person
        ///   b) The person SIMS ID is synced but not found in SIMS -> shows error and ignores
        /// </returns>
        /// <param name="student"></param>
        public SyncResult Create(Student student, List<SyncField> syncFields)
        {
            try
            {
                // Populate SIMS caches
                SimsHelpers.PopulateCaches();

                // Sync fields
                SyncFields = syncFields;

                // Left with ID 0 for a new applicant; CreateApplicationFromPerson then builds a
                // new person rather than linking an existing one.
                var person = new Person();

                // SIMS ID synced back to Admissions+ -> existing person -> create an application from this existing person
                if (student.SimsStudentId != null && student.SimsStudentId > 0)
                {
                    // The guard above ensures the value is positive, so the cast cannot hit a
                    // null.
                    var personId = (int)student.SimsStudentId;

                    // Set person id to create an application
                    person.ID = personId;

                    Info.Add(string.Format("Create New Application from Existing SIMS Person '{0}': ({1})", student.FullName, student));

                    // Retrieve people from SIMS
                    var simsPersonProcess = new SimsPersonProcess();
                    var simsPeople = simsPersonProcess.GetSimsPeople();

                    // If cannot find this person -> error
                    if (simsPeople == null || simsPeople.FirstOrDefault(x => x.PersonId == personId) == null)
                    {
                        Errors.Add(new Error($"Create Application: The application is created from existing SIMS Person (SIMS Person ID: '{personId}'); " +
                                             $"However, this person SIMS ID '{personId}' not found or has been deleted in SIMS",
                            AnalyticCategories.CreateApplication, AnalyticTypes.ObjectNotFoundOrDeleted));
                        return Fail();
                    }
                }
                // SIMS ID NOT synced back -> new person -> create an application
                else Info.Add(string.Format("Create New Application: ({0})", student));

                // There are no fields selected to sync
                if (!SyncFields.Any())
                {
                    Errors.Add(new Error("Create Application: There are no sync fields selected, system skips syncing application data",
                        AnalyticCategories.CreateApplication, AnalyticTypes.ProgrammingError));
                    return Fail();
                }

                var mainApplication = new MaintainApplication();
                mainApplication.CreateApplicationFromPerson(person);

                // Sync person main fields
                SyncPersonInfo(student, mainApplication.DetailedApplication.Applicant);

                // Sync application main fields
                SyncApplicationMainFields(student, mainApplication);

                // 2020-10-19 Sync Intake now does not auto create new one. However, it show error if SIMS does not have the selected option
                var intakeGroup = SyncIntakeGroup(student, mainApplication);

                // 2020-09-30 Sync admission group auto create new one if SIMS does not have the selected option
                var admissionGroup = SyncAdmissionGroup(student, mainApplication, intakeGroup);

                // School year
                SyncYearTaughtIn(student, mainApplication);

                SyncStatus(mainApplication);
                // Admission date is derived from the admission group, so this must run after
                // SyncAdmissionGroup.
                SyncAdmissionDate(mainApplication, admissionGroup);
                SyncEnrollmentMode(mainApplication);

                // Validate before saving
                if (mainApplication.Valid())
                {
                    // Admission date must be after date of birth
                    var admissionDate = mainApplication.DetailedApplication.AdmissionDateAttribute.Value;
                    var dateOfBirth = mainApplication.DetailedApplication.DateOfBirthAttribute.Value;

                    // Runs only after Valid() succeeds, so both attribute values are expected to
                    // be populated; an admission date equal to the date of birth passes.
                    if (admissionDate < dateOfBirth)
                    {
                        Errors.Add(new Error($"Create Application: The applicant’s date of admission '{admissionDate:dd-MM-yyyy}' must be " +
                                             $"after their date of birth '{dateOfBirth:dd-MM-yyyy}'",
                            AnalyticCategories.CreateApplication, AnalyticTypes.ValidationError));
                        return Fail();
                    }

                    // Save data
                    if (!mainApplication.Save(true, out DataTable errors))
                    {
                        Errors.Add(new Error("Create Application: Could not save data to the database, please check above error messages for detailed information",
                            AnalyticCategories.CreateApplication, AnalyticTypes.ValidationError));

                        AddErrorMessages(errors);
                        return Fail();
                    }
                }
                else
                {
                    Errors.Add(new Error("Create Application: Could not save application data to the database due to following validation:",
                        AnalyticCategories.CreateApplication, AnalyticTypes.ValidationError));
                    AddErrorMessages(mainApplication);
                    return Fail();
                }

                // These errors do not block the sync
                try
                {
                    // Sync Extra Fields
                    SyncApplicationExtraFields(student, mainApplication);
                }
                catch (Exception ex)
                {
                    Errors.Add(new Error("Create Application: Exception occurs while saving application extra data",
                        AnalyticCategories.CreateApplication, AnalyticTypes.ProgrammingError, ex));
                }

                // Update sims id
                UpdateSimsId(student.GalroLinId, mainApplication.DetailedApplication.ID, UpdateSimsIdType.Application);
                UpdateAddressSimsId(student, mainApplication);
                // A new application has no prior medical events, so the baseline is 0 and every
                // saved event counts as created by this import.
                UpdateMedicalEventSimsId(student, mainApplication, 0);
                // Baseline 0 for the same reason as medical events: every nationality record on a
                // new application came from this import.
                UpdateNationalityAndPassportId(student, mainApplication, 0);

                // Update SIMS information after finishing importing
                student.SimsStudentId = mainApplication.DetailedApplication.PersonID; // Student simsID
                student.SimsApplicationId = mainApplication.DetailedApplication.ID; // Application ID
                student.ApplicationReferenceNumber = mainApplication.DetailedApplication.ApplicationReferenceNumber;
                student.UniquePupilNumber = mainApplication.DetailedApplication.UniquePupilNo;

                Successes.Add("Create Application: Import data for student '" + student.LegalForename + " " + student.LegalSurname + "' successfully");
                return Success();
            }
            catch (Exception ex)
            {
                // Any unexpected exception fails the whole import for this student; changes
                // already saved stay saved.
                Errors.Add(new Error("Create Application: Exception occurs while creating new application",
                    AnalyticCategories.CreateApplication, AnalyticTypes.ProgrammingError, ex));
                return Fail();
            }
        }

        #endregion

        #region UPDATE APPLICATION DATA

        /// <summary>
        /// Update existing applications
        /// </summary>
        public SyncResult Update(Student student, List<SyncField> syncFields, int? applicationId)
        {
            try
            {
                // Populate SIMS caches
                SimsHelpers.PopulateCaches();

                // Sync fields
                SyncFields = syncFields;

                Info.Add(string.Format("Update Existing Application: ({0})", student));

                // There are no fields selected to sync
                if (!SyncFields.Any())
                {
                    Errors.Add(new Error("Update Application: There are no sync fields selected, system skips syncing application data",
                        AnalyticCategories.UpdateApplication, AnalyticTypes.ProgrammingError));
                    return Fail();
                }

                // No application ID provided
                if (!applicationId.HasValue)
                {
                    Errors.Add(new Error("Update Application: Application Id is required when updating an application",
                        AnalyticCategories.UpdateApplication, AnalyticTypes.ProgrammingError));
                    return Fail();
                }

                var mainApplication = new MaintainApplication();

                // Try to retrieve the corresponding SIMS application to the student object based on the provided application id
                try
                {
                    mainApplication.RetrieveApplication(applicationId.Value);
                }
                catch (Exception ex)
                {
                    Errors.Add(new Error($"Update Application: Application id '{applicationId}' not found, the application could not be found or has been deleted in SIMS. " +
                                         "To fix this, please click on 'FIX APPLICATIONS NOT FOUND IN SIMS' button at the bottom and try to import the applications again",
                        AnalyticCategories.UpdateApplication, AnalyticTypes.ObjectNotFoundOrDeleted, ex));

                    // Keep the student as a reset student, staff can use it to fix this issue
                    Session.ResetStudents.Add(student);

                    return Fail();
                }

                // For medical event
                var maxMedicalEventId = mainApplication.DetailedApplication.MedicalEvents.Cast<ApplicationMedicalEvent>().ToList();
                // The highest existing medical event ID is captured before any sync adds records,
                // so UpdateMedicalEventSimsId can tell pre-existing events from ones added by this
                // import; 0 means the application had none, which matches what Create passes.
                var medicalEventId = maxMedicalEventId.Any() ? maxMedicalEventId.Max(x => x.ID) : 0;

                // For nationality and passport
                var maxNationalityAndPassportId = mainApplication.DetailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().ToList();
                // Same snapshot for nationality and passport records, taken before
                // SyncNationalityAndPassport appends to the collection; with two existing records
                // of IDs 12 and 15 the baseline is 15.
                var nationalityAndPassportId = maxNationalityAndPassportId.Any() ? maxNationalityAndPassportId.Max(x => x.ID) : 0;

                // Sync person main fields
                SyncPersonInfo(student, mainApplication.DetailedApplication.Applicant);

                // Intake and Admission Group have been updated when we created SIMS application, no need to update them again
                // Sync application main fields
                SyncApplicationMainFields(student, mainApplication);

                // Validate
                if (mainApplication.Valid())
                {
                    // Admission date must be after date of birth
                    var admissionDate = mainApplication.DetailedApplication.AdmissionDateAttribute.Value;
                    var dateOfBirth = mainApplication.DetailedApplication.DateOfBirthAttribute.Value;

                    if (admissionDate < dateOfBirth)
                    {
                        Errors.Add(new Error($"Update Application: The applicant’s date of admission '{admissionDate:dd-MM-yyyy}' must be " +
                                             $"after their date of birth '{dateOfBirth:dd-MM-yyyy}'",
                            AnalyticCategories.UpdateApplication, AnalyticTypes.ValidationError));
                        return Fail();
                    }

                    // Save data
                    if (!mainApplication.Save(true, out DataTable errors))
                    {
                        Errors.Add(new Error("Update Application: Could not save data to the database, please check above error messages for detailed information",
                            AnalyticCategories.UpdateApplication, AnalyticTypes.ValidationError));

                        AddErrorMessages(errors);
                        return Fail();
                    }
                }
                else
                {
                    Errors.Add(new Error("Update Application: Could not save application data to the database due to following validation:",
                        AnalyticCategories.UpdateApplication, AnalyticTypes.ValidationError));
                    AddErrorMessages(mainApplication);
                    return Fail();
                }

                // These errors do not block the sync
                try
                {
                    // Sync Extra Fields
                    SyncApplicationExtraFields(student, mainApplication);
                }
                catch (Exception ex)
                {
                    Errors.Add(new Error("Update Application: Exception occurs while saving application extra data",
                        AnalyticCategories.UpdateApplication, AnalyticTypes.ProgrammingError, ex));
                }

                // Update sims id
                UpdateSimsId(student.GalroLinId, mainApplication.DetailedApplication.ID, UpdateSimsIdType.Application);
                UpdateAddressSimsId(student, mainApplication);
                // Must use the baseline taken before syncing, not a fresh maximum, otherwise the
                // newly saved events would look like existing ones.
                UpdateMedicalEventSimsId(student, mainApplication, medicalEventId);
                UpdateNationalityAndPassportId(student, mainApplication, nationalityAndPassportId);

                // Let's update SIMS information after finishing importing to ensure that these SIMS properties are populated
                student.SimsStudentId = mainApplication.DetailedApplication.PersonID; // Student simsID
                student.SimsApplicationId = mainApplication.DetailedApplication.ID; // Application ID
                student.ApplicationReferenceNumber = mainApplication.DetailedApplication.ApplicationReferenceNumber;
                student.UniquePupilNumber = mainApplication.DetailedApplication.UniquePupilNo;

                Successes.Add("Update Application: Import data for student '" + student.LegalForename + " " + student.LegalSurname + "' successfully");
                return Success();
            }
            catch (Exception ex)
            {
                Errors.Add(new Error("Update Application: Exception occurs while updating existing application",
                    AnalyticCategories.UpdateApplication, AnalyticTypes.ProgrammingError, ex));
                return Fail();
            }
        }

        private void UpdateAddressSimsId(Student student, MaintainApplication mainApplication)
        {
            // Update residential address
            var residential = mainApplication.DetailedApplication.AddressCollection.Cast<ApplicationResidency>().ToList().LastOrDefault(x => x.AddressType?.Code == "H");
            if (residential != null) UpdateSimsId(student.GalroLinId, residential.ID, UpdateSimsIdType.ApplicationAddress);
        }

        #endregion

        #region SYNC APPLICATION FIELDS

        /// <summary>
        /// Sync application main fields
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncApplicationMainFields(Student student, MaintainApplication mainApplication)
        {
            // Photo takes the photo attribute directly instead of the whole application.
            SyncPhoto(student, mainApplication.DetailedApplication.PhotoAttribute);
            SyncUpn(student, mainApplication);
            SyncUln(student, mainApplication);
            SyncAddress(student, mainApplication);
            SyncPhone(student, mainApplication);
            SyncEmail(student, mainApplication);
            SyncDietaryNeed(student, mainApplication);
            SyncParamedicalSupport(student, mainApplication);
            SyncNhsNumber(student, mainApplication);
            SyncEthnicity(student, mainApplication);
            SyncMeals(student, mainApplication);
            SyncFirstLanguage(student, mainApplication);
            SyncHomeLanguage(student, mainApplication);
            SyncReligion(student, mainApplication);
            SyncCountryOfBirth(student, mainApplication);
            SyncNationality(student, mainApplication);
            SyncModeOfTravel(student, mainApplication);
            SyncDisability(student, mainApplication);
            SyncRoute(student, mainApplication);
            SyncParentalConsent(student, mainApplication);
            SyncFreeMeals(student, mainApplication);
            SyncMealPatterns(student, mainApplication);
            SyncInCare(student, mainApplication);
            SyncMedicalNote(student, mainApplication);
            SyncSchoolHistory(student, mainApplication);
            SyncServiceChildrenEducation(student, mainApplication);
            SyncApplicationReferenceNumber(student, mainApplication);
            SyncWelshFields(student, mainApplication);
            SyncNationalIdentity(student, mainApplication);
            SyncEmergencyConsent(student, mainApplication);
            SyncMailingPoint(student, mainApplication);
            SyncEnglishAdditionalLanguage(student, mainApplication);
            SyncTravellerStatus(student, mainApplication);
            SyncBoarderStatus(student, mainApplication);
            SyncHouseGroup(student, mainApplication);
            SyncMedicalEvent(student, mainApplication);
            SyncProficiencyInEnglish(student, mainApplication);
            // Runs after SyncMedicalEvent and last in the list; both append to collections whose
            // earlier maximum IDs were captured by the caller.
            SyncNationalityAndPassport(student, mainApplication);
        }

        /// <summary>
        /// Sync NationalityAndPassport object
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncNationalityAndPassport(Student student, MaintainApplication mainApplication)
        {
            // 1) Continue if there are fields selected to sync
            if (SyncFields.All(x => x.Code != Field.NationalityAndPassport) || student.NationalityAndPassports == null || !student.NationalityAndPassports.Any()) return;

            // 2) Continue if there are Nationality and Passport records in student object
            var existedNationalityAndPassports = mainApplication.DetailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().ToList(); // Get all existing records

            foreach (var item in student.NationalityAndPassports)
            {
                // 3) Issuing nation is required!
                if (item.IssuingNation.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage("Application Nationality and Passport: Issuing nation is required", AnalyticCategories.NationalityAndPassport, AnalyticTypes.ValidationError));
                    // Only this record is skipped; other nationality records and the rest of the
                    // import continue.
                    continue;
                }

                // 4) Issuing nation may not be found in SIMS (NEW record) -> shows an warning but not block the sync
                var nation = LookupCache.Nations.Cast<Nation>().FirstOrDefault(x => x.Description.ToLowerTrim() == item.IssuingNation.ToLowerTrim());
                if (nation == null)
                {
                    Warnings.Add(new SyncMessage($"Application Nationality and Passport: Nation '{item.IssuingNation}' not found in SIMS. " +
                                                 "This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", 
                        AnalyticCategories.NationalityAndPassport, AnalyticTypes.LookupError));
                    continue;
                }

                // 5) Check if record exists and update
                ApplicationNationality studentNationAndPassport = null;
                // Records with no SIMS ID, or an ID of 0 or below, are always treated as new.
                if (item.SimsId > 0)
                {
                    studentNationAndPassport = existedNationalityAndPassports.FirstOrDefault(x => x.ID == item.SimsId);

                    // 6) Existing nation import, as a NEW record -> shows a warning but not block the sync
                    if (studentNationAndPassport == null)
                    {
                        Debugs.Add($"Application Nationality and Passport: Nation '{item.IssuingNation}' with SIMS ID '{item.SimsId}' does not exist or has been deleted in SIMS. System will import as a NEW record!");
                        // Clearing the stale ID makes the record fall through to creation below
                        // and keeps a dead SIMS ID from being reported back.
                        item.SimsId = null;
                    }
                }

                // 7) Create new record
                if (studentNationAndPassport == null)
                {
                    studentNationAndPassport = new ApplicationNationality();
                }

                // 8) Update record
                var nation_ = new Nationality
                {
                    NationID = nation.ID,
                    NationCode = nation.Code,
                    NationDesc = nation.Description,
                };
                studentNationAndPassport.IssuingNation = nation_;
                studentNationAndPassport.PassportNumber = item.PassportNumber;
                studentNationAndPassport.NameOnPassport = item.NameOnPassport;
                studentNationAndPassport.VisaNumber = item.VisaNumber;

                // DateTime.MinValue is handled like null, so an unset date from the source clears
                // the field instead of storing the minimum date.
                if (item.PassportIssueDate != null && item.PassportIssueDate != DateTime.MinValue)
                    studentNationAndPassport.PassportIssueDate = (DateTime)item.PassportIssueDate;
                else studentNationAndPassport.PassportIssueDateAttribute.IsNull = true;

                if (item.PassportExpiryDate != null && item.PassportExpiryDate != DateTime.MinValue)
                    studentNationAndPassport.PassportExpiryDate = (DateTime)item.PassportExpiryDate;
                else studentNationAndPassport.PassportExpiryDateAttribute.IsNull = true;

                if (item.VisaExpiryDate != null && item.VisaExpiryDate != DateTime.MinValue)
                    studentNationAndPassport.VisaExpiryDate = (DateTime)item.VisaExpiryDate;
                else studentNationAndPassport.VisaExpiryDateAttribute.IsNull = true;

                // 9) Save to collection
                if (!existedNationalityAndPassports.Contains(studentNationAndPassport))
                    mainApplication.DetailedApplication.ApplicationNationalities.Add(studentNationAndPassport);
            }
        }

        #endregion
    }
}
