/*
 * Tests the SQLite upgrade runner. EnsureDatabaseExists applies upgrade scripts in order and
 * records each one in the versions table so a later call skips it, and ClearDatabase runs a given
 * script against an existing file. Each test uses a throwaway file in the temp directory and
 * deletes it afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Velravo.WebApp;
using Xunit;

namespace Velravo.WebApp.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Scripts are supplied from memory; the sql/ prefix on Name is not what gets recorded,
        /// since the versions table holds the bare file name.
        /// </summary>
        static DatabaseScript Script(string name, string sql) => new DatabaseScript { Name = "sql/" + name, ReadAllTextAsync = () => Task.FromResult(sql) };

        static long Scalar(string path, string sql)
        {
            using var connection = new SqliteConnection($"FileName={path}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Opens its own connection per query; SQLite returns integer results as Int64, hence
            // the cast to long.
            return (long)command.ExecuteScalar();
        }

        [Fact]
        public async Task UpgradeScriptsRunOnceAndClearRuns()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var scripts = new[]
            {
                Script("upgrade-01-create.sql", "CREATE TABLE versions (id INTEGER PRIMARY KEY, filename TEXT); CREATE TABLE notes (text TEXT);"),
                Script("upgrade-02-note.sql", "INSERT INTO notes VALUES ('first');"),
                Script("clear.sql", "DELETE FROM notes;"),
            };
            try
            {
                await Database.EnsureDatabaseExists(NullLogger.Instance, path, scripts);
                await Database.EnsureDatabaseExists(NullLogger.Instance, path, scripts);

                // One row after two runs shows the second call skipped the scripts already
                // recorded.
                Assert.Equal(1, Scalar(path, "SELECT COUNT(*) FROM notes"));
                // clear.sql is not an upgrade script, so only the two upgrade-* scripts are
                // recorded; the second one gets id 2.
                Assert.Equal(2, Scalar(path, "SELECT COUNT(*) FROM versions"));
                Assert.Equal(2, Scalar(path, "SELECT id FROM versions WHERE filename = 'upgrade-02-note.sql'"));

                await Database.ClearDatabase(NullLogger.Instance, path, scripts[2]);

                Assert.Equal(0, Scalar(path, "SELECT COUNT(*) FROM notes"));
            }
            finally
            {
                // Pooled connections keep the file open, so they are released before the delete.
                SqliteConnection.ClearAllPools();
                File.Delete(path);
            }
        }

        [Fact]
        public async Task FailedUpgradeScriptRunsAgainOnNextStart()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var create = Script("upgrade-01-create.sql", "CREATE TABLE versions (id INTEGER PRIMARY KEY, filename TEXT); CREATE TABLE notes (text TEXT);");
            try
            {
                // The first start ships a script that fails; the next start ships it fixed.
                await Database.EnsureDatabaseExists(null, path, new[] { create, Script("upgrade-02-note.sql", "INSERT INTO note VALUES ('first');") });
                // The failed script was not recorded, so it runs here. versions ends with two
                // rows, so upgrade-01 is not recorded twice.
                await Database.EnsureDatabaseExists(null, path, new[] { create, Script("upgrade-02-note.sql", "INSERT INTO notes VALUES ('first');") });

                Assert.Equal(1, Scalar(path, "SELECT COUNT(*) FROM notes"));
                Assert.Equal(2, Scalar(path, "SELECT COUNT(*) FROM versions"));
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                File.Delete(path);
            }
        }
    }
}
