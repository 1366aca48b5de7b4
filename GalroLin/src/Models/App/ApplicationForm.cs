/*
 * ApplicationForm holds one form's settings and status counts as read from JSON. Each property is
 * bound to a snake_case key, and each backing-field setter calls OnPropertyChanged, so a bound
 * view sees replacements. EnrolledStudentsInGroups is the one computed value: it totals
 * EnrolledStudents over RegistrationGroups and is kept out of JSON. DuplicateStudentsCount and
 * DuplicateStudentsUrl are plain auto-properties and raise no change notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ApplicationForm : BaseModelWithId
    {
        /// <summary>
        /// Backing fields for the notifying properties below. Bools start false, ints start at 0,
        /// and reference types start null until they are set or deserialised.
        /// </summary>
        string _name;
        string _description;
        bool _activate;
        bool _default;
        List<string> _admissionYears;
        bool _isArchived;
        int _enrolled;
        int _completed_and_enrolled;
        int _awaitingReference;
        int _completed;
        int _incomplete;
        int _withdrawn;
        int _declined;
        int _externalCompleted;
        int _externalCompletedWithSimsId;
        string _userType;
        ObservableCollection<GalroLinRegistrationGroup> _registrationGroups;
        private bool _isSelected;

        #region Properties

        [JsonProperty("name")]
        public string Name
        {
            get { return _name; }
            // Setters store the value and notify without comparing it to the old one, so assigning
            // the same value still raises a change.
            set
            {
                _name = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("description")]
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("activate")]
        public bool IsActive
        {
            get { return _activate; }
            set
            {
                _activate = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("default")]
        public bool IsDefault
        {
            get { return _default; }
            set
            {
                _default = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only replacing the list notifies. Adding to or removing from the existing
        /// List&lt;string&gt; raises nothing.
        /// </summary>
        [JsonProperty("admission_years")]
        public List<string> AdmissionYears
        {
            get { return _admissionYears; }
            set
            {
                _admissionYears = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("archived")]
        public bool IsArchived
        {
            get { return _isArchived; }
            set
            {
                _isArchived = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("enrolled")]
        public int Enrolled
        {
            get { return _enrolled; }
            set
            {
                _enrolled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed on every read and never stored. Setting RegistrationGroups raises a change for
        /// RegistrationGroups only, not for this value, so a bound view refreshes it only when it
        /// reads it again.
        /// </summary>
        [JsonIgnore]
        public int EnrolledStudentsInGroups
        {
            get
            {
                try
                {
                    // EnrolledStudents is nullable, and GetValueOrDefault counts an absent value
                    // as 0. For example, groups holding 12, null and 5 give 17.
                    var enrolledStudents = RegistrationGroups.Sum(g => g.EnrolledStudents.GetValueOrDefault());

                    return enrolledStudents;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        [JsonProperty("completed_and_enrolled")]
        public int CompletedAndEnrolled
        {
            get { return _completed_and_enrolled; }
            set
            {
                _completed_and_enrolled = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("awaiting_reference")]
        public int AwaitingReference
        {
            get { return _awaitingReference; }
            set
            {
                _awaitingReference = value;
                OnPropertyChanged();
            }
        }
        [JsonProperty("completed")]
        public int Completed
        {
            get { return _completed; }
            set
            {
                _completed = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("incomplete")]
        public int Incomplete
        {
            get { return _incomplete; }
            set
            {
                _incomplete = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The JSON key is "withdraw", not the property name; the attribute is what binds it.
        /// </summary>
        [JsonProperty("withdraw")]
        public int Withdrawn
        {
            get { return _withdrawn; }
            set
            {
                _withdrawn = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("declined")]
        public int Declined
        {
            get { return _declined; }
            set
            {
                _declined = value;
                OnPropertyChanged();
            }
        }

        [JsonProperty("external_completed")]
        public int ExternalCompleted
        {
            get { return _externalCompleted; }
            set
            {
                _externalCompleted = value;
                // Names the property as a literal string, unlike the parameterless calls above.
                // Renaming ExternalCompleted means changing this string too, and the same holds
                // for the two properties below.
                OnPropertyChanged("ExternalCompleted");
            }
        }

        [JsonProperty("external_completed_with_sims_id")]
        public int ExternalCompletedWithSimsId
        {
            get { return _externalCompletedWithSimsId; }
            set
            {
                _externalCompletedWithSimsId = value;
                OnPropertyChanged("ExternalCompletedWithSimsId");
            }
        }

        [JsonProperty("user_type")]
        public string UserType
        {
            get { return _userType; }
            set
            {
                _userType = value;
                OnPropertyChanged("UserType");
            }
        }

        /// <summary>
        /// Deserialised from the "sims_next_year_groups" key, and this is the collection
        /// EnrolledStudentsInGroups sums. Replacing it notifies here; adding or removing groups
        /// raises the collection's own events instead.
        /// </summary>
        [JsonProperty("sims_next_year_groups")]
        public ObservableCollection<GalroLinRegistrationGroup> RegistrationGroups
        {
            get { return _registrationGroups; }
            set
            {
                _registrationGroups = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Nullable, so a form whose JSON lacks this key reads null rather than 0. Neither this
        /// property nor DuplicateStudentsUrl notifies when changed.
        /// </summary>
        [JsonProperty("duplicate_students_count")]
        public int? DuplicateStudentsCount { get; set; }

        [JsonProperty("duplicate_students_url")]
        public string DuplicateStudentsUrl { get; set; }

        /// <summary>
        /// Carries no JsonProperty attribute, unlike the other notifying properties in this class.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
