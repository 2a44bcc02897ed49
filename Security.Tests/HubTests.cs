using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Syvivel.Client;
using Syvivel.Datastore.SQLite;
using Syvivel.Management;
using Syvivel.Models;
using Syvivel.Models.Reporting;
using Syvivel.Server.Hub.Api.Services.LocalAdmin;
using Syvivel.Server.Hub.Api.SignalR.ManagementHub;
using Syvivel.Server.HubService.LocalAdmin;
using Syvivel.Server.HubService.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Each test gets its own app data folder.
/// </summary>
public abstract class AppDataTest : IDisposable
{
    protected readonly string AppData = Directory.CreateTempSubdirectory("syvivel-test").FullName;

    protected AppDataTest() => Environment.SetEnvironmentVariable("SYVIVEL_APP_DATA", AppData);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("SYVIVEL_APP_DATA", null);
        Directory.Delete(AppData, true);
    }
}

public class HubStartupTests : AppDataTest
{
    private static ServiceProvider Services(Dictionary<string, string?>? settings = null, ISyvivelManager? manager = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build());
        Program.AddHubServices(services);

        if (manager != null)
        {
            services.AddSingleton(manager);
        }

        return services.BuildServiceProvider();
    }

    private static async Task<InstanceManagementStateProvider> Start(ServiceProvider services)
    {
        await services.GetServices<IHostedService>().OfType<HubCoreStartupService>().Single().StartAsync(default);
        return (InstanceManagementStateProvider)services.GetRequiredService<IInstanceManagementStateProvider>();
    }

    [Fact]
    public async Task StartupCreatesTheStoresAndBringsTheManagerOnline()
    {
        File.WriteAllText(Path.Combine(AppData, "acme-server.json"), """{"directory": "https://acme.example/dir"}""");
        using var services = Services();

        var state = await Start(services);
        var manager = services.GetRequiredService<ISyvivelManager>();
        manager.UpdateManagedCertificate(new ManagedCertificate { Id = "www" });

        var instanceId = manager.GetManagedInstanceInfo().InstanceId;
        Assert.Equal(instanceId, state.ManagementHubInstanceId);
        Assert.Equal("www", Assert.Single(state.GetManagedInstanceItems()[instanceId].Items!).Id);
        Assert.Empty(state.GetSystemStatusItems());
        Assert.True(File.Exists(Path.Combine(AppData, "activity.db")));
        Assert.Equal("\"https://acme.example/dir\"", await services.GetRequiredService<SQLiteConfigurationStore>().GetValue("acme-server.directory"));
        Assert.True(File.Exists(Path.Combine(AppData, "acme-server.json.migrated")));
    }

    [Fact]
    public async Task AFailingStepRecordsItsStatusAndTheLaterStepsStillRun()
    {
        // a folder where the configuration database belongs makes the store unusable
        Directory.CreateDirectory(Path.Combine(AppData, "config.db"));
        using var services = Services();

        var state = await Start(services);

        var item = Assert.Single(state.GetSystemStatusItems());
        Assert.Equal("hub-acme-store-maintenance", item.Key);
        Assert.True(item.HasError);
        Assert.True(File.Exists(Path.Combine(AppData, "activity.db")));
        Assert.NotNull(state.ManagementHubInstanceId);
    }

    [Fact]
    public async Task UpdatesAreCachedAndNotifiedOnlyWhenTheVersionChanges()
    {
        using var subscriber = new WebHookRecorder();
        var manager = new ReportingManager();
        using var services = Services(new() { ["ExternalSubscribers:0"] = subscriber.Url }, manager);
        var state = await Start(services);

        manager.Reporting!.ReportManagedCertificateUpdated(new ManagedCertificate { Id = "a", Version = 1 });
        manager.Reporting.ReportManagedCertificateUpdated(new ManagedCertificate { Id = "a", InstanceId = "i1", Version = 1 });
        manager.Reporting.ReportManagedCertificateUpdated(new ManagedCertificate { Id = "A", InstanceId = "i1", Version = 1 });
        manager.Reporting.ReportManagedCertificateUpdated(new ManagedCertificate { Id = "a", InstanceId = "i1", Version = 2 });

        Assert.Equal(["i1"], state.GetManagedInstanceItems().Keys);
        Assert.Equal(2, Assert.Single(state.GetManagedInstanceItems()["i1"].Items!).Version);
        Assert.Equal([1L, 2L], (await subscriber.WaitFor(2)).Select(b => (long)b["version"]!).Order());
        await Task.Delay(500);
        Assert.Equal(2, subscriber.Bodies.Count);
    }

    private sealed class ReportingManager : ISyvivelManager
    {
        public IStatusReporting? Reporting { get; private set; }
        public void EnableManagementHubBackend(bool enabled) { }
        public void SetStatusReporting(IStatusReporting statusReporting) => Reporting = statusReporting;
        public Task Init(bool loadSavedInstanceId) => Task.CompletedTask;
        public ManagedInstanceInfo GetManagedInstanceInfo() => new() { InstanceId = "hub" };
        public void SetDirectManagementClient(IManagementServerClient client) { }
        public void UpdateManagedCertificate(ManagedCertificate item) { }
    }

    /// <summary>
    /// Records the JSON bodies posted to it.
    /// </summary>
    private sealed class WebHookRecorder : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly ConcurrentQueue<JsonNode> Bodies = new();
        public string Url { get; }

        public WebHookRecorder()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Bodies.Enqueue(JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!);
                    context.Response.Close();
                }
            });
        }

        public async Task<JsonNode[]> WaitFor(int count)
        {
            for (var i = 0; i < 100 && Bodies.Count < count; i++)
            {
                await Task.Delay(100);
            }

            return Bodies.ToArray();
        }

        public void Dispose() => _listener.Close();
    }
}

public class KestrelCertificateReloadWatcherTests : AppDataTest
{
    [Fact]
    public async Task ChangingAWatchedCertificateTouchesTheSettingsAndAMissingFolderIsAnError()
    {
        var settingsFile = Path.Combine(AppData, "appsettings.json");
        File.WriteAllText(settingsFile, "{}");
        File.SetLastWriteTimeUtc(settingsFile, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Directory.CreateDirectory(Path.Combine(AppData, "certs"));

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Kestrel:Endpoints:Https:Certificate:Path"] = "certs/hub.pfx",
            ["Kestrel:Certificates:Default:Path"] = "missing/default.pfx"
        }).Build();
        var state = new InstanceManagementStateProvider();
        using var watcher = new KestrelCertificateReloadWatcher(configuration, settingsFile, AppData, state, NullLogger<KestrelCertificateReloadWatcher>.Instance);

        await watcher.StartAsync(default);
        File.WriteAllText(Path.Combine(AppData, "certs", "hub.pfx"), "renewed");

        for (var i = 0; i < 50 && File.GetLastWriteTimeUtc(settingsFile).Year == 2020; i++)
        {
            await Task.Delay(100);
        }

        Assert.NotEqual(2020, File.GetLastWriteTimeUtc(settingsFile).Year);
        var items = state.GetSystemStatusItems().ToDictionary(i => i.Key);
        Assert.False(items["kestrel-cert-watch-" + Path.Combine(AppData, "certs", "hub.pfx")].HasError);
        Assert.True(items["kestrel-cert-watch-" + Path.Combine(AppData, "missing", "default.pfx")].HasError);
    }
}

public class LocalAdminTests : AppDataTest
{
    private readonly string _socket;

    public LocalAdminTests()
    {
        _socket = Path.Combine(AppData, "admin.sock");
        Environment.SetEnvironmentVariable("SYVIVEL_HUB_ADMIN_SOCKET", _socket);
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("SYVIVEL_HUB_ADMIN_SOCKET", null);
        base.Dispose();
    }

    private HttpClient Client() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(_socket), cancellationToken);
            return new NetworkStream(socket, true);
        }
    })
    { BaseAddress = new Uri("http://localhost/local-admin/v1/") };

    [Fact]
    public async Task EachEndpointMakesItsChange()
    {
        var store = new SQLiteConfigurationStore(NullLogger<SQLiteConfigurationStore>.Instance);
        await using var host = await LocalAdminHost.StartAsync(new LocalAdminOperations(store, NullLogger<LocalAdminOperations>.Instance), NullLoggerFactory.Instance);
        using var http = Client();
        async Task<JsonNode> principals() => (await http.GetFromJsonAsync<JsonNode>("principals"))!;
        async Task<JsonNode> post(string path, object? body) => (await (await http.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonNode>())!;

        Assert.NotNull((await post("principals/create-admin", new { username = "alice" }))["newPassword"]);
        Assert.Equal("""[{"username":"alice","roles":["administrator"],"hasPassword":true}]""", (await principals())["principals"]!.ToJsonString());

        using (var connection = store.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "INSERT INTO principals (username) VALUES ('carol')";
            command.ExecuteNonQuery();
        }

        await post("principals/grant-admin", new { username = "Carol" });
        Assert.NotNull((await post("principals/password-reset", new { username = "carol" }))["newPassword"]);
        Assert.Equal("""{"username":"carol","roles":["administrator"],"hasPassword":true}""", (await principals())["principals"]![1]!.ToJsonString());

        Assert.False((bool)(await principals())["passwordLoginEnabled"]!);
        await post("settings/enable-password-login", null);
        Assert.True((bool)(await principals())["passwordLoginEnabled"]!);
    }

    [Fact]
    public async Task BadRequestsAreRefusedWith400()
    {
        var store = new SQLiteConfigurationStore(NullLogger<SQLiteConfigurationStore>.Instance);
        await using var host = await LocalAdminHost.StartAsync(new LocalAdminOperations(store, NullLogger<LocalAdminOperations>.Instance), NullLoggerFactory.Instance);
        using var http = Client();

        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("principals/grant-admin", new { username = "nobody" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("principals/password-reset", new { username = " " })).StatusCode);
        (await http.PostAsJsonAsync("principals/create-admin", new { username = "alice", password = "given" })).EnsureSuccessStatusCode();
        var duplicate = await http.PostAsJsonAsync("principals/create-admin", new { username = "ALICE" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.False((bool)(await duplicate.Content.ReadFromJsonAsync<JsonNode>())!["isSuccess"]!);
    }
}
