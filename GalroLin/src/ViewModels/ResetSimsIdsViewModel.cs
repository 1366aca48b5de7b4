/*
 * Builds a list of records that clear stored SimsIds and posts it to the school API, returning
 * whether the server reported success.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalroLin.ViewModels
{
    public class ResetSimsIdsViewModel : BaseViewModel
    {
        public bool ResetSimsIds(SIMS.Processes.ImportTransitionDataProcess importTransitionDataProcess)
        {
            try
            {
                var invalidTransitionDataItems = importTransitionDataProcess.InvalidTransitionDataItems;
                // Every record carries a null SimsId, so each one asks the server to clear the id
                // for its GalroLinId.
                var bodyData = new SimsIds()
                {
                    Records = new List<SimsIds.Record>()
                };

                // Items the process found invalid go in as SimsAspect records.
                foreach (var transitionDataItem in invalidTransitionDataItems)
                {
                    bodyData.Records.Add(new SimsIds.Record()
                    {
                        SimsId = null,
                        GalroLinId = transitionDataItem.GalroLinId,
                        Type = Helpers.Enums.UpdateSimsIdType.SimsAspect.ToString()
                    });
                }

                foreach (var student in importTransitionDataProcess.Students)
                {
                    foreach (var transitionDataItem in student.TransitionData)
                    {
                        // Student items whose AspectId matches an invalid item are skipped; with
                        // invalid AspectId 5, a student item with AspectId 7 is added as
                        // StudentAspect while one with AspectId 5 is not. With no invalid items,
                        // All is true and every student item is added.
                        if (invalidTransitionDataItems.All(t => t.AspectId != transitionDataItem.AspectId))
                        {
                            bodyData.Records.Add(new SimsIds.Record()
                            {
                                SimsId = null,
                                GalroLinId = transitionDataItem.GalroLinId,
                                Type = Helpers.Enums.UpdateSimsIdType.StudentAspect.ToString()
                            });
                        }
                    }
                }

                Log.Debug($"Sync SimsIds back to Admissions+: {JsonConvert.SerializeObject(bodyData)}");

                // Blocks until the POST finishes; any thrown fault lands in the catch, which logs
                // at debug level and returns false.
                var responses = Task.Run(() => ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", bodyData)).GetAwaiter().GetResult();

                if (responses.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Reset SIMS IDs successfully");
                    return true;
                }

                Log.Event($"Reset SIMS IDs failed: {responses.message}", responses.exception);
                return false;
            }
            catch (Exception e)
            {
                Log.Debug("Could not sync back SIMS Aspect ID to Admissions+", e);
                return false;
            }
        }
    }
}
