/*
 * Disability maps the JSON keys "name" and "note" to two string properties, without change
 * notification.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class Disability : BaseModel
    {
        #region Admissions+ Properties

        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("note")] public string Note { get; set; }

        #endregion
    }
}
