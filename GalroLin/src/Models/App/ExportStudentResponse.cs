/*
 * ExportStudentResponse reads the "data" array as a list of Student objects, which is null when
 * the key is absent.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ExportStudentResponse : BaseModel
    {
        [JsonProperty("data")] public List<Student> Data { get; set; }
    }
}
