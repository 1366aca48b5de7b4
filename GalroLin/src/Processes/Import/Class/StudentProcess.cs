using System;
using System.Collections.Generic;
using System.Linq;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using static GalroLin.Helpers.Enums;
using GalroLin.Processes.Import.Application;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using JetBrains.Annotations;
using Log = Common.Log;
using SIMS.Entities;
using SIMS.Processes.Admissions;
using SIMS.Processes;

namespace GalroLin.Processes.Import.Class
{
    /// <summary>
    /// Process that import <see cref="StudentClass"/> into SIMS
    /// </summary>
    public class StudentProcess : BaseProcess
    {
        /// <summary>
        /// This may be null or empty; SearchPersonId then skips the reference-number and UPN
        /// matches.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsApplications;
        private readonly SortedList<int, CurrStudentSummary> _allStudents;
        private readonly SortedList<string, CurrSchemeSummary> _allSchemes;

        private const string PROCESS_PREFIX = "Import Student Classes:";

        /// <summary>
        /// Instantiates a new process for importing A+ <see cref="StudentClass"/> into SIMS
        /// </summary>
        /// <param name="simsApplications">available SIMS matching students returned from SIMS</param>
        /// <param name="allStudents">all available SIMS students accessible by user</param>
        /// <param name="allSchemes">all available SIMS curriculum schemes accessible by user</param>
        public StudentProcess(List<SimsMatchingPerson> simsApplications, SortedList<int, CurrStudentSummary> allStudents, SortedList<string, CurrSchemeSummary> allSchemes)
            : base(true)
        {
            // Subscribing to SIMS messages happens in base(true); this instance never unsubscribes
            // itself, so its owner has to call UnSubscribeEvent.
            _simsApplications = simsApplications;
            _allStudents = allStudents;
            _allSchemes = allSchemes;
        }

        /// <summary>
        /// Imports A+ <see cref="StudentClass"/> into SIMS
        /// </summary>
        /// <param name="student">A+ student that has SIMS class information to be imported</param>
        /// <param name="simsClasses">available school classes in SIMS</param>
        /// <returns><see cref="SyncResult"/></returns>
        public SyncResult Import(Models.App.Student student, List<SimsClass> simsClasses)
        {
            try
            {
                Info.Add($"Import Classes For Student: ({student})");

                // Search for person using the application reference number if one is available
                int? simsStudentId = SearchPersonId(student);

                // A person id of zero or below is treated the same as no match.
                if (simsStudentId == null || simsStudentId <= 0)
                {
                    Errors.Add(new Error($"Import Student Classes: System tried to match existing Application/Student by Application Reference Number '{student.ApplicationReferenceNumber}', " +
                                         $"SIMS Student ID '{student.SimsStudentId}' and SIMS Admission Number '{student.SimsAdmissionNumber}' but still can not find that Application/Student. " +
                                         "The student could not be found or has been deleted in SIMS. Please ensure an application for this student has first been imported from Admissions+ to SIMS using the 'Import Applications area'", AnalyticCategories.ImportClass, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return Fail();
                }

                // make sure the student has a class belongs to
                if (student.Classes == null || !student.Classes.Any())
                {
                    Errors.Add(new Error($"Import Student Classes: There are no classes for student '{student.LegalForename} {student.LegalSurname}' to import, please assign classes for this student from Admissions+", AnalyticCategories.ImportClass, AnalyticTypes.ValidationError));
                    return Fail();
                }

                // import each class of the student separately into SIMS
                foreach (StudentClass studentClass in student.Classes)
                {
                    // A new ClassProcess is made for each class so its error lists and loaded
                    // scheme never carry over from the previous class.
                    var classProcess = new ClassProcess(_allStudents, _allSchemes);
                    // Every class is attempted even after an earlier one fails; the outcome of
                    // each is kept on the class itself.
                    studentClass.SyncResult = classProcess.Import(student, simsStudentId.Value, studentClass, simsClasses);
                }

                // check whether all classes have been fully imported
                foreach (StudentClass studentClass in student.Classes)
                {
                    // A class with a null SyncResult is not counted as a failure here.
                    if (studentClass.SyncResult != null && !studentClass.SyncResult.IsSuccess)
                    {
                        Errors.Add(new Error($"Import Student Classes: One or more classes are fail to import, please check each class item for detailed error messages", AnalyticCategories.ImportClass, AnalyticTypes.None));
                        return Fail();
                    }
                }

                Successes.Add($"Import Student Classes: Import classes for student '{student.LegalForename} {student.LegalSurname}' successfully");
                return Success();
            }
            catch (Exception e)
            {
                Errors.Add(new Error($"Import Student Classes: Exception occurs while trying to import class for student", AnalyticCategories.ImportClass, AnalyticTypes.ProgrammingError, e));
                return Fail();
            }
        }

        /// <summary>
        /// Tries to find the student's person id from SIMS using one or multiple options (i.e. application reference number, unique pupil number, SIMS application id, SIMS Student ID and/or admission number)
        /// </summary>
        /// <param name="student"><see cref="Models.App.Student"/> to search for</param>
        /// <returns>Person Id or null</returns>
        [CanBeNull]
        public int? SearchPersonId(Models.App.Student student)
        {
            try
            {
                // #1 Try to match the student using the application reference number as SIMS stores this against the applicants
                if (student.ApplicationReferenceNumber.IsNotNullOrWhiteSpace() && _simsApplications != null && _simsApplications.Any())
                {
                    // The comparison ignores case and surrounding whitespace, and the first match
                    // wins if two applications share a reference.
                    SimsMatchingPerson simsStudent = _simsApplications.FirstOrDefault(x =>
                        x.ApplicationReferenceNumber != null &&
                        x.ApplicationReferenceNumber.ToLowerTrim() == student.ApplicationReferenceNumber.ToLowerTrim());
                    if (simsStudent != null)
                    {
                        student.MatchedToSimsBy = "application_reference_number";
                        return simsStudent.SimsPersonId;
                    }
                }

                // #2 Try to match the using the Unique Pupil Number if no match found in #1 above
                if (student.UniquePupilNumber.IsNotNullOrWhiteSpace() && _simsApplications != null && _simsApplications.Any())
                {
                    // This runs only when the reference number gave no match.
                    SimsMatchingPerson simsStudent = _simsApplications.FirstOrDefault(x =>
                        x.UniquePupilNumber != null &&
                        x.UniquePupilNumber.ToLowerTrim() == student.UniquePupilNumber.ToLowerTrim());
                    if (simsStudent != null)
                    {
                        student.MatchedToSimsBy = "unique_pupil_number";
                        return simsStudent.SimsPersonId;
                    }
                }

                // #3 If we have neither the SIMS Student ID nor the SIMS Admission Number then we try to match the student using the SIMS Application Id,
                // otherwise we try to match the student using their SIMS Student ID or Admission Number
                if (student.SimsStudentId == null && student.SimsAdmissionNumber.IsNullOrWhiteSpace())
                {
                    if (student.SimsApplicationId != null)
                    {
                        var maintainAppProcess = new MaintainApplication();
                        maintainAppProcess.RetrieveApplication(student.SimsApplicationId.Value);
                        // MatchedToSimsBy is set even when no application is found and the method
                        // returns null.
                        student.MatchedToSimsBy = "sims_application_id";

                        // A missing DetailedApplication produces null, which Import reports as not
                        // found.
                        return maintainAppProcess.DetailedApplication?.PersonID ?? default(int?);
                    }
                }
                else
                {
                    // try to search the student using admission number - this will first try to get the student through Student ID, if not found will try Admission Number
                    ImportStudentProcess importStudentProcess = new ImportStudentProcess();
                    EditStudentInformation student2 = importStudentProcess.SearchStudent(student.SimsStudentId, student.SimsAdmissionNumber);
                    {
                        if (student2 != null)
                        {
                            student.MatchedToSimsBy = "sims_student_id_or_admission_number";
                            return student2.PersonID;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions here are logged and swallowed, so the caller just sees null and
                // reports the student as not found.
                Log.Debug("Import Student Classes: Could not search Person Id from student data returned from API", e);
            }

            return default(int?);
        }
    }
}
