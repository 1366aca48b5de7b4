/*
 * Bindable data for one chart entry: a label, raw and normalized value and percentage figures, a
 * WPF brush and a description. Each setter stores its value and then raises the inherited
 * OnPropertyChanged, with no equality check, so assigning the same value still notifies.
 */
using Common.Models;
using System.Windows.Media;

namespace GalroLin.Models.App
{
    public class ChartItem : BaseModel
    {
        private string _label;
        private double _value;
        private double _percentage;
        private double _normalizedValue;
        private double _normalizedPercentage;
        private Brush _color;
        private string _description;

        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                OnPropertyChanged();
            }
        }

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Percentage, NormalizedValue and NormalizedPercentage are stored as given; no setter
        /// recomputes another, so whoever changes Value must also set the derived figures or a
        /// bound chart shows stale numbers.
        /// </summary>
        public double Percentage
        {
            get => _percentage;
            set
            {
                _percentage = value;
                OnPropertyChanged();
            }
        }

        public double NormalizedValue
        {
            get => _normalizedValue;
            set
            {
                _normalizedValue = value;
                OnPropertyChanged();
            }
        }

        public double NormalizedPercentage
        {
            get => _normalizedPercentage;
            set
            {
                _normalizedPercentage = value;
                OnPropertyChanged();
            }
        }

        public Brush Color
        {
            get => _color;
            set
            {
                _color = value;
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged();
            }
        }
    }
}
