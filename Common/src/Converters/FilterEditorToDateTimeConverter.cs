using System;
using System.Globalization;
using System.Windows.Data;

namespace Common.Converters
{
    /// <summary>
    /// Sits between a grid filter's Value and a date picker's SelectedValue. A filter value that
    /// is not a date (unset, or text that doesn't parse) leaves the picker empty, and so does an
    /// emptied picker the filter.
    /// </summary>
    public class FilterEditorToDateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime date)
            {
                return date;
            }

            if (value is string text && DateTime.TryParse(text, culture, DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime ? value : null;
        }
    }
}
