/*
 * The hub's ACME server settings. MigrateSavedState moves settings saved by earlier versions in
 * acme-server.json, one JSON object of setting names and values, into the configuration store,
 * then renames the file so it is migrated once.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Syvivel.Datastore.SQLite;
using Syvivel.Models;

namespace Syvivel.Server.Hub.Api.Services.Acme
{
    public class AcmeServerConfig(SQLiteConfigurationStore store, ILogger<AcmeServerConfig> logger)
    {
        public async Task MigrateSavedState()
        {
            var savedState = Path.Combine(EnvironmentUtil.EnsuredAppDataPath(), "acme-server.json");

            if (!File.Exists(savedState))
            {
                logger.LogInformation("No saved ACME server state to migrate.");
                return;
            }

            var settings = JsonNode.Parse(await File.ReadAllTextAsync(savedState))?.AsObject()
                ?? throw new InvalidDataException(savedState + " holds no settings.");

            foreach (var (name, value) in settings)
            {
                await store.SetValue("acme-server." + name, value?.ToJsonString());
            }

            File.Move(savedState, savedState + ".migrated", overwrite: true);
            logger.LogInformation("Migrated {Count} saved ACME server settings from {Path}.", settings.Count, savedState);
        }
    }
}
