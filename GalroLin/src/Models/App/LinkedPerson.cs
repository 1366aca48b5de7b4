/*
 * LinkedPerson describes a related person by id, names, relationship, gender and birthday. Only
 * LinkedBatch notifies when set, so a bound view updates for that field alone.
 */
using System;
using Common.Models;

namespace GalroLin.Models.App
{
    public class LinkedPerson : BaseModel
    {
        #region Admissions+ Properties

        public int PersonId { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Relationship { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so an unset birthday reads DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Birthday { get; set; }

        private string _linkedBatch;

        public string LinkedBatch
        {
            get { return _linkedBatch; }
            set
            {
                _linkedBatch = value;
                OnPropertyChanged();
            }
        }

        #endregion

    }
}
