/*
 * Holds a WPF BitmapImage photo keyed by SIMS person id, and an aspect record whose JSON keys
 * aspect_id, aspect_name and aspect_description map to SimsId, Name and Description.
 */
using Common.Extensions;
using Common.Models;
using Newtonsoft.Json;
using System.Windows;

namespace GalroLin.Models.Sims
{
    public class SimsPersonPhoto : BaseModel
    {
        public int SimsPersonId { get; set; }
        public System.Windows.Media.Imaging.BitmapImage Photograph { get; set; }
    }

    public class SimsAspect : BaseModel
    {
        [JsonProperty("aspect_id")]
        public int SimsId { get; set; }

        [JsonProperty("aspect_name")]
        public string Name { get; set; }

        [JsonProperty("column_heading")]
        public string ColumnHeading { get; set; }

        [JsonProperty("aspect_description")]
        public string Description { get; set; }
    }
}
