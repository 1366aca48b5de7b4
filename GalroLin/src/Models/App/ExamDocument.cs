/*
 * A Document whose constructor sets UpdateSimsIdType to ExamDocument.
 */
using GalroLin.Helpers;

namespace GalroLin.Models.App
{
    public class ExamDocument : Document
    {
        public ExamDocument()
        {
            UpdateSimsIdType = Enums.UpdateSimsIdType.ExamDocument;
        }
    }
}
