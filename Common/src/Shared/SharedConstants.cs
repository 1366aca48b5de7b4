/*
 * Builds each brush once, when the class is first used, by parsing a colour name or hex string and
 * freezing the result. Each style is looked up in the application's resources every time its
 * property is read. Because the styles are not cached, a resource added or replaced later is seen
 * on the next read.
 */
using System.Windows;
using System.Windows.Media;

namespace Common.Shared
{
    /// <summary>
    /// The brushes and styles the views set from code. Where the markup shows a colour for the
    /// same use, the brush has that colour. The brushes are frozen, so processes off the UI thread
    /// can hand them to the loading overlay.
    /// </summary>
    public static class SharedConstants
    {
        #region Colors

        /// <summary>
        /// Static readonly fields are initialised in the order written, each through CreateBrush. A
        /// colour string the converter cannot parse throws during class initialisation, which
        /// surfaces as a TypeInitializationException on first use of any member.
        /// </summary>
        public static readonly SolidColorBrush COLOR_WHITE = CreateBrush("White");
        public static readonly SolidColorBrush COLOR_TRANSPARENT = CreateBrush("Transparent");
        public static readonly SolidColorBrush COLOR_BACKGROUND = CreateBrush("#FAFAFA");
        /// <summary>
        /// Eight-digit hex strings put alpha first, as #AARRGGBB. Six-digit strings, such as the
        /// background above, give a fully opaque colour.
        /// </summary>
        public static readonly SolidColorBrush COLOR_TEXT = CreateBrush("#DD000000");
        public static readonly SolidColorBrush COLOR_PRIMARY = CreateBrush("#2196F3");
        public static readonly SolidColorBrush COLOR_SECONDARY = CreateBrush("#FF9800");
        public static readonly SolidColorBrush COLOR_ACCENT = CreateBrush("#FFC107");
        public static readonly SolidColorBrush COLOR_SEPARATOR = CreateBrush("LightGray");
        public static readonly SolidColorBrush COLOR_LIGHT_OVERLAY = CreateBrush("#80FFFFFF");
        public static readonly SolidColorBrush COLOR_BLOCK = CreateBrush("#F5F5F5");

        public static readonly SolidColorBrush COLOR_RED = CreateBrush("#D32F2F");
        public static readonly SolidColorBrush COLOR_GREEN = CreateBrush("#2E7D32");
        public static readonly SolidColorBrush COLOR_BLUE = CreateBrush("RoyalBlue");
        public static readonly SolidColorBrush COLOR_PINK = CreateBrush("#E91E63");
        public static readonly SolidColorBrush COLOR_YELLOW = CreateBrush("#FFEB3B");
        public static readonly SolidColorBrush COLOR_GRAY = CreateBrush("Gray");
        public static readonly SolidColorBrush COLOR_LIGHT_GRAY = CreateBrush("#E0E0E0");

        public static readonly SolidColorBrush COLOR_GRID_VIEW_BORDER = CreateBrush("#DDDDDD");
        public static readonly SolidColorBrush COLOR_GRID_VIEW_LIGHT_BORDER = CreateBrush("#EEEEEE");
        /// <summary>
        /// This brush and the next have the same colour but are separate objects, so editing one
        /// string changes only that use.
        /// </summary>
        public static readonly SolidColorBrush COLOR_GRID_VIEW_ROW_RIGHT_CLICK = CreateBrush("#E3F2FD");
        public static readonly SolidColorBrush COLOR_MATCHING_SELECTED_BACKGROUND = CreateBrush("#E3F2FD");
        public static readonly SolidColorBrush COLOR_MATCHING_SELECTED_BORDER = CreateBrush("#2196F3");

        public static readonly SolidColorBrush COLOR_CHART_BLUE = CreateBrush("#2196F3");
        public static readonly SolidColorBrush COLOR_CHART_GREEN = CreateBrush("#4CAF50");
        public static readonly SolidColorBrush COLOR_CHART_ORANGE = CreateBrush("#FF9800");
        public static readonly SolidColorBrush COLOR_CHART_RED = CreateBrush("#F44336");
        public static readonly SolidColorBrush COLOR_CHART_PINK = CreateBrush("#E91E63");
        public static readonly SolidColorBrush COLOR_CHART_PURPLE = CreateBrush("#9C27B0");
        public static readonly SolidColorBrush COLOR_CHART_YELLOW = CreateBrush("#FFEB3B");
        public static readonly SolidColorBrush COLOR_CHART_CYAN = CreateBrush("#00BCD4");
        public static readonly SolidColorBrush COLOR_CHART_BROWN = CreateBrush("#795548");
        public static readonly SolidColorBrush COLOR_CHART_GRAY = CreateBrush("#9E9E9E");

        #endregion

        #region Styles

        /// <summary>
        /// The styles come from the application's resources by key; a key the resources don't
        /// hold gives null, which leaves the element with its default style.
        /// </summary>
        public static Style STYLE_TEXT_BLOCK => FindStyle("TextBlockStyle");
        /// <summary>
        /// Each read calls FindStyle again, so a read made before the application exists gets null.
        /// </summary>
        public static Style STYLE_TITLE_TEXT_BLOCK => FindStyle("TitleTextBlockStyle");
        public static Style STYLE_WATERMARK_TEXT_BLOCK => FindStyle("WatermarkTextBlockStyle");

        #endregion

        private static SolidColorBrush CreateBrush(string color)
        {
            // ConvertFromString returns an object, so the cast to Color is needed; colour names
            // and hex strings go through the same converter.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // A frozen brush is read-only and can be used from threads other than the one that
            // created it; setting its Color afterwards throws.
            brush.Freeze();
            return brush;
        }

        private static Style FindStyle(string key)
        {
            // The result is null when there is no running application or the resources do not hold
            // the key. The as cast also gives null when the resource under that key is not a
            // Style.
            return Application.Current?.TryFindResource(key) as Style;
        }
    }
}
