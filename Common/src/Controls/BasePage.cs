using System.Windows.Controls;

namespace Common.Controls
{
    /// <summary>
    /// Base of the app's pages. MainWindow hosts each page as a child of its content grid, so a
    /// page is a UserControl; every page brings its own Refresh.
    /// </summary>
    public class BasePage : UserControl
    {
    }
}
