/*
 * Model for one app feature, with display text, an image and a feature key.
 */
using Common.Models;

namespace GalroLin.Models.App
{
    public class AppFeature : BaseModel
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public string Feature { get; set; }

        /// <summary>
        /// Built on each read, e.g. Title "Reports" gives "Click to open Reports page".
        /// </summary>
        public string Action
        {
            get { return "Click to open " + Title + " page"; }
        }
    }
}
