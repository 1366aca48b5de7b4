/*
 * A Document whose constructor sets UpdateSimsIdType to MultipleDocument.
 */
using GalroLin.Helpers;

namespace GalroLin.Models.App
{
    public class MultipleDocument : Document
    {
        public MultipleDocument()
        {
            UpdateSimsIdType = Enums.UpdateSimsIdType.MultipleDocument;
        }
    }
}
