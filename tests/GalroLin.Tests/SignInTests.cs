using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Extensions;
using Common.Settings;
using GalroLin.Helpers;
using GalroLin.Sims;
using GalroLin.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;
using static Common.Settings.SimsAppSettings;

namespace GalroLin.Tests
{
    /// <summary>
    /// Signing in: SignInViewModel's steps in the order SignInWindow.SignIn runs them,
    /// against a MIS stand-in database made for each test and the server stand-in's seed.
    /// </summary>
    [Collection("Server")]
    public class SignInTests : IDisposable
    {
        private const string Email = "admissions@northfield.example";
        private const string Password = "Northfield-2025";

        private readonly ServerFixture _server;
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own database,
        /// and a test's UPDATE cannot reach another test.
        /// </summary>
        private readonly SimsDatabase _database = new SimsDatabase();
        private readonly SchoolSetting _school;

        public SignInTests(ServerFixture server)
        {
            _server = server;
            // LeaNumber and EstablishmentNumber are joined to make the DfE number sent to SignIn:
            // "999" + "1234" gives "9991234". The MIS password is stored encrypted, as saved
            // settings hold it.
            _school = new SchoolSetting
            {
                Url = server.Url,
                LeaNumber = "999",
                EstablishmentNumber = "1234",
                SimsConnection = new SimsSetting { Server = _database.Server, Database = SimsDatabase.Name, Username = "jadams", Password = "Admissions1".Encrypt() }
            };
            // Session outlives each test, so a token or short name left by an earlier sign-in
            // would wrongly pass the empty-token and null-short-name checks.
            Session.UserToken = string.Empty;
            Session.SimsShortName = null;
        }

        public void Dispose()
        {
            // Logout runs before the database folder is deleted.
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        [Fact]
        public async Task SeededUsersSignInToBothAndFillTheSession()
        {
            var signIn = new SignInViewModel();

            Assert.True(signIn.LoginToSimsDatabase(_school));
            signIn.ReloadPermissionGroups();
            Assert.All(signIn.PermissionGroups, g => Assert.True(g.IsActive));
            Assert.True(await signIn.SignIn(_school.Url, Email, Password, _school.LeaNumber + _school.EstablishmentNumber));
            Assert.Contains(signIn.GetLookupProperties(), p => p.Name == "ethnicity");

            using var client = new HttpClient();
            var state = JObject.Parse(await client.GetStringAsync(_server.Url + "state"));
            Assert.Equal((string)state["session"]!["user_token"], Session.UserToken);
            Assert.Equal(_server.Url, Session.SchoolApiUrl);
            Assert.Equal("Alex Morgan", Session.UserName);
            Assert.Equal("101", Session.DefaultApplicationFormId);
            Assert.Equal("jadams", Session.SimsLoginUsername);
            Assert.Equal("ADAMSJ", Session.SimsShortName);
            Assert.Equal("Northfield Primary School", Session.SimsSchoolName);
        }

        /// <summary>
        /// The window shows the DfE dialog only when IsDfeMatched is false, so a wrong password
        /// must leave it true.
        /// </summary>
        [Fact]
        public async Task ServerRefusesAWrongPasswordAndAnotherSchoolsDfeNumberApart()
        {
            var signIn = new SignInViewModel();

            // The password is wrong but the DfE number is right. IsDfeMatched must stay true so
            // the window does not show the DfE dialog for a password error.
            Assert.False(await signIn.SignIn(_school.Url, Email, "Northfield-2024", "9991234"));
            Assert.True(signIn.IsDfeMatched);
            Assert.NotEmpty(signIn.ErrorMessage);

            // The password is right but the school number is another one, "9995678". Only this
            // case clears IsDfeMatched, and no token is stored.
            Assert.False(await signIn.SignIn(_school.Url, Email, Password, "9995678"));
            Assert.False(signIn.IsDfeMatched);
            Assert.Equal(string.Empty, Session.UserToken);
        }

        /// <summary>
        /// The fixed API and storage hosts reach the stand-in through the settings' host
        /// addresses; a host left out is called as it is, fails and is named.
        /// </summary>
        [Fact]
        public async Task ConnectionTestReachesTheFixedHostsThroughTheHostAddresses()
        {
            // The prefix and suffix are static Session values, so they are saved here for the
            // finally block.
            var (prefix, suffix) = (Session.ApiUrlPrefix, Session.ApiUrlSuffix);
            Session.ApiUrlPrefix = "https://";
            Session.ApiUrlSuffix = ".api.example/";
            var signIn = new SignInViewModel();
            SimsAppSettings.Instance.HostAddresses = new Dictionary<string, string> { [new Uri("api".ToApiUrl()).Host] = _server.Url, ["files.example"] = _server.Url };

            try
            {
                Assert.True(await signIn.TestServerConnections(_school, null, null));
                // All three connection statuses come back true when both hosts are mapped.
                Assert.Equal(3, signIn.ConnectionStatuses.Count(s => s.Value == true));

                // Without a mapping, the storage host is called under its own name and fails, and
                // the error message names the full file URL it tried.
                SimsAppSettings.Instance.HostAddresses.Remove("files.example");
                Assert.False(await signIn.TestServerConnections(_school, null, null));
                Assert.Equal("Cannot connect to https://files.example/uploads/global/sims_application/file/TestFile.jpg. Please verify the Proxy settings", signIn.ErrorMessage);
            }
            finally
            {
                SimsAppSettings.Instance.HostAddresses = null;
                (Session.ApiUrlPrefix, Session.ApiUrlSuffix) = (prefix, suffix);
            }
        }

        /// <summary>
        /// Saving a school in the school settings dialog fills its DfE numbers from the MIS school,
        /// and A+ checks them at sign-in.
        /// </summary>
        [Fact]
        public async Task SavedSchoolCarriesTheMisSchoolsNumbersThatSignInChecks()
        {
            var school = new SchoolSetting { Url = _server.Url, SimsConnection = _school.SimsConnection };
            var signIn = new SignInViewModel();

            // Fills the name, LEA, establishment and authority of the school from the MIS school
            // row.
            Assert.True(signIn.FillSchoolFromSims(school));
            Assert.Equal(("Northfield Primary School", "999", "1234", "Northshire"), (school.Name, school.LeaNumber, school.EstablishmentNumber, school.LocalAuthority));
            Assert.True(await signIn.SignIn(school.Url, Email, Password, school.LeaNumber + school.EstablishmentNumber));

            // Changing the MIS row and refilling gives "8885678", which the server refuses as
            // another school's number.
            _database.Run("UPDATE school SET lea_number = '888', school_number = '5678'");
            Assert.True(signIn.FillSchoolFromSims(school));
            Assert.False(await signIn.SignIn(school.Url, Email, Password, school.LeaNumber + school.EstablishmentNumber));
            Assert.False(signIn.IsDfeMatched);
        }

        [Fact]
        public void MisRefusesAWrongPassword()
        {
            _school.SimsConnection.Password = "Admissions2".Encrypt();
            var signIn = new SignInViewModel();

            // The MIS login fails, and SimsShortName stays null as the constructor left it.
            Assert.False(signIn.LoginToSimsDatabase(_school));
            Assert.Equal("Login failed for user 'jadams'. Please try again.", signIn.ErrorMessage);
            Assert.Null(Session.SimsShortName);
        }

        /// <summary>
        /// Before sign-in the splash loads the MIS from the settings' folder when SIMS.INI is
        /// missing; that install's version is still checked.
        /// </summary>
        [Fact]
        public void AnInstallFolderGivenWithoutSimsIniHasItsVersionChecked()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The folder holds only an empty Pulsar.exe and no SIMS.INI.
                File.WriteAllBytes(Path.Combine(folder, "Pulsar.exe"), []);

                SimsDllHelper.LoadSimsDlls(folder);

                Assert.True(SimsDllHelper.IsSimsDllLoaded);
                Assert.True(SimsDllHelper.IsOldSimsVersion);
            }
            finally
            {
                // Unloading in finally clears the static loaded state, so later tests do not see
                // it.
                SimsDllHelper.UnloadSimsDlls();
                Directory.Delete(folder, true);
            }
        }
    }
}
