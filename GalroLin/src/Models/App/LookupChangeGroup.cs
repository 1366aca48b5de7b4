/*
 * LookupChangeGroup gathers a titled list of LookupProperty items with a status string, all as
 * plain properties without notification.
 */
using System.Collections.Generic;
using Common.Models;

namespace GalroLin.Models.App
{
    public class LookupChangeGroup : BaseModel
    {
        #region Admissions+ Properties

        public string Title { get; set; }
        public List<LookupProperty> Lookups { get; set; }
        public string Status { get; set; }

        #endregion
    }
}
