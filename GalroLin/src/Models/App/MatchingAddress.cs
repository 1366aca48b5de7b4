/*
 * MatchingAddress is a notifying model that holds a current address string, a Batch and a Number
 * beside two collections. SimsAddresses holds items that extend CohabitAddress with person
 * details; GalroLinAddresses holds a person's name, role, address text, Student and related
 * people. Each SimsAddress in turn owns SimsMatchingAddress entries, with their own Match and
 * IsMoving flags, plus LinkedPerson entries. Every property has a backing field and a setter that
 * calls OnPropertyChanged without comparing old and new values. No property is computed from
 * another, so the code that fills these objects must keep them consistent.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Common.Models;
using SIMS.Entities;

namespace GalroLin.Models.App
{
    public class MatchingAddress : BaseModel
    {
        #region Admissions+ Properties

        private string _currentSimsAddress;

        /// <summary>
        /// Plain text not linked to any entry in SimsAddresses or GalroLinAddresses, so changing an
        /// address there leaves this string as it was.
        /// </summary>
        public string CurrentSimsAddress
        {
            get { return _currentSimsAddress; }
            set
            {
                _currentSimsAddress = value;
                OnPropertyChanged();
            }
        }

        private int _batch;

        /// <summary>
        /// Batch and Number default to 0. The nested GalroLinAddress and SimsAddress each keep
        /// their own Batch and Number, which are not kept in step with these.
        /// </summary>
        public int Batch
        {
            get { return _batch; }
            set
            {
                _batch = value;
                OnPropertyChanged();
            }
        }
        
        private int _number;

        public int Number
        {
            get { return _number; } 
            set 
            {
                _number = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<SimsAddress> _simsAddresses;

        /// <summary>
        /// The setter notifies only when the whole collection is swapped. The ObservableCollection
        /// itself reports added or removed items, and each item reports changes to its own
        /// properties.
        /// </summary>
        public ObservableCollection<SimsAddress> SimsAddresses
        {
            get { return _simsAddresses; }
            set
            {
                _simsAddresses = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<GalroLinAddress> _galroLinAddresses;

        /// <summary>
        /// Notifies the same way as SimsAddresses: replacing the collection raises a change here,
        /// while item-level changes come from the collection or the items.
        /// </summary>
        public ObservableCollection<GalroLinAddress> GalroLinAddresses
        {
            get { return _galroLinAddresses; }
            set
            {
                _galroLinAddresses = value;
                OnPropertyChanged();
            }
        }

        #endregion


        /// <summary>
        /// Nested inside MatchingAddress, so outside code refers to it as
        /// MatchingAddress.GalroLinAddress.
        /// </summary>
        public class GalroLinAddress : BaseModel
        {
            #region Admissions+ Properties

            private int _batch;

            public int Batch
            {
                get { return _batch; }
                set
                {
                    _batch = value;
                    OnPropertyChanged();
                }
            }
            private int _number;
            
            public int Number
            {
                get { return _number; }
                set
                {
                    _number = value;
                    OnPropertyChanged();
                }
            }
            private string _forename;

            public string Forename
            {
                get { return _forename; }
                set
                {
                    _forename = value;
                    OnPropertyChanged();
                }
            }

            private string _surname;

            public string Surname
            {
                get { return _surname; }
                set
                {
                    _surname = value;
                    OnPropertyChanged();
                }
            }

            private string _fullname;

            /// <summary>
            /// Stored on its own rather than built from Forename and Surname, so setting either
            /// name leaves Fullname unchanged.
            /// </summary>
            public string Fullname
            {
                get { return _fullname; }
                set
                {
                    _fullname = value;
                    OnPropertyChanged();
                }
            }

            private string _role;

            public string Role
            {
                get { return _role; }
                set
                {
                    _role = value;
                    OnPropertyChanged();
                }
            }

            private string _address;

            /// <summary>
            /// A single string here, unlike SimsAddress, which inherits the split address parts
            /// from CohabitAddress.
            /// </summary>
            public string Address
            {
                get { return _address; }
                set
                {
                    _address = value;
                    OnPropertyChanged();
                }
            }

            private Student _student;

            public Student Student
            {
                get { return _student; }
                set
                {
                    _student = value;
                    OnPropertyChanged();
                }
            }

            private List<RelativePerson> _relativePeople;

            /// <summary>
            /// A plain List, so adding or removing RelativePerson items raises no event; only
            /// assigning a new list notifies.
            /// </summary>
            public List<RelativePerson> RelativePeople
            {
                get { return _relativePeople; }
                set
                {
                    _relativePeople = value;
                    OnPropertyChanged();
                }
            }

            #endregion
        }

        /// <summary>
        /// Through CohabitAddress it inherits Match, SimsAddressId and the postcode, street, town,
        /// county and country parts. On top of these it adds person details and its own Batch and
        /// Number.
        /// </summary>
        public class SimsAddress : CohabitAddress
        {
            #region Admissions+ Properties

            private int _batch;

            public int Batch
            {
                get { return _batch; }
                set
                {
                    _batch = value;
                    OnPropertyChanged();
                }
            }
            private int _number;

            public int Number
            {
                get { return _number; }
                set
                {
                    _number = value;
                    OnPropertyChanged();
                }
            }
            private int _cohabiteeId;

            /// <summary>
            /// An int, so an unset id reads 0. Each SimsMatchingAddress carries its own
            /// CohabiteeId, which is not tied to this one.
            /// </summary>
            public int CohabiteeId
            {
                get { return _cohabiteeId; }
                set
                {
                    _cohabiteeId = value;
                    OnPropertyChanged();
                }
            }

            private string _title;

            /// <summary>
            /// Title exists only on this class; GalroLinAddress has no title.
            /// </summary>
            public string Title
            {
                get { return _title; }
                set
                {
                    _title = value;
                    OnPropertyChanged();
                }
            }

            private string _forename;

            public string Forename
            {
                get { return _forename; }
                set
                {
                    _forename = value;
                    OnPropertyChanged();
                }
            }

            private string _surname;

            public string Surname
            {
                get { return _surname; }
                set
                {
                    _surname = value;
                    OnPropertyChanged();
                }
            }

            private string _middleName;

            public string MiddleName
            {
                get { return _middleName; }
                set
                {
                    _middleName = value;
                    OnPropertyChanged();
                }
            }

            private string _fullname;

            /// <summary>
            /// As in GalroLinAddress, Fullname is independent of Forename, MiddleName and Surname
            /// and must be set separately.
            /// </summary>
            public string Fullname
            {
                get { return _fullname; }
                set
                {
                    _fullname = value;
                    OnPropertyChanged();
                }
            }

            private string _relationship;

            public string Relationship
            {
                get { return _relationship; }
                set
                {
                    _relationship = value;
                    OnPropertyChanged();
                }
            }

            private string _role;

            public string Role
            {
                get { return _role; }
                set
                {
                    _role = value;
                    OnPropertyChanged();
                }
            }

            private string _enrolmentStatus;

            public string EnrolmentStatus
            {
                get { return _enrolmentStatus; }
                set
                {
                    _enrolmentStatus = value;
                    OnPropertyChanged();
                }
            }

            private ObservableCollection<SimsMatchingAddress> _addresses;

            /// <summary>
            /// Each entry is a SimsMatchingAddress with its own Match flag. That flag is separate
            /// from the Match this class inherits from CohabitAddress, so setting one leaves the
            /// other unchanged.
            /// </summary>
            public ObservableCollection<SimsMatchingAddress> Addresses
            {
                get { return _addresses; }
                set
                {
                    _addresses = value;
                    OnPropertyChanged();
                }
            }

            private ObservableCollection<LinkedPerson> _linkedPeople;

            /// <summary>
            /// An ObservableCollection here, whereas CohabitPerson keeps LinkedPerson items in a
            /// plain List; adding to this one raises collection events.
            /// </summary>
            public ObservableCollection<LinkedPerson> LinkedPeople
            {
                get { return _linkedPeople; }
                set
                {
                    _linkedPeople = value;
                    OnPropertyChanged();
                }
            }

            #endregion

            /// <summary>
            /// Nested two levels deep, so outside these classes it is named
            /// MatchingAddress.SimsAddress.SimsMatchingAddress.
            /// </summary>
            public class SimsMatchingAddress : BaseModelWithId
            {
                #region Admissions+ Properties

                private int _cohabiteeId;

                public int CohabiteeId
                {
                    get { return _cohabiteeId; }
                    set
                    {
                        _cohabiteeId = value;
                        OnPropertyChanged();
                    }
                }

                private bool _match;

                public bool Match
                {
                    get { return _match; }
                    set
                    {
                        _match = value;
                        OnPropertyChanged();
                    }
                }

                private bool _isMoving;

                /// <summary>
                /// IsMoving and Match are independent flags; setting one does not change the other.
                /// </summary>
                public bool IsMoving
                {
                    get { return _isMoving; }
                    set
                    {
                        _isMoving = value;
                        OnPropertyChanged();
                    }
                }
                private string _address;

                /// <summary>
                /// One formatted string, not the split parts that SimsAddress inherits.
                /// </summary>
                public string Address
                {
                    get { return _address; }
                    set
                    {
                        _address = value;
                        OnPropertyChanged();
                    }
                }

                #endregion
            }
        }
    }
}
