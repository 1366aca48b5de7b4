/*
 * ExportableStudent builds on a StudentSummary through the base constructor that takes one. It
 * adds a status text and export tracking, and raises PropertyChanged itself through
 * OnPropertyChanged.
 */
using System;
using SIMS.Entities;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalroLin.Models.App
{
    public class ExportableStudent : StudentSummary, INotifyPropertyChanged 
    {
        #region Constructor

        /// <summary>
        /// When no status is passed, Status defaults to an empty string rather than null.
        /// </summary>
        public ExportableStudent(StudentSummary studentSummary, string status = "") : base(studentSummary)
        {
            Status = status;
        }
        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The CallerMemberName default fills in the calling property's name, which is why the
        /// setters below pass no argument. When nothing is subscribed, the ?. call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// DateOfBirth and Status raise no notification. Only IsExported and GalroLinStudent
        /// refresh a bound view.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }

        public string Status { get; set; }

        private bool _isExported;
        public bool IsExported
        {
            get { return _isExported; }
            set
            {
                _isExported = value;
                OnPropertyChanged();
            }
        }
        
        private Student _galroLinStudent;
        public Student GalroLinStudent
        {
            get { return _galroLinStudent; }
            set
            {
                _galroLinStudent = value;
                OnPropertyChanged();
            }
        }

        #endregion
        
    }
}
