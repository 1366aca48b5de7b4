/*
 * Checks the signed-in SIMS user against fixed lists of permission group codes and reports each
 * one as active or inactive with a reason. GetCurrentPermissionGroups runs the stored procedure
 * sims.tp_pix_person_system_group_membership for the connected user, with enhanced security
 * checking switched off for the duration of the call. GetRequiredPermissionGroups and
 * GetAssessmentPermissionGroups each refresh the shared CurrentPermissionGroups list, then walk
 * their own fixed list, returning either the matching row from SIMS with its dates checked or the
 * fixed entry marked inactive.
 */
using Common.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Common.Sims
{
    public static class SimsPermissionHelper
    {
        /// <summary>
        /// Groups checked by GetRequiredPermissionGroups; a group the user lacks is returned as
        /// this very instance with IsActive and Message overwritten.
        /// </summary>
        private static readonly List<PermissionGroup> _requiredPermissionGroups = new List<PermissionGroup>
        {
            new PermissionGroup
            {
                Code = "RA:Officer",
                Description = "Admission Officer"
            },
            new PermissionGroup
            {
                Code = "ClassTeach",
                Description = "Class Teacher"
            },
            new PermissionGroup
            {
                Code = "CurrMan",
                Description = "Curricular Manager"
            }
        };

        /// <summary>
        /// Groups checked by GetAssessmentPermissionGroups, handled in the same way as the required
        /// list.
        /// </summary>
        private static readonly List<PermissionGroup> _assessmentPermissionGroups = new List<PermissionGroup>
        {
            new PermissionGroup
            {
                Code = "ASM:Oper",
                Description = "Assessment Operator"
            },
            new PermissionGroup
            {
                Code = "ASM:Coord",
                Description = "Assessment Co-Ordinator"
            }
        };

        /// <summary>
        /// Last result of GetCurrentPermissionGroups, refreshed by both checking methods before
        /// they compare codes.
        /// </summary>
        public static List<PermissionGroup> CurrentPermissionGroups;

        /// <summary>
        /// Returns one entry per required group, in list order, whether the user holds it or not.
        /// </summary>
        public static ObservableCollection<PermissionGroup> GetRequiredPermissionGroups()
        {
            var observableCollection = new ObservableCollection<PermissionGroup>();
            // Get current permission groups from SIMS
            try
            {
                // GetCurrentPermissionGroups catches its own errors and returns an empty list, so
                // every required group then comes back inactive.
                CurrentPermissionGroups = GetCurrentPermissionGroups();
            }
            catch (Exception ex)
            {
                Log.All("Cannot get permission groups from SIMS", ex, Shared.SharedEnums.LogLevel.Error);
            }

            // Loop through required permission group and check if the current user has all of them
            foreach (var requiredPermissionGroup in _requiredPermissionGroups)
            {
                // Find the group in all CURRENT user's permission groups list
                var permissionGroup = CurrentPermissionGroups.FirstOrDefault(g => g.Code == requiredPermissionGroup.Code);
                // Codes are compared exactly, so a difference in case or spacing counts as not
                // assigned.
                if (permissionGroup == null)
                {
                    permissionGroup = requiredPermissionGroup;
                    permissionGroup.IsActive = false;
                    permissionGroup.Message = "This permission group is inactive/expired or it has not been assigned to the current user!";
                }
                else
                {
                    // Check start day first
                    if (permissionGroup.StartDate != null && permissionGroup.StartDate > DateTime.Now)
                    {
                        // A group whose start date lies ahead is rejected before its end date is
                        // looked at.
                        permissionGroup.IsActive = false;
                        permissionGroup.Message = "The start date of this permission group is in the future!";
                    }
                    else
                    {
                        // After that, check end day
                        if (permissionGroup.EndDate != null)
                        {
                            // With a null StartDate this comparison is false, so only the expiry
                            // test below applies.
                            if (permissionGroup.EndDate <= permissionGroup.StartDate)
                            {
                                permissionGroup.IsActive = false;
                                permissionGroup.Message = "This permission group's end date is smaller or equal to its start date!";
                            }

                            // Runs even after the check above, so a group that is both misdated
                            // and past its end date ends with the expired message. A group that
                            // passes every check keeps IsActive true from the query.
                            if (permissionGroup.EndDate < DateTime.Now)
                            {
                                permissionGroup.IsActive = false;
                                permissionGroup.Message = "This permission group is expired!";
                            }
                        }
                    }
                }

                // The returned entry is the same object as the one in CurrentPermissionGroups or
                // the static list, so callers that edit it change those too.
                observableCollection.Add(permissionGroup);
            }

            return observableCollection;
        }

        /// <summary>
        /// Repeats the required-group logic for the assessment groups, returning a List instead of
        /// an ObservableCollection.
        /// </summary>
        public static List<PermissionGroup> GetAssessmentPermissionGroups()
        {
            var observableCollection = new List<PermissionGroup>();
            // Get current permission groups from SIMS
            try
            {
                CurrentPermissionGroups = GetCurrentPermissionGroups();
            }
            catch (Exception ex)
            {
                Log.All("Cannot get permission groups from SIMS", ex, Shared.SharedEnums.LogLevel.Error);
            }

            // Loop through required permission group and check if the current user has all of them
            foreach (var necessaryPermissionGroup in _assessmentPermissionGroups)
            {
                // Find the group in all CURRENT user's permission groups list
                var permissionGroup = CurrentPermissionGroups.FirstOrDefault(g => g.Code == necessaryPermissionGroup.Code);
                // A missing assessment group is reported through its static entry with the same
                // message as in the required check.
                if (permissionGroup == null)
                {
                    permissionGroup = necessaryPermissionGroup;
                    permissionGroup.IsActive = false;
                    permissionGroup.Message = "This permission group is inactive/expired or it has not been assigned to the current user!";
                }
                else
                {
                    // Check start day first
                    if (permissionGroup.StartDate != null && permissionGroup.StartDate > DateTime.Now)
                    {
                        permissionGroup.IsActive = false;
                        permissionGroup.Message = "The start date of this permission group is in the future!";
                    }
                    else
                    {
                        // After that, check end day
                        if (permissionGroup.EndDate != null)
                        {
                            // When StartDate is null this test is false and only expiry decides.
                            if (permissionGroup.EndDate <= permissionGroup.StartDate)
                            {
                                permissionGroup.IsActive = false;
                                permissionGroup.Message = "This permission group's end date is smaller or equal to its start date!";
                            }

                            // Overwrites any earlier message when the end date is already past.
                            if (permissionGroup.EndDate < DateTime.Now)
                            {
                                permissionGroup.IsActive = false;
                                permissionGroup.Message = "This permission group is expired!";
                            }
                        }
                    }
                }

                observableCollection.Add(permissionGroup);
            }

            return observableCollection;
        }

        /// <summary>
        /// Returns every group row for the connected user, each marked active; with no login or on
        /// any error it returns an empty list.
        /// </summary>
        public static List<PermissionGroup> GetCurrentPermissionGroups()
        {
            var result = new List<PermissionGroup>();
            // Saved so the setting can be put back in finally whatever the outcome.
            var previousSecurityChecking = SIMS.Entities.Cache.EnhancedSecurityChecking;
            try
            {
                var loginProcess = SimsLoginHelper.GetLoginProcess();
                // No login process or no connected user means no query is run.
                if (loginProcess?.ConnectedUser == null)
                {
                    return result;
                }
                // Turned off only for this query; the finally block restores the saved value.
                SIMS.Entities.Cache.EnhancedSecurityChecking = false;
                var databaseCommand = new SIMS.Processes.DatabaseCommandCreator.DatabaseCommandAttribute("sims.tp_pix_person_system_group_membership");
                var cmd = SIMS.Entities.Cache.CurrentDatabase.CreateCommand(databaseCommand.StoredProcedureName);
                cmd.CommandType = CommandType.StoredProcedure;
                // Timeout is in seconds, allowing up to six minutes for the procedure.
                cmd.CommandTimeout = 360;
                cmd.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@person_external_id",
                    Value = loginProcess.ConnectedUser.ExternalID
                });
                cmd.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@start_date",
                    Value = DateTime.Now
                });
                // A fixed far-future end date combined with the current start date covers
                // memberships from now onwards.
                cmd.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@end_Date",
                    Value = DateTime.Parse("2070-12-31T00:00:00")
                });
                // Rows are mapped by column name; null start_date or end_date values stay null and
                // bypass the matching date checks in the callers.
                result = SIMS.Entities.Cache.CurrentDatabase.RetrieveDataTable(cmd, false).AsEnumerable().Select(g => new PermissionGroup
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
                Log.All("Cannot get permission groups of the current user", ex, Shared.SharedEnums.LogLevel.Error);
            }
            finally
            {
                // Restored even when the query throws or returns early because no user is
                // connected.
                SIMS.Entities.Cache.EnhancedSecurityChecking = previousSecurityChecking;
            }
            return result;
        }
    }
}
