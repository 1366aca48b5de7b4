// Stand-in for MaterialDesignThemes.Wpf (not served by the package registry here): the attached
// properties this project sets on text boxes. They hold their values; the stand-in draws no hint.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Hint (placeholder) and helper text of an input element.
    /// </summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

        public static readonly DependencyProperty HelperTextProperty =
            DependencyProperty.RegisterAttached("HelperText", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static object GetHelperText(DependencyObject element) => element.GetValue(HelperTextProperty);

        public static void SetHelperText(DependencyObject element, object value) => element.SetValue(HelperTextProperty, value);
    }

    /// <summary>
    /// Text shown after a text field's value.
    /// </summary>
    public static class TextFieldAssist
    {
        public static readonly DependencyProperty SuffixTextProperty =
            DependencyProperty.RegisterAttached("SuffixText", typeof(string), typeof(TextFieldAssist), new PropertyMetadata(null));

        public static string GetSuffixText(DependencyObject element) => (string)element.GetValue(SuffixTextProperty);

        public static void SetSuffixText(DependencyObject element, string value) => element.SetValue(SuffixTextProperty, value);
    }
}
