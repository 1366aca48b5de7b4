using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Common.Models;

namespace Common.ViewModels
{
    /// <summary>
    /// Base of the view models: change notification, SetProperty for backing fields and the
    /// ErrorMessage that a failed load or save leaves for the view.
    /// </summary>
    public class BaseViewModel : BaseModel
    {
        private string _errorMessage;

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged for the calling property; an equal value
        /// changes nothing and returns false.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
