/*
 * Reply shape with a result flag and a list of error strings.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class BaseResponse : BaseModel
    {
        /// <summary>
        /// Nullable, so a reply without "result" leaves it null instead of false.
        /// </summary>
        [JsonProperty("result")] 
        public bool? Result { get; set; }

        [JsonProperty("errors")] 
        public List<string> Errors { get; set; }
    }
}
