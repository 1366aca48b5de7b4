/*
 * Gathers SIMS aspects, current students and applications, then checks transition data fetched
 * from the A+ server for each student against them, recording errors, warnings and info on each
 * item's or student's SyncResult. The view model keeps these lists and one
 * ImportTransitionDataProcess, which does the actual SIMS writes; LoadSimsApplicationData and
 * SyncStudentTransitionData hand their lists to that process. The load methods are meant to run
 * before any sync, because the checks look only in the lists already filled here.
 * AllTransitionData must be set before students with transition data are synced. Afterwards the
 * two SyncSims…BackToGalroLin methods post the resulting ids back to the school API.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Newtonsoft.Json;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApplicationBrowserMode = GalroLin.Helpers.Enums.ApplicationBrowserMode;
using AnalyticCategories = GalroLin.Helpers.Enums.AnalyticCategories;
using AnalyticTypes = GalroLin.Helpers.Enums.AnalyticTypes;
using Exception = System.Exception;

namespace GalroLin.ViewModels
{
    public class ImportTransactionDataProcessViewModel : StudentProcessViewModel
    {
        /// <summary>
        /// Aspect items whose ids SyncSimsAspectIdBackToGalroLin posts back, one record per item.
        /// </summary>
        public List<TransitionDataItem> TransitionData { get; set; } = new List<TransitionDataItem>();
        /// <summary>
        /// Filled by SyncStudentTransitionData, one entry per student synced, whether or not the
        /// sync succeeded.
        /// </summary>
        public List<Student> Students { get; set; } = new List<Student>();
        public List<SimsAspect> SimsAspects { get; set; } = new List<SimsAspect>();
        /// <summary>
        /// Appended to, never cleared, so calling LoadSimsStudentData twice lists each student
        /// twice.
        /// </summary>
        public List<ExportableStudent> SimsStudents { get; set; } = new List<ExportableStudent>();
        public List<ExportableApplication> SimsApplications { get; set; } = new List<ExportableApplication>();
        /// <summary>
        /// Has no initial value; SyncStudentTransitionData filters each student's items against it,
        /// so an unset list makes that filter throw, and the catch then records an error for the
        /// student.
        /// </summary>
        public List<TransitionDataItem> AllTransitionData { get; set; }
        /// <summary>
        /// One instance for the view model's lifetime, so state such as InvalidTransitionDataItems
        /// builds up across calls.
        /// </summary>
        private readonly ImportTransitionDataProcess _importTransitionDataProcess
            = new ImportTransitionDataProcess();

        public void LoadSimsAspectData()
        {
            // Takes whatever list the process exposes; nothing is fetched from SIMS here.
            SimsAspects = _importTransitionDataProcess.SimsAspects;
        }

        public void LoadSimsStudentData()
        {
            try
            {
                var process = new SimsStudentProcess();
                // Birthdays come from a separate query and are joined by PersonId below; a student
                // with no match gets a null DateOfBirth.
                var studentBirthdays = process.GetStudentBirthday();
                var simsStudents = process.GetSimsCurrentStudents();
                foreach (var simsStudent in simsStudents)
                {
                    // Linear search per student, so the join costs students × birthdays
                    // comparisons.
                    var studentBirthday = studentBirthdays.FirstOrDefault(x => x.PersonId == simsStudent.PersonID);
                    var student = new ExportableStudent(simsStudent, "")
                    {
                        DateOfBirth = studentBirthday?.DateOfBirth
                    };
                    SimsStudents.Add(student);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; students added before the failure stay in the list.
                Common.Log.Event("Cannot get SIMS student data", ex);
            }
        }

        public void LoadSimsApplicationData()
        {
            try
            {
                var exportApplicationProcess = new Processes.Export.ExportApplicationProcess();
                // AnyIncludeAdmitted brings admitted applications in too, which lets
                // SyncTransitionData tell "admitted" apart from "not found".
                var simsApplications = exportApplicationProcess.GetSimsApplications(ApplicationBrowserMode.AnyIncludeAdmitted);
                foreach (var simsApplication in simsApplications)
                {
                    var exportableApplication = new ExportableApplication(simsApplication);
                    SimsApplications.Add(exportableApplication);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Event("Cannot get SIMS application data", ex);
            }
            finally
            {
                // Runs even when the fetch fails, so the process always gets the list, which may
                // then be partial or empty.
                _importTransitionDataProcess.SimsApplications = SimsApplications;
            }
        }

        public void SyncTransitionQuestions(TransitionDataItem transitionDataItem)
        {
            // Resets the item's result so messages from an earlier run are not carried over.
            transitionDataItem.SyncResult = transitionDataItem.InitSyncResult();
            // A null AspectId means the item has no SIMS aspect yet and one is to be created; a
            // name clash with an existing SIMS aspect is recorded as an error rather than creating
            // a second aspect of that name.
            if (transitionDataItem.AspectId == null)
            {
                transitionDataItem.IsNewAspect = true;
                var aspect = SimsAspects.FirstOrDefault(a => a.Name == transitionDataItem.AspectName);
                if (aspect == null)
                {
                    _importTransitionDataProcess.CreateNewAspect(transitionDataItem);
                }
                else
                {
                    var errMessage = $"Create Aspect: One of the aspect names in your database seems to be different from when you first configured this system." +
                                        $"We have not imported data into this particular aspect: '{transitionDataItem.AspectName}'";
                    transitionDataItem.SyncResult.Errors.Add(new Error(errMessage, AnalyticCategories.CreateAspect, AnalyticTypes.ValidationError));
                }
            }
            else
            {
                transitionDataItem.IsNewAspect = false;
                // An existing aspect is matched by SIMS id, not by name, so a renamed aspect still
                // updates.
                var aspect = SimsAspects.FirstOrDefault(a => a.SimsId == transitionDataItem.AspectId);
                if (aspect != null)
                {
                    _importTransitionDataProcess.UpdateAspect(transitionDataItem);
                }
                else
                {
                    // Recording the item here is what makes IsInvalidAspectData return true.
                    _importTransitionDataProcess.InvalidTransitionDataItems.Add(transitionDataItem);
                    var errMessage = $"Update Aspect: System tried to match existing aspect '{transitionDataItem.AspectName}' by id '{transitionDataItem.AspectId}' but can not find that Aspect. " +
                                     $"{Environment.NewLine}The aspect could not be found or has been deleted in SIMS. " +
                                     $"{Environment.NewLine}To fix this, please click on 'FIX ASPECTS NOT FOUND IN SIMS' button at the bottom and try to import the transition data again";
                    transitionDataItem.SyncResult.Errors.Add(new Error(errMessage, AnalyticCategories.CreateAspect, AnalyticTypes.ValidationError));
                }
            }
        }

        public void SyncStudentTransitionData(Student student, string formId)
        {
            try
            {
                student.SyncResult = student.InitSyncResult();
                var queryParams = new
                {
                    form_id = formId,
                    admp_id = student.GalroLinId
                };
                // Blocks on the API call; a failure surfaces as an exception from Result and lands
                // in the catch below. Only the first tuple element, the student, is used.
                var (apiStudent, _, _, _) = Task.Run(() => ApiExtensions
                        .Get<Student>(Session.SchoolApiUrl, "transition_tool_student", queryParams))
                    .Result;
                // The student is still added so it shows in the results with its error; returning
                // here also skips the final hand-off of Students to the process.
                if (apiStudent == null)
                {
                    student.SyncResult.Errors.Add(new Error("Cannot get student data from A+ server.", AnalyticCategories.StudentAspect, AnalyticTypes.ServerError));
                    Common.Log.Event("Something went wrong with the API");
                    Students.Add(student);
                    return;
                }

                student.TransitionData = apiStudent.TransitionData ?? new List<TransitionDataItem>();
                // Keeps only items whose aspect name matches an active entry in AllTransitionData.
                // For example, with "Reading" active and "Maths" inactive there, a student's
                // "Reading" and "Maths" items shrink to just "Reading".
                student.TransitionData = student.TransitionData.Where(td => AllTransitionData.Any(t => t.AspectName == td.AspectName && t.Active.ToBoolean())).ToList();
                student.SyncResult.Info.Add("Get student data from A+ successfully");
                SyncTransitionData(student);
                // Success means no errors; warnings and info do not block it.
                if (student.SyncResult.Errors.IsEmpty())
                {
                    student.SyncResult.IsSuccess = true;
                }
                Students.Add(student);
            }
            catch (Exception ex)
            {
                student.SyncResult.Errors.Add(new Error("Unexpected error while getting student data from A+ server.", AnalyticCategories.StudentAspect, AnalyticTypes.ValidationError));
                // The student may already have been added before the exception was raised, so this
                // avoids listing the same GalroLinId twice.
                if (Students.All(s => s.GalroLinId != student.GalroLinId))
                {
                    Students.Add(student);
                }
                Common.Log.Event("Cannot get transition data from A+ server", ex);
            }
            // Hands over the same list the view model fills, so the process sees every student
            // added so far.
            _importTransitionDataProcess.Students = Students;
        }

        /// <summary>
        /// A SIMS student id is tried first; if that student is not in SimsStudents, the
        /// application id is used as a fallback. Each route ends in either one error or a call to
        /// the process's SyncTransitionData.
        /// </summary>
        private void SyncTransitionData(Student student)
        {
            // With neither id set there is nothing in SIMS to write to, so the warning points the
            // user to importing applications first.
            if (student.SimsApplicationId == null && student.SimsStudentId == null)
            {
                var errorMessage = "Student has not been imported into SIMS";
                student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                student.SyncResult.Warnings.Add(new SyncMessage("Please go to \"Import Applications\" and import them first", AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                return;
            }

            if (student.SimsStudentId != null)
            {
                // Checked against SimsStudents, so LoadSimsStudentData must have run; otherwise
                // every student takes the fallback path.
                if (SimsStudents.Any(s => s.ID == student.SimsStudentId))
                {
                    _importTransitionDataProcess.SyncTransitionData(student);
                }
                else if (student.SimsApplicationId == null)
                {
                    var errorMessage = "Student does not exist or has been deleted in SIMS";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                }
                else
                {
                    var application = SimsApplications.FirstOrDefault(a => a.ID == student.SimsApplicationId);
                    if (application == null)
                    {
                        var errorMessage = "Application does not exist or has been deleted in SIMS";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                    }
                    else if (application.Status.Description.ToLower() == "Admitted".ToLower())
                    {
                        var errorMessage = "Application has been admitted in SIMS";
                        student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.SimsError));
                    }
                    else
                    {
                        _importTransitionDataProcess.SyncTransitionData(student);
                    }
                }
            }
            else if (student.SimsApplicationId != null)
            {
                // Same checks as the fallback above, used when only an application id exists.
                var application = SimsApplications.FirstOrDefault(a => a.ID == student.SimsApplicationId);
                if (application == null)
                {
                    var errorMessage = "Application does not exist or has been deleted in SIMS";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                }
                else if (application.Status.Description.ToLower() == "Admitted".ToLower())
                {
                    var errorMessage = "Application has been admitted in SIMS";
                    student.SyncResult.Errors.Add(new Error(errorMessage, AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                }
                else
                {
                    _importTransitionDataProcess.SyncTransitionData(student);
                }
            }
        }

        public bool SyncSimsAspectIdBackToGalroLin()
        {
            try
            {
                var simsIds = new SimsIds
                {
                    Records = new List<SimsIds.Record>()
                };
                // Sends one record per item in TransitionData, whatever its AspectId holds.
                foreach (var transitionData in TransitionData)
                {
                    simsIds.Records.Add(new SimsIds.Record
                    {
                        SimsId = transitionData.AspectId.ToString(),
                        GalroLinId = transitionData.GalroLinId,
                        Type = Enums.UpdateSimsIdType.SimsAspect.ToString()
                    });
                }
                Common.Log.Debug("Sync SimsIds back to Admissions+: " + JsonConvert.SerializeObject(simsIds));
                // The post is started without waiting, so true means the request was started, not
                // that it succeeded; errors from the post never reach this catch.
                Task.Run(() => ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", simsIds));
            }
            catch (System.Exception ex)
            {
                Common.Log.Debug("Could not sync back SIMS Aspect ID to Admissions+", ex);
                return false;
            }

            return true;
        }

        public bool SyncSimsStudentAspectIdBackToGalroLin()
        {
            try
            {
                var simsIds = new SimsIds
                {
                    Records = new List<SimsIds.Record>()
                };
                // Only students whose sync succeeded are sent, so the load and sync steps must
                // come first.
                foreach (var student in Students.Where(s => s.SyncResult.IsSuccess))
                {
                    // A student is sent only if at least one item has an AspectId and at least one
                    // item has an GalroLinId. These need not be the same item. A student
                    // with no transition data fails both checks and is skipped.
                    if (!student.TransitionData.All(t => t.AspectId == null) &&
                        !student.TransitionData.All(t => t.GalroLinId == null))
                    {
                        simsIds.Records.Add(new SimsIds.Record
                        {
                            SimsId = student.SimsStudentId.ToString(),
                            GalroLinId = student.GalroLinId,
                            Type = Enums.UpdateSimsIdType.StudentAspect.ToString()
                        });
                    }
                }
                Common.Log.Debug("Sync SimsIds back to Admissions+: " + JsonConvert.SerializeObject(simsIds));
                // Not awaited either, so the return value reflects only building and logging the
                // payload.
                Task.Run(() => ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", simsIds));
            }
            catch (System.Exception ex)
            {
                Common.Log.Debug("Could not sync back SIMS Student Aspect ID to Admissions+", ex);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Lets callers reach the shared process and the state this view model has pushed into it.
        /// </summary>
        public ImportTransitionDataProcess GetImportTransitionDataProcess()
        {
            return _importTransitionDataProcess;
        }
        public bool IsInvalidAspectData()
        {
            // True once any item in this view model's lifetime failed the SIMS id lookup during
            // SyncTransitionQuestions, since the list is never cleared here.
            return _importTransitionDataProcess.InvalidTransitionDataItems.Any();
        }
    }
}
