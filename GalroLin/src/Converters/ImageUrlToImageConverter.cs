/*
 * Passes a non-blank image URL through as a string. It returns the bundled default user image for
 * null or whitespace values, or when reading the value throws.
 */
using Common.Extensions;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GalroLin.Converters
{
    public class ImageUrlToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var defaultAvatar = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
            try
            {
                if (value == null)
                    return new BitmapImage(defaultAvatar);

                if (value.ToString().IsNullOrWhiteSpace())
                    return new BitmapImage(defaultAvatar);

                // The URL string is returned as it is, not loaded into a BitmapImage like the
                // fallbacks are.
                return value.ToString();
            }
            catch (Exception)
            {
                return new BitmapImage(defaultAvatar);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
