using System.Collections.Generic;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Xunit;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Tests
{
    /// <summary>
    /// The run report that every process page uploads and shows: the template of its sync type
    /// with the students' results in it.
    /// </summary>
    public class ReportProcessTests
    {
        [Fact]
        public void TheReportHoldsEachStudentsResult()
        {
            var student = new Student
            {
                GalroLinId = "501",
                LegalForename = "Ada",
                LegalSurname = "Lovelace",
                SyncResult = new SyncResult { Errors = new List<Error> { new Error("Date of birth is missing") } }
            };

            var html = new ReportProcess(new List<Student> { student }, "13/12/2026 10:00", SyncType.ImportApplications, new ApplicationForm { Name = "Reception 2027" }).ToHtmlContent();

            Assert.Contains("<title>Import applications report</title>", html);
            Assert.Contains("\"forename\":\"Ada\"", html);
            Assert.Contains("Import student data FAILED with 1 error.", html);
            Assert.DoesNotContain("$$$data$$$", html);
        }
    }
}
