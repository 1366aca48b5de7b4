/*
 * Writes sync outcomes to the application log as blocks of numbered sections, one block per
 * entity. PrintSyncResult builds a block from a SyncResult, a pre-serialized JSON copy of the
 * entity and a label. The parent, class, transition data and student group data methods each
 * serialize their entity with JsonConvert, pick a label and delegate to it. PrintStudentResult
 * writes its own block with the same layout, then, depending on category and sync type, appends
 * one block per parent or per class. PrintGroupDataResult for a process instead dumps two group
 * collections as JSON, and no method keeps state between calls.
 */
using Newtonsoft.Json;
using GalroLin.Processes.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using static GalroLin.Helpers.Enums;
using static GalroLin.Helpers.LogWriter;
using Error = GalroLin.Processes.Common.Error;
using Newtonsoft.Json.Serialization;
using SIMS.Processes;
using GalroLin.Models.App;
using GalroLin.Models.Sims;


namespace GalroLin.Helpers
{
    public static class LogWriter
    {
        #region Logging

        /// <summary>
        /// We need to have certain info about the sync result
        /// 
        /// 1. Each student sync status
        /// 2. Each student info, success, warning and error
        /// 3. Related parents sync status
        /// 4. Each parent info, success, warning and error
        /// 
        /// At the end, we can check the app.log and expand the info like excel sheet
        /// </summary>
        public static void PrintSyncResult(
            SyncResult result,
            string serializedObject,
            string syncType)
        {
            // A null result writes nothing at all, not even the separator line, so callers passing
            // a null SyncResult leave no trace in the log.
            if (result == null)
                return;

            // Any exception below is caught and logged once through Log.All; lines already written
            // stay in the log, so a block can stop part-way through its sections.
            try
            {
                // Three spaces prefix every item line so the numbered section headings stand out
                // when the log is read or split into columns.
                string indent = "   ";
                // Only IsSuccess decides the label; a result that holds errors but has IsSuccess
                // true still prints SUCCESS.
                string syncStatus = result.IsSuccess ? "SUCCESS" : "FAIL";

                // 1. Student Status
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"1/ STATUS");
                Common.Log.Debug($"{indent}{syncType} - {syncStatus}");

                // 2. Student Info
                Common.Log.Debug($"2/ INFO");

                List<string> syncInfo = result.Info;
                // Null and empty lists are treated alike and get a placeholder line, so a finished
                // block carries all seven headings in the same order.
                if (syncInfo != null && syncInfo.Any())
                {
                    foreach (string info in syncInfo)
                    {
                        Common.Log.Debug($"{indent}{info}");
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Info is empty");
                }

                // 3. Student Success
                Common.Log.Debug($"3/ SUCCESS");

                List<string> syncSuccess = result.Successes;
                if (syncSuccess != null && syncSuccess.Any())
                {
                    foreach (string success in syncSuccess)
                    {
                        Common.Log.Debug($"{indent}{success}");
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Success is empty");
                }

                // 4. Student Warning
                Common.Log.Debug($"4/ WARNING");

                List<SyncMessage> syncWarning = result.Warnings;
                if (syncWarning != null && syncWarning.Any())
                {
                    foreach (SyncMessage warning in syncWarning)
                    {
                        // Warnings are logged at Warning level; a null entry writes only the
                        // indent because of the null-conditional access.
                        Common.Log.Debug($"{indent}{warning?.Message}", Common.Shared.SharedEnums.LogLevel.Warning);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Warning is empty");
                }

                // 5. Student Error
                Common.Log.Debug($"5/ ERROR");

                List<Error> syncError = result.Errors;
                if (syncError != null && syncError.Any())
                {
                    foreach (Error error in syncError)
                    {
                        // Each error's Exception goes to the logger along with its message; a null
                        // entry gives an empty message and a null exception.
                        Common.Log.Debug($"{indent}{error?.Message}", error?.Exception);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Error is empty");
                }

                // 6. Student Entity
                Common.Log.Debug($"6/ ENTITY");

                // The entity JSON is written on one line after the indent, exactly as the caller
                // serialized it; no formatting happens here.
                Common.Log.Debug($"{indent}{serializedObject}");

                // 7. Student Debug
                Common.Log.Debug($"7/ DEBUG", Common.Shared.SharedEnums.LogLevel.Debug);

                // The debug heading and its items pass Debug level explicitly, while sections 1 to
                // 6 call Log.Debug without a level.
                List<string> syncDebug = result.Debugs;
                if (syncDebug != null && syncDebug.Any())
                {
                    foreach (string debug in syncDebug)
                    {
                        Common.Log.Debug($"{indent}{debug}", Common.Shared.SharedEnums.LogLevel.Debug);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Debug is empty.", Common.Shared.SharedEnums.LogLevel.Debug);
                }
            }
            catch (Exception e)
            {
                Common.Log.All("Exception occurs while trying to print parent result to log file", e);
            }
        }

        /// <summary>
        /// Print the entire result (Success, Warning, Error and related entity) of a student into the log file
        /// </summary>
        public static void PrintStudentResult(
            Student student,
            SyncType syncType,
            CategorySyncType categorySyncType)
        {
            try
            {
                string indent = "   ";
                // The label depends on direction: both import sync types use the name of the
                // student's ImportType, every other SyncType uses the ExportType string as is. For
                // example SyncType.ExportApplications writes "ExportApplications - " followed by
                // the ExportType text.
                string type = syncType switch
                {
                    SyncType.ImportApplications => student.ImportType.ToString(),
                    SyncType.ImportClasses => student.ImportType.ToString(),
                    _ => student.ExportType,
                };
                // A missing SyncResult counts as FAIL instead of throwing, and the later sections
                // then print their empty placeholders through the null-conditional reads.
                string syncStatus = student.SyncResult != null && student.SyncResult.IsSuccess ? "SUCCESS" : "FAIL";
                
                // Serialization runs before anything is logged, so if it throws, the catch below
                // records the failure and no partial block appears.
                string serializedObject = JsonConvert.SerializeObject(student);

                // 1. Student Status
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"1/ STATUS");
                // The status line here has three parts, sync type, direction label and status,
                // where the block from PrintSyncResult has two.
                Common.Log.Debug($"{indent}{syncType} - {type} - {syncStatus}");

                // 2. Student Info
                Common.Log.Debug($"2/ INFO");

                List<string> syncInfo = student.SyncResult?.Info;
                if (syncInfo != null && syncInfo.Any())
                {
                    foreach (string info in syncInfo)
                    {
                        Common.Log.Debug($"{indent}{info}");
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Info is empty");
                }

                // 3. Student Success
                Common.Log.Debug($"3/ SUCCESS");

                List<string> syncSuccess = student.SyncResult?.Successes;
                if (syncSuccess != null && syncSuccess.Any())
                {
                    foreach (string success in syncSuccess)
                    {
                        Common.Log.Debug($"{indent}{success}");
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Success is empty");
                }

                // 4. Student Warning
                Common.Log.Debug($"4/ WARNING");

                List<SyncMessage> syncWarning = student.SyncResult?.Warnings;
                if (syncWarning != null && syncWarning.Any())
                {
                    foreach (SyncMessage warning in syncWarning)
                    {
                        Common.Log.Debug($"{indent}{warning?.Message}", Common.Shared.SharedEnums.LogLevel.Warning);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Warning is empty");
                }

                // 5. Student Error
                Common.Log.Debug($"5/ ERROR");

                List<Error> syncError = student.SyncResult?.Errors;
                if (syncError != null && syncError.Any())
                {
                    foreach (Error error in syncError)
                    {
                        Common.Log.Debug($"{indent}{error?.Message}", error?.Exception);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Error is empty");
                }

                // 6. Student Entity
                Common.Log.Debug($"6/ ENTITY");

                Common.Log.Debug($"{indent}{serializedObject}");


                // 7. Student Debug
                Common.Log.Debug($"7/ DEBUG", Common.Shared.SharedEnums.LogLevel.Debug);

                List<string> syncDebug = student.SyncResult?.Debugs;
                if (syncDebug != null && syncDebug.Any())
                {
                    foreach (string debug in syncDebug)
                    {
                        Common.Log.Debug($"{indent}{debug}", Common.Shared.SharedEnums.LogLevel.Debug);
                    }
                }
                else
                {
                    Common.Log.Debug($"{indent}Debug is empty.", Common.Shared.SharedEnums.LogLevel.Debug);
                }

                // Print parent info
                if (categorySyncType == CategorySyncType.Application)
                {
                    List<Parent> parents = student.Parents;
                    // Parent blocks follow only when the category is Application and the sync type
                    // is ExportApplications; with ImportApplications the parents appear inside the
                    // student JSON but get no blocks of their own.
                    if (parents != null && parents.Any() && syncType == SyncType.ExportApplications)
                    {
                        foreach (Parent parent in parents)
                        {
                            // If serializing a parent throws, the exception leaves
                            // PrintParentResult, ends this loop and lands in the catch below, so
                            // the remaining parents are not printed.
                            PrintParentResult(parent);
                        }
                    }
                }

                // Print Class info
                else if (categorySyncType == CategorySyncType.Class)
                {
                    List<StudentClass> classes = student.Classes;
                    // Class blocks follow only for the Class category combined with ImportClasses;
                    // any other sync type leaves the classes inside the student JSON only.
                    if (classes != null && classes.Any() && syncType == SyncType.ImportClasses)
                    {
                        foreach (StudentClass @class in classes)
                        {
                            PrintClassResult(@class);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.All("Exception occurs while trying to print student result to log file", e);
            }
        }

        /// <summary>
        /// This method will log the parent entity and related info to the log file
        /// </summary>
        public static void PrintParentResult(Parent parent)
        {
            // Null parents are skipped silently, with no separator or message.
            if (parent == null)
                return;

            string serializedObject = JsonConvert.SerializeObject(parent);
            // The label is the parent's SyncType name; if SyncResult is null, PrintSyncResult
            // returns at once, so the parent is serialized but nothing is logged.
            PrintSyncResult(parent.SyncResult, serializedObject, parent.SyncType.ToString());
        }

        /// <summary>
        /// This method will log the class entity and related info to the log file
        /// </summary>
        public static void PrintClassResult(StudentClass classItem)
        {
            if (classItem == null)
                return;

            string serializedObject = JsonConvert.SerializeObject(classItem);
            // Every class block uses the ImportClass name as its label, whatever the class holds.
            PrintSyncResult(classItem.SyncResult, serializedObject, ImportType.ImportClass.ToString());
        }

        /// <summary>
        /// This method will log the attributes and related info to the log file
        /// </summary>
        public static void PrintTransitionDataResult(TransitionDataItem transitionDataItem)
        {
            // Unlike the parent and class methods, a null item still leaves a separator and a
            // short note, so the gap is visible in the log.
            if (transitionDataItem == null)
            {
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"There is no result for this transition data");
                return;
            }
            string serializedObject = JsonConvert.SerializeObject(transitionDataItem);
            // IsNewAspect picks between the create and update labels; the block layout comes from
            // PrintSyncResult.
            PrintSyncResult(transitionDataItem.SyncResult, serializedObject,
                transitionDataItem.IsNewAspect ? "Create New Transition Data"
                    : "Update Transition Data");
        }
        /// <summary>
        /// This method will log the attributes and related info to the log file
        /// </summary>
        public static void PrintTransitionDataResult(Student student)
        {
            if (student == null)
            {
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"There is no result for this student");
                return;
            }
            string serializedObject = JsonConvert.SerializeObject(student);
            // Only the label tells this block apart from the one written by the student overload
            // of PrintGroupDataResult.
            PrintSyncResult(student.SyncResult, serializedObject, "Update Student Transition Data");
        }
        /// <summary>
        /// This method will log the attributes and related info to the log file
        /// </summary>
        public static void PrintGroupDataResult(AddStudentsToGroupsProcess addStudentsToGroupsProcess)
        {
            // A null process leaves a separator and a note instead of the two group sections.
            if (addStudentsToGroupsProcess == null)
            {
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"There is no result for this group data");
                return;
            }
            // This overload has no try/catch, so a serialization failure reaches the caller.
            string serializedObject = string.Empty;
            Common.Log.Debug($"{new string('-', 100)}");
            Common.Log.Debug($"A+ tutor group data");

            if (addStudentsToGroupsProcess.GalroLinRegistrationGroups.IsNotEmpty())
            {
                // The groups go through the SerializeObject extension with argument 2 instead of
                // JsonConvert; when IsNotEmpty is false the line below is written blank.
                serializedObject = addStudentsToGroupsProcess.GalroLinRegistrationGroups.SerializeObject(2);
            }
            Common.Log.Debug($"{serializedObject}");


            // Resetting here keeps the A+ JSON from being printed again under the SIMS heading
            // when the SIMS collection is empty.
            serializedObject = string.Empty;

            Common.Log.Debug($"{new string('-', 100)}");
            Common.Log.Debug($"SIMS registration group data");
            if (addStudentsToGroupsProcess.SimsRegistrationGroups.IsNotEmpty())
            {
                serializedObject = addStudentsToGroupsProcess.SimsRegistrationGroups.SerializeObject(2);
            }
            Common.Log.Debug($"{serializedObject}");
        }

        /// <summary>
        /// This method will log the attributes and related info to the log file
        /// </summary>
        public static void PrintGroupDataResult(Student student)
        {
            if (student == null)
            {
                Common.Log.Debug($"{new string('-', 100)}");
                Common.Log.Debug($"There is no result for this student");
                return;
            }
            string serializedObject = JsonConvert.SerializeObject(student);
            PrintSyncResult(student.SyncResult, serializedObject, "Update Student Group Data");
        }
        #endregion
    }
}
