using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Common.Controls
{
    /// <summary>
    /// AutoTooltip: a text block shows its whole text as a tooltip when, and only when, the text
    /// is too wide for the block and so is cut off.
    /// </summary>
    public static class TextBlockBehavior
    {
        public static readonly DependencyProperty AutoTooltipProperty = DependencyProperty.RegisterAttached("AutoTooltip",
                                                                                                           typeof(bool),
                                                                                                           typeof(TextBlockBehavior),
                                                                                                           new PropertyMetadata(false, OnAutoTooltipChanged));

        public static bool GetAutoTooltip(DependencyObject element)
        {
            return (bool)element.GetValue(AutoTooltipProperty);
        }

        public static void SetAutoTooltip(DependencyObject element, bool value)
        {
            element.SetValue(AutoTooltipProperty, value);
        }

        private static void OnAutoTooltipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock textBlock)
            {
                return;
            }

            textBlock.ToolTipOpening -= TextBlock_OnToolTipOpening;
            if (!(bool)e.NewValue)
            {
                textBlock.ClearValue(FrameworkElement.ToolTipProperty);
                return;
            }

            // The tooltip follows the text; whether it opens is decided each time it would.
            textBlock.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(TextBlock.Text)) { RelativeSource = RelativeSource.Self });
            textBlock.ToolTipOpening += TextBlock_OnToolTipOpening;
        }

        private static void TextBlock_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            var text = new FormattedText(textBlock.Text ?? string.Empty,
                                         CultureInfo.CurrentCulture,
                                         textBlock.FlowDirection,
                                         new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                                         textBlock.FontSize,
                                         textBlock.Foreground,
                                         VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);

            // Handled keeps the tooltip closed while the whole text fits.
            e.Handled = text.Width <= textBlock.ActualWidth - textBlock.Padding.Left - textBlock.Padding.Right;
        }
    }
}
