/*
 * Holds a student's attached document as mapped from JSON, with an optional SIMS id and an
 * UpdateSimsIdType field set to Document.
 */
using System;

using Newtonsoft.Json;
using Common.Models;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Models.App
{
    /// <summary>
    ///  Represent attached document of a student
    /// </summary>
    public class Document : BaseModelWithId
    {
        /// <summary>
        /// Nullable, so the JSON may leave the SIMS id out or send null.
        /// </summary>
        [JsonProperty("sims_id")]
        public int? SimsDocumentId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        // SIMS process support
        public UpdateSimsIdType UpdateSimsIdType = UpdateSimsIdType.Document;
    }
}
