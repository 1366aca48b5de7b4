/*
 * Sends one student record to a student or application import handler based on its import type,
 * then collects the parent contact ids that handler produced and posts the resulting SIMS ids and
 * key student data back to the school API. The constructor resets the shared Session lists of
 * cohabiting people and synced contact ids, so building a new instance clears whatever an earlier
 * one collected. Run stores the handler's result on the student, and the later steps read that
 * result and the parents' results. Any exception is logged as critical and not rethrown.
 */
using System;
using System.Linq;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using Common.Shared;
using Newtonsoft.Json;
using System.Collections.Generic;
using GalroLin.Models.Sims;
using Parent = GalroLin.Models.App.Parent;

namespace GalroLin.Processes.Import.Application
{
    public class ImportProcess
    {
        /// <summary>
        /// Field selections for each import path: new applications, existing applications and
        /// existing students.
        /// </summary>
        private readonly List<SyncField> _selectedNewApplicationSyncFields;
        private readonly List<SyncField> _selectedExistingApplicationSyncFields;
        private readonly List<SyncField> _selectedExistingStudentSyncFields;

        public ImportProcess(List<SyncField> selectedNewApplicationSyncFields, List<SyncField> selectedExistingApplicationSyncFields, List<SyncField> selectedExistingStudentSyncFields, List<CohabitPerson> cohabitPeople = null)
        {
            _selectedNewApplicationSyncFields = selectedNewApplicationSyncFields;
            _selectedExistingApplicationSyncFields = selectedExistingApplicationSyncFields;
            _selectedExistingStudentSyncFields = selectedExistingStudentSyncFields;
            // The list is reset to empty even when no people are passed, so later readers get an
            // empty list rather than null.
            Session.CohabitPeople = new List<CohabitPerson>();
            if (cohabitPeople != null)
            { 
                Session.CohabitPeople = cohabitPeople;
            }

            // Starts empty for each instance, and GetCreatedContactIds adds to it across every Run
            // call on that instance.
            Session.SyncedContactIds = new Dictionary<string, int>();
        }
        public void Run(Models.App.Student student, List<SimsMatchingPerson> simsApplications)
        {
            try
            {
                //update an existing student
                if (student.ImportType == Helpers.Enums.ImportType.ExistingStudents)
                {
                    var importStudentProcess = new ImportStudentProcess();
                    student.SyncResult = importStudentProcess.Update(student, _selectedExistingStudentSyncFields, simsApplications);
                    // Each handler is created for one call, and its event subscription is released
                    // once its result is stored on the student.
                    importStudentProcess.UnSubscribeEvent();
                }
                //import a new application
                else if (student.ImportType == Helpers.Enums.ImportType.NewApplications)
                {
                    var importApplicationProcess = new ImportApplicationProcess();
                    student.SyncResult = importApplicationProcess.Create(student, _selectedNewApplicationSyncFields);
                    importApplicationProcess.UnSubscribeEvent();
                }
                else if (student.ImportType == Helpers.Enums.ImportType.ExistingApplications)
                {
                    var importApplicationProcess = new ImportApplicationProcess();
                    student.SyncResult = importApplicationProcess.Update(student, _selectedExistingApplicationSyncFields, student.SimsApplicationId);
                    importApplicationProcess.UnSubscribeEvent();
                }
                else
                {
                    // Any other import type becomes an application update, but it uses the
                    // new-application field selection, not the existing-application one.
                    var importApplicationProcess = new ImportApplicationProcess();
                    student.SyncResult = importApplicationProcess.Update(student, _selectedNewApplicationSyncFields, student.SimsApplicationId);
                    importApplicationProcess.UnSubscribeEvent();
                }

                // Contact ids are gathered first because the next step appends parent ids into the
                // student's own SimsIds list.
                GetCreatedContactIds(student);
                SyncSimsDataBackToAdmissionPlus(student);
                LogWriter.PrintStudentResult(student, Helpers.Enums.SyncType.ImportApplications, Helpers.Enums.CategorySyncType.Application);
            }
            catch (Exception e)
            {
                // If a handler throws, the contact-id and sync-back steps are skipped, and the
                // student's SyncResult may stay unset.
                Log.Debug($@"Exception occurs while importing applications and students", e, SharedEnums.LogLevel.Critical);
            }
        }

        private void GetCreatedContactIds(Models.App.Student student)
        {
            // Null or empty parents means nothing is recorded.
            if (student.Parents == null || student.Parents.Count <= 0) return;
            foreach (var parent in student.Parents)
            {
                if (parent.SyncResult?.SimsIds != null && parent.SyncResult.SimsIds.Count > 0)
                {
                    // Only ids whose Type equals the name of the Parent enum value count as
                    // contact ids.
                    foreach (var simsId in parent.SyncResult.SimsIds.Where(x => x.Type == Helpers.Enums.UpdateSimsIdType.Parent.ToString()).ToList())
                    {
                        // For a duplicate GalroLinId the first SimsId wins, and a non-numeric
                        // SimsId makes int.Parse throw into Run's catch.
                        if (!Session.SyncedContactIds.ContainsKey(simsId.GalroLinId))
                            Session.SyncedContactIds.Add(simsId.GalroLinId, int.Parse(simsId.SimsId));
                    }
                }
            }
        }

        private void SyncSimsDataBackToAdmissionPlus(Models.App.Student student)
        {
            // Nothing is posted when the student's own sync failed.
            if (student.SyncResult.IsSuccess)
            {
                // This is the student's own list, not a copy, so the AddRange below adds the
                // parents' ids into student.SyncResult.SimsIds.
                var records = student.SyncResult.SimsIds;

                if (student.Parents != null && student.Parents.Any())
                {
                    foreach (var parent in student.Parents)
                    {
                        // Ids from parents with a missing or failed result are left out of the
                        // posted records.
                        if (parent.SyncResult != null && parent.SyncResult.IsSuccess)
                        {
                            records.AddRange(parent.SyncResult.SimsIds);
                        }
                    }
                }
                var bodyData = new SimsIds()
                {
                    Records = records
                };

                Log.Debug("Sync SimsIds back to Admissions+: " + JsonConvert.SerializeObject(bodyData));

                // Runs the async post on the thread pool and blocks the caller until it finishes.
                var updating = System.Threading.Tasks.Task.Run(async () => await Session.SchoolApiUrl.Post<SimsIds.Response>("update_sims_id", bodyData)).GetAwaiter().GetResult();


                var updateBody = new
                {
                    AdmissionsApplicationId = student.GalroLinId,
                    SimsApplicationId = student.SimsApplicationId,
                    PersonId = student.SimsStudentId,
                    ReferenceNumber = student.ApplicationReferenceNumber,
                    UPN = student.UniquePupilNumber,
                    AdmissionNumber = student.SimsAdmissionNumber,
                };
                // Only the status, message and exception are read from the returned tuple, and a
                // failure is logged, not thrown.
                var (_, status, msg, exception) = System.Threading.Tasks.Task.Run(async () => await Session.SchoolApiUrl.Post<dynamic>("update_student_info", updateBody)).GetAwaiter().GetResult();
                if (status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Update SIMS student essential data successfully");
                }
                else
                {
                    Log.Event("Update SIMS student essential data failed: " + msg, exception, SharedEnums.LogLevel.Critical);
                }
            }
        }
    }
}
