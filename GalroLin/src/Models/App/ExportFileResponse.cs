/*
 * ExportFileResponse reads a success flag and a message from their JSON keys; an absent "success"
 * reads false.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ExportFileResponse : BaseModel
    {
        [JsonProperty("success")] public bool Success { get; set; }

        [JsonProperty("message")] public string Message { get; set; }
    }
}
