/*
 * Reads the MIS lookups, user-defined fields and medical agencies from a freshly seeded database,
 * and checks the CSV export and the comparison with the properties held by a local test server.
 * Compare runs GetDifferences on the three processes, giving only the lookup process the server's
 * properties. The tests then pick change groups by status, such as Added, Deleted from SIMS,
 * Activated, Deactivated or Updated. Uploads go through SimsPropertiesNotificationViewModel, whose
 * constructor uploads on its own when Session.IsLookupImported is false. The last test changes the
 * academic year and signs in again to see which year is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.Sims;
using GalroLin.ViewModels;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The MIS lookups, UDFs and medical practices read from the stand-in's seed,
    /// exported as CSV and compared with (and pushed to) the server stand-in; and the user's
    /// academic year.
    /// </summary>
    [Collection("Common")]
    public class LookupsTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();

        public LookupsTests()
        {
            // Each test signs in to its own database, so the processes below read that database's
            // seed.
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));
        }

        public void Dispose()
        {
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        /// <summary>
        /// The properties the server holds, read page by page as MainViewModel reads them.
        /// </summary>
        private static ObservableCollection<LookupProperty> ServerProperties()
        {
            var properties = new ObservableCollection<LookupProperty>();
            // pages starts at 1 so the first page is always fetched, and each response then resets
            // it to TotalPages. For example, 250 properties at 100 per page give 3 pages, and the
            // loop reads pages 1, 2 and 3.
            for (int page = 1, pages = 1; page <= pages; page++)
            {
                // Task.Run runs the async Get on the thread pool and .Result waits for it, so this
                // helper stays synchronous.
                var result = Task.Run(() => Session.SchoolApiUrl.Get<LookupProperties>("properties", new { perPage = 100, page })).Result;
                // Builds a new collection for each page, appending that page's properties to the
                // ones already read.
                properties = properties.Concat(result.data.Properties).ToObservableCollection();
                pages = result.data.TotalPages;
            }

            return properties;
        }

        [Fact]
        public void CsvHasOneRowForEachSeededValueWithItsActiveFlag()
        {
            // Row 0 is the header; the rows are split on Environment.NewLine.
            var rows = new LookupProcess().GetContent().Split(Environment.NewLine);

            Assert.Equal("User Description,MIS Description,MIS Code,Property,Active,Reference", rows[0]);
            // The religion rows must appear in this order, and Humanist is the inactive value, as
            // both the Active column and the Options check below show.
            Assert.Equal(new[] { "Christian,Christian,CHR,religion,True,CHR", "No religion,No religion,NON,religion,True,NON", "Humanist,Humanist,HUM,religion,False,HUM" },
                rows.Where(r => r.Contains(",religion,")));
            Assert.Contains("United Kingdom,United Kingdom,GBR,default_country,True,GBR", rows);
            Assert.Contains("Yes,Yes,True,emergency_consent,True,True", rows);
            Assert.Contains("Fax,Fax,F,telephone_devices,True,F", rows);
            Assert.Equal(new bool?[] { true, true, false }, LookupProcess.SimsLookups.Single(l => l.Name == "religion").Options.Select(o => o.Active));
        }

        /// <summary>
        /// The MIS read afresh and compared with the server, as MainViewModel.CheckSimsProperties
        /// does.
        /// </summary>
        private static (LookupProcess Lookups, UdfProcess Udfs, AgencyProcess Agencies) Compare()
        {
            var lookups = new LookupProcess();
            var udfs = new UdfProcess();
            var agencies = new AgencyProcess();
            // Only the lookup comparison is given the server's properties; the UDF and agency
            // processes take no argument.
            lookups.GetDifferences(ServerProperties());
            udfs.GetDifferences();
            agencies.GetDifferences();
            return (lookups, udfs, agencies);
        }

        private static (string, bool?)[] Options(LookupProcess process, string status, string lookup)
        {
            // Single throws unless exactly one group has the status and exactly one lookup in it
            // has the name, so a missing or duplicated group fails the test here.
            return process.RecentlyLookupChangeGroups.Single(g => g.Status == status).Lookups.Single(l => l.Name == lookup).Options.Select(o => (o.Value, o.Active)).ToArray();
        }

        [Fact]
        public void FirstRunUploadsWhatTheServerLacksSilentlyAndLeavesDeletionsToTheUser()
        {
            using var server = new ServerFixture();
            Session.SchoolApiUrl = server.Url;
            // False marks a first run, which makes building the notification view model upload at
            // once.
            Session.IsLookupImported = false;

            var (lookups, udfs, agencies) = Compare();
            Assert.Equal(new[] { ("White - Irish", (bool?)true) }, Options(lookups, "Added", "ethnicity"));
            Assert.Equal(new[] { ("Christian", (bool?)true), ("Humanist", (bool?)false) }, Options(lookups, "Added", "religion"));
            // A value the server holds that the database lacks is reported under this status
            // rather than being dropped.
            Assert.Equal(new[] { ("Any other ethnic group", (bool?)false) }, Options(lookups, "Deleted from SIMS", "ethnicity"));
            Assert.Equal(new[] { "1", "2", "3", "4" }, udfs.UdfChanges.Single(g => g.Status == "Added").PropertyChanges.Select(c => c.SimsId));
            Assert.Equal(new[] { "Northfield Medical Centre" }, agencies.AgencyChanges.Single(g => g.Status == "Added").PropertyChanges.Select(c => c.Name));

            // Lookups were never imported, so building the view model uploads silently.
            Assert.True(new SimsPropertiesNotificationViewModel(lookups, udfs, agencies).IsUploadedSuccessfully);
            // The silent upload also sets the flag, so the next comparison runs as a regular run.
            Assert.True(Session.IsLookupImported);
            (lookups, udfs, agencies) = Compare();
            // After the silent upload the additions are gone and only the deletion is still
            // pending, because only the user's Update sends deletions.
            Assert.Equal(new[] { "Deleted from SIMS" }, lookups.RecentlyLookupChangeGroups.Select(g => g.Status));
            Assert.False(udfs.AnyChanges());
            Assert.False(agencies.AnyChanges());

            // The user's Update sends every change, as the dialog's button does.
            var viewModel = new SimsPropertiesNotificationViewModel(lookups, udfs, agencies);
            // AllLookupChangeGroups is passed, so the pending deletion is sent as well; after this
            // no lookup differences remain.
            viewModel.UploadSimsProperties(lookups.AllLookupChangeGroups, udfs.UdfChanges, agencies.AgencyChanges);
            Assert.True(viewModel.IsUploadedSuccessfully);
            Assert.False(Compare().Lookups.AnyChanges());
        }

        [Fact]
        public void ChangesMadeInSimsAfterAnUpdateAreReportedByKind()
        {
            using var server = new ServerFixture();
            Session.SchoolApiUrl = server.Url;
            // True skips the first-run upload, so the explicit upload below brings the server in
            // line with the seed before the database is changed.
            Session.IsLookupImported = true;
            var (lookups, udfs, agencies) = Compare();
            new SimsPropertiesNotificationViewModel(lookups, udfs, agencies).UploadSimsProperties(lookups.AllLookupChangeGroups, udfs.UdfChanges, agencies.AgencyChanges);

            // 1 - active flips each flag: CHR goes from active to inactive and HUM from inactive
            // to active, which the Deactivated and Activated groups then report.
            _database.Run("UPDATE lookup SET active = 1 - active WHERE lookup_type = 'Religion' AND code IN ('CHR', 'HUM'); UPDATE udf_field SET description = 'Allergies' WHERE field_id = 1;" +
                          "UPDATE agency SET name = 'Northfield Health Centre' WHERE agency_id = 101");
            (lookups, udfs, agencies) = Compare();

            Assert.Equal(new[] { ("Humanist", (bool?)true) }, Options(lookups, "Activated", "religion"));
            Assert.Equal(new[] { ("Christian", (bool?)false) }, Options(lookups, "Deactivated", "religion"));
            Assert.Equal(("1", "Allergies"), udfs.UdfChanges.Single(g => g.Status == "Updated").PropertyChanges.Select(c => (c.SimsId, c.Name)).Single());
            Assert.Equal("Northfield Health Centre", agencies.AgencyChanges.Single(g => g.Status == "Updated").PropertyChanges.Single().Name);
        }

        [Fact]
        public void ChangedAcademicYearIsTheSelectedOneAtTheNextSignIn()
        {
            var years = new AcademicYearProcess().GetAcademicYears();
            Assert.True(years[0].IsSelectedAcademicYear);

            // Switching to years[1] and then signing out and in again checks that the choice is
            // stored, not held only for the session.
            Assert.True(new AcademicYearProcess().ChangeCurrentAcademicYear(years[1].SimsId));
            SimsLoginHelper.Logout();
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));

            // Comparing the whole list of selected ids checks that exactly one year is selected.
            Assert.Equal(new[] { years[1].SimsId }, new AcademicYearProcess().GetAcademicYears().Where(y => y.IsSelectedAcademicYear).Select(y => y.SimsId));
        }
    }
}
