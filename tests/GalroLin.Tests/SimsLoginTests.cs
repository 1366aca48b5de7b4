using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SIMS.Entities;
using SIMS.Processes;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Job 1, signing in to the MIS: Login as SimsLoginHelper runs it, on a database that each test
    /// makes from the stand-in's seed script (stubs/Sims/sims.sql) in a temporary folder.
    /// </summary>
    [Collection("Sims")]
    public class SimsLoginTests : IDisposable
    {
        private readonly string _server = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SimsLoginTests()
        {
            Directory.CreateDirectory(_server);
            Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sims.sql")));
        }

        public void Dispose() => Directory.Delete(_server, true);

        private object Run(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={Path.Combine(_server, "SIMS.db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        [Fact]
        public void SeededUserSignsInFillsTheCurrentUserAndSignsOut()
        {
            var login = new Login(_server, "SIMS");
            var signature = login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true);
            login.Init(signature, "jadams", "Admissions1");

            Assert.Same(login.ConnectedUser, Cache.CurrentUser);
            Assert.Equal("ADAMSJ", Cache.CurrentUser.ShortName);
            Assert.Equal("a2011979-710b-417c-b7f6-c0e1fc97a9dc", Cache.CurrentUser.ExternalID);
            Assert.Equal("2150", Cache.CurrentSchool.SchoolNumber);
            Assert.Equal(1L, Run("SELECT COUNT(*) FROM db_signature"));

            login.Logout();
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM db_signature"));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheMessageTheHelperSortsOn()
        {
            var login = new Login(_server, "SIMS");

            var error = Assert.ThrowsAny<Exception>(() => login.GetDatabaseSignature("jadams", "Admissions2", "TPA1", true));

            Assert.StartsWith("Login failed for user", error.Message);
            Assert.Null(login.ConnectedUser);
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM db_signature"));
        }
    }
}
