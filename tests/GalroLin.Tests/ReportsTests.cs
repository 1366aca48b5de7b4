/*
 * Loads the run reports that the local test server stores for one application form, using
 * ReportViewModel, and then fetches the report file by its Url. The form is found by name, and its
 * index is passed both to UpdateApplicationForm and to GetApplicationFormId, so the list and the
 * id refer to the same form.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The reports: ReportPage picks a form and lists its stored run reports, whose file
    /// the viewer then opens.
    /// </summary>
    [Collection("Server")]
    public class ReportsTests
    {
        public ReportsTests(ServerFixture server)
        {
            // Session is static, so each test in the collection sets the school url before it
            // runs.
            Session.SchoolApiUrl = server.Url;
        }

        [Fact]
        public async Task ReportListShowsTheSeededImportReportOfTheChosenForm()
        {
            var reports = new ReportViewModel();
            var index = reports.ApplicationForms.IndexOf(reports.ApplicationForms.First(f => f.Name == "Reception 2025"));

            reports.UpdateApplicationForm(index);
            reports.LoadReports(reports.GetApplicationFormId(index));

            // Only an import report is seeded for this form, so the export list must stay empty.
            var report = Assert.Single(reports.ImportApplicationsFiles);
            Assert.Equal("Alex Morgan", report.StaffName);
            Assert.Equal(1, report.Data.SyncedSuccessCount);
            Assert.Empty(reports.ExportApplicationsFiles);

            using var client = new HttpClient();
            Assert.Contains("1 application imported", await client.GetStringAsync(report.Url));
        }
    }
}
