/*
 * JSON model for one medical condition, with a name and a note under matching keys.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class MedicalCondition : BaseModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("note")]
        public string Note { get; set; }
    }
}
