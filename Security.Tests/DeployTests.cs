using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Stubs;
using Syvivel.Models.Config;
using Xunit;

namespace Security.Tests;

public class DeployTests
{
    private static void AssertSucceeded(List<ActionResult> results) =>
        Assert.True(results.All(r => r.IsSuccess), string.Join("\n", results.Select(r => r.Message)));

    private static string Thumbprint(string pem) => X509Certificate2.CreateFromPem(pem).Thumbprint;

    [Fact]
    public async Task F5BigIpAddsTheCertificateKeyAndChain()
    {
        await using var deployment = await Deployment.Start();
        await using var f5 = new F5BigIp("admin", "secret");
        await f5.StartAsync(0);

        var results = await deployment.Run("Syvivel.Providers.DeploymentTasks.F5BigIp",
            new() { ["bigip_address"] = f5.Url, ["cert_name"] = "www.example.com", ["sync_group"] = "failover", ["allow_invalid_tls"] = "true" },
            new() { ["username"] = "admin", ["password"] = "secret" });

        AssertSucceeded(results);
        Assert.Equal(deployment.Leaf.Thumbprint, Thumbprint(f5.Objects["ssl-cert/www.example.com"]));
        Assert.Equal(deployment.Intermediate.Thumbprint, Thumbprint(f5.Objects["ssl-cert/www.example.com_chain"]));
        Assert.Contains("ssl-key/www.example.com", f5.Objects.Keys);
        Assert.Empty(f5.Uploads);
        Assert.Equal(1, f5.Saves);
        Assert.Equal(["failover"], f5.SyncedGroups);
        Assert.Empty(deployment.Hub.Tokens);
    }

    [Fact]
    public async Task FortiGateImportsTheCertificateAndMovesTheSettingsUsingThePreviousOne()
    {
        await using var fortigate = new FortiGate("token");
        await fortigate.StartAsync(0);
        var parameters = new Dictionary<string, string> { ["fgt_address"] = fortigate.Url, ["cert_name"] = "www", ["allow_invalid_tls"] = "true" };

        await using (var first = await Deployment.Start())
        {
            AssertSucceeded(await first.Run("Syvivel.Providers.DeploymentTasks.FortiGate", parameters, new() { ["api_token"] = "token" }));
        }

        var previous = Assert.Single(fortigate.Certificates.Keys, k => k.StartsWith("www_"));
        fortigate.Objects["firewall/vip/web"] = new() { ["name"] = "web", ["ssl-certificate"] = new JsonArray(new JsonObject { ["name"] = previous }) };
        fortigate.Objects["vpn.ssl/settings"]["servercert"] = previous;
        await Task.Delay(1100); // names carry the time to the second

        await using var second = await Deployment.Start();
        AssertSucceeded(await second.Run("Syvivel.Providers.DeploymentTasks.FortiGate", parameters, new() { ["api_token"] = "token" }));

        var current = Assert.Single(fortigate.Certificates.Values, c => c.Name.StartsWith("www_"));
        Assert.Equal(second.Leaf.Thumbprint, Thumbprint(current.Pem));
        Assert.Equal(current.Name, (string?)fortigate.Objects["firewall/vip/web"]["ssl-certificate"]![0]!["name"]);
        Assert.Equal(current.Name, (string?)fortigate.Objects["vpn.ssl/settings"]["servercert"]);
        Assert.Contains(second.Intermediate.Thumbprint, fortigate.CaCertificates.Values.Select(Thumbprint));
    }

    [Fact]
    public async Task KempLoadMasterReplacesTheCertificateAndReassignsItsVirtualServices()
    {
        await using var kemp = new KempLoadMaster("bal", "secret", "key123");
        await kemp.StartAsync(0);
        var parameters = new Dictionary<string, string> { ["lm_address"] = kemp.Url, ["cert_name"] = "www", ["reassign_virtual_services"] = "true", ["allow_invalid_tls"] = "true" };

        await using (var first = await Deployment.Start())
        {
            AssertSucceeded(await first.Run("Syvivel.Providers.DeploymentTasks.KempLoadMaster", parameters, new() { ["username"] = "bal", ["password"] = "secret" }));
        }

        kemp.AddVirtualService("web", "www");
        await using var second = await Deployment.Start();
        AssertSucceeded(await second.Run("Syvivel.Providers.DeploymentTasks.KempLoadMaster", parameters, new() { ["api_key"] = "key123" }));

        Assert.Equal(second.Leaf.Thumbprint, Thumbprint(kemp.Certificates["www"]));
        Assert.Equal([second.Leaf.Thumbprint.ToLowerInvariant()], kemp.VirtualServices.Single().Serving);
        Assert.Contains(kemp.Intermediates, i => i.Key.EndsWith("-" + second.Intermediate.Thumbprint.ToLowerInvariant()) && Thumbprint(i.Value) == second.Intermediate.Thumbprint);
    }

    [Fact]
    public async Task NetScalerUpdatesThePairLinksItsIssuerAndRemovesThePreviousFiles()
    {
        await using var netScaler = new NetScaler("nsroot", "secret");
        await netScaler.StartAsync(0);
        var parameters = new Dictionary<string, string> { ["ns_address"] = netScaler.Url, ["certkey_name"] = "www", ["allow_invalid_tls"] = "true" };
        var credentials = new Dictionary<string, string> { ["username"] = "nsroot", ["password"] = "secret" };

        await using (var first = await Deployment.Start())
        {
            AssertSucceeded(await first.Run("Syvivel.Providers.DeploymentTasks.NetScaler", parameters, credentials));
        }

        await using var second = await Deployment.Start();
        AssertSucceeded(await second.Run("Syvivel.Providers.DeploymentTasks.NetScaler", parameters, credentials));

        var pair = netScaler.CertKeys["www"];
        Assert.Equal(second.Leaf.Thumbprint, Thumbprint(netScaler.Files[pair.Cert]));
        Assert.Equal(second.Intermediate.Thumbprint, Thumbprint(netScaler.Files[netScaler.CertKeys[pair.LinkCertKeyName!].Cert]));
        Assert.Equal(4, netScaler.Files.Count); // the pair's two files and the two intermediates'
        Assert.Equal(2, netScaler.Saves);
    }

    [Fact]
    public async Task PaloAltoImportsIntoTheVirtualSystemAndCommits()
    {
        await using var deployment = await Deployment.Start();
        await using var panOs = new PanOs("admin", "secret");
        await panOs.StartAsync(0);
        var parameters = new Dictionary<string, string> { ["panos_address"] = panOs.Url, ["cert_name"] = "www", ["vsys"] = "vsys1", ["allow_invalid_tls"] = "true" };
        var credentials = new Dictionary<string, string> { ["username"] = "admin", ["password"] = "secret" };

        AssertSucceeded(await deployment.Run("Syvivel.Providers.DeploymentTasks.PaloAlto", parameters, credentials));
        Assert.Equal(deployment.Leaf.Thumbprint, Thumbprint(panOs.Running["vsys1/www"].PublicKey));

        var rerun = await deployment.Run("Syvivel.Providers.DeploymentTasks.PaloAlto", parameters, credentials);
        Assert.Contains("already up to date", Assert.Single(rerun).Message);
    }

    [Fact]
    public async Task SonicWallImportsSwitchesTheSettingsAndDeletesThePreviousCertificate()
    {
        await using var sonicWall = new SonicWall("admin", "secret");
        await sonicWall.StartAsync(0);
        var parameters = new Dictionary<string, string> { ["sonicwall_address"] = sonicWall.Url, ["cert_name"] = "www", ["allow_invalid_tls"] = "true" };
        var credentials = new Dictionary<string, string> { ["username"] = "admin", ["password"] = "secret" };

        await using (var first = await Deployment.Start())
        {
            AssertSucceeded(await first.Run("Syvivel.Providers.DeploymentTasks.SonicWall", parameters, credentials));
        }

        sonicWall.Use(Assert.Single(sonicWall.Running.Certificates.Keys));
        await Task.Delay(1100); // names carry the time to the second

        await using var second = await Deployment.Start();
        AssertSucceeded(await second.Run("Syvivel.Providers.DeploymentTasks.SonicWall", parameters, credentials));

        var (name, pem) = Assert.Single(sonicWall.Running.Certificates);
        Assert.Equal(second.Leaf.Thumbprint, Thumbprint(pem));
        Assert.Equal(name, sonicWall.Running.Management);
        Assert.Equal(name, sonicWall.Running.SslVpn);
    }

    [Fact]
    public async Task APreviewChangesNothing()
    {
        await using var deployment = await Deployment.Start();
        await using var sonicWall = new SonicWall("admin", "secret");
        await sonicWall.StartAsync(0);

        var results = await deployment.Run("Syvivel.Providers.DeploymentTasks.SonicWall",
            new() { ["sonicwall_address"] = sonicWall.Url, ["cert_name"] = "www", ["allow_invalid_tls"] = "true" },
            new() { ["username"] = "admin", ["password"] = "secret" }, preview: true);

        AssertSucceeded(results);
        Assert.StartsWith($"Connected to SonicWall {sonicWall.Url}/ as 'admin'. Would import it as certificate 'www_", Assert.Single(results).Message);
        Assert.Empty(sonicWall.Pending.Certificates);
        Assert.Empty(deployment.Hub.Tokens);
    }

    [Fact]
    public async Task ARefusedSignInFailsTheDeployment()
    {
        await using var deployment = await Deployment.Start();
        await using var sonicWall = new SonicWall("admin", "secret");
        await sonicWall.StartAsync(0);

        var results = await deployment.Run("Syvivel.Providers.DeploymentTasks.SonicWall",
            new() { ["sonicwall_address"] = sonicWall.Url, ["cert_name"] = "www", ["allow_invalid_tls"] = "true" },
            new() { ["username"] = "admin", ["password"] = "wrong" });

        Assert.StartsWith("SonicWall: access denied", Assert.Single(results).Message);
        Assert.False(results[0].IsSuccess);
        Assert.Empty(sonicWall.Pending.Certificates);
    }
}
