/*
 * A named group with an index and an Action text built from its name.
 */
using Common.Models;

namespace GalroLin.Models.App
{
    public class SimsPersonGroup : BaseModel
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Action
        {
            // Built on each read, e.g. Name "Year 7" gives "Go to Year 7".
            get { return "Go to " + Name; }
        }
    }
}
