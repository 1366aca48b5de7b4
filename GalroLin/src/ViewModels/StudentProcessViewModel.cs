/*
 * Fetches one student's full record from the school API and merges it into the student being
 * synced, recording the outcome in that student's `SyncResult` rather than throwing.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using Common.ViewModels;
using JetBrains.Annotations;
using SIMS.Processes;
using System;
using Exception = System.Exception;

namespace GalroLin.ViewModels
{
    public class StudentProcessViewModel : BaseViewModel
    {
        private Student _currentStudent;

        public Student CurrentStudent
        {
            get => _currentStudent;
            set => SetProperty(ref _currentStudent, value);
        }

        /// <summary>
        /// Every path returns a student whose `SyncResult` holds the outcome: the merged record on
        /// success, otherwise the input student with an error added.
        /// </summary>
        public Student GetStudentDetail(Student syncStudent, [NotNull] string formId, [CanBeNull] string category)
        {
            // Resets the sync result first, so errors from an earlier attempt do not carry over.
            syncStudent.SyncResult = syncStudent.InitSyncResult();
            try
            {
                // `category` is passed through `ToLowerTrim` both here and in the later merge,
                // while the student is looked up by its `GalroLinId`.
                var queryParams = new { formId, category = category.ToLowerTrim(), id = syncStudent.GalroLinId };
                var task = System.Threading.Tasks.Task.Run(() => Session.SchoolApiUrl.Get<Student>(endpoint: "student", queryParams: queryParams));

                var student = task.Result.Item1;
                if (student == null)
                {
                    // A parse failure reports the message of the exception in `Item4`; any other
                    // null result gets a generic server error.
                    if (task.Result.Item3 == "Cannot parse API response")
                    {
                        syncStudent.SyncResult.Errors.Add(new Error(task.Result.Item4.Message, Enums.AnalyticCategories.None, Enums.AnalyticTypes.ServerError));
                    }
                    else
                    {
                        Log.Event("Something went wrong with the API");
                        syncStudent.SyncResult.Errors.Add(new Error("Cannot get student data from A+ server.", Enums.AnalyticCategories.None, Enums.AnalyticTypes.ServerError));
                    }

                    return syncStudent;
                }

                // The merged record returned by `OverrideStudentData` replaces the input student.
                syncStudent = student.OverrideStudentData(syncStudent, category);
                syncStudent.SyncResult.Debugs.Add("Get student data from A+ successfully");
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get student detail data from A+ server", ex);
                // Exceptions are recorded as validation errors, unlike the server errors above.
                syncStudent.SyncResult.Errors.Add(new Error("Unexpected error while getting student data from A+ server.", Enums.AnalyticCategories.None, Enums.AnalyticTypes.ValidationError));
                return syncStudent;
            }
            return syncStudent;
        }
    }
}
