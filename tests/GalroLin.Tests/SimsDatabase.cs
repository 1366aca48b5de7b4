using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GalroLin.Tests
{
    /// <summary>
    /// A MIS stand-in database in a temporary folder (the "server"), made from the stand-in's scripts:
    /// sims.sql, then every sims.*.sql in name order. Dispose deletes it.
    /// </summary>
    public sealed class SimsDatabase : IDisposable
    {
        public string Server { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public const string Name = "SIMS";

        public SimsDatabase()
        {
            Directory.CreateDirectory(Server);
            var scripts = Directory.GetFiles(AppContext.BaseDirectory, "sims*.sql")
                .OrderBy(f => Path.GetFileName(f) == "sims.sql" ? "" : Path.GetFileName(f), StringComparer.Ordinal);
            foreach (var script in scripts) Run(File.ReadAllText(script));
        }

        public void Dispose() => Directory.Delete(Server, true);

        public object Run(string sql, params (string Name, object Value)[] values)
        {
            using var connection = new SqliteConnection($"Data Source={Path.Combine(Server, Name + ".db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
            return command.ExecuteScalar();
        }
    }
}
