/*
 * ExportLogResponse reads a status string and a url string from the matching JSON keys, without
 * checking either value.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ExportLogResponse : BaseModel
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
