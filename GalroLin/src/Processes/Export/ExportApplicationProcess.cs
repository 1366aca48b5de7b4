/*
 * Reads admission applications from SIMS and turns them into the app's Student models for export.
 * GetSimsApplications lists applications through an ApplicationBrowser filtered by a browser mode.
 * GetApplicationsWithParentDetails walks the applications passed to the list constructor and fills
 * basic identity and contact data while reporting progress. GenerateStudentData loads one
 * application in full and runs a fixed sequence of Get* steps, each of which returns early unless
 * its field code is in the shared SyncFields list, so that selection decides what the Student
 * carries. Each retrieval replaces the MaintainApplication in _maintainApplication, and the public
 * methods log failures or record them on the student's SyncResult rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Properties;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Humanizer;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using Document = SIMS.Entities.Document;
using Log = Common.Log;
using Student = GalroLin.Models.App.Student;
using ExportType = GalroLin.Helpers.Enums.ExportType;
using MedicalCondition = GalroLin.Models.App.MedicalCondition;
using MedicalEvent = GalroLin.Models.App.MedicalEvent;

namespace GalroLin.Processes.Export
{
    public partial class ExportApplicationProcess : BaseExportProcess
    {
        /// <summary>
        /// The applications that GetApplicationsWithParentDetails iterates. Only the list
        /// constructor assigns it, so that method needs an instance built with a list.
        /// </summary>
        private readonly List<ExportableApplication> _selectedApplications;

        /// <summary>
        /// The loader used for the most recent retrieval. Both GenerateStudentData and
        /// GetApplicationsWithParentDetails replace it for every application, so after a batch it
        /// holds the last application loaded. GetMaintainApplication returns whatever is here at
        /// that moment.
        /// </summary>
        private MaintainApplication _maintainApplication;
        public bool NeedRestartApp { get; set; }

        /// <summary>
        /// The parameterless constructor sets only the restart flag. _selectedApplications stays
        /// unassigned here.
        /// </summary>
        public ExportApplicationProcess()
        {
            NeedRestartApp = false;
        }

        /// <summary>
        /// Keeps the caller's list reference as it is. NeedRestartApp is left at its default of
        /// false.
        /// </summary>
        public ExportApplicationProcess(List<ExportableApplication> selectedApplications)
        {
            _selectedApplications = selectedApplications;
        }

        /// <summary>
        /// Builds one numbered Student per selected application with names, gender, birthday and
        /// status taken from the browser row, then adds contacts by loading the full application.
        /// An application that fails to load is skipped, so the returned collection can be shorter
        /// than the input. An empty input list gives an empty collection.
        /// </summary>
        public ObservableCollection<Student> GetApplicationsWithParentDetails(List<SyncField> selectedSyncFields)
        {
            var students = new ObservableCollection<Student>();

            // Sets the selection that GetParents checks. With an empty selection, GetParents still
            // loads contacts here because this method passes the criteria flag.
            SyncFields = selectedSyncFields;

            // This is the one-based position in the batch, used both for progress and for
            // Student.Number.
            var number = 1;
            try
            {
                // Primes the estimate with zero items done before the loop, using a 700
                // millisecond TimeSpan built with Humanizer.
                LoadingHelpers.UpdateEstimatedTime(number - 1, _selectedApplications.Count, 700.Milliseconds());

                foreach (var application in _selectedApplications)
                {
                    // The null-conditional reads leave these fields null when the browser row has
                    // no applicant or gender, instead of throwing before the per-application try
                    // starts.
                    var student = new Student
                    {
                        Number = number,
                        SimsApplicationId = application.ID,
                        LegalForename = application.Applicant?.Forename,
                        MiddleName = application.Applicant?.MiddleName,
                        LegalSurname = application.Applicant?.Surname,
                        Gender = application.Applicant?.Gender?.Description,
                        Birthday = application.Applicant?.DateOfBirth,
                        ApplicationStatus = application.Status?.Description
                    };
                    try
                    {
                        // The progress fraction is the position divided by the batch size. For
                        // example, the third of four applications shows 0.75 with the label "3/4".
                        // This line is inside the loop, so an empty list never reaches the
                        // division.
                        LoadingHelpers.ShowLoading("Loading contacts data of application: " + student.FullName, number * 1f / _selectedApplications.Count, $"{number}/{_selectedApplications.Count}");
                        LoadingHelpers.UpdateEstimatedTime(number, _selectedApplications.Count);

                        // A new loader is created for every application, so the detail read below
                        // always belongs to the current ID and not to an earlier one.
                        _maintainApplication = new MaintainApplication();
                        _maintainApplication.RetrieveApplication(application.ID);

                        // The continue still passes through the finally block, so the counter
                        // advances. The next student's Number then skips this position. For
                        // example, if the second of three has no detail, the students added are
                        // numbered 1 and 3.
                        if (_maintainApplication.DetailedApplication == null)
                        {
                            Log.Debug($"Export Application: Cannot get Application detail '{application.ID}' from SIMS");

                            continue;
                        }

                        // The first residency whose address type code is "H" is taken as the home
                        // address. Its ID, or null when there is none, is stored on the instance
                        // before the contacts are loaded.
                        var homeAddress = _maintainApplication.DetailedApplication.AddressCollection
                            .Cast<ApplicationResidency>().FirstOrDefault(x => x.AddressType?.Code == "H");
                        HomeAddressId = homeAddress?.ID;

                        // Passing true lets contacts load even when no sync fields were chosen. A
                        // non-empty selection without the Contacts code still skips them.
                        GetParents(student, _maintainApplication.DetailedApplication, true);

                        students.Add(student);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Export Application: Application id '{application.ID}' not found, this application does not exist or has been deleted in SIMS", ex);
                    }
                    finally
                    {
                        // The increment sits in finally so that successful, skipped and failed
                        // applications all move the progress position on.
                        number++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-application handler, such as a null application
                // list. The students gathered before the failure are still returned.
                Log.Debug("Export Application: An unexpected exception occurred while trying to export application to Admissions+", ex);

                return students;
            }

            return students;
        }

        /// <summary>
        /// Lists applications from SIMS for the chosen browser mode. Any failure, or a search that
        /// finds nothing, yields a new empty collection rather than null, so callers can bind the
        /// result directly.
        /// </summary>
        public ObservableCollection<Application> GetSimsApplications(ApplicationBrowserMode applicationBrowserMode = ApplicationBrowserMode.Current)
        {
            try
            {
                var applicationBrowser = new ApplicationBrowser();
                int statusType;

                // Maps each browser mode to the status value passed to Search. An unlisted mode
                // falls back to the same value as Current.
                switch (applicationBrowserMode)
                {
                    case ApplicationBrowserMode.AnyIncludeAdmitted:
                        statusType = -1;
                        break;
                    case ApplicationBrowserMode.Current:
                        statusType = -2;
                        break;
                    case ApplicationBrowserMode.AnyNoAdmitted:
                        statusType = -3;
                        break;
                    default:
                        statusType = -2;
                        break;
                }

                // The empty strings and -1 arguments are fixed. Only the status value varies with
                // the mode.
                applicationBrowser.Search(string.Empty, string.Empty, -1, -1, statusType);

                // The rows are copied into a new collection before the browser is disposed on the
                // next line. The returned list therefore no longer depends on the browser object.
                var applications = applicationBrowser.Applications.Cast<Application>().ToObservableCollection();

                applicationBrowser.Dispose();
                // An empty result is replaced by a new empty collection, so this method returns an
                // empty collection on both the no-result path and the failure path.
                return applications.IsEmpty() ? new ObservableCollection<Application>() : applications;
            }
            catch (Exception ex)
            {
                Log.Debug("Cannot find exportable applications", ex);
                return new ObservableCollection<Application>();
            }
        }

        /// <summary>
        /// Returns the loader from the most recent GenerateStudentData or
        /// GetApplicationsWithParentDetails call. It is null if neither has run, and it can hold an
        /// application whose retrieval failed.
        /// </summary>
        public MaintainApplication GetMaintainApplication()
        {
            return _maintainApplication;
        }

        /// <summary>
        /// Produces the full export model for one application. The student is always returned.
        /// Problems are added to SyncResult.Errors instead of being thrown, so the caller decides
        /// whether to send a student that carries errors.
        /// </summary>
        public Student GenerateStudentData(Application application, List<SyncField> syncFields, List<Student> criteriaStudents = null)
        {
            var student = new Student
            {
                ExportType = "application",
                SimsApplicationId = application.ID
            };
            // SyncResult is created before any early return, because every error path below adds
            // to its Errors list.
            student.SyncResult = student.InitSyncResult();

            // Null arguments become empty lists. A null field selection then takes the early
            // no-fields return below instead of failing inside the first Get* step.
            SyncFields = syncFields ?? new List<SyncField>();
            CriteriaStudents = criteriaStudents ?? new List<Student>();
            ExportType = ExportType.Application;

            string message;
            try
            {
                // With no selected fields, every Get* step would return early anyway, so the
                // application is not loaded and the student carries one error.
                if (!SyncFields.Any())
                {
                    message = "Export Application: There are no sync fields selected, the system will skip exporting application data";
                    Log.Debug(message);

                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                // The loader is stored on the instance rather than in a local, so
                // GetMaintainApplication can hand it out after this method returns.
                _maintainApplication = new MaintainApplication();

                try
                {
                    // A retrieval failure gets its own catch and message, so it is reported
                    // separately from failures in the field steps.
                    _maintainApplication.RetrieveApplication(application.ID);
                }
                catch (Exception ex)
                {
                    message = $"Export Application: Application id '{application.ID}' not found, this application does not exist or has been deleted in SIMS";
                    Log.Debug(message, ex);

                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                // A retrieval that does not throw but leaves no detail is also treated as an
                // error, with its own message.
                if (_maintainApplication.DetailedApplication == null)
                {
                    message = $"Export Application: Cannot get Application detail '{application.ID}' from SIMS";
                    Log.Debug(message);

                    student.SyncResult.Errors.Add(new Error(message));
                    return student;
                }

                var detailedApplication = _maintainApplication.DetailedApplication;

                // This is the same home-address selection as in GetApplicationsWithParentDetails.
                // It is stored before GetAddress and GetParents run.
                var homeAddress = _maintainApplication.DetailedApplication.AddressCollection
                    .Cast<ApplicationResidency>().FirstOrDefault(x => x.AddressType?.Code == "H");
                HomeAddressId = homeAddress?.ID;

                // PersonID is the SIMS person behind the application. GetSen also uses it. The
                // application ID is overwritten here with the value from the loaded detail.
                student.SimsStudentId = detailedApplication.PersonID;
                student.SimsApplicationId = detailedApplication.ID;

                // The steps run in this fixed order, and each one returns early unless its own
                // field code is selected. If any step throws, the steps after it are skipped, and
                // the student keeps the fields already set plus one generic error.
                GetLegalSurname(student, detailedApplication);
                GetLegalForename(student, detailedApplication);
                GetPreferredForename(student, detailedApplication);
                GetPreferredSurname(student, detailedApplication);
                GetMiddleName(student, detailedApplication);
                GetGender(student, detailedApplication);
                GetBirthday(student, detailedApplication);
                GetUniqueLearnerNumber(student, detailedApplication);
                GetUniquePupilNumber(student, detailedApplication);
                GetReligion(student, detailedApplication);
                GetModeOfTravel(student, detailedApplication);
                GetHomeLanguage(student, detailedApplication);
                GetFirstLanguage(student, detailedApplication);
                GetCountryOfBirth(student, detailedApplication);
                GetEthnicity(student, detailedApplication);
                GetMeals(student, detailedApplication);
                GetParentalConsents(student, detailedApplication);
                GetServiceChildrenEducation(student, detailedApplication);
                GetDietaryNeeds(student, detailedApplication);
                GetParamedicalSupport(student, detailedApplication);
                // This step receives the loader instead of the detail, because it must load
                // condition documents through it.
                GetMedicalConditions(student, _maintainApplication);
                GetMedicalNotes(student, detailedApplication);
                GetDisabilities(student, detailedApplication);
                GetRoute(student, detailedApplication);
                GetNhsNumber(student, detailedApplication);

                // Unlike the other steps, the reference number is copied whatever fields are
                // selected.
                GetApplicationReferenceNumber(student, detailedApplication);
                GetAddress(student, detailedApplication);
                GetEmail(student, detailedApplication);
                GetNationality(student, detailedApplication);
                GetAgency(student, detailedApplication);
                GetMedicalAgency(student, detailedApplication);
                GetTelephone(student, detailedApplication);
                GetLocalAuthority(student, detailedApplication);
                GetSen(student, detailedApplication);
                GetSchoolHistory(student, detailedApplication);
                GetCurrentSchool(student, detailedApplication);
                GetFreeMeal(student, detailedApplication);
                GetMealPattern(student, detailedApplication);
                // This call omits the criteria flag, so with the non-empty selection required
                // above, contacts load only when the Contacts code is selected.
                GetParents(student, detailedApplication);
                GetPhoto(student, detailedApplication);
                GetUdfs(student, detailedApplication);
                GetWelshFields(student, detailedApplication);
                GetNationalIdentity(student, detailedApplication);
                GetEmergencyConsent(student, detailedApplication);
                GetMailingPoint(student, detailedApplication);
                GetEnglishAdditionalLanguage(student, detailedApplication);
                GetTravellerStatus(student, detailedApplication);
                GetBoarderStatus(student, detailedApplication);
                GetHouseGroup(student, detailedApplication);
                GetMedicalEvent(student, detailedApplication);
                GetNationalityAndPassport(student, detailedApplication);
                GetProficiencyInEnglish(student, detailedApplication);
                GetFamilyLinks(student, detailedApplication);
            }
            catch (Exception ex)
            {
                // Catches failures from any field step. The student is returned partly filled,
                // with this generic message added to its errors.
                message = "Export Application: An unexpected exception occurred while trying to export application to Admissions+";
                Log.Debug(message, ex);

                student.SyncResult.Errors.Add(new Error(message));
                return student;
            }

            return student;
        }

        /// <summary>
        /// Builds one entry per assessment, with its date and its level description. The source
        /// collection is read through .Value without a null check.
        /// </summary>
        private void GetProficiencyInEnglish(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ProficiencyInEnglish))
            {
                return;
            }

            var detailedApplicationProficiencyInEnglish = detailedApplication.ProficiencyInEnglishDetailsCollection.Value.Cast<StudentProficiencyInEnglish>().ToList<StudentProficiencyInEnglish>();
            var proficiencyInEnglishes = new List<ProficiencyInEnglish>();
            foreach (var englishDetail in detailedApplicationProficiencyInEnglish)
            {
                var proficiencyInEnglish = new ProficiencyInEnglish
                {
                    Date = englishDetail.DateOfAssessment,
                    Level = englishDetail.ProficiencyAttribute?.Value?.Description
                };
                proficiencyInEnglishes.Add(proficiencyInEnglish);
            }

            student.ProficiencyInEnglish = proficiencyInEnglishes;
        }

        /// <summary>
        /// Copies every nationality record with its passport and visa details. Each date is kept
        /// only when it passes the range check below; otherwise that date is left unset.
        /// </summary>
        private void GetNationalityAndPassport(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.NationalityAndPassport))
            {
                return;
            }


            var detailedNationalityAndPassport = detailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().ToList<ApplicationNationality>();

            var nationalityAndPassports = new List<NationalityAndPassport>();
            foreach (var nationality in detailedNationalityAndPassport)
            {
                var nationalityAndPassport = new NationalityAndPassport
                {
                    SimsId = nationality.ID,
                    IssuingNation = nationality.IssuingNation?.NationDesc,
                    NameOnPassport = nationality.NameOnPassport,
                    VisaNumber = nationality.VisaNumber,
                    PassportNumber = nationality.PassportNumber
                };
                // A date is kept only when it is not DateTime.MinValue and lies strictly between
                // the two SMALL_DATETIME constants. A date equal to either bound is dropped as
                // well.
                if (nationality.PassportIssueDate != DateTime.MinValue && nationality.PassportIssueDate > Constants.SMALL_DATETIME_MIN_DATE && nationality.PassportIssueDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.PassportIssueDate = nationality.PassportIssueDate;
                }

                if (nationality.PassportExpiryDate != DateTime.MinValue && nationality.PassportExpiryDate > Constants.SMALL_DATETIME_MIN_DATE && nationality.PassportExpiryDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.PassportExpiryDate = nationality.PassportExpiryDate;
                }

                if (nationality.VisaExpiryDate != DateTime.MinValue && nationality.VisaExpiryDate > Constants.SMALL_DATETIME_MIN_DATE && nationality.VisaExpiryDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    nationalityAndPassport.VisaExpiryDate = nationality.VisaExpiryDate;
                }

                nationalityAndPassports.Add(nationalityAndPassport);
            }

            student.NationalityAndPassports = nationalityAndPassports;
        }


        /// <summary>
        /// Converts each application medical event to the app model, keeping the SIMS ID. The event
        /// and follow-up dates use the same exclusive range check as the passport dates.
        /// </summary>
        private void GetMedicalEvent(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalEvent))
            {
                return;
            }

            var detailedApplicationMedicalEvent = detailedApplication.MedicalEvents.Cast<ApplicationMedicalEvent>().ToList<ApplicationMedicalEvent>();

            var medicalEvents = new List<MedicalEvent>();
            foreach (var ame in detailedApplicationMedicalEvent)
            {
                var medicalEvent = new MedicalEvent
                {
                    Description = ame.Event?.Description,
                    Type = ame.EventTypeDescription?.Description,
                    SimsMedicalEventId = ame.ID
                };

                if (ame.EventDate != DateTime.MinValue && ame.EventDate > Constants.SMALL_DATETIME_MIN_DATE && ame.EventDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    medicalEvent.StartDate = ame.EventDate;
                }

                if (ame.FollowUpDate != DateTime.MinValue && ame.FollowUpDate > Constants.SMALL_DATETIME_MIN_DATE && ame.FollowUpDate < Constants.SMALL_DATETIME_MAX_DATE)
                {
                    medicalEvent.FollowUpDate = ame.FollowUpDate;
                }

                medicalEvents.Add(medicalEvent);
            }

            student.MedicalEvents = medicalEvents;
        }

        /// <summary>
        /// Copies the house description, or null when no house is set.
        /// </summary>
        private void GetHouseGroup(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.HouseGroup))
            {
                return;
            }
            student.HouseGroup = detailedApplication.House?.Description;
        }

        private void GetEnglishAdditionalLanguage(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.EnglishAdditionalLanguage))
            {
                return;
            }
            student.EnglishAdditionalLanguage = detailedApplication.EnglishAdditionalLanguage?.Description;
        }

        /// <summary>
        /// Reads the attribute's Value directly, with no null-conditional on the attribute.
        /// </summary>
        private void GetMailingPoint(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MailingPoint))
            {
                return;
            }
            student.MailingPoint = detailedApplication.MailingPointAttribute.Value;
        }

        /// <summary>
        /// Like the mailing point, this reads the attribute's Value directly.
        /// </summary>
        private void GetEmergencyConsent(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.EmergencyConsent))
            {
                return;
            }
            student.EmergencyConsent = detailedApplication.EmergencyConsentAttribute.Value;
        }

        private void GetNationalIdentity(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.NationalIdentity))
            {
                return;
            }
            student.NationalIdentity = detailedApplication.NationalIdentity?.Description;
        }

        /// <summary>
        /// A single WelshFields selection controls all six Welsh values below. The helpers take the
        /// detail first and the student second, the reverse of the other steps.
        /// </summary>
        private void GetWelshFields(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.WelshFields))
            {
                return;
            }

            GetSpeakWelshAtHome(detailedApplication, student);

            GetSpeakWelshWithParents(detailedApplication, student);

            GetSpeakWelshWithSiblings(detailedApplication, student);

            GetTaughtWelshAtSchool(detailedApplication, student);

            GetWelshDataSource(detailedApplication, student);

            GetSpeakWelsh(detailedApplication, student);
        }

        /// <summary>
        /// Each Welsh helper copies one description, or null when it is unset. None of them checks
        /// the selection, because GetWelshFields already did.
        /// </summary>
        private void GetSpeakWelsh(DetailedApplication detailedApplication, Student student)
        {
            student.SpeakWelsh = detailedApplication.SpeakWelsh?.Description;
        }

        private void GetWelshDataSource(DetailedApplication detailedApplication, Student student)
        {
            student.WelshDataSource = detailedApplication.WelshDataSource?.Description;
        }

        private void GetTaughtWelshAtSchool(DetailedApplication detailedApplication, Student student)
        {
            student.TaughtWelshAtSchool = detailedApplication.TaughtWelshSchool?.Description;
        }

        private void GetSpeakWelshWithSiblings(DetailedApplication detailedApplication, Student student)
        {
            student.SpeakWelshWithSiblings = detailedApplication.SpeakWelshSiblings?.Description;
        }

        private void GetSpeakWelshWithParents(DetailedApplication detailedApplication, Student student)
        {
            student.SpeakWelshWithParents = detailedApplication.SpeakWelshParents?.Description;
        }

        private void GetSpeakWelshAtHome(DetailedApplication detailedApplication, Student student)
        {
            student.SpeakWelshAtHome = detailedApplication.SpeakWelshHome?.Description;
        }

        /// <summary>
        /// Appends one SimsUdf per UDF value, with the field ID turned into a string and the value
        /// computed by GetUdfValue. Personal values come before academic-person values.
        /// </summary>
        private void GetUdfs(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Udfs))
            {
                return;
            }
            // An existing non-empty list is kept and added to, while an empty one is replaced. The
            // application's UDFs are therefore appended after any UDFs the student already has.
            if (student.Udfs.IsEmpty())
            {
                student.Udfs = new List<SimsUdf>();
            }

            var udfValues = new List<UDFValue>();
            var personalUdfs = detailedApplication.UDFValues.Cast<UDFValue>().ToList<UDFValue>();
            var academicPersonUdfs = detailedApplication.AcademicPersonUDFValues.Cast<UDFValue>().ToList<UDFValue>();
            udfValues.AddRange(personalUdfs);
            udfValues.AddRange(academicPersonUdfs);

            foreach (var udf in udfValues)
            {
                student.Udfs.Add(
                    new SimsUdf
                    {
                        SimsUdfId = udf.FieldID.ToString(),
                        Value = GetUdfValue(udf),
                    });
            }
        }

        /// <summary>
        /// Leaves Photo untouched when photos are not selected or the application has no photo.
        /// </summary>
        private void GetPhoto(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Photo) || detailedApplication.Photo == null)
            {
                return;
            }

            try
            {
                // The explicit cast throws when the stored image is not a Bitmap. The catch below
                // turns that into a recorded error and logs it at warning level, and the remaining
                // steps still run.
                student.Photo = (System.Drawing.Bitmap)detailedApplication.Photo;
            }
            catch (Exception ex)
            {
                student.SyncResult.Errors.Add(new Error("Application Photo: Cannot get application photo", exception: ex));
                Log.Debug("Application Photo: Cannot get application photo", SharedEnums.LogLevel.WARN, ex);
            }
        }

        /// <summary>
        /// Copied with no selection check, as the first of the address and contact group of steps.
        /// </summary>
        private void GetApplicationReferenceNumber(Student student, DetailedApplication detailedApplication)
        {
            student.ApplicationReferenceNumber = detailedApplication.ApplicationReferenceNumber;
        }
        /// <summary>
        /// The value comes from the applicant, so it is null when there is no applicant.
        /// </summary>
        private void GetNhsNumber(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.NhsNumber))
            {
                return;
            }
            student.NhsNumber = detailedApplication.Applicant?.NHSNumber;
        }

        /// <summary>
        /// This step is gated by the BoardingStatus field code.
        /// </summary>
        private void GetBoarderStatus(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.BoardingStatus))
            {
                return;
            }
            student.BoarderStatus = detailedApplication.BoarderStatus?.Description;
        }

        /// <summary>
        /// Both the status and its source are copied under the one TravellerStatus selection. The
        /// attributes are read without a null check, and only their Values may be null.
        /// </summary>
        private void GetTravellerStatus(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.TravellerStatus))
            {
                return;
            }

            student.TravellerStatus = detailedApplication.TravellerStatusAttribute.Value?.Description;
            student.TravellerStatusSource = detailedApplication.TravellerStatusSourceAttribute.Value?.Description;
        }

        private void GetRoute(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Route))
            {
                return;
            }
            student.Route = detailedApplication.Route?.Description;
        }

        /// <summary>
        /// A null disability collection gives an empty list rather than null. Each entry keeps the
        /// type description as its name and the comment as its note.
        /// </summary>
        private void GetDisabilities(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Disability))
            {
                return;
            }

            var detailedDisabilities = detailedApplication.ApplicantDisabilities?.Cast<StudentDisability>().ToList<StudentDisability>();
            var disabilities = new List<Disability>();
            if (detailedDisabilities != null)
            {
                foreach (var detailedDisability in detailedDisabilities)
                {
                    var disability = new Disability
                    {
                        Name = detailedDisability.StudentDisabilityType?.Description,
                        Note = detailedDisability.Comment
                    };
                    disabilities.Add(disability);
                }
            }

            student.Disabilities = disabilities;
        }

        /// <summary>
        /// Keeps only the summary of the medical-notes document with the highest ID. The value is
        /// null when there are no notes or no documents.
        /// </summary>
        private void GetMedicalNotes(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalNote))
            {
                return;
            }

            student.MedicalNotes = detailedApplication.MedicalNotes?.Documents?.Cast<Document>()
                .OrderByDescending(x => x.ID).Select(x => x.Summary)
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds one condition per application medical condition and loads that condition's
        /// documents before reading them. The note comes from the first document, and a condition
        /// without documents has no note.
        /// </summary>
        private void GetMedicalConditions(Student student, MaintainApplication maintainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalCondition))
            {
                return;
            }

            var detailedMedicalConditions = maintainApplication.DetailedApplication?.MedicalConditions?.Cast<ApplicationMedicalCondition>().ToList();
            var medicalConditions = new List<MedicalCondition>();
            if (detailedMedicalConditions != null)
            {
                foreach (var detailedMedicalCondition in detailedMedicalConditions)
                {
                    var medicalCondition = new MedicalCondition
                    {
                        Name = detailedMedicalCondition.Condition?.Description
                    };
                    // Documents are loaded separately for each condition, so the Documents read on
                    // the next line must come after this call.
                    maintainApplication.LoadMedicalConditionDocuments(detailedMedicalCondition);
                    var document = detailedMedicalCondition.Documents.Cast<Document>().FirstOrDefault();
                    if (document != null)
                    {
                        medicalCondition.Note = document.Summary;
                    }
                    medicalConditions.Add(medicalCondition);
                }
            }

            student.MedicalConditions = medicalConditions;
        }

        /// <summary>
        /// Dietary needs, paramedical supports and parental consents are each flattened to a list
        /// of descriptions. Each list is null, not empty, when the source collection is null.
        /// </summary>
        private void GetDietaryNeeds(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.DietaryNeed))
            {
                return;
            }

            student.SpecificDietaryNeeds = detailedApplication.DietaryNeeds?.Cast<DietaryNeed>().Select(x => x.Description).ToList();
        }

        private void GetParamedicalSupport(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ParamedicalSupport))
            {
                return;
            }

            student.ParamedicalSupports = detailedApplication.ParamedicalSupports?.Cast<ParamedicalSupport>().Select(x => x.Description).ToList();
        }

        /// <summary>
        /// Copies the indicator's description, or null when there is no indicator.
        /// </summary>
        private void GetServiceChildrenEducation(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ServiceChildrenEducation))
            {
                return;
            }

            student.ServiceChildrenEducation = detailedApplication.ServiceChildrenEducationIndicator?.Description;
        }

        private void GetParentalConsents(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ParentalConsent))
            {
                return;
            }

            student.ParentalConsents = detailedApplication.ParentalConsents?.Cast<ParentalConsent>().Select(x => x.Description).ToList();
        }

        /// <summary>
        /// The ethnicity and its data source are copied together under the one Ethnicity selection.
        /// </summary>
        private void GetEthnicity(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Ethnicity))
            {
                return;
            }

            student.Ethnicity = detailedApplication.Ethnicity?.Description;
            student.EthnicitySource = detailedApplication.EthnicDataSource?.Description;
        }

        /// <summary>
        /// Copies the meal description, or null when no meal is set.
        /// </summary>
        private void GetMeals(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Meals))
            {
                return;
            }

            student.Meals = detailedApplication.Meal?.Description;
        }

        /// <summary>
        /// Country of birth uses NationDesc, as nationality does, rather than a Description.
        /// </summary>
        private void GetCountryOfBirth(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.CountryOfBirth))
            {
                return;
            }

            student.CountryOfBirth = detailedApplication.CountryOfBirth?.NationDesc;
        }

        /// <summary>
        /// The first language is read from MotherTongue, and its source comes from LanguageSource.
        /// </summary>
        private void GetFirstLanguage(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.FirstLanguage))
            {
                return;
            }

            student.FirstLanguage = detailedApplication.MotherTongue?.Description;
            student.FirstLanguageSource = detailedApplication.LanguageSource?.Description;
        }

        private void GetHomeLanguage(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.HomeLanguage))
            {
                return;
            }

            student.HomeLanguage = detailedApplication.HomeLanguage?.Description;
        }

        private void GetModeOfTravel(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ModeOfTravel))
            {
                return;
            }

            student.ModeOfTravel = detailedApplication.ModeOfTravel?.Description;
        }

        /// <summary>
        /// The religion description is read through the attribute's Value. Either level may be
        /// null.
        /// </summary>
        private void GetReligion(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Religion))
            {
                return;
            }

            student.Religion = detailedApplication.ReligionAttribute?.Value?.Description;
        }

        /// <summary>
        /// The unique pupil number is copied as SIMS holds it, with no conversion.
        /// </summary>
        private void GetUniquePupilNumber(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.UniquePupilNumber))
            {
                return;
            }

            student.UniquePupilNumber = detailedApplication.UniquePupilNo;
        }

        /// <summary>
        /// The unique learner number is read from the ULN property.
        /// </summary>
        private void GetUniqueLearnerNumber(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.UniqueLearnerNumber))
            {
                return;
            }

            student.UniqueLearnerNumber = detailedApplication.ULN;
        }

        /// <summary>
        /// Leaves Birthday unchanged when the field is not selected, when there is no applicant or
        /// date, or when the date equals DateTime.MinValue.
        /// </summary>
        private void GetBirthday(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Birthday) || (detailedApplication.Applicant?.DateOfBirth ?? DateTime.MinValue) == DateTime.MinValue)
            {
                return;
            }

            student.Birthday = detailedApplication.Applicant?.DateOfBirth;
        }

        /// <summary>
        /// Copies the applicant's gender description, or null when there is no applicant or gender.
        /// </summary>
        private void GetGender(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Gender))
            {
                return;
            }

            student.Gender = detailedApplication.Applicant?.Gender?.Description;
        }

        /// <summary>
        /// Copies the applicant's middle name, or null when there is no applicant.
        /// </summary>
        private void GetMiddleName(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MiddleName))
            {
                return;
            }

            student.MiddleName = detailedApplication.Applicant?.MiddleName;
        }

        /// <summary>
        /// This is gated by the CommonUsedName field code and copies the applicant's Surname, while
        /// the legal surname step reads LegalSurname.
        /// </summary>
        private void GetPreferredSurname(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.CommonUsedName))
            {
                return;
            }

            student.PreferredSurname = detailedApplication.Applicant?.Surname;
        }

        /// <summary>
        /// This is gated by the ChosenName field code and copies the applicant's chosen name.
        /// </summary>
        private void GetPreferredForename(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ChosenName))
            {
                return;
            }

            student.PreferredForename = detailedApplication.Applicant?.ChosenName;
        }

        /// <summary>
        /// Copies the applicant's forename, or null when there is no applicant.
        /// </summary>
        private void GetLegalForename(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.LegalForename))
            {
                return;
            }

            student.LegalForename = detailedApplication.Applicant?.Forename;
        }

        /// <summary>
        /// Copies the applicant's LegalSurname property.
        /// </summary>
        private void GetLegalSurname(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.LegalSurname))
            {
                return;
            }

            student.LegalSurname = detailedApplication.Applicant?.LegalSurname;
        }

        /// <summary>
        /// Loads the application's contacts into the student. The flag lets
        /// GetApplicationsWithParentDetails load them even with no field selection.
        /// </summary>
        private void GetParents(Student student, DetailedApplication detailedApplication, bool isFetchingDataForCriteria = false)
        {
            // The && conditions bind before ||. The step returns when the selection is empty and
            // the call is not for criteria, or when the selection is non-empty but lacks Contacts.
            // For example, an empty selection with the flag true continues, while a selection
            // holding only Gender returns whatever the flag is.
            if (SyncFields.IsEmpty() && !isFetchingDataForCriteria || SyncFields.IsNotEmpty() && SyncFields.All(x => x.Code != Field.Contacts))
            {
                return;
            }

            // All contact relations are passed on together, along with the criteria flag, so
            // LoadParents receives the same mode as this call.
            var detailedContacts = detailedApplication.Contacts.Value.Cast<IContactRelation>().ToList<IContactRelation>();

            LoadParents(student, detailedContacts, isFetchingDataForCriteria);
        }
        /// <summary>
        /// Reads the family links through .Value and passes all of them to LoadFamilyLinks.
        /// </summary>
        private void GetFamilyLinks(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.FamilyLink))
            {
                return;
            }

            var detailedFamilyLinks = detailedApplication.FamilyLinks.Value.Cast<FamilyLink>().ToList<FamilyLink>();

            LoadFamilyLinks(student, detailedFamilyLinks);
        }

        /// <summary>
        /// Produces at most one weekly pattern, and only when every weekday from Monday to Friday
        /// has a non-blank meal type description.
        /// </summary>
        private void GetMealPattern(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MealPattern))
            {
                return;
            }

            var simsMealPatterns = new List<SimsMealPattern>();
            var simsMealPattern = new SimsMealPattern();
            // If any of the five days is missing or blank, the step returns and leaves
            // MealPatterns as it was. A partial week is never sent.
            if (detailedApplication.MondayMealType?.Description == null || detailedApplication.MondayMealType.Description.IsNullOrWhiteSpace() ||
                detailedApplication.TuesdayMealType?.Description == null || detailedApplication.TuesdayMealType.Description.IsNullOrWhiteSpace() ||
                detailedApplication.WednesdayMealType?.Description == null || detailedApplication.WednesdayMealType.Description.IsNullOrWhiteSpace() ||
                detailedApplication.ThursdayMealType?.Description == null || detailedApplication.ThursdayMealType.Description.IsNullOrWhiteSpace() ||
                detailedApplication.FridayMealType?.Description == null || detailedApplication.FridayMealType.Description.IsNullOrWhiteSpace())
            {
                return;
            }

            simsMealPattern.MondayMealType = detailedApplication.MondayMealType.Description;
            simsMealPattern.TuesdayMealType = detailedApplication.TuesdayMealType.Description;
            simsMealPattern.WednesdayMealType = detailedApplication.WednesdayMealType.Description;
            simsMealPattern.ThursdayMealType = detailedApplication.ThursdayMealType.Description;
            simsMealPattern.FridayMealType = detailedApplication.FridayMealType.Description;
            simsMealPatterns.Add(simsMealPattern);

            student.MealPatterns = simsMealPatterns;
        }

        /// <summary>
        /// Builds one entry per free school meal record. Dates equal to DateTime.MinValue become
        /// null, and no range check is applied.
        /// </summary>
        private void GetFreeMeal(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.FreeMeal))
            {
                return;
            }

            var detailedFreeSchoolMeal = detailedApplication.ApplicantFreeSchoolMeals.Cast<ApplicationFreeSchoolMeal>().ToList<ApplicationFreeSchoolMeal>();

            var freeMeals = new List<SimsFreeMeal>();
            foreach (var meal in detailedFreeSchoolMeal)
            {
                var freeMeal = new SimsFreeMeal
                {
                    StartDate = meal?.StartDate == DateTime.MinValue ? null : meal?.StartDate,
                    EndDate = meal?.EndDate == DateTime.MinValue ? null : meal?.EndDate,
                    Country = meal?.Country?.Description,
                    Note = meal?.Notes
                };
                freeMeals.Add(freeMeal);
            }

            student.FreeMeals = freeMeals;
        }

        /// <summary>
        /// This is gated by the SchoolHistory code, as GetSchoolHistory is, so both steps always
        /// run together.
        /// </summary>
        private void GetCurrentSchool(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.SchoolHistory))
            {
                return;
            }

            // Takes the first entry flagged as current. If none is flagged, or that entry has no
            // school, CurrentSchool is left unchanged.
            var currentSchool = detailedApplication.SchoolHistory.Cast<SchoolHistory>().FirstOrDefault(s => s.IsCurrentSchool);
            if (currentSchool?.School == null)
            {
                return;
            }

            var simsSchoolHistory = new SimsSchoolHistory
            {
                Name = currentSchool.School.Name,
                StartDate = currentSchool.DateOfArrival == DateTime.MinValue ? null : currentSchool?.DateOfArrival,
                EndDate = currentSchool.DateOfLeaving == DateTime.MinValue ? null : currentSchool?.DateOfLeaving,
                Current = currentSchool.IsCurrentSchool,
                ReasonForLeaving = currentSchool.ReasonForLeaving?.Description
            };
            student.CurrentSchool = simsSchoolHistory;
        }

        /// <summary>
        /// Copies every history entry that has a school. Entries without a school are skipped, and
        /// DateTime.MinValue arrival or leaving dates become null.
        /// </summary>
        private void GetSchoolHistory(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.SchoolHistory))
            {
                return;
            }

            var detailedSchoolHistory = detailedApplication.SchoolHistory.Cast<SchoolHistory>().ToList<SchoolHistory>();

            var simsSchoolHistories = new List<SimsSchoolHistory>();
            foreach (var history in detailedSchoolHistory)
            {
                if (history?.School == null)
                {
                    continue;
                }

                var schoolName = history.School;
                var simsSchoolHistory = new SimsSchoolHistory
                {
                    Name = schoolName.Name,
                    StartDate = history.DateOfArrival == DateTime.MinValue ? null : history?.DateOfArrival,
                    EndDate = history.DateOfLeaving == DateTime.MinValue ? null : history?.DateOfLeaving,
                    Current = history.IsCurrentSchool,
                    ReasonForLeaving = history.ReasonForLeaving?.Description
                };
                simsSchoolHistories.Add(simsSchoolHistory);
            }

            student.SchoolHistories = simsSchoolHistories;
        }

        /// <summary>
        /// SEN data is loaded by the applicant's PersonID rather than by the application ID.
        /// </summary>
        private void GetSen(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Sen))
            {
                return;
            }

            LoadSen(student, detailedApplication.PersonID);
        }

        /// <summary>
        /// Chooses one care authority description from the care records, or null when there are
        /// none.
        /// </summary>
        private void GetLocalAuthority(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.LocalAuthority))
            {
                return;
            }

            var simsPersonEntity = detailedApplication.CareRecords?.Cast<CareRecord>().ToList();

            string localAuthority = null;
            if (simsPersonEntity != null && simsPersonEntity.Any())
            {
                // An open record, one whose EndDate is DateTime.MinValue, wins first. Otherwise
                // the record with the latest EndDate is used. For example, if the open record has
                // no authority but a closed record has authority A, the fallback picks the closed
                // record and returns A.
                localAuthority = simsPersonEntity.FirstOrDefault(ic => ic.EndDate == DateTime.MinValue)?.CareAuthority?.Description ??
                                 simsPersonEntity.OrderByDescending(ic => ic.EndDate).FirstOrDefault()?.CareAuthority?.Description;
            }

            student.LocalAuthority = localAuthority;
        }

        /// <summary>
        /// Rebuilds the student's phone list from the application's phones.
        /// </summary>
        private void GetTelephone(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Telephone))
            {
                return;
            }

            // The list is reset first so only the application's phones are sent; LoadTelephone
            // gets an empty list when there are no phones.
            student.Telephones = new List<SimsTelephone>();
            // A missing phone collection or Value becomes an empty list rather than null.
            var detailedTelephones = detailedApplication.Phones?.Value?.Cast<Telephone>().ToList() ?? new List<Telephone>();

            LoadTelephone(detailedTelephones, student);
        }

        /// <summary>
        /// Replaces student.Agencies with a new list, discarding any earlier contents, then passes
        /// each linked medical practice to LoadMedicalAgency.
        /// </summary>
        private void GetMedicalAgency(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalAgency))
            {
                return;
            }

            var agencyLinkedStudents = detailedApplication.MedicalPractices.Value.Cast<AgencyLinkedStudent>().ToList<AgencyLinkedStudent>();

            student.Agencies = new List<SimsAgency>();
            foreach (var agencyLinkedStudent in agencyLinkedStudents)
            {
                LoadMedicalAgency(student, agencyLinkedStudent);
            }
        }

        /// <summary>
        /// Picks the first linked practice whose relation type description is exactly "Medical
        /// Centre". When none matches, null is passed to LoadAgency.
        /// </summary>
        private void GetAgency(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Agency))
            {
                return;
            }

            var agencyLinkedStudents = detailedApplication.MedicalPractices.Value.Cast<AgencyLinkedStudent>().ToList<AgencyLinkedStudent>();

            var agencyLinkedStudent = agencyLinkedStudents.FirstOrDefault(x => x.RelationType?.Description == "Medical Centre");
            LoadAgency(student, agencyLinkedStudent);
        }

        /// <summary>
        /// Uses the issuing nation of the first nationality record. With no records, Nationality is
        /// left unchanged.
        /// </summary>
        private void GetNationality(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Nationality))
            {
                return;
            }

            var detailedNationality = detailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().FirstOrDefault();
            if (detailedNationality != null)
            {
                student.Nationality = detailedNationality.IssuingNation?.NationDesc;
            }
        }

        /// <summary>
        /// Sets the main Email through LoadEmail and rebuilds Emails with one entry per address.
        /// </summary>
        private void GetEmail(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.EmailAddress))
            {
                return;
            }

            var detailedEmails = detailedApplication.Emails.Value.Cast<EMail>().ToList<EMail>();

            student.Email = LoadEmail(detailedEmails);
            student.Emails = new List<SimsEmail>();
            foreach (var email in detailedEmails)
            {
                var simsEmail = new SimsEmail
                {
                    Address = email.Address,
                    Location = email.Location?.Description,
                    Main = email.Main?.Code == "T",
                    Primary = email.Primary?.Code == "T",
                    Notes = email.Notes
                };
                student.Emails.Add(simsEmail);
            }
        }

        /// <summary>
        /// All residencies are passed to LoadAddress, not only the home address chosen earlier for
        /// HomeAddressId.
        /// </summary>
        private void GetAddress(Student student, DetailedApplication detailedApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Address))
            {
                return;
            }

            var detailedAddresses = detailedApplication.AddressCollection.Cast<ApplicationResidency>().ToList<ApplicationResidency>();

            LoadAddress(detailedAddresses, student);
        }
    }
}
