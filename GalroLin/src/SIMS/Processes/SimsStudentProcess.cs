/*
 * Reads SIMS student data: birthdays come from a stored procedure named by the DatabaseCommand
 * attribute on the method, and leaver, current or any-status students come from
 * StudentBrowseProcess for today's date. Each method catches any exception, logs it and returns an
 * empty collection rather than throwing. The current and any-status lookups also set
 * NeedRestartApp on failure, which callers can read after the call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using DatabaseCommandCreator;
using SIMS.Entities;

// ReSharper disable once CheckNamespace

namespace SIMS.Processes
{
    public sealed class SimsStudentProcess : ProcessBase
    {
        /// <summary>
        /// Set to true when GetSimsCurrentStudents or GetSimsStudents fails; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool NeedRestartApp { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [DatabaseCommand("sims.att_pix_student_browse")]
        public List<SimsStudentBirthday> GetStudentBirthday()
        {
            var reqListBirthday = new List<SimsStudentBirthday>();

            try
            {
                Cache.EnhancedSecurityChecking = false;

                var cmd = createDatabaseCommandFromAttribute();
                cmd.CommandType = CommandType.StoredProcedure;
                // CommandTimeout is in seconds, so the procedure may run for up to six minutes.
                cmd.CommandTimeout = 360;

                var dsRequests = Cache.CurrentDatabase.RetrieveDataSet(cmd);
                // Only the first result table is read.
                var rows = dsRequests.Tables[0].Rows;

                foreach (DataRow row in rows)
                {
                    var studentBirthday = new SimsStudentBirthday
                    {
                        PersonId = (int) row.ItemArray[0]
                    };

                    // Column 6 holds the birth date as text, and rows where it is null or DBNull
                    // are left out of the list entirely. If column 0 is not an int, the cast
                    // throws and the catch returns the rows collected so far.
                    if (row.ItemArray[6] != null && row.ItemArray[6] != DBNull.Value)
                    {
                        var dateOfBirthText = (string) row.ItemArray[6];
                        // For example, "07/03/2010" parses as 7 March 2010, while "2010-03-07"
                        // fails and leaves DateOfBirth at its default.
                        if (DateTime.TryParseExact(dateOfBirthText, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                                DateTimeStyles.None,
                                out var parsedDate))
                        {
                            studentBirthday.DateOfBirth = parsedDate;
                        }

                        // The row is added even when parsing fails.
                        reqListBirthday.Add(studentBirthday);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(e.Message, e);
            }

            return reqListBirthday;
        }

        public List<StudentSummary> GetSimsLeaverStudents()
        {
            try
            {
                var html = new StudentBrowseProcess();
                var data =
                    html.GetStudents("Leaver", "%", "%", "%", "%", "%", "%", DateTime.Today);
                html.Dispose();

                // If any result is not a StudentSummary, Cast throws and the catch returns an
                // empty list.
                return data.Cast<StudentSummary>().ToList();
            }
            catch (Exception e)
            {
                Log.All("Cannot find leaver students", e);
                return new List<StudentSummary>();
            }
        }

        public ObservableCollection<StudentSummary> GetSimsCurrentStudents()
        {
            try
            {
                var html = new StudentBrowseProcess();
                var data = html.GetStudents("Current", "%", "%", "%", "%", "%", "%",
                    DateTime.Today);
                ObservableCollection<StudentSummary> data1 = data.Cast<StudentSummary>().ToObservableCollection();
                html.Dispose();

                return data1.IsEmpty() ? new ObservableCollection<StudentSummary>() : data1;
            }
            catch (Exception e)
            {
                // Unlike GetSimsLeaverStudents, a failure here also raises the restart flag.
                NeedRestartApp = true;
                Log.Debug("Cannot find exportable students", e);
                return new ObservableCollection<StudentSummary>();
            }
        }

        public ObservableCollection<StudentSummary> GetSimsStudents()
        {
            try
            {
                using (var html = new StudentBrowseProcess())
                {
                    // "Any" replaces the status filter used by the other two lookups.
                    var data = html.GetStudents("Any", "%", "%", "%", "%", "%", "%",
                        DateTime.Today);
                    ObservableCollection<StudentSummary> data1 = data.Cast<StudentSummary>().ToObservableCollection();
                    html.Dispose();
                    
                    return data1.IsEmpty() ? new ObservableCollection<StudentSummary>() : data1;
                }
            }
            catch (Exception e)
            {
                NeedRestartApp = true;
                Log.Debug("Cannot find exportable students", e);
                return new ObservableCollection<StudentSummary>();
            }
        }
    }
}
