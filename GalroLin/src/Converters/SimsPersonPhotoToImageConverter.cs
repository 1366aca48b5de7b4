/*
 * Turns a SimsPersonPhoto into a displayable image through its ToImage helper. It falls back to
 * the bundled default user image when the value is null, is of another type, or converts to no
 * image.
 */
using GalroLin.Helpers;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GalroLin.Converters
{
    public class SimsPersonPhotoToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var defaultAvatar = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
            if (value == null)
                return new BitmapImage(defaultAvatar);

            if (!(value is Models.Sims.SimsPersonPhoto simsPersonPhoto))
                return new BitmapImage(defaultAvatar);

            // A null result from ToImage also yields a new default image rather than an empty
            // image source.
            return simsPersonPhoto.ToImage() ?? new BitmapImage(defaultAvatar);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
