using System.Windows.Controls;

namespace Common.Controls
{
    /// <summary>
    /// Base of the app's own user controls, such as the loading overlay.
    /// </summary>
    public class BaseControl : UserControl
    {
    }
}
