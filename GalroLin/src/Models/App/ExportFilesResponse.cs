/*
 * ExportFilesResponse reads the "data" array as a list of ExportFileResponse items, which is null
 * when the key is absent.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ExportFilesResponse : BaseModel
    {
        [JsonProperty("data")] public List<ExportFileResponse> Data { get; set; }
    }
}
