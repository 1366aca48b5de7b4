using System;
using System.Collections.Generic;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using JetBrains.Annotations;
using SIMS.Entities;
using SIMS.Processes;

namespace GalroLin.Processes.Import.Class
{
    /// <summary>
    /// Process that import <see cref="StudentClass"/> into SIMS
    /// </summary>
    public class ClassProcess : BaseProcess
    {
        /// <summary>
        /// Keyed by SIMS person id; CreateMember uses it only when the person is not already in the
        /// loaded scheme.
        /// </summary>
        private readonly SortedList<int, CurrStudentSummary> _allStudents;
        /// <summary>
        /// Keys take the form "TYPEUPPER|Name", which is the shape LoadStudentBelongsToSchemes
        /// builds when it looks a scheme up.
        /// </summary>
        private readonly SortedList<string, CurrSchemeSummary> _allSchemes;
        /// <summary>
        /// This holds only the scheme for the class currently being processed; it is replaced on
        /// each loop pass in Import.
        /// </summary>
        private CurrSchemeDetail _currSchemeDetailProcess;
        private SortedList<int, CurrStudent> _studentBelongsToSchemes;

        private const string PROCESS_PREFIX = "Import Class:";

        /// <summary>
        /// Instantiates a new process for importing A+ <see cref="StudentClass"/> into SIMS
        /// </summary>
        /// <param name="allStudents">all available SIMS students accessible by user</param>
        /// <param name="allSchemes">all available SIMS curriculum schemes accessible by user</param>
        public ClassProcess(SortedList<int, CurrStudentSummary> allStudents, SortedList<string, CurrSchemeSummary> allSchemes)
            : base(false)
        {
            _allStudents = allStudents;
            _allSchemes = allSchemes;
        }

        /// <summary>
        /// Imports A+ <see cref="StudentClass"/> into SIMS
        /// </summary>
        /// <param name="student">A+ student that has SIMS class information to be imported</param>
        /// <param name="personId">SIMS person id of the A+ student that has been accepted from A+</param>
        /// <param name="studentClass">A+ class that has information to be imported</param>
        /// <param name="simsClasses">available school classes in SIMS</param>
        /// <returns><see cref="SyncResult"/></returns>
        [NotNull]
        public SyncResult Import([NotNull] Models.App.Student student, int personId, StudentClass studentClass, List<SimsClass> simsClasses)
        {
            Info.Add(string.Format("{0} ({1})", PROCESS_PREFIX, studentClass));
            // Each class in matchedClasses is saved on its own, so a failure partway through
            // leaves the earlier classes already saved in SIMS.
            try
            {
                // sims classes are unique by id but can have duplicate name
                // e.g. 3z1, 3z1 exist. So we use '.Where' to search all of them
                List<SimsClass> matchedClasses =
                    simsClasses
                    .Where
                    (
                        x =>
                        x.SelectedGalroLinClasses != null &&
                        x.SelectedGalroLinClasses.Any() &&
                        x
                        .SelectedGalroLinClasses
                        .Select(c => c.GalroLinId)
                        .ToList()
                        .Contains(studentClass.GalroLinId)
                    )
                    .ToList();

                // An empty or null-free list of selections still ends up here; a class with no
                // GalroLin selections can never match.
                if (!matchedClasses.Any())
                {
                    Errors.Add(new Error($"{PROCESS_PREFIX} Admissions+ Class '{studentClass.FullClassName}' is not matched to any SIMS classes. Please try to match it to an existing SIMS class in 'Class Matching' step", AnalyticCategories.ImportClass, AnalyticTypes.ValidationError));
                    return Fail();
                }

                foreach (SimsClass matchedClass in matchedClasses)
                {
                    // load students belong to schemes with the scheme name specified
                    if (!LoadStudentBelongsToSchemes(matchedClass))
                    {
                        Errors.Add(new Error($"{PROCESS_PREFIX} Could not load scheme name '{matchedClass.SchemaName}' and scheme type '{matchedClass.SchemaType}' for class '{matchedClass.ClassName}' from SIMS", AnalyticCategories.ImportClass, AnalyticTypes.ProgrammingError));
                        return Fail();
                    }

                    // assign student personId to the curr group with the class name in the loaded scheme
                    // each class imported for the student is added and saved independently
                    if (!CreateMember(personId, matchedClass))
                    {
                        Errors.Add(new Error($"{PROCESS_PREFIX} Could not import class for student '{student.LegalForename} {student.LegalSurname}' with SIMS Person ID '{personId}'. " +
                                             "Please make sure you already Accepted/Admitted your student and your student's Date of Admission is matching with selected Academic Year. A valid student for class import should be available in Focus > Student > Curriculum Assignment by Student in SIMS.net", AnalyticCategories.ImportClass, AnalyticTypes.ValidationError));
                        return Fail();
                    }

                    // Valid() runs after the member has been added, so it checks the scheme
                    // together with the new assignment, before Save commits it.
                    if (!_currSchemeDetailProcess.Valid())
                    {
                        Errors.Add(new Error($"{PROCESS_PREFIX} Curriculum scheme detail process data is invalid", AnalyticCategories.ImportClass, AnalyticTypes.ValidationError));
                        return Fail();
                    }

                    // saves newly added class students
                    if (!_currSchemeDetailProcess.Save())
                    {
                        Errors.Add(new Error($"{PROCESS_PREFIX} Failed to save curriculum scheme detail process data", AnalyticCategories.ImportClass, AnalyticTypes.ProgrammingError));
                        return Fail();
                    }

                    Successes.Add($"{PROCESS_PREFIX} Assigned student '{student.LegalForename} {student.LegalSurname}' to SIMS class '{matchedClass.ClassName}' successfully");
                }

                return Success();
            }
            catch (Exception e)
            {
                Errors.Add(new Error($"{PROCESS_PREFIX} Exception occurs while trying to import class data", AnalyticCategories.ImportClass, AnalyticTypes.ProgrammingError, e));
                return Fail();
            }
        }

        /// <summary>
        /// Loads <see cref="CurrStudent"/> that has been put to <see cref="CurrSchemeSummary"/>
        /// </summary>
        /// <param name="simsClass">SIMS class info</param>
        /// <returns>true if loaded successfully, false is loading failed</returns>
        public bool LoadStudentBelongsToSchemes([NotNull] SimsClass simsClass)
        {
            // clear existing scheme
            _currSchemeDetailProcess = null;
            // Both fields are reset first, so a failed lookup leaves _currSchemeDetailProcess null
            // and no stale scheme from an earlier class is reused.
            _studentBelongsToSchemes = new SortedList<int, CurrStudent>();

            string schemeType = simsClass.SchemaType;
            string schemeName = simsClass.SchemaName;
            // Only the type is upper-cased and the name is kept as it is, so the name must match
            // the key exactly, including case.
            string schemeKey = $"{schemeType.ToUpper()}|{schemeName}";

            // choose correct curriculum scheme based on SIMS class
            if (_allSchemes.ContainsKey(schemeKey))
            {
                _currSchemeDetailProcess = new CurrSchemeDetail();
                CurrSchemeSummary currSchemeSummary = _allSchemes[schemeKey];
                // Load fills Students and Scheme, and CreateMember reads both afterwards.
                _currSchemeDetailProcess.Load(currSchemeSummary);

                // get students belong to the curriculum scheme
                foreach (CurrStudent student in _currSchemeDetailProcess.Students)
                {
                    // allow unique person id only in our collection
                    if (!_studentBelongsToSchemes.ContainsKey(student.PersonID))
                    {
                        // If a person appears more than once in the scheme, only the first
                        // CurrStudent is kept, and that is the one UpdateStudent will target.
                        _studentBelongsToSchemes.Add(student.PersonID, student);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a class member and assigns to student in SIMS
        /// </summary>
        /// <param name="personId">SIMS person id of the A+ student that has been accepted from A+</param>
        /// <param name="simsClass">SIMS class info</param>
        /// <returns>true if member creation successful, false if creation was not successful</returns>
        public bool CreateMember(int personId, [NotNull] SimsClass simsClass)
        {
            // schemes must not be strict
            string className = simsClass.ClassName;
            // This must be set before the group is assigned, because AssignToGroup reads Strict.
            _currSchemeDetailProcess.Strict = false;

            var currGroup = default(CurrGroup); // selected group allow the student to be assigned to proper group class

            // try to load the group with the classname for assigning the student belongs to the class with the className
            for (int i = 0; i < _currSchemeDetailProcess.Scheme.DestinationGroups.Count; i++)
            {
                // Only the first group whose Description matches is used, so if two groups share a
                // name, the later one is never assigned.
                CurrGroup group = _currSchemeDetailProcess.Scheme.DestinationGroups[i].Group;
                // note that Description is the class name
                if (group.Description == className)
                {
                    currGroup = group;
                    break;
                }
            }

            if (currGroup == null)
            {
                Debugs.Add($"{PROCESS_PREFIX} Could not get group name '{className}' from SIMS");
                return false;
            }

            // make sure the student is returned from SIMS and existing in the current scheme we chose
            CurrStudent currStudentToAssign = default(CurrStudent);
            if (_studentBelongsToSchemes.ContainsKey(personId))
            {
                currStudentToAssign = _studentBelongsToSchemes[personId];
            }
            else if (_allStudents.ContainsKey(personId))
            {
                CurrStudentSummary existingStudent = _allStudents[personId];
                // A person who is not yet in the scheme is added to it here and cached in the
                // list, so a second class in the same scheme does not add them twice.
                currStudentToAssign = _currSchemeDetailProcess.AddStudent(existingStudent);
                _studentBelongsToSchemes.Add(personId, currStudentToAssign);
            }

            if (currStudentToAssign == null)
            {
                Debugs.Add($"{PROCESS_PREFIX} Could not get existing student SIMS ID '{personId}' from SIMS that is available for class import");
                return false;
            }

            // The change is made on a copy, and UpdateStudent gets both the original and the copy
            // so the scheme can swap one for the other.
            CurrStudent memberStudent = new CurrStudent(currStudentToAssign);

            // update the student with the original student information and the assigned group
            memberStudent.AssignToGroup(currGroup, _currSchemeDetailProcess.EDR, _currSchemeDetailProcess.Strict);

            _currSchemeDetailProcess.UpdateStudent(currStudentToAssign, memberStudent);
            return true;
        }


    }
}
