/*
 * Exercises the MIS sign-in on a database built afresh for each test by the SimsDatabase field,
 * which Dispose deletes. GetDatabaseSignature comes before Init, and Init fills Cache.CurrentUser
 * and Cache.CurrentSchool. The db_signature table holds one row after Init and none after Logout
 * or after a refused password.
 */
using System;
using System.Linq;
using GalroLin.Sims;
using SIMS.Entities;
using SIMS.Processes;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Signing in to the MIS: Login as SimsLoginHelper runs it, on a database that each test
    /// makes from the stand-in's scripts in a temporary folder.
    /// </summary>
    [Collection("Sims")]
    public class SimsLoginTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();
        /// <summary>
        /// The database's temporary folder is what Login and SimsLoginHelper take as the server.
        /// </summary>
        private string _server => _database.Server;

        public void Dispose() => _database.Dispose();

        private object Run(string sql) => _database.Run(sql);

        [Fact]
        public void SeededUserSignsInFillsTheCurrentUserAndSignsOut()
        {
            var login = new Login(_server, "SIMS");
            var signature = login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true);
            login.Init(signature, "jadams", "Admissions1");

            Assert.Same(login.ConnectedUser, Cache.CurrentUser);
            Assert.Equal("ADAMSJ", Cache.CurrentUser.ShortName);
            Assert.Equal("a2011979-710b-417c-b7f6-c0e1fc97a9dc", Cache.CurrentUser.ExternalID);
            Assert.Equal("1234", Cache.CurrentSchool.SchoolNumber);
            Assert.Equal(1L, Run("SELECT COUNT(*) FROM db_signature"));

            login.Logout();
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM db_signature"));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheMessageTheHelperSortsOn()
        {
            var login = new Login(_server, "SIMS");

            // ThrowsAny accepts any exception type, so only the message prefix is pinned;
            // SimsLoginHelper sorts on that text, so changing it changes how a bad password is
            // reported.
            var error = Assert.ThrowsAny<Exception>(() => login.GetDatabaseSignature("jadams", "Admissions2", "TPA1", true));

            Assert.StartsWith("Login failed for user", error.Message);
            Assert.Null(login.ConnectedUser);
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM db_signature"));
        }

        [Fact]
        public void PermissionCheckReadsTheUsersGroups()
        {
            Assert.True(SimsLoginHelper.Login(_server, SimsDatabase.Name, "jadams", "Admissions1"));
            // Putting an end date on group 3's membership must turn CurrMan inactive while
            // RA:Officer stays active.
            Run("UPDATE system_group_membership SET end_date = '2021-07-31' WHERE group_id = 3");

            var groups = SimsPermissionHelper.GetRequiredPermissionGroups();
            // The groups are read before signing out, while the user is still signed in.
            SimsLoginHelper.Logout();

            Assert.True(groups.Single(g => g.Code == "RA:Officer").IsActive);
            Assert.False(groups.Single(g => g.Code == "CurrMan").IsActive);
        }
    }
}
