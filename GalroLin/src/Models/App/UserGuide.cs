/*
 * UserGuide holds a guide entry's title, image, Material Design PackIconKind icon and URL as plain
 * properties without notification.
 */
using Common.Models;
using MaterialDesignThemes.Wpf;

namespace GalroLin.Models.App
{
    public class UserGuide : BaseModel
    {
        #region Custom Properties

        public string Title { get; set; }
        public string Image { get; set; }
        public PackIconKind Icon { get; set; }
        public string Url { get; set; }

        #endregion
    }
}
