/*
 * Checks the current user's permission group memberships in the SIMS database against two fixed
 * lists of groups. GetCurrentPermissionGroups runs a stored procedure for the user connected
 * through SimsLoginHelper and maps each row to a PermissionGroup marked active.
 * GetRequiredPermissionGroups and GetAssessmentPermissionGroups refresh CurrentPermissionGroups
 * through it. Each then returns one entry per listed group, in list order, with IsActive and
 * Message set from whether the user holds the group and from its start and end dates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Common;
using Common.Models;

using SIMSE = SIMS.Entities;
using SIMSPC = DatabaseCommandCreator;

namespace GalroLin.Sims
{
    public static class SimsPermissionHelper
    {
        #region 1. Properties
        /// <summary>
        /// Refreshed by every call to GetRequiredPermissionGroups or GetAssessmentPermissionGroups,
        /// and holds the groups returned by the stored procedure.
        /// </summary>
        public static List<PermissionGroup> CurrentPermissionGroups;
        #endregion

        #region 2. Variables
        /// <summary>
        /// Codes are compared with == against the stored procedure's code column, so they must
        /// match it exactly, including case.
        /// </summary>
        private static readonly List<PermissionGroup> _requiredPermissionGroups = new()
        {
            new() { Code = "RA:Officer", Description = "Admission Officer", },
            new() { Code = "ClassTeach", Description = "Class Teacher", },
            new() { Code = "CurrMan", Description = "Curricular Manager", },
        };

        private static readonly List<PermissionGroup> _assessmentPermissionGroups = new()
       {
            new() { Code = "ASM:Oper", Description = "Assessment Operator", },
            new() { Code = "ASM:Coord", Description = "Assessment Co-Ordinator", },
        };
        #endregion

        #region 3. Public methods
        /// <summary>
        /// A group missing from the user's list is returned as its template entry marked inactive.
        /// A held group is inactive when its start date is absent or in the future. Otherwise, an
        /// end date on or before the start, or one before now, marks it inactive; when both apply,
        /// the expired message wins. A group that started yesterday and has no end date stays
        /// active, because comparisons with a null end date are false.
        /// </summary>
        public static ObservableCollection<PermissionGroup> GetRequiredPermissionGroups()
        {
            var result = new ObservableCollection<PermissionGroup>();
            try
            {
                CurrentPermissionGroups = GetCurrentPermissionGroups();
            }
            catch (Exception ex)
            {
                Log.All("Cannot get permission groups from SIMS", ex);
            }
            foreach (var requiredPermissionGroup in _requiredPermissionGroups)
            {
                // The null-conditional stops a null list from throwing; every group is then
                // reported as not assigned.
                var pg = CurrentPermissionGroups?.FirstOrDefault(g => g.Code == requiredPermissionGroup.Code);
                if (pg is null)
                {
                    // Group not assigned to the current user
                    pg = requiredPermissionGroup;
                    pg.IsActive = false;
                    pg.Message = "This permission group is inactive/expired or it has not been assigned to the current user!";
                }
                else
                {
                    // Group assigned to the current user
                    if (pg.StartDate is null || pg.StartDate > DateTime.Now)
                    {
                        pg.IsActive = false;
                        pg.Message = "The start date of this permission group is in the future!";
                    }
                    else
                    {
                        if (pg.EndDate?.Date is not null && pg.EndDate <= pg.StartDate)
                        {
                            pg.IsActive = false;
                            pg.Message = "This permission group's end date is smaller or equal to its start date!";
                        }
                        if (pg.EndDate < DateTime.Now)
                        {
                            pg.IsActive = false;
                            pg.Message = "This permission group is expired!";
                        }
                    }
                }
                result.Add(pg);
            }
            return result;
        }

        /// <summary>
        /// Applies the same assignment and date rules as GetRequiredPermissionGroups to the
        /// assessment codes, returning a List instead of an ObservableCollection.
        /// </summary>
        public static List<PermissionGroup> GetAssessmentPermissionGroups()
        {
            var result = new List<PermissionGroup>();
            try
            {
                CurrentPermissionGroups = GetCurrentPermissionGroups();
            }
            catch (Exception ex)
            {
                Log.All("Cannot get permission groups from SIMS", ex);
            }
            foreach (var necessaryPermissionGroup in _assessmentPermissionGroups)
            {
                var pg = CurrentPermissionGroups.FirstOrDefault(g => g.Code == necessaryPermissionGroup.Code);
                if (pg is null)
                {
                    // Group not assigned to the current user
                    pg = necessaryPermissionGroup;
                    pg.IsActive = false;
                    pg.Message = "This permission group is inactive/expired or it has not been assigned to the current user!";
                }
                else
                {
                    // Group assigned to the current user
                    if (pg.StartDate is null || pg.StartDate > DateTime.Now)
                    {
                        pg.IsActive = false;
                        pg.Message = "The start date of this permission group is in the future!";
                    }
                    else
                    {
                        if (pg.EndDate?.Date is not null && pg.EndDate <= pg.StartDate)
                        {
                            pg.IsActive = false;
                            pg.Message = "This permission group's end date is smaller or equal to its start date!";
                        }
                        if (pg.EndDate < DateTime.Now)
                        {
                            pg.IsActive = false;
                            pg.Message = "This permission group is expired!";
                        }
                    }
                }
                result.Add(pg);
            }
            return result;
        }

        /// <summary>
        /// Returns an empty list when no user is connected or the query fails; failures are logged,
        /// not rethrown. The finally block restores the saved EnhancedSecurityChecking value on
        /// every path, including the early return.
        /// </summary>
        public static List<PermissionGroup> GetCurrentPermissionGroups()
        {
            var result = new List<PermissionGroup>();
            var previousSecurityChecking = SIMSE.Cache.EnhancedSecurityChecking;
            try
            {
                var loginProcess = SimsLoginHelper.GetLoginProcess();
                if (loginProcess?.ConnectedUser is null)
                {
                    return result;
                }
                // Turned off before the direct stored-procedure call, and restored
                // afterwards.
                SIMSE.Cache.EnhancedSecurityChecking = false;
                var attribute = new SIMSPC.DatabaseCommandAttribute("sims.tp_pix_person_system_group_membership");
                var command = SIMSE.Cache.CurrentDatabase.CreateCommand(attribute.StoredProcedureName);
                command.CommandType = CommandType.StoredProcedure;
                // CommandTimeout is in seconds, so the procedure gets six minutes.
                command.CommandTimeout = 360;
                // The user is identified to the procedure by the connected user's ExternalID,
                // together with a date window that opens at the current moment.
                command.Parameters.Add(new SqlParameter { ParameterName = "@person_external_id", Value = loginProcess.ConnectedUser.ExternalID });
                command.Parameters.Add(new SqlParameter { ParameterName = "@start_date", Value = DateTime.Now });
                command.Parameters.Add(new SqlParameter { ParameterName = "@end_Date", Value = DateTime.Parse("2070-12-31T00:00:00") });
                // Each row becomes a PermissionGroup marked active. Null start or end dates stay
                // null and are judged later by the two callers.
                result = SIMSE.Cache.CurrentDatabase.RetrieveDataTable(command, false).AsEnumerable().Select(g => new PermissionGroup
                {
                    Code = g.Field<string>("code"),
                    Description = g.Field<string>("description"),
                    StartDate = g.Field<DateTime?>("start_date"),
                    EndDate = g.Field<DateTime?>("end_date"),
                    IsActive = true
                }).ToList();
            }
            catch (Exception ex)
            {
                Log.All("Cannot get permission groups of the current user", ex);
            }
            finally
            {
                SIMSE.Cache.EnhancedSecurityChecking = previousSecurityChecking;
            }
            return result;
        }
        #endregion
    }
}
