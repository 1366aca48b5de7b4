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
    /// Jobs 16 and 17: the MIS lookups, UDFs and medical practices read from the stand-in's seed,
    /// exported as CSV and compared with (and pushed to) the server stand-in.
    /// </summary>
    [Collection("Common")]
    public class LookupsTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();

        public LookupsTests()
        {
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
            for (int page = 1, pages = 1; page <= pages; page++)
            {
                var result = Task.Run(() => Session.SchoolApiUrl.Get<LookupProperties>("properties", new { perPage = 100, page })).Result;
                properties = properties.Concat(result.data.Properties).ToObservableCollection();
                pages = result.data.TotalPages;
            }

            return properties;
        }

        [Fact]
        public void CsvHasOneRowForEachSeededValueWithItsActiveFlag()
        {
            var rows = new LookupProcess().GetContent().Split(Environment.NewLine);

            Assert.Equal("User Description,MIS Description,MIS Code,Property,Active,Reference", rows[0]);
            Assert.Equal(new[] { "No religion,No religion,NR,religion,True,NR", "Humanist,Humanist,HUM,religion,False,HUM" }, rows.Where(r => r.Contains(",religion,")));
            Assert.Contains("United Kingdom,United Kingdom,GBR,default_country,True,GBR", rows);
            Assert.Contains("Yes,Yes,True,emergency_consent,True,True", rows);
            Assert.Contains("Fax,Fax,F,telephone_devices,True,F", rows);
            Assert.Equal(new[] { "No religion", "Humanist" }, LookupProcess.SimsLookups.Single(l => l.Name == "religion").Options.Select(o => o.Value));
        }

        [Fact]
        public void FirstRunUploadsWhatTheServerLacksAndThenFindsNoDifferences()
        {
            using var server = new ServerFixture();
            Session.SchoolApiUrl = server.Url;
            Session.IsLookupImported = false;

            var lookupProcess = new LookupProcess();
            var udfProcess = new UdfProcess();
            var agencyProcess = new AgencyProcess();
            lookupProcess.GetDifferences(ServerProperties());
            udfProcess.GetDifferences();
            agencyProcess.GetDifferences();

            var added = lookupProcess.RecentlyLookupChangeGroups.Single(g => g.Status == "Added").Lookups;
            Assert.Equal(new[] { "White - Irish" }, added.Single(l => l.Name == "ethnicity").Options.Select(o => o.Value));
            Assert.Equal(new bool?[] { false }, added.Single(l => l.Name == "religion").Options.Select(o => o.Active));
            Assert.Equal(new[] { "1", "2", "3", "4" }, udfProcess.UdfChanges.Single(g => g.Status == "Added").PropertyChanges.Select(c => c.SimsId));
            Assert.Equal(new[] { "Northfield Medical Centre" }, agencyProcess.AgencyChanges.Single().PropertyChanges.Select(c => c.Name));

            // Lookups were never imported, so building the view model uploads silently.
            var viewModel = new SimsPropertiesNotificationViewModel(lookupProcess, udfProcess, agencyProcess);
            Assert.True(viewModel.IsUploadedSuccessfully);
            Assert.True(Session.IsLookupImported);

            lookupProcess = new LookupProcess();
            udfProcess = new UdfProcess();
            agencyProcess = new AgencyProcess();
            lookupProcess.GetDifferences(ServerProperties());
            udfProcess.GetDifferences();
            agencyProcess.GetDifferences();
            Assert.False(lookupProcess.AnyChanges());
            Assert.False(udfProcess.AnyChanges());
            Assert.False(agencyProcess.AnyChanges());
        }

        [Fact]
        public void ValueDeletedFromSimsIsReportedButLeftOnTheServerBySilentUpload()
        {
            using var server = new ServerFixture();
            Session.SchoolApiUrl = server.Url;
            var lookupProcess = new LookupProcess();
            lookupProcess.GetDifferences(ServerProperties());
            Assert.True(lookupProcess.UpdateGalroLinLookups(false));

            _database.Run("DELETE FROM lookup WHERE lookup_type = 'Ethnicity' AND code = 'WIRI'; UPDATE lookup SET active = 0 WHERE lookup_type = 'Ethnicity' AND code = 'WBRI'");
            lookupProcess = new LookupProcess();
            lookupProcess.GetDifferences(ServerProperties());

            Assert.Equal(new[] { "White - Irish" }, lookupProcess.RecentlyLookupChangeGroups.Single(g => g.Status == "Deleted from SIMS").Lookups.Single().Options.Select(o => o.Value));
            Assert.Equal(new[] { "White - British" }, lookupProcess.RecentlyLookupChangeGroups.Single(g => g.Status == "Deactivated").Lookups.Single().Options.Select(o => o.Value));
            Assert.True(lookupProcess.UpdateGalroLinLookups(true));
            var ethnicity = ServerProperties().Single(p => p.Name == "ethnicity").Options;
            Assert.True(ethnicity.Single(o => o.Value == "White - Irish").Active);
            Assert.True(ethnicity.Single(o => o.Value == "White - British").Active);
        }
    }
}
