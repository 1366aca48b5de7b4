/*
 * Data object for a permission group with a code, description, optional start and end dates, an
 * active flag and a message, each raising a change notification when set.
 */
using System;

namespace Common.Models
{
    public class PermissionGroup : BaseModel
    {
        private string _code;
        private string _description;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private bool _isActive;
        private string _message;

        /// <summary>
        /// Each setter stores the value and calls OnPropertyChanged with the property name without
        /// comparing to the old value, so setting an equal value still notifies.
        /// </summary>
        public string Code { get => _code; set { _code = value; OnPropertyChanged(nameof(Code)); } }
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        public DateTime? StartDate { get => _startDate; set { _startDate = value; OnPropertyChanged(nameof(StartDate)); } }
        public DateTime? EndDate { get => _endDate; set { _endDate = value; OnPropertyChanged(nameof(EndDate)); } }
        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        public string Message { get => _message; set { _message = value; OnPropertyChanged(nameof(Message)); } }
    }
}
