/*
 * A Document whose constructor sets UpdateSimsIdType to the BirthCertificateDocument value.
 */
using GalroLin.Helpers;

namespace GalroLin.Models.App
{
    public class BirthCertificateDocument : Document
    {
        public BirthCertificateDocument()
        {
            UpdateSimsIdType = Enums.UpdateSimsIdType.BirthCertificateDocument;
        }
    }
}
