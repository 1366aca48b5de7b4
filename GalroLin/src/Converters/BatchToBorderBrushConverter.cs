/*
 * Converts a batch number or an address into a grid border colour so that alternate groups can be
 * told apart: even numbers give the light border and odd numbers give the normal border. A value
 * whose string form parses as an int is used directly. Otherwise a GalroLinAddress or SimsAddress
 * supplies its Number. Null, unparseable and unrecognised values fall back to the normal border.
 */
using static GalroLin.Models.App.MatchingAddress;
using Common.Extensions;
using Common.Shared;
using System;
using System.Globalization;
using System.Windows.Data;

namespace GalroLin.Converters
{
    public class BatchToBorderBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return SharedConstants.COLOR_GRID_VIEW_BORDER;

            // An int or a numeric string such as "4" parses here: 4 % 2 = 0 gives the light
            // border, while 3 % 2 = 1 gives the normal one.
            bool isInt = int.TryParse(value.ToString(), out int number);
            if (isInt)
            {
                // A negative odd number leaves a remainder of -1, which is not 1, so it also gets
                // the light border.
                if ((number % 2) != 1)
                    return SharedConstants.COLOR_GRID_VIEW_LIGHT_BORDER;

                return SharedConstants.COLOR_GRID_VIEW_BORDER;
            }

            if (value is GalroLinAddress admissionsAddress)
            {
                if ((admissionsAddress.Number % 2) != 1)
                    return SharedConstants.COLOR_GRID_VIEW_LIGHT_BORDER;

                return SharedConstants.COLOR_GRID_VIEW_BORDER;
            }

            if (value is SimsAddress simsAddress)
            {
                if ((simsAddress.Number % 2) != 1)
                    return SharedConstants.COLOR_GRID_VIEW_LIGHT_BORDER;

                return SharedConstants.COLOR_GRID_VIEW_BORDER;
            }

            return SharedConstants.COLOR_GRID_VIEW_BORDER;
        }

        /// <summary>
        /// Conversion back is not supported, and null is returned.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
