/*
 * PostFile carries a keyed, named in-memory stream for upload; PostFileResponse reads the JSON
 * status and url members of a reply.
 */
using Newtonsoft.Json;
using System.IO;

namespace Common.Models
{
    public class PostFile
    {
        public string Key { get; set; }
        public MemoryStream Stream { get; set; }
        public string Name { get; set; }
    }

    public class PostFileResponse : BaseModel
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
