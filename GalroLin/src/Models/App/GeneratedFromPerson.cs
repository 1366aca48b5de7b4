/*
 * GeneratedFromPerson is a plain record of a person: an optional SimsId, names, role, gender,
 * address text and a linked Student. It derives from BaseModelWithId and does not notify on
 * change.
 */
using Common.Models;

namespace GalroLin.Models.App
{
    public class GeneratedFromPerson : BaseModelWithId
    {
        #region Admissions+ Properties

        public int? SimsId { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Role { get; set; }
        public string Gender { get; set; }
        public string Address { get; set; }
        public Student Student { get; set; }

        #endregion
    }
}
