/*
 * A Document whose constructor sets UpdateSimsIdType to ReferenceDocument.
 */
using GalroLin.Helpers;

namespace GalroLin.Models.App
{
    public class ReferenceDocument : Document
    {
        public ReferenceDocument()
        {
            UpdateSimsIdType = Enums.UpdateSimsIdType.ReferenceDocument;
        }
    }
}
