/*
 * Holds a SIMS registration group with its matching state against app registration groups, and a
 * SIMS house read from JSON. Setting SelectedGalroLinRegistrationGroups or IsMatched calls
 * OnPropertyChanged; the other fields are plain.
 */
using Common.Models;
using Newtonsoft.Json;
using SIMS.Entities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalroLin.Models.App;

namespace GalroLin.Models.Sims
{
    public class SimsRegistrationGroup : BaseModel
    {
        /// <summary>
        /// These fields carry no JsonProperty attributes, unlike SimsHouse, so their JSON keys
        /// follow the serializer's naming.
        /// </summary>
        public int SimsId { get; set; }

        public string Code { get; set; }

        public string FullName { get; set; }

        public string ShortName { get; set; }

        public string MainSupervisor { get; set; }

        public string Room { get; set; }

        public string YearGroupName { get; set; }

        /// <summary>
        /// Holds a year group id as an int; nothing in this class links it to a SimsYearGroup
        /// instance.
        /// </summary>
        public int SimYearGroupId { get; set; }

        /// <summary>
        /// RegistrationGroup and RegistrationGroupCollection are JsonIgnore, so they can only be
        /// set in code.
        /// </summary>
        [JsonIgnore]
        public RegistrationGroup RegistrationGroup { get; set; }

        [JsonIgnore]
        public RegistrationGroupCollection RegistrationGroupCollection { get; set; }

        public List<GalroLinRegistrationGroup> GalroLinRegistrationGroups { get; set; }

        private ObservableCollection<GalroLinRegistrationGroup> _selectedGalroLinRegistrationGroups;

        public ObservableCollection<GalroLinRegistrationGroup> SelectedGalroLinRegistrationGroups
        {
            get { return _selectedGalroLinRegistrationGroups; }
            set
            {
                _selectedGalroLinRegistrationGroups = value;
                OnPropertyChanged("SelectedGalroLinRegistrationGroups");
            }
        }

        private bool _isMatched;

        /// <summary>
        /// IsMatched is stored, not computed from the selected groups.
        /// </summary>
        public bool IsMatched
        {
            get { return _isMatched; }
            set
            {
                _isMatched = value;
                OnPropertyChanged("IsMatched");
            }
        }
    }

    public class SimsHouse : BaseModel
    {
        [JsonProperty("sims_id")]
        public int SimsId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("main_supervisor")]
        public string MainSupervisor { get; set; }
    }
}
