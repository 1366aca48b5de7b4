/*
 * Paged server listing for add-students-to-groups runs: the shared paging header plus files whose
 * data carries that run's analytics.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalroLin.Models.App;

public class AddStudentsToGroupsServerFiles : BaseServerFiles
{
    [JsonProperty("files")]
    public List<AddStudentsToGroupsServerFile> Files { get; set; }
}

public class AddStudentsToGroupsServerFile : ServerFile
{
    [JsonProperty("data")]
    public AnalyticAddStudentsToGroupsData Data { get; set; }
}
