// Stand-in for MaterialDesignThemes.Wpf (not served by the package registry here): the icon
// control with its Kind, drawn blank (no icon art).
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// An icon chosen by <see cref="Kind"/>. The stand-in draws no shape: it is a blank control of
    /// the size given.
    /// </summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    /// <summary>
    /// The icons this project names.
    /// </summary>
    public enum PackIconKind
    {
        Account,
        AccountCheck,
        AccountCircle,
        AccountMultiplePlus,
        AlertCircleOutline,
        ArrowRightBold,
        BellOutline,
        BookOpenVariant,
        CheckBold,
        CheckBoxMarkedCircle,
        CheckCircle,
        CheckCircleOutline,
        CheckboxBlankOutline,
        CheckboxMarked,
        ChevronDoubleRight,
        ChevronRight,
        Circle,
        ClockOutline,
        Close,
        CloseCircle,
        Eye,
        EyeOff,
        EyeOffOutline,
        EyeOutline,
        FolderOpen,
        FormatQuoteClose,
        FormatQuoteOpen,
        GenderFemale,
        GenderMale,
        GenderMaleFemale,
        MessageTextOutline,
        Pencil,
        Plus,
        QuestionMark,
        RadioboxBlank,
        RadioboxMarked,
        Refresh,
        Reload,
        SettingsAlertOutline,
        TickCircleOutline,
        Video
    }
}
