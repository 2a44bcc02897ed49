/*
 * A SQLite database of configuration values by key, under the program's data folder, whose table
 * is created when missing. PerformMaintenance checks the database's integrity and compacts it.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Syvivel.Models;

namespace Syvivel.Datastore.SQLite
{
    public class SQLiteConfigurationStore(ILogger<SQLiteConfigurationStore> logger, string storeName = "config")
    {
        /// <summary>
        /// Read on every open: with the default storeName "config" this is config.db in the data
        /// folder, and that folder is created if missing each time.
        /// </summary>
        public string DatabasePath => Path.Combine(EnvironmentUtil.EnsuredAppDataPath(), storeName + ".db");

        public SqliteConnection OpenConnection()
        {
            // With pooling off, disposing the connection closes the database file instead of
            // keeping it open in a pool.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
            connection.Open();

            // Every open makes sure the table exists, so callers need no setup step; the caller
            // owns the returned open connection and must dispose it.
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS configuration (key TEXT PRIMARY KEY NOT NULL, value TEXT)";
            command.ExecuteNonQuery();

            return connection;
        }

        public async Task PerformMaintenance()
        {
            using var connection = OpenConnection();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                // The check returns the single row "ok" when the database is sound; otherwise its
                // first row, which the scalar read picks, describes a problem.
                var integrity = (string?)await command.ExecuteScalarAsync();

                if (integrity != "ok")
                {
                    throw new InvalidDataException($"Configuration store {DatabasePath} failed its integrity check: {integrity}");
                }

                // Compaction runs only after a passing check, reusing the same command on the same
                // connection.
                command.CommandText = "VACUUM";
                await command.ExecuteNonQueryAsync();
            }

            logger.LogInformation("Configuration store {DatabasePath} maintained.", DatabasePath);
        }

        public async Task SetValue(string key, string? value)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // A second write to the same key replaces its value, and a null value is stored as SQL
            // NULL.
            command.CommandText = "INSERT INTO configuration (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", (object?)value ?? System.DBNull.Value);
            await command.ExecuteNonQueryAsync();
        }

        public async Task<string?> GetValue(string key)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM configuration WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            // A missing key and a key stored with NULL both come back as null, so callers can't
            // tell them apart.
            return await command.ExecuteScalarAsync() as string;
        }
    }
}
