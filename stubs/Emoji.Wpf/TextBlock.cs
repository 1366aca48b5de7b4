// Stand-in for Emoji.Wpf (not served by the package registry here): its TextBlock, which shows
// text as WPF's TextBlock does (emoji in the system font's rendering).
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }
}
