/*
 * Converts a System.Drawing.Bitmap into a WPF BitmapImage for display. It substitutes the bundled
 * default user image when the value is null, is not a Bitmap, or when ToBitmapImage yields null.
 */
using Common.Extensions;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GalroLin.Converters
{
    public class BitmapToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A new default BitmapImage is built on every call, so fallback results are never
            // shared between bindings.
            var defaultAvatar = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
            if (value == null)
                return new BitmapImage(defaultAvatar);

            if (!(value is System.Drawing.Bitmap img))
                return new BitmapImage(defaultAvatar);

            return img.ToBitmapImage() ?? new BitmapImage(defaultAvatar);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
