/*
 * Starts the hub service from appsettings.json, whose Kestrel section gives its endpoints and is
 * reloaded when the file changes. The startup service brings the certificate manager online, the
 * reload watcher touches the settings file when an HTTPS certificate file changes, and the local
 * admin interface runs beside the main host unless SYVIVEL_HUB_LOCAL_ADMIN is false.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syvivel.Client;
using Syvivel.Datastore.SQLite;
using Syvivel.Management;
using Syvivel.Server.Hub.Api.Services;
using Syvivel.Server.Hub.Api.Services.Acme;
using Syvivel.Server.Hub.Api.Services.Activity;
using Syvivel.Server.Hub.Api.Services.LocalAdmin;
using Syvivel.Server.Hub.Api.SignalR;
using Syvivel.Server.Hub.Api.SignalR.ManagementHub;
using Syvivel.Server.HubService.LocalAdmin;
using Syvivel.Server.HubService.Services;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;

Program.AddHubServices(builder.Services);
builder.Services.AddHostedService(services => new KestrelCertificateReloadWatcher(builder.Configuration, Path.Combine(contentRoot, "appsettings.json"), contentRoot,
    services.GetRequiredService<IInstanceManagementStateProvider>(), services.GetRequiredService<ILogger<KestrelCertificateReloadWatcher>>()));

var app = builder.Build();
app.MapHub<UserInterfaceStatusHub>(UserInterfaceStatusHub.Path);
await app.StartAsync();

await using var localAdmin = LocalAdminHost.IsEnabled
    ? await LocalAdminHost.StartAsync(app.Services.GetRequiredService<LocalAdminOperations>(), app.Services.GetRequiredService<ILoggerFactory>())
    : null;

app.Logger.LogInformation("Local admin interface: {Endpoint}", localAdmin?.EndpointDescription ?? "disabled");
await app.WaitForShutdownAsync();

partial class Program
{
    internal static void AddHubServices(IServiceCollection services)
    {
        services.AddSignalR();
        services.AddHttpClient();
        services.AddSingleton<IInstanceManagementStateProvider, InstanceManagementStateProvider>();
        services.AddSingleton<ISyvivelManager, SyvivelManager>();
        services.AddSingleton<IManagementServerClient, InProcessManagementServerClient>();
        services.AddSingleton<UserInterfaceStatusBroadcaster>();
        services.AddSingleton<ExternalSubscriberNotificationService>();
        services.AddSingleton<SQLiteConfigurationStore>();
        services.AddSingleton<AcmeServerConfig>();
        services.AddSingleton<ActivityStore>();
        services.AddSingleton<LocalAdminOperations>();
        services.AddHostedService<HubCoreStartupService>();
    }
}
