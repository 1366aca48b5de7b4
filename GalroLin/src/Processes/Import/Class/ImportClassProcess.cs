/*
 * Imports curriculum classes from SIMS and links them to GalroLinClass records held by the remote
 * school API. The constructor calls SimsHelpers.PopulateCaches before three loaders build lookups
 * of applications, curriculum students and schemes, and every Run call hands those lookups to a
 * StudentProcess. GetClasses reads class, group and band groups from CurrCache into SimsClass
 * rows. BindMatchingClasses attaches GalroLinClass entries from their stored SIMS IDs, and
 * AutoMatchingClasses then matches still unmatched rows by code, before
 * SyncSimsIdsBackToAdmissionPlus posts the resulting links. Failures are logged with Log.Debug and
 * turn into empty or partial results rather than exceptions.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common.Extensions;
using Newtonsoft.Json;
using SIMS.Entities;
using SIMS.Processes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Log = Common.Log;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Processes.Import.Class
{
    public class ImportClassProcess
    {
        /// <summary>
        /// The only group types GetClasses keeps; the == comparison there is case-sensitive.
        /// </summary>
        private const string GROUP_TYPE_CLASS = "Class";
        private const string GROUP_TYPE_GROUP = "Group";
        private const string GROUP_TYPE_BAND = "Band";

        /// <summary>
        /// Loaded once in the constructor and shared by every StudentProcess that Run creates, so
        /// imports see SIMS data as it stood at construction.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsApplications;
        private readonly SortedList<int, CurrStudentSummary> _allStudents;
        private readonly SortedList<string, CurrSchemeSummary> _allSchemes;

        public ImportClassProcess()
        {
            SimsHelpers.PopulateCaches();
            _simsApplications = LoadSimsApplications();
            _allStudents = LoadSimsCurriculumStudents();
            _allSchemes = LoadSchemes();
        }

        /// <summary>
        /// Load schemes and create a key as SchemeType + Scheme Name because we can create 2 schemes of the same type 
        /// (i.e. 2 schemes call “Year 9” of “NC Year” type). To count it as duplication, we will compare scheme type 
        /// and scheme name so we should only get one scheme from this list.
        /// </summary>
        /// <returns></returns>
        private SortedList<string, CurrSchemeSummary> LoadSchemes()
        {
            var result = new SortedList<string, CurrSchemeSummary>();

            try
            {
                for (int index = 0; index < CurrCache.Curriculum.SchemeCount; index++)
                {
                    var scheme = CurrCache.Curriculum.Scheme(index);
                    // A scheme of type "NC Year" named "Year 9" gets the key "NC YEAR|Year 9".
                    // Only the type is upper-cased, so names differing only in case stay separate
                    // keys.
                    var key = $"{scheme.SchemeType.ToUpper()}|{scheme.Name}";
                    // When two schemes share a key, the first one found in the cache is kept.
                    if (!result.ContainsKey(key))
                    {
                        result.Add(key, scheme);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Schemes added before the failure stay in the returned list, so the lookup can be
                // partial; a null curriculum ends here with an empty list.
                Log.Debug("Unexpected error", exception: ex);
            }

            return result;
        }

        private List<SimsMatchingPerson> LoadSimsApplications()
        {
            try
            {
                var processInstance = new SimsPersonProcess();
                return processInstance.GetAllSimsApplications();
            }
            catch (Exception exception)
            {
                // A failed load falls through to an empty list, so Run still works but finds no
                // applications.
                Log.Debug("Unexpected error", exception: exception);
            }

            return new List<SimsMatchingPerson>();
        }

        private SortedList<int, CurrStudentSummary> LoadSimsCurriculumStudents()
        {
            var result = new SortedList<int, CurrStudentSummary>();

            try
            {
                var browser = new CurrStudentBrowser();
                // Browses every curriculum student for today's date; the ArrayList cast throws if
                // Browse returns another type, and the catch below then yields an empty list.
                var students = (ArrayList)browser.Browse(null, null, browser.BrowseFilterAny, null, null, null, null, null, null, DateTime.Today, false);

                foreach (CurrStudentSummary student in students)
                {
                    // Keeps the first summary per PersonID, so duplicates from the browser are
                    // dropped.
                    if (!result.ContainsKey(student.PersonID))
                    {
                        result.Add(student.PersonID, student);
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                Log.Debug("Unexpected error", exception: exception);
            }

            return result;
        }

        public List<SimsClass> GetClasses()
        {
            List<SimsClass> simsClasses = new List<SimsClass>();

            try
            {
                // Without a curriculum cache there is nothing to read, so an empty list is
                // returned.
                if (CurrCache.Curriculum == null)
                {
                    return simsClasses;
                }

                // Get list of all SIMS groups with Group Type are "Group", "Class" or "Band"
                var classes = new List<CurrGroup>();
                for (int index = 0; index < CurrCache.Curriculum.GroupCount; index++)
                {
                    var @class = CurrCache.Curriculum.Group(index);
                    classes.Add(@class);
                }
                // Requiring BelongsToScheme lets the projection below dereference the scheme, its
                // group and its date set without null checks.
                var lstSimsClasses = classes.Where(x => (x.GroupType == GROUP_TYPE_CLASS || x.GroupType == GROUP_TYPE_GROUP || x.GroupType == GROUP_TYPE_BAND) && x.BelongsToScheme != null).ToList();

                // A lazy sequence, enumerated again for each class's subject lookup.
                var subjects = SIMS.Entities.CensusCache.StarSubjects.Value.Cast<CensusLearningAimLookup>();

                // simsClasses is assigned only after ToList completes, so if any row throws (for
                // example an empty DateSet) the catch returns the empty list, not a partial one.
                simsClasses = lstSimsClasses.Select(x => new SimsClass()
                {
                    SimsClassId = x.GroupID,
                    ClassName = x.ShortName,
                    Supervisor = x.BelongsToScheme.Group.Supervisors.Cast<CurrSupervisor>().ToList().Where(s => s.Main).Select(y => y.Employee.ChosenFullName).FirstOrDefault(),
                    SchemaName = x.BelongsToScheme.Scheme.Name,
                    SchemaType = x.BelongsToScheme.Scheme.SchemeType,
                    // A class taught to no year group goes under the year groups' "Unassigned" entry.
                    YearGroup = x.YearGroup?.Description ?? "Unassigned",
                    StartDate = x.BelongsToScheme.DateSet[0].Start,
                    EndDate = x.BelongsToScheme.DateSet[0].End,
                    Subject = subjects.FirstOrDefault(s => s.ID == x.SubjectID)?.Description
                })
                    .ToList();

                return simsClasses;

            }
            catch (Exception ex)
            {
                Log.Debug("Exception occurs while trying to get SIMS Classes", exception: ex);
            }

            return simsClasses;
        }

        /// <summary>
        /// Marks as matched each SimsClass whose ID appears in a GalroLinClass's SimsId list; a
        /// GalroLinClass holding IDs 12 and 15 is added to both rows. Selections are appended, not
        /// cleared, so existing entries stay.
        /// </summary>
        public List<SimsClass> BindMatchingClasses(List<SimsClass> simsClasses, ObservableCollection<GalroLinClass> galroLinClasses)
        {
            //Get Admissions+ classes that are matching
            foreach (var galroLinClass in galroLinClasses.Where(x => x.SimsId != null && x.SimsId.Count > 0).ToList())
            {
                //Bind Selected Admissions+ classes to Sims Class
                foreach (var simsClass in simsClasses.Where(x => galroLinClass.SimsId.Contains(x.SimsClassId)).ToList())
                {
                    if (simsClass.SelectedGalroLinClasses == null)
                    {
                        simsClass.SelectedGalroLinClasses = new ObservableCollection<GalroLinClass>();
                    }
                    simsClass.SelectedGalroLinClasses.Add(galroLinClass);
                    simsClass.IsMatched = true;
                }
            }

            //Bind all Admissions+ classes to every Sims Class
            foreach (SimsClass simsClass in simsClasses)
            {
                // ToList gives each row its own list holding every GalroLinClass, which is the set
                // of choices offered for that row.
                simsClass.GalroLinClasses = galroLinClasses.ToList();
            }

            return simsClasses;
        }

        public List<SimsClass> AutoMatchingClasses(List<SimsClass> simsClasses, ObservableCollection<GalroLinClass> galroLinClasses)
        {
            // With either list empty no match is possible, so the input is returned unchanged.
            if (!simsClasses.Any() || !galroLinClasses.Any())
            {
                return simsClasses;
            }

            foreach (var simsClass in simsClasses)
            {
                // Rows already matched by stored IDs are skipped, so their links are never
                // replaced by a name match.
                if (!simsClass.IsMatched)
                {
                    // Compares each Code with the class's ShortName after ToLowerTrim on both;
                    // entries with a null code, or a row with a null name, never match.
                    var matchingClasses = galroLinClasses.Where(c => c.Code != null && simsClass.ClassName != null && c.Code.ToLowerTrim() == simsClass.ClassName.ToLowerTrim()).ToList();
                    if (matchingClasses.IsNotEmpty())
                    {
                        simsClass.IsMatched = true;
                        // Replaces any earlier selection with every GalroLinClass whose code
                        // matched, so one row can link to several.
                        simsClass.SelectedGalroLinClasses = matchingClasses.ToObservableCollection();
                    }
                }
            }

            return simsClasses;
        }

        public bool SyncSimsIdsBackToAdmissionPlus(List<SimsClass> simsClasses, ObservableCollection<GalroLinClass> galroLinClasses)
        {
            try
            {
                // Nothing to link, so no request is sent and the call counts as success.
                if (!simsClasses.Any() || !galroLinClasses.Any())
                {
                    return true;
                }

                var newSimsClassIds = simsClasses.Where(x => x.SelectedGalroLinClasses != null && x.SelectedGalroLinClasses.Any()).ToList();

                var records = new List<MultiSimsIds.Record>();
                var dict = new Dictionary<string, List<string>>();

                // Inverts the row-to-selection links into GalroLinId to SIMS class IDs; if class A
                // is selected on rows 12 and 15, dict["A"] becomes ["12", "15"].
                foreach (var simsClass in newSimsClassIds)
                {
                    foreach (var galroLinClass in simsClass.SelectedGalroLinClasses)
                    {
                        var galroLinId = galroLinClass.GalroLinId;
                        if (!dict.ContainsKey(galroLinId))
                        {
                            var simsId = new List<string> { simsClass.SimsClassId.ToString() };
                            dict.Add(galroLinId, simsId);
                        } 
                        else
                        {
                            dict[galroLinId].Add(simsClass.SimsClassId.ToString());
                        }
                    }
                }

                foreach (var item in dict)
                {
                    var record = new MultiSimsIds.Record()
                    {
                        SimsId = item.Value,
                        GalroLinId = item.Key,
                        Type = UpdateSimsIdType.Clazz.ToString()
                    };

                    records.Add(record);
                }

                //Resetting all non matched Sims IDs as empty
                var matchedClassIds = dict.Keys.ToList();
                foreach (var galroLinClass in galroLinClasses.Where(x => !matchedClassIds.Contains(x.GalroLinId.ToString())).ToList())
                {
                    var record = new MultiSimsIds.Record()
                    {
                        SimsId = new List<string>(),
                        GalroLinId = galroLinClass.GalroLinId,
                        Type = UpdateSimsIdType.Clazz.ToString()
                    };

                    records.Add(record);
                }

                var bodyData = new MultiSimsIds
                {
                    Records = records
                };

                Log.Debug($"Sync SimsIds back to Admissions+: {JsonConvert.SerializeObject(bodyData)}");

                // Fire-and-forget: the method returns true once the post is queued, and an error
                // raised by the post itself is not seen by this catch.
                Task.Run(() => ApiExtensions.Post<MultiSimsIds.Response>(Helpers.Session.SchoolApiUrl, "update_sims_id", bodyData));

            }
            catch (Exception ex)
            {
                Log.Debug("Could not sync back SIMS ID for Admissions+ classes", exception: ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Import class for student
        /// Get List matching Sims classes with Admissions+ classes
        /// </summary>
        /// <param name="student">Admissions+ student</param>
        /// <param name="simsClasses">List mathcing classes</param>
        public void Run(Student student, List<SimsClass> simsClasses)
        {
            try
            {
                // Built per student with the shared lookups loaded in the constructor; ImportType
                // is set before Import so the student carries the class-import type while it runs.
                var processInstance = new StudentProcess(_simsApplications, _allStudents, _allSchemes);
                student.ImportType = ImportType.ImportStudentClass;
                student.SyncResult = processInstance.Import(student, simsClasses);
                processInstance.UnSubscribeEvent();
                LogWriter.PrintStudentResult(student, SyncType.ImportClasses, CategorySyncType.Class);

                // The student's SIMS ID is posted back only after a successful import.
                if (!student.SyncResult.IsSuccess)
                {
                    return;
                }

                //Sync back to Admissions+
                //Sync SIMS Student Class ID back to Admissions+
                try
                {
                    // A single record carries the student's SIMS ID against its GalroLinId, typed
                    // as StudentClass.
                    var simsIds = new SimsIds
                    {
                        Records = new List<SimsIds.Record>
                        {
                            new SimsIds.Record()
                            {
                                SimsId = student.SimsStudentId.ToString(),
                                GalroLinId = student.GalroLinId,
                                Type = UpdateSimsIdType.StudentClass.ToString()
                            }
                        }
                    };

                    Log.Debug($"Sync SimsIds back to Admissions+: {JsonConvert.SerializeObject(simsIds)}");

                    Task.Run(() => ApiExtensions.Post<SimsIds.Response>(Helpers.Session.SchoolApiUrl, "update_sims_id", simsIds));

                }
                catch (Exception ex)
                {
                    Log.Debug("Could not sync back SIMS Student Class ID to Admissions+", exception: ex);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Exception occurs while trying to import class for student", exception: ex);
            }
        }

        /// <summary>
        /// Runs a SIMS course membership update and logs its result; any exception is logged and
        /// not rethrown, so callers get no failure signal.
        /// </summary>
        public void UpdateCourseMemberShip()
        {
            try
            {
                var example = new CurrUpdateCourseMembership();
                var result = example.Execute();

                Log.Debug($"Update Course Membership with result '{result}'");
            }
            catch (Exception ex)
            {
                Log.Debug("Exception occurs while trying to Update Course Membership", exception: ex);
            }
        }
    }
}
