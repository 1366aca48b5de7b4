/*
 * Shows the import-classes instructions and keeps the "don't show again" checkbox in step with the
 * HideImportClassesInstructionDialog flag of the first school setting marked IsActive. On load the
 * checkbox is read from that setting. On confirm, the checkbox value is written back to it, the
 * settings are saved and the dialog closes.
 */
using System.Linq;
using System.Media;
using System.Windows;
using Common;
using Common.Extensions;
using Common.Settings;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportClassesInstructionDialog.xaml
    /// </summary>
    public partial class ImportClassesInstructionDialog
    {
        /// <summary>
        /// Settings singleton captured at construction; the only call made on it here is Save, on
        /// confirm.
        /// </summary>
        private readonly SimsAppSettings _appSettings;

        #region INIT
        public ImportClassesInstructionDialog()
        {
            InitializeComponent();
            Log.Event("Initialized");
            _appSettings = SimsAppSettings.Instance;
        }
        #endregion INIT

        #region EVENT HANDLERS
        private void ImportClassesConfirmDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");
            SimsAppSettings.SchoolSetting currentSchoolOption = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            // With no active school there is no stored choice, so the checkbox starts unchecked.
            if (currentSchoolOption == null)
            {
                ChkConfirmation.IsChecked = false;
                return;
            }
            ChkConfirmation.IsChecked = currentSchoolOption.HideImportClassesInstructionDialog;
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");
            SimsAppSettings.SchoolSetting currentSchoolOption = App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive);
            // Without an active school there is nowhere to store the choice, so the dialog closes
            // without saving.
            if (currentSchoolOption == null)
            {
                Close();return;
            }
            currentSchoolOption.HideImportClassesInstructionDialog = ChkConfirmation.IsChecked.ToBoolean();
            _appSettings.Save();
            Close();
        }
        #endregion EVENT HANDLERS
    }
}
