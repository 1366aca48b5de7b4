using Telerik.Windows.Controls;

namespace Common.Controls
{
    /// <summary>
    /// The app's localization manager for the Telerik controls, set as <see cref="LocalizationManager.Manager"/>
    /// at start-up; it keeps the controls' own strings.
    /// </summary>
    public class HsLocalizationManager : LocalizationManager
    {
    }
}
