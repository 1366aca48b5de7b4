/*
 * JSON model for one registration group. It links an id on the JSON side with a nullable SIMS id,
 * a name, a year group and an enrolled count. Every property is backed by a private field and
 * raises OnPropertyChanged with its own name when set.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class GalroLinRegistrationGroup : BaseModel
    {
        private string _galroLinId;

        private int? _simsRegistrationGroupId;

        private string _name;

        private string _yearGroup;

        private int? _enrolledStudents;


        /// <summary>
        /// Serialised as "pelvania_id"; the property name and the JSON key differ.
        /// </summary>
        [JsonProperty("pelvania_id")]
        public string GalroLinId
        {
            get { return _galroLinId; }
            set
            {
                _galroLinId = value;
                OnPropertyChanged("GalroLinId");
            }
        }

        /// <summary>
        /// Read from and written to "sims_id". It is nullable, so a group with no SIMS id keeps
        /// null rather than 0.
        /// </summary>
        [JsonProperty("sims_id")]
        public int? SimsRegistrationGroupId
        {
            get { return _simsRegistrationGroupId; }
            set
            {
                _simsRegistrationGroupId = value;
                OnPropertyChanged("SimsRegistrationGroupId");
            }
        }

        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Kept as a string; nothing here parses it as a number.
        /// </summary>
        [JsonProperty("year_group")]
        public string YearGroup
        {
            get { return _yearGroup; }
            set
            {
                _yearGroup = value;
                OnPropertyChanged("YearGroup");
            }
        }

        /// <summary>
        /// Nullable, so a missing count stays null, which is not the same as a group with 0
        /// enrolled students.
        /// </summary>
        [JsonProperty("enrolled_students")]
        public int? EnrolledStudents
        {
            get { return _enrolledStudents; }
            set
            {
                _enrolledStudents = value;
                OnPropertyChanged("EnrolledStudents");
            }
        }
    }
}
