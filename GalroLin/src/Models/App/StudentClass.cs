/*
 * StudentClass is a GalroLinClass that also carries a SyncResult, which JsonIgnore keeps out of
 * JSON.
 */
using GalroLin.Processes.Common;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class StudentClass : GalroLinClass
    {
        [JsonIgnore] public SyncResult SyncResult { get; set; }
    }
}
