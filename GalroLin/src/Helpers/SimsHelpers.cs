/*
 * Loads or refreshes the SIMS in-memory caches in a fixed order. CurrCache and CensusCache are
 * populated on every call. Each of the other eight caches is checked through its Initialised flag
 * in SIMS.Entities and is refreshed through the matching SIMS.Processes call if already loaded, or
 * populated for the first time otherwise.
 */
using Common.Shared;
using System;

using System.Linq;

namespace GalroLin.Helpers
{
    /// <summary>
    /// Contain some common functions get data from SIMS
    /// </summary>
    public static class SimsHelpers
    {
        /// <summary>
        /// Cache some common miscellaneous in SIMS
        /// </summary>
        public static void PopulateCaches()
        {
            // One try covers every cache, so an exception from any of them skips all caches after
            // it, while those before it keep their new data.
            try
            {
                // CurrCache
                SIMS.Processes.CurrCache.Populate();

                // CensusCache
                SIMS.Processes.CensusCache.Populate();

                // Group Cache
                if (SIMS.Entities.GroupCache.Initialised)
                    SIMS.Processes.GroupCache.Repopulate();
                else
                    SIMS.Processes.GroupCache.Populate();

                // Lookup cache
                if (SIMS.Entities.LookupCache.Initialised)
                    SIMS.Processes.LookupCache.Repopulate();
                else
                    SIMS.Processes.LookupCache.Populate();

                // SEN cache
                if (SIMS.Entities.SENCache.Initialised)
                    SIMS.Processes.SENCache.Repopulate();
                else
                    SIMS.Processes.SENCache.Populate();

                // Student cache
                if (SIMS.Entities.StudentCache.Initialised)
                    SIMS.Processes.StudentCache.Repopulate();
                else
                    SIMS.Processes.StudentCache.Populate();

                // Contacts cache
                if (SIMS.Entities.ContactCache.Initialised)
                    SIMS.Processes.ContactCache.Repopulate();
                else
                    SIMS.Processes.ContactCache.Populate();

                // UDF cache
                if (SIMS.Entities.UDFCache.Initialised)
                    SIMS.Processes.UDFCache.Repopulate();
                else
                    SIMS.Processes.UDFCache.Populate();

                // DocManagement Cache
                if (SIMS.Entities.DocManagementCache.Initialised)
                    SIMS.Processes.DocManagementCache.Refresh();
                else
                    SIMS.Processes.DocManagementCache.Populate();

                // Performance Cache
                if (SIMS.Entities.PerformanceCache.Initialised)
                    SIMS.Processes.PerformanceCache.RePopulate();
                else
                    SIMS.Processes.PerformanceCache.Populate();
            }
            catch (Exception e)
            {
                // The failure is logged and not rethrown; the caller gets no signal that some
                // caches were left unrefreshed.
                Common.Log.All("SIMS Cache: Cannot refresh cache from SIMS", e, SharedEnums.LogLevel.Error);
            }
        }
    }
}
