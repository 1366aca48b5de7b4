/*
 * ExportableApplication wraps an Application from SIMS.Entities.Admissions by copying selected
 * properties into a new instance. It adds IsExported and GalroLinStudent to track the export. The
 * class implements INotifyPropertyChanged itself and raises PropertyChanged through
 * OnPropertyChanged, whose CallerMemberName default supplies the property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SIMS.Entities.Admissions;

namespace GalroLin.Models.App
{
    public class ExportableApplication : Application, INotifyPropertyChanged
    {
        #region Constructor
        /// <summary>
        /// Copies a fixed set of properties once. Later changes to simsApplication itself are not
        /// reflected here, and any Application property not listed keeps whatever the base
        /// constructor leaves. A null argument throws NullReferenceException on the first
        /// assignment.
        /// </summary>
        public ExportableApplication(Application simsApplication)
        {
            ID = simsApplication.ID;
            Applicant = simsApplication.Applicant;
            AppliedIntakeGroup = simsApplication.AppliedIntakeGroup;
            AppliedAdmissionGroup = simsApplication.AppliedAdmissionGroup;
            Status = simsApplication.Status;
            WithdrawalReason = simsApplication.WithdrawalReason;
            DestinationSchool = simsApplication.DestinationSchool;
            SundayMealType = simsApplication.SundayMealType;
            MondayMealType = simsApplication.MondayMealType;
            TuesdayMealType = simsApplication.TuesdayMealType;
            WednesdayMealType = simsApplication.WednesdayMealType;
            ThursdayMealType = simsApplication.ThursdayMealType;
            FridayMealType = simsApplication.FridayMealType;
            SaturdayMealType = simsApplication.SaturdayMealType;
            IsTier4 = simsApplication.IsTier4;
        }

        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no listener attached, PropertyChanged is null and the ?. call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only IsExported and GalroLinStudent notify. The copied SIMS fields do not.
        /// </summary>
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
