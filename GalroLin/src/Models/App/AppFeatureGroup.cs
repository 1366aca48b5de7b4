/*
 * Gathers a list of AppFeature items under one title.
 */
using System.Collections.Generic;
using Common.Models;

namespace GalroLin.Models.App
{
    public class AppFeatureGroup : BaseModel
    {
        public string Title { get; set; }

        public List<AppFeature> FeatureGroups { get; set; }
    }
}
