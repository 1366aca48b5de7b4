/*
 * LookupOption maps one lookup value and its active flags from JSON. Active is the only notifying
 * property. Status, LookupName and IsLastItem are marked JsonIgnore, so they are never read from
 * or written to JSON and only hold what code assigns.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class LookupOption : BaseModel
    {
        #region Admissions+ Properties

        [JsonProperty("value")] public string Value { get; set; }
        private bool? _active;

        /// <summary>
        /// Nullable, so an absent "active" key reads null, which is distinct from false.
        /// </summary>
        [JsonProperty("active")]
        public bool? Active
        {
            get { return _active; }
            set
            {
                _active = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("last_active")] public bool? LastActive { get; set; }
        [JsonProperty("sims_active")] public bool? SimsActive { get; set; }
        [JsonProperty("is_sims_deleted")] public bool? IsSimsDeleted { get; set; }

        #endregion

        #region SIMS Properties

        [JsonIgnore] public string Status { get; set; }

        #endregion

        #region Custom Properties

        [JsonIgnore] public string LookupName { get; set; }
        [JsonIgnore] public bool IsLastItem { get; set; }

        #endregion
    }
}
