using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common.Models
{
    /// <summary>
    /// Base of the change-notifying models. A setter calls OnPropertyChanged() to raise
    /// PropertyChanged with its own name, or OnPropertyChanged(name) for another property.
    /// </summary>
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
