using System.Windows.Media;

namespace Common.Extensions
{
    public static class ColorExtensions
    {
        /// <summary>
        /// A frozen brush of a colour written as "#RRGGBB", "#AARRGGBB" or a colour name.
        /// </summary>
        public static SolidColorBrush ToSolidColorBrush(this string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }
    }
}
