/*
 * JSON models for transition data. TransitionData holds a total and the "transition_tool_infos"
 * list. Each TransitionDataItem pairs an aspect, which has its SIMS id under "sims_id", a name and
 * a column heading, with a question, a value, a sync time and an active flag. Fields that Json.NET
 * ignores hold a new-aspect flag, a sync result and a derived import date.
 */
using System;
using System.Collections.Generic;
using GalroLin.Processes.Common;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class TransitionDataItem : BaseModelWithId
    {
        private DateTime? _importedOn;

        [JsonProperty("sims_id")]
        public int? AspectId { get; set; }

        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("aspect_name")]
        public string AspectName { get; set; }

        [JsonProperty("column_heading")]
        public string ColumnHeading { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("last_sims_synced_at")]
        public DateTime? LastSimsSyncedAt { get; set; }

        [JsonProperty("active")]
        public bool? Active { get; set; }

        [JsonIgnore]
        public bool IsNewAspect { get; set; }

        [JsonIgnore]
        public SyncResult SyncResult { get; set; }

        [JsonIgnore]
        public DateTime? ImportedOn
        {
            get
            {
                // Once the result has been MinValue, it is returned from then on without reading
                // the other fields. Any other result is worked out again on each read.
                if (_importedOn == DateTime.MinValue)
                {
                    return _importedOn;
                }

                // A sync time wins. With no sync time, an item with AspectId 12 gets
                // DateTime.MaxValue, and an item with neither value gets DateTime.MinValue.
                if (LastSimsSyncedAt != null)
                {
                    _importedOn = (DateTime) LastSimsSyncedAt;
                }
                else if (AspectId != null)
                {
                    _importedOn = DateTime.MaxValue;
                }
                else
                {
                    _importedOn = DateTime.MinValue;
                }

                return _importedOn;
            }
        }

        /// <summary>
        /// Returns a new result with IsSuccess false and empty lists. It does not assign
        /// SyncResult, so the caller has to.
        /// </summary>
        public SyncResult InitSyncResult()
        {
            return new SyncResult
            {
                IsSuccess = false,
                Errors = new List<Error>(),
                Warnings = new List<SyncMessage>(),
                Successes = new List<string>(),
                Info = new List<string>()
            };
        }
    }

    public class TransitionData : BaseModel
    {
        [JsonProperty("total_number")]
        public int Total { get; set; }

        [JsonProperty("transition_tool_infos")]
        public List<TransitionDataItem> TransitionDataItems { get; set; }
    }
}
