/*
 * Places one student or applicant into next-year groups in SIMS and reports the resulting SIMS ids
 * back through the school API. Run works out which SIMS record a Student refers to, using the
 * student and application lists held by the injected AddStudentsToGroupsProcess. It then calls
 * that process's group-update methods, records errors on the student's SyncResult and, on success,
 * posts the student's SIMS id back. SyncSimsGroupIdBackToGalroLin is called separately and posts,
 * for each SIMS registration group, the link or the removal of a link to its GalroLin group. Both
 * posts are started on the thread pool and not awaited.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using Common.Shared;
using SIMS.Processes;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GalroLin.ViewModels
{
    public class AddStudentsToGroupsProcessViewModel : StudentProcessViewModel
    {
        /// <summary>
        /// Run and the sync methods only search this process's lists and never load them, so they
        /// must be filled beforehand; with an empty SimsStudents list every student goes down the
        /// application path or ends in an error.
        /// </summary>
        private readonly AddStudentsToGroupsProcess _addStudentsToGroupsProcess;

        public AddStudentsToGroupsProcessViewModel(AddStudentsToGroupsProcess addStudentsToGroupsProcess)
        {
            _addStudentsToGroupsProcess = addStudentsToGroupsProcess;
        }

        /// <summary>
        /// SyncResult is reset first, so a repeated run does not carry errors over from an earlier
        /// one. Every failure path returns early, which also skips the sync-back at the end.
        /// </summary>
        public void Run(Student student, SimsAcademicYear academicYear)
        {
            student.SyncResult = student.InitSyncResult();

            // With neither SIMS id set there is nothing to look up, so the student is reported as
            // not imported and the run stops.
            if (!student.SimsApplicationId.HasValue)
            {
                if (!student.SimsStudentId.HasValue)
                {
                    const string studentNotExistInSims = "Student has not been imported into SIMS";
                    student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                    student.SyncResult.Warnings.Add(new SyncMessage("Please go to \"Import Applications\" and import them first", AnalyticCategories.StudentAspect, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return;
                }
            }

            if (student.SimsStudentId.HasValue)
            {
                // The lookup matches the SIMS record's ID, but the record's PersonID is what gets
                // stored below; for example, a record with ID 5 and PersonID 42 turns
                // SimsStudentId 5 into 42.
                var existingSimsStudent = _addStudentsToGroupsProcess.SimsStudents.FirstOrDefault(s => s.ID == student.SimsStudentId);
                
                if (existingSimsStudent is not null)
                {
                    student.SimsStudentId = existingSimsStudent.PersonID;
                    _addStudentsToGroupsProcess.UpdateStudentGroup(student, existingSimsStudent.Status, academicYear);
                }
                else
                {
                    // The stored student id was not found in SIMS, so the application id becomes
                    // the fallback; without one the run stops with an error.
                    if (!student.SimsApplicationId.HasValue)
                    {
                        const string studentNotExistInSims = "Student does not exist or has been deleted in SIMS";
                        student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                        return;
                    }

                    var existingApplication = _addStudentsToGroupsProcess.SimsApplications.FirstOrDefault(a => a.ID == student.SimsApplicationId);

                    if (existingApplication is null)
                    {
                        const string studentNotExistInSims = "Application does not exist or has been deleted in SIMS";
                        student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                        return;
                    }

                    // The status is compared case-insensitively. Only for an admitted application
                    // is a SIMS student searched for, by the applicant's PersonID rather than by a
                    // stored id, and a missing student is an error.
                    if (existingApplication.Status.Description.ToLower() == "Admitted".ToLower())
                    {
                        existingSimsStudent = _addStudentsToGroupsProcess.SimsStudents.FirstOrDefault(s => 
                            s.PersonID == existingApplication.Applicant.PersonID);

                        if (existingSimsStudent is not null)
                        {
                            student.SimsStudentId = existingSimsStudent.PersonID;
                            _addStudentsToGroupsProcess.UpdateStudentGroup(student, existingSimsStudent.Status, academicYear);
                        }
                        else
                        {
                            const string studentNotExistInSims = "Student does not exist or has been deleted in SIMS";
                            student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                            return;
                        }
                    }

                    // Reached for an admitted application whose student was found, after that
                    // student's group was updated, and for any other status, where this is the
                    // only update.
                    _addStudentsToGroupsProcess.UpdateApplicationGroup(student, academicYear);
                }
            }
            else if (student.SimsApplicationId.HasValue)
            {
                // Only an application id is known, so it is resolved the same way as the fallback
                // above.
                var existingApplication = _addStudentsToGroupsProcess.SimsApplications.FirstOrDefault(a => a.ID == student.SimsApplicationId);

                if (existingApplication is null)
                {
                    const string studentNotExistInSims = "Application does not exist or has been deleted in SIMS";
                    student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return;
                }

                if (existingApplication.Status.Description.ToLower() == "Admitted".ToLower())
                {
                    var existingSimsStudent = _addStudentsToGroupsProcess.SimsStudents.FirstOrDefault(s =>
                            s.PersonID == existingApplication.Applicant.PersonID);

                    if (existingSimsStudent is not null)
                    {
                        student.SimsStudentId = existingSimsStudent.PersonID;
                        _addStudentsToGroupsProcess.UpdateStudentGroup(student, existingSimsStudent.Status, academicYear);
                    }
                    else
                    {
                        const string studentNotExistInSims = "Student does not exist or has been deleted in SIMS";
                        student.SyncResult.Errors.Add(new Error(studentNotExistInSims, AnalyticCategories.AddStudentsToGroups, AnalyticTypes.ObjectNotFoundOrDeleted));
                        return;
                    }
                }

                _addStudentsToGroupsProcess.UpdateApplicationGroup(student, academicYear);
            }

            // IsSuccess is set only when no error has been recorded by this point; otherwise the
            // sync-back below returns false without posting.
            if (student.SyncResult.Errors.IsEmpty())
            {
                student.SyncResult.IsSuccess = true;
            }

            SyncSimsStudentGroupIdBackToGalroLin(student);
        }

        /// <summary>
        /// Collects one record per qualifying group and sends them all in a single request. A true
        /// result means the request was started, because a failure inside the pool task is not seen
        /// by this catch.
        /// </summary>
        public bool SyncSimsGroupIdBackToGalroLin()
        {
            try
            {
                var simsIds = new SimsIds { Records = [] };

                foreach (var registrationGroup in _addStudentsToGroupsProcess.SimsRegistrationGroups)
                {
                    // Only the first selected GalroLin group counts as linked, and any further
                    // selections are ignored.
                    var galroLinId = registrationGroup.SelectedGalroLinRegistrationGroups?.FirstOrDefault()?.GalroLinId;
                    if (galroLinId is null)
                    {
                        var existingGalroLinGroup = _addStudentsToGroupsProcess.GalroLinRegistrationGroups
                            .FirstOrDefault(g => g.SimsRegistrationGroupId == registrationGroup.SimsId);

                        // The group has no selection, but a GalroLin group still points at it and
                        // it is not matched, so a record with a null SimsId is sent for that
                        // GalroLin group. A group that is matched but has no selection sends
                        // nothing.
                        if (existingGalroLinGroup is not null && registrationGroup.IsMatched == false)
                        {
                            simsIds.Records.Add(new SimsIds.Record
                            {
                                SimsId = null,
                                GalroLinId = existingGalroLinGroup.GalroLinId,
                                Type = UpdateSimsIdType.SimsNextYearGroup.ToString()
                            });
                        }
                    }
                    else
                    {
                        simsIds.Records.Add(new SimsIds.Record
                        {
                            SimsId = registrationGroup.SimsId.ToString(),
                            GalroLinId = galroLinId,
                            Type = UpdateSimsIdType.SimsNextYearGroup.ToString()
                        });
                    }
                }

                Log.Debug($"Sync SimsIds back to Admissions+: {Newtonsoft.Json.JsonConvert.SerializeObject(simsIds)}");

                Task.Run(() => Common.Extensions.ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl,
                    "update_sims_id", simsIds));
            }
            catch (Exception exception)
            {
                Log.Debug("Could not sync back SIMS Group ID to Admissions+", exception, SharedEnums.LogLevel.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends one record that links the student's GalroLinId to the id Run left in
        /// SimsStudentId, which is the PersonID when a SIMS student was found. Returns false
        /// without posting unless Run marked the sync as successful.
        /// </summary>
        public bool SyncSimsStudentGroupIdBackToGalroLin(Student student)
        {
            if (student.SyncResult.IsSuccess == false)
            {
                return false;
            }

            try
            {
                var simsIds = new SimsIds
                {
                    Records =
                    [
                        new SimsIds.Record
                        {
                            SimsId = student.SimsStudentId.ToString(),
                            GalroLinId = student.GalroLinId,
                            Type = UpdateSimsIdType.StudentSimsNextYearGroup.ToString()
                        }
                    ]
                };

                Log.Debug($"Sync SimsIds back to Admissions+: {Newtonsoft.Json.JsonConvert.SerializeObject(simsIds)}");

                Task.Run(() => Common.Extensions.ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl,
                    "update_sims_id", simsIds));
            }
            catch (Exception exception)
            {
                Log.Debug("Could not sync back SIMS Student Group ID to Admissions+", exception, SharedEnums.LogLevel.Error);

                return false;
            }

            return true;
        }
    }
}
