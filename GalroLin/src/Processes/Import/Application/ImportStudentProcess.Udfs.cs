/*
 * Copies an applicant's non-null user-defined field values onto the matching UDF values of the
 * SIMS student being edited, during the student import; ids with no matching value raise a warning
 * unless they appear in UdfProcess.SimsUdfs.
 */
#nullable enable

using System.Linq;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Helpers;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using SIMS.Utilities;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Processes.Import.Application;

public partial class ImportStudentProcess : BaseImportProcess
{

    void SyncUdfs(Student student, EditStudentBase studentDetail)
    {
        // Does nothing unless UDFs are among the configured sync fields and the applicant has at
        // least one UDF.
        if (SyncFields.All(x => x.Code != Field.Udfs) ||
            student.Udfs.IsEmpty()) return;

        // Materialised once so every applicant UDF is looked up against the same list.
        var currentUdfs = studentDetail.Student.UDFValues.Cast<UDFValue>().ToList();

        // Null values are skipped, so UpdateUdfValue is never called for them.
        foreach (var studentUdf in student.Udfs.Where(u => u.Value is not null))
        {
            // The numeric field id is compared as text with the applicant's stored id. Values whose
            // field is not a UDFSimpleField never match.
            var existing = currentUdfs.FirstOrDefault(u => u.Field is UDFSimpleField simpleField && simpleField.FieldID.ToString() == studentUdf.SimsUdfId);
            // A missing student value whose id is still listed in UdfProcess.SimsUdfs is skipped
            // silently; only ids absent from that list produce the warning below.
            if (existing is null && UdfProcess.SimsUdfs.Any(u => u.Id == studentUdf.SimsUdfId)) continue;

            if (existing is null)
                Warnings.Add(new SyncMessage($"UDF: Cannot find Student UDF '{studentUdf.SimsUdfId}' with description '{studentUdf.Description}', the UDF could not be found or has been deleted in SIMS", AnalyticCategories.Udfs,
                    AnalyticTypes.ObjectNotFoundOrDeleted));
            else
                UpdateUdfValue(existing, studentUdf);
        }
    }
}
