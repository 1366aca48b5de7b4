/*
 * Attaches the page's event handlers to elements that WPF builds from styles or templates in the
 * ImportApplicationsPage markup. The page cannot reach these elements through named fields. The
 * XAML loader calls Connect with the connection id it recorded for each element, and the switch
 * casts the target to that element's type and adds the matching handler. Several ids share one
 * handler.
 */
namespace GalroLin.Views.Pages
{
    using Common.Controls;

    /// <summary>
    /// Interaction logic for ImportApplicationsPage.xaml
    /// </summary>
    public partial class ImportApplicationsPage : BasePage, System.Windows.Markup.IStyleConnector
    {
        #region StyleConnector

        /// <summary>
        /// Connect can run again each time a template is applied, so every created element instance
        /// gets its own subscription. The cast throws InvalidCastException if the element at that
        /// id is not the type expected here.
        /// </summary>
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            // An id with no case does nothing, so an element stays unwired if its connection id
            // changes without this switch changing too.
            switch (connectionId)
            {
            case 16:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown;
            break;
            // Ids 38 and 39 send Checked from two radio buttons to one handler, which can tell
            // them apart only by its sender.
            case 38:
            ((System.Windows.Controls.RadioButton)(target)).Checked += this.RbtnSmAutoMatch_OnChecked;
            break;
            case 39:
            ((System.Windows.Controls.RadioButton)(target)).Checked += this.RbtnSmAutoMatch_OnChecked;
            break;
            case 40:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown;
            break;
            case 41:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewSimsData_OnPreviewMouseLeftButtonDown;
            break;
            case 122:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown;
            break;
            case 140:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown;
            break;
            case 141:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewSimsData_OnPreviewMouseLeftButtonDown;
            break;
            case 160:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown;
            break;
            case 161:
            ((System.Windows.Controls.Border)(target)).PreviewMouseLeftButtonDown += this.BdrViewSimsData_OnPreviewMouseLeftButtonDown;
            break;
            case 177:
            ((System.Windows.Controls.TextBlock)(target)).PreviewMouseLeftButtonDown += this.TxblContactFullName_OnPreviewMouseLeftButtonDown;
            break;
            case 178:
            ((System.Windows.Controls.TextBlock)(target)).PreviewMouseLeftButtonDown += this.TxblStudentFullName_OnPreviewMouseLeftButtonDown;
            break;
            // Both resolve buttons share one Click handler, so the sender is again the only thing
            // that tells them apart.
            case 179:
            ((Telerik.Windows.Controls.RadButton)(target)).Click += this.BtnContactsMatchingResolve_OnClick;
            break;
            case 180:
            ((Telerik.Windows.Controls.RadButton)(target)).Click += this.BtnContactsMatchingResolve_OnClick;
            break;
            case 200:
            ((Telerik.Windows.Controls.RadGridView)(target)).Loaded += this.GrdvGalroLinAddresses_OnLoaded;
            break;
            case 201:
            ((Telerik.Windows.Controls.RadGridView)(target)).Loaded += this.GrdvSimsAddresses_OnLoaded;
            break;
            case 202:
            ((System.Windows.Controls.ListBox)(target)).SelectionChanged += this.LsbAddresses_OnSelectionChanged;
            break;
            }
        }

        #endregion
    }
}
