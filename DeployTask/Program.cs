/*
 * Runs one deployment task, or one Google Cloud API call, as the host program would: reads the
 * JSON settings file named on the command line, finds the task by its definition's id, hands it
 * the management hub's client and a Serilog log, and prints each result. Exits 1 when any failed.
 */
using System.Text.Json;
using Serilog;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: DeployTask <settings.json>");
    return 2;
}

var settings = JsonSerializer.Deserialize<DeployTaskSettings>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

var results = await DeployTaskSettings.Run(settings, new SerilogLog(Log.Logger), CancellationToken.None);

foreach (var result in results)
{
    Console.WriteLine($"{(!result.IsSuccess ? "FAILED" : result.IsWarning ? "WARNING" : "OK")}: {result.Message}");
}

return results.Any(r => !r.IsSuccess) ? 1 : 0;
