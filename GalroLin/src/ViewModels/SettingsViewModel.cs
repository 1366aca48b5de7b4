namespace GalroLin.ViewModels
{
    /// <summary>
    /// The settings page's view model: the release history that the page lists and compares with
    /// the running version.
    /// </summary>
    public class SettingsViewModel : AppVersionsViewModel
    {
    }
}
