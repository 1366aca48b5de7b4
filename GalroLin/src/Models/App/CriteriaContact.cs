/*
 * One row pairing a student or application with one of its contacts: SIMS ids, names, photos,
 * relationship flags and student details. Six values go through backing fields and raise
 * OnPropertyChanged with their own name on every set: the parental email and login flags, their
 * two validity flags, the batch number and the last-in-batch flag. Every other property is an
 * auto-property that raises nothing. AllContacts holds further CriteriaContact objects of the same
 * type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media.Imaging;
using Common.Extensions;
using Common.Models;

namespace GalroLin.Models.App
{
    public class CriteriaContact : BaseModel
    {
        /// <summary>
        /// Backing fields for the six notifying properties below. Writing to these fields directly
        /// skips the notification.
        /// </summary>
        private bool _canReceiveParentalEmail;

        private bool _hasParentalLogin;

        private int _batch;

        private bool _isValidReceiveParentalEmail;

        private bool _isValidHasParentalLogin;

        private bool _isLastBatchItem;

        /// <summary>
        /// All three SIMS ids are nullable, so a row can exist without an application, a student or
        /// a contact in SIMS.
        /// </summary>
        public int? SimsApplicationId { get; set; }

        public int? SimsStudentId { get; set; }

        public int? SimsContactId { get; set; }
        
        public string GalroLinContactId { get; set; }

        public string ContactFullName { get; set; }

        /// <summary>
        /// The student photo is a WPF BitmapImage, while the contact photo is a System.Drawing
        /// Bitmap, so one cannot be put in place of the other without conversion.
        /// </summary>
        public BitmapImage StudentPhoto { get; set; }

        public Bitmap ContactPhoto { get; set; }

        public string ContactTitle { get; set; }

        /// <summary>
        /// Gives "Title. Name", e.g. "Mrs. Jane Smith". It returns the bare name when the title
        /// is blank.
        /// </summary>
        public string ContactFullNameWithTitle
        {
            // Worked out on each read. Setting ContactTitle or ContactFullName raises no change
            // notification for this property.
            get
            {
                if (!ContactTitle.IsNullOrWhiteSpace())
                {
                    return ContactTitle + ". " + ContactFullName;
                }

                return ContactFullName;
            }
        }
        
        public string Priority { get; set; }

        public bool ParentalResponsibility { get; set; }

        public bool CourtOrder { get; set; }

        public bool LiveWithStudent { get; set; }

        public bool CanReceiveParentalEmail
        {
            get { return _canReceiveParentalEmail; }
            set
            {
                _canReceiveParentalEmail = value;
                // The name passed is the property's own name, so renaming the property means
                // changing this string too.
                OnPropertyChanged("CanReceiveParentalEmail");
            }
        }

        public bool HasParentalLogin
        {
            get { return _hasParentalLogin; }
            set
            {
                _hasParentalLogin = value;
                OnPropertyChanged("HasParentalLogin");
            }
        }
        
        public string Relationship { get; set; }

        public bool Correspondence { get; set; }

        public bool InTouchCommunication { get; set; }

        public int Batch
        {
            get { return _batch; }
            set
            {
                // Stored with no range check, so zero and negative numbers are kept as given.
                _batch = value;
                OnPropertyChanged("Batch");
            }
        }

        /// <summary>
        /// Holds other CriteriaContact objects. Nothing here fills this list or keeps it in step
        /// with this row.
        /// </summary>
        public List<CriteriaContact> AllContacts { get; set; }

        public bool IsValidReceiveParentalEmail
        {
            get { return _isValidReceiveParentalEmail; }
            set
            {
                _isValidReceiveParentalEmail = value;
                OnPropertyChanged("IsValidReceiveParentalEmail");
            }
        }

        public bool IsValidHasParentalLogin
        {
            get { return _isValidHasParentalLogin; }
            set
            {
                _isValidHasParentalLogin = value;
                OnPropertyChanged("IsValidHasParentalLogin");
            }
        }

        public bool IsLastBatchItem
        {
            get { return _isLastBatchItem; }
            set
            {
                _isLastBatchItem = value;
                OnPropertyChanged("IsLastBatchItem");
            }
        }

        public string StudentFullName { get; set; }

        public DateTime? StudentDateOfBirth { get; set; }

        public string StudentGender { get; set; }

        public string StudentRegistrationGroup { get; set; }

        public string StudentApplicationStatus { get; set; }

        public bool IsEnrolledStudent { get; set; }

        public bool IsInTouchCommunicationEnabled { get; set; }

        // Filter properties
        public bool IsReceiveParentalEmailList { get; set; }

        /// <summary>
        /// Like IsReceiveParentalEmailList above, a plain flag with no notification.
        /// </summary>
        public bool IsHasParentalLoginList { get; set; }
    }
}
