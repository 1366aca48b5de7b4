/*
 * Reads academic years, active year groups and active registration groups from cached entity
 * collections and maps each into a local model type. It also stores a chosen academic year id in
 * the current user's options cache. Each getter builds a new list on every call, and the class
 * holds no state of its own beyond the external caches it reads and writes. The year change and
 * academic year reads catch every exception, log it at debug level, and return false or whatever
 * list was built so far, while the two group readers let exceptions reach the caller.
 */
using GalroLin.Models.Sims;
using Common;
using SIMS.Entities;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Linq;
using GroupCache = SIMS.Entities.GroupCache;

namespace GalroLin.Processes.Common
{
    public class AcademicYearProcess
    {
        public bool ChangeCurrentAcademicYear(int academicYearId)
        {
            // Ids of zero or below return false without touching the options cache.
            if (academicYearId <= 0)
            {
                return false;
            }

            try
            {
                MaintainCache maintainCache = new MaintainCache(Cache.CurrentUser);
                // The id is assigned before the save call. If saving throws, the in-memory option
                // keeps the new value even though the method returns false.
                UserOptionsCache.UserOptions.AcademicYearEventInstanceID = academicYearId;
                maintainCache.SaveUserOptionsCache();

                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Unexpected error", ex);
            }

            return false;
        }

        public List<SimsYearGroup> GetSimsYearGroups()
        {
            List<SimsYearGroup> simsYearGroups = new List<SimsYearGroup>();
            // Only entries whose Active is exactly "A" are kept. Cast throws if any cached item is
            // not a YearGroup, and nothing in this method catches it.
            List<YearGroup> yearGroups = GroupCache.YearGroups.Cast<YearGroup>().Where(x => x.Active == "A").ToList();

            foreach (YearGroup yearGroup in yearGroups)
            {
                SimsYearGroup simsYearGroup = new SimsYearGroup()
                {
                    SimsId = yearGroup.ID,
                    Code = yearGroup.Code,
                    Description = yearGroup.Description
                };

                simsYearGroups.Add(simsYearGroup);
            }

            // This sentinel with SimsId -1 is always appended last, so the result has one more
            // entry than there are active year groups. With no active groups it still holds one
            // item.
            SimsYearGroup unassigned = new SimsYearGroup()
            {
                SimsId = -1,
                Code = "Unassigned",
                Description = "Unassigned"
            };
            simsYearGroups.Add(unassigned);

            return simsYearGroups;
        }

        public List<SimsRegistrationGroup> GetSimsRegistrationGroups()
        {
            List<SimsRegistrationGroup> simsRegistrationGroups = new List<SimsRegistrationGroup>();
            // Uses the same "A" filter, but no sentinel is added, so this list can be empty.
            // Description is copied into FullName.
            List<RegistrationGroup> registrationGroups = GroupCache.RegistrationGroups.Cast<RegistrationGroup>().Where(x => x.Active == "A").ToList();

            foreach (RegistrationGroup registrationGroup in registrationGroups)
            {
                SimsRegistrationGroup simsRegistrationGroup = new SimsRegistrationGroup
                {
                    SimsId = registrationGroup.ID,
                    Code = registrationGroup.Code,
                    FullName = registrationGroup.Description,
                    ShortName = registrationGroup.ShortName
                };

                simsRegistrationGroups.Add(simsRegistrationGroup);
            }

            return simsRegistrationGroups;
        }

        public List<SimsAcademicYear> GetAcademicYears()
        {
            List<SimsAcademicYear> simsAcademicYears = new List<SimsAcademicYear>();

            try
            {
                // A new query object is created on every call, so the years are read fresh each
                // time.
                List<CurrAcademicYear> academicYears = new SelectCurrAcademicYear().AcademicYears.Cast<CurrAcademicYear>().ToList();

                // Count cannot be negative, so this only fires on zero, where it returns the empty
                // list the loop would also have produced.
                if (academicYears.Count <= 0)
                {
                    return simsAcademicYears;
                }

                foreach (CurrAcademicYear academicYear in academicYears)
                {
                    SimsAcademicYear simsAcademicYear = new SimsAcademicYear
                    {
                        SimsId = academicYear.EventInstanceID,
                        Description = academicYear.Description,
                        StartDate = academicYear.Start,
                        EndDate = academicYear.End,
                        IsSelectedAcademicYear = academicYear.Current
                    };

                    simsAcademicYears.Add(simsAcademicYear);
                }

                return simsAcademicYears;
            }
            catch (Exception ex)
            {
                Log.Debug("Unexpected error", ex);
                // If the mapping loop throws partway, the years mapped before the failure are
                // still returned.
                return simsAcademicYears;
            }
        }
    }
}
