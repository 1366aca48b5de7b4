/*
 * RelativePerson pairs a CohabitPerson with a relationship string, without change notification.
 */
using Common.Models;

namespace GalroLin.Models.App
{
    public class RelativePerson : BaseModel
    {
        #region Admissions+ Properties

        public CohabitPerson Cohabitee { get; set; }
        public string Relationship { get; set; }

        #endregion
    }
}
