/*
 * One selectable option for exporting contacts, pairing a SharedEnums.UserChoice with a title and
 * a description. All four properties go through backing fields and raise OnPropertyChanged with
 * their own name on every set.
 */
using Common.Models;
using Common.Shared;

namespace GalroLin.Models.App
{
    public class ExportContactOption : BaseModel
    {
        private SharedEnums.UserChoice _userChoice;

        private bool _isSelected;

        private string _title;

        private string _description;

        public SharedEnums.UserChoice UserChoice
        {
            get { return _userChoice; }
            set
            {
                _userChoice = value; 
                OnPropertyChanged("UserChoice");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // There is no equality check, so writing the same value again still raises the
                // notification.
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                // Null is stored as given; the setter does not check the value.
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }
    }
}
