using System.Security.Cryptography.X509Certificates;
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
}
