/*
 * The hub's activity history, a SQLite database under the program's data folder. InitAsync creates
 * the database and its table when missing.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Syvivel.Models;

namespace Syvivel.Server.Hub.Api.Services.Activity
{
    public class ActivityStore(ILogger<ActivityStore> logger)
    {
        public async Task InitAsync()
        {
            var path = Path.Combine(EnvironmentUtil.EnsuredAppDataPath(), "activity.db");

            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS activity (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp TEXT NOT NULL, instance_id TEXT, item_id TEXT, title TEXT NOT NULL, description TEXT)";
            await command.ExecuteNonQueryAsync();

            logger.LogInformation("Activity store {Path} ready.", path);
        }
    }
}
