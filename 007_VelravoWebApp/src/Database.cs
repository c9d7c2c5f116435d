/*
 * Brings a SQLite file's schema up to date by running numbered upgrade scripts, or wipes it with a
 * single clear script. Each entry point builds its own Gluon model and database context over a
 * transient connection to the given path. Applied versions are tracked in a versions table: the
 * highest id is read first, newer scripts are run, and each success is recorded as a new row.
 */
using Velravo.WebApp.Model;
using Gluon;
using Gluon.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    /// <summary>
    /// Pairs a script name with a deferred reader, so a script's text is loaded only when that
    /// script is about to run.
    /// </summary>
    public class DatabaseScript
    {
        public string Name { get; set; }
        public Func<Task<string>> ReadAllTextAsync { get; set; }
    }

    public class Database
    {
        public static async Task EnsureDatabaseExists(ILogger logger, string path, IEnumerable<DatabaseScript> scripts)
        {
            var modelBuilder = new WebAppModel().ConfigureEntities();
            var modelOptions = new Gluon.Model.ModelBuildOptions { PropertyAdapterRepository = SqlitePropertyAdapterRepository.CreateDefaultPropertyAdapterRepository() };

            var model = modelBuilder.Build(modelOptions);

            var backend = new SqliteDatabaseBackend();
            var cm = new TransientConnectionManager(backend, $"FileName={path}");
            var db = new DatabaseContext(backend, cm, model, modelOptions.PropertyAdapterRepository);
            // Stays 0 when the versions query throws, so every matching script then counts as new.
            long lastVersion = 0;

            try
            {
                lastVersion = (long)await db.ExecuteScalarAsync("SELECT id FROM versions ORDER BY id DESC LIMIT 1");

                logger?.LogInformation("Last schema version is {Version}", lastVersion);
            }
            catch (SqliteException)
            {
                // A SQLite error here only logs and leaves the version at 0, so the upgrade
                // scripts are expected to create the schema, including the versions table.
                logger?.LogInformation("Database schema does not exists: setting schema version to 0");
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Unexpected exception while initial access to database");
            }

            // Scripts run in the order given, and lastVersion is not raised inside the loop, so
            // the caller's ordering alone decides the sequence of upgrades.
            foreach (var script in scripts)
            {
                var filename = Path.GetFileName(script.Name);
                
                // Only names with upgrade-, exactly two digits and a hyphen match:
                // upgrade-07-users.sql yields 7, while upgrade-7-users.sql and upgrade-007-x.sql
                // are skipped, so versions range from 0 to 99.
                var m = Regex.Match(filename, @"^upgrade-(\d\d)-");

                if (m.Success && int.TryParse(m.Groups[1].Value, out var version))
                {
                    // With lastVersion 4, upgrade-04 is skipped and upgrade-05 runs.
                    if (version > lastVersion)
                    {
                        logger?.LogInformation("Running database SQL upgrade script {Name}, version = {Version}", filename, version);

                        var sqlContent = await script.ReadAllTextAsync();

                        try
                        {
                            await db.ExecuteNonQueryAsync(sqlContent);
                        }
                        catch (Exception e)
                        {
                            logger?.LogError(e, "Error in database SQL upgrade script {Name}, version = {Version}", filename, version);
                            // Later scripts are not run either, so no higher version is recorded
                            // past the failed one.
                            return;
                        }

                        // The version row is inserted only when the script succeeded, so a failed
                        // script is retried on the next start.
                        await db.InsertAsync(new Model.Version { Id = version.ToString(CultureInfo.InvariantCulture), Filename = filename });
                    }
                }
            }

            // The version is read again only to log it, so without a logger this query is not run.
            if (logger != null)
            {
                lastVersion = (long)await db.ExecuteScalarAsync("SELECT id FROM versions ORDER BY id DESC LIMIT 1");

                logger?.LogInformation("Update schema version is {Version}", lastVersion);
            }
        }

        /// <summary>
        /// Runs one clear script against the file at path; a failure is logged and swallowed, so
        /// callers cannot tell whether it succeeded.
        /// </summary>
        public static async Task ClearDatabase(ILogger logger, string path, DatabaseScript clearScript)
        {
            var modelBuilder = new WebAppModel().ConfigureEntities();
            var modelOptions = new Gluon.Model.ModelBuildOptions { PropertyAdapterRepository = SqlitePropertyAdapterRepository.CreateDefaultPropertyAdapterRepository() };

            var model = modelBuilder.Build(modelOptions);

            var backend = new SqliteDatabaseBackend();
            var cm = new TransientConnectionManager(backend, $"FileName={path}");
            var db = new DatabaseContext(backend, cm, model, modelOptions.PropertyAdapterRepository);

            logger?.LogInformation("Clearing database SQL with script {clearScript}", clearScript.Name);

            var sqlContent = await clearScript.ReadAllTextAsync();

            try
            {
                await db.ExecuteNonQueryAsync(sqlContent);
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Error in database SQL clear script {clearScript}", clearScript.Name);
            }
        }        
    }
}
