/*
 * Describes one person on either side of a match between app records and SIMS records: the same
 * class carries identity and contact data, the matching outcome (score, percentage, matched and
 * mismatched field names, mismatch flags) and WPF display values such as a brush and grid lengths.
 * Candidate SIMS records are themselves SimsMatchingPerson instances held in BestMatchSimsPerson,
 * ManualMatchSimsPerson, SecondPotentialSimsPerson and ThirdPotentialSimsPerson, so one instance
 * can point to several others and to PreviousSelectedPerson. Only properties with explicit setters
 * call OnPropertyChanged; auto-properties change silently, so a bound view sees their new values
 * only when it reads them again. FullName picks name fields by IsContact, and ToPersonInfo renders
 * identifying fields as one line of text.
 */
using GalroLin.Helpers;
using Common.Extensions;
using Common.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace GalroLin.Models.Sims
{
    public class SimsMatchingPerson : BaseModel
    {
        #region Properties

        /// <summary>
        /// Each notifying setter stores the value and then passes the property's own name to
        /// OnPropertyChanged; the string must be kept equal to the property name when renaming.
        /// </summary>
        private Enums.StudentsMatchingOptions _studentsMatchingOption;
        public Enums.StudentsMatchingOptions StudentsMatchingOption
        {
            get { return _studentsMatchingOption; }
            set
            {
                _studentsMatchingOption = value;
                OnPropertyChanged("StudentsMatchingOption");
            }
        }

        private Enums.ContactsMatchingOptions _contactsMatchingOption;
        public Enums.ContactsMatchingOptions ContactsMatchingOption
        {
            get { return _contactsMatchingOption; }
            set
            {
                _contactsMatchingOption = value;
                OnPropertyChanged("ContactsMatchingOption");
            }
        }

        /// <summary>
        /// UniqueId and the two SIMS ids share names with SimsPerson fields, but here the ids are
        /// non-nullable ints, so an absent id is 0.
        /// </summary>
        public string UniqueId { get; set; }
        public int SimsApplicationId { get; set; }
        public int SimsPersonId { get; set; }
        /// <summary>
        /// GalroLinStudent and GalroLinParent hold app-side records; nothing here requires exactly
        /// one of them to be set.
        /// </summary>
        public App.Student GalroLinStudent { get; set; }
        public App.Parent GalroLinParent { get; set; }
        public SimsMatchingPerson PreviousSelectedPerson { get; set; }
        /// <summary>
        /// Despite its name this property is a SimsMatchingPerson, not the SimsContact class;
        /// inside this class the name SimsContact refers to the property.
        /// </summary>
        public SimsMatchingPerson SimsContact { get; set; }
        public List<SimsMatchingPerson> MatchingContacts { get; set; }
        public int Index { get; set; }
        public DateTime? Birthday { get; set; }
        public string Title { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string UniquePupilNumber { get; set; }
        public string ApplicationReferenceNumber { get; set; }
        public string ApplicationStatus { get; set; }
        public string StudentStatus { get; set; }
        public string Surname { get; set; }
        public string Forename { get; set; }
        public string LegalSurname { get; set; }
        public string LegalForename { get; set; }
        public string PreferredSurname { get; set; }
        public string PreferredForename { get; set; }
        public string Gender { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
        public int? PhotoId { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// MatchedByData and MismatchedByData have no initializer, so they are null until assigned.
        /// </summary>
        public List<string> MatchedByData { get; set; }
        public List<string> MismatchedByData { get; set; }
        public int MatchingScore { get; set; }
        public double MatchingPercentage { get; set; }
        /// <summary>
        /// SolidColorBrush and GridLength are WPF types, which ties this model to the WPF
        /// presentation layer.
        /// </summary>
        public SolidColorBrush MatchingColor { get; set; }
        public GridLength MatchingGridLength { get; set; }
        public GridLength MatchingGridLengthRemaining { get; set; }
        public bool IsInternalStudent { get; set; }
        public bool IsContact { get; set; }
        public bool IsBirthdayMismatched { get; set; }
        public bool IsAlternativeRow { get; set; }
        public bool IsNameMismatched { get; set; }
        public bool IsGenderMismatched { get; set; }
        public string SimsAdmissionNumber { get; set; }
        public string House { get; set; }
        public DateTime? AdmissionDate { get; set; }
        public string RegistrationGroup { get; set; }
        public string YearTaughtIn { get; set; }
        public string YearGroup { get; set; }
        public string IntakeGroup { get; set; }
        public string AdmissionGroup { get; set; }
        public string AdmissionSeason { get; set; }
        public string AdmissionYear { get; set; }
        /// <summary>
        /// Telephones and Emails hold the records, while TelephoneNumbers, EmailAddresses and the
        /// Unique lists are separate fields; none is derived from the others here, so each must be
        /// filled and kept in step by the caller.
        /// </summary>
        public List<SimsTelephone> Telephones { get; set; }
        public string TelephoneNumbers { get; set; }
        public List<string> UniqueTelephoneNumbers { get; set; }
        public List<SimsEmail> Emails { get; set; }
        public string EmailAddresses { get; set; }
        public List<string> UniqueEmailAddresses { get; set; }
        public List<SimsRelatedPerson> SimsAssociatedPeople { get; set; }
        public List<App.Student> InvalidLinkedStudents { get; set; }
        public List<App.Parent> LinkedContacts { get; set; }

        /// <summary>
        /// Non-contacts use the legal names and contacts use Forename and Surname: with IsContact
        /// false, LegalForename "Ann" and LegalSurname "Lee" the result is "Ann Lee". Missing parts
        /// concatenate as empty, so the result is never null but can carry a stray space, or be a
        /// single space when both are missing.
        /// </summary>
        public string FullName
        {
            get
            {
                if (!IsContact)
                {
                    return LegalForename + " " + LegalSurname;
                }
                return Forename + " " + Surname;
            }
        }

        /// <summary>
        /// With Title "Mr" the result is "Mr. Ann Lee"; when the IsNullOrWhiteSpace extension
        /// reports the title as empty, FullName is returned alone.
        /// </summary>
        public string FullNameWithTitle
        {
            get
            {
                if (!Title.IsNullOrWhiteSpace())
                {
                    return Title + ". " + FullName;
                }
                return FullName ?? "";
            }
        }

        /// <summary>
        /// Best, manual, second and third candidates are held separately; nothing here keeps them
        /// distinct or clears one when another is set.
        /// </summary>
        private SimsMatchingPerson _bestMatchSimsPerson;
        public SimsMatchingPerson BestMatchSimsPerson
        {
            get { return _bestMatchSimsPerson; }
            set
            {
                _bestMatchSimsPerson = value;
                OnPropertyChanged("BestMatchSimsPerson");
            }
        }

        private SimsMatchingPerson _manualMatchSimsPerson;
        public SimsMatchingPerson ManualMatchSimsPerson
        {
            get { return _manualMatchSimsPerson; }
            set
            {
                _manualMatchSimsPerson = value;
                OnPropertyChanged("ManualMatchSimsPerson");
            }
        }

        private SimsMatchingPerson _secondPotentialSimsPerson;
        public SimsMatchingPerson SecondPotentialSimsPerson
        {
            get { return _secondPotentialSimsPerson; }
            set
            {
                _secondPotentialSimsPerson = value;
                OnPropertyChanged("SecondPotentialSimsPerson");
            }
        }

        private SimsMatchingPerson _thirdPotentialSimsPerson;
        public SimsMatchingPerson ThirdPotentialSimsPerson
        {
            get { return _thirdPotentialSimsPerson; }
            set
            {
                _thirdPotentialSimsPerson = value;
                OnPropertyChanged("ThirdPotentialSimsPerson");
            }
        }

        private SimsPersonPhoto _photo;
        public SimsPersonPhoto Photo
        {
            get { return _photo; }
            set
            {
                _photo = value;
                OnPropertyChanged("Photo");
            }
        }

        /// <summary>
        /// IsMainProfileSelected, IsConfirmed and IsManualMatch are independent flags; setting one
        /// changes neither the others nor the candidate references.
        /// </summary>
        private bool _isMainProfileSelected;
        public bool IsMainProfileSelected
        {
            get { return _isMainProfileSelected; }
            set
            {
                _isMainProfileSelected = value;
                OnPropertyChanged("IsMainProfileSelected");
            }
        }

        private string _linkedSimsContactFullName;
        public string LinkedSimsContactFullName
        {
            get { return _linkedSimsContactFullName; }
            set
            {
                _linkedSimsContactFullName = value;
                OnPropertyChanged("LinkedSimsContactFullName");
            }
        }

        private string _linkedSimsContactFullNameWithTitle;
        public string LinkedSimsContactFullNameWithTitle
        {
            get { return _linkedSimsContactFullNameWithTitle; }
            set
            {
                _linkedSimsContactFullNameWithTitle = value;
                OnPropertyChanged("LinkedSimsContactFullNameWithTitle");
            }
        }

        private bool _isConfirmed;
        public bool IsConfirmed
        {
            get { return _isConfirmed; }
            set
            {
                _isConfirmed = value;
                OnPropertyChanged("IsConfirmed");
            }
        }

        private bool _isManualMatch;
        public bool IsManualMatch
        {
            get { return _isManualMatch; }
            set
            {
                _isManualMatch = value;
                OnPropertyChanged("IsManualMatch");
            }
        }

        #endregion

        /// <summary>
        /// Formats Birthday as dd-MM-yyyy, so 5 March 2010 gives '05-03-2010' and a null Birthday
        /// gives ''. Null strings also appear as '', and the two ids are printed as 0 when unset.
        /// </summary>
        public string ToPersonInfo()
        {
            return string.Format("SIMS Student Id: '{0}', ", SimsPersonId)
                + string.Format("SIMS Application Id: '{0}', ", SimsApplicationId)
                + "Legal Surname: '" + LegalSurname + "', Legal Forename: '" + LegalForename
                + "', Preferred Surname: '" + PreferredSurname + "', Preferred Forename: '" + PreferredForename
                + "', " + string.Format("Birthday: '{0:dd-MM-yyyy}', ", Birthday) + "Gender: '" + Gender
                + "', Address: '" + Address + "', Postcode: '" + Postcode + "', Telephone: '" + Telephone
                + "', SimsAdmissionNumber: '" + SimsAdmissionNumber + "', UniquePupilNumber: '" + UniquePupilNumber
                + "', ApplicationReferenceNumber: '" + ApplicationReferenceNumber + "'";
        }
    }
}
