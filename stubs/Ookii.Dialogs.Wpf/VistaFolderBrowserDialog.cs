// Stand-in for Ookii.Dialogs.Wpf (not served by the package registry here): the folder browser
// dialog, shown through WPF's own OpenFolderDialog.
using System;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Lets the user choose a folder. ShowDialog returns true when one was chosen; SelectedPath
    /// then holds it.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        /// <summary>The folder the dialog starts in.</summary>
        public Environment.SpecialFolder RootFolder { get; set; } = Environment.SpecialFolder.Desktop;

        /// <summary>The chosen folder; also the folder shown first when set before ShowDialog.</summary>
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog();

            // Folders with no path of their own, such as MyComputer, give an empty string and
            // leave the start folder to the system.
            var rootDirectory = Environment.GetFolderPath(RootFolder);
            if (!string.IsNullOrEmpty(rootDirectory)) dialog.RootDirectory = rootDirectory;
            if (!string.IsNullOrEmpty(SelectedPath)) dialog.InitialDirectory = SelectedPath;

            var result = dialog.ShowDialog();
            if (result == true) SelectedPath = dialog.FolderName;

            return result;
        }
    }
}
