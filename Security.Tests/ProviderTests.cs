using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Providers.Deployment.Core.Shared;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.Server.Hub.Api;
using Xunit;

namespace Security.Tests;

public class NetworkDeviceTests
{
    [Theory]
    [InlineData("192.168.1.10", "https://192.168.1.10/")]
    [InlineData(" http://fw.example.com:8080 ", "http://fw.example.com:8080/")]
    [InlineData("ftp://fw.example.com", null)]
    [InlineData("", null)]
    public void ParseAddressTakesHttpsByDefaultAndOnlyWebAddresses(string address, string? expected) =>
        Assert.Equal(expected, NetworkDevice.ParseAddress(address)?.ToString());

    [Fact]
    public void ValidateAddressReportsAMissingOrUnusableAddress()
    {
        var results = new List<ActionResult>();

        NetworkDevice.ValidateAddress(" ", "Firewall Address", results);
        NetworkDevice.ValidateAddress("ftp://fw", "Firewall Address", results);
        NetworkDevice.ValidateAddress("fw.example.com:4433", "Firewall Address", results);

        Assert.Equal(["Firewall Address is required.", "Firewall Address must be a management address, e.g. https://192.168.1.10 or https://device.example.com:8443."], results.Select(r => r.Message));
        Assert.All(results, r => Assert.False(r.IsSuccess));
    }

    private static DeploymentTaskExecutionParams Params(Deployment deployment, string? thumbprint) => new()
    {
        Subject = new ManagedCertificate { Id = "www", CertificateThumbprintHash = thumbprint },
        Context = new DeploymentContext { ManagementHubApiClient = new Client(deployment.Hub.Url, new HttpClient()), HubAssignedInstanceId = "instance-1" }
    };

    [Fact]
    public async Task LoadCertificateReadsTheKeyCertificateAndIntermediatesFromTheHub()
    {
        await using var deployment = await Deployment.Start();

        var load = await NetworkDevice.LoadCertificate(Params(deployment, deployment.Leaf.Thumbprint));

        Assert.True(load.IsSuccess, load.Message);
        Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", load.Result.KeyPem);
        using var leaf = X509Certificate2.CreateFromPem(load.Result.CertPem, load.Result.KeyPem);
        Assert.Equal(deployment.Leaf.Thumbprint, leaf.Thumbprint);
        var intermediate = Assert.Single(load.Result.Intermediates); // not the root
        Assert.Equal(deployment.Intermediate.Thumbprint.ToLowerInvariant(), intermediate.Thumbprint);
        Assert.Equal(deployment.Intermediate.Subject, intermediate.Subject);
        Assert.Equal(1, deployment.Hub.Downloads);
        Assert.Empty(deployment.Hub.Tokens);
    }

    [Fact]
    public async Task LoadCertificateGivesNothingBeforeIssueAndFailsWithoutTheHub()
    {
        await using var deployment = await Deployment.Start();

        var notIssued = await NetworkDevice.LoadCertificate(Params(deployment, null));
        var noHub = await NetworkDevice.LoadCertificate(new DeploymentTaskExecutionParams { Subject = new ManagedCertificate { Id = "www", CertificateThumbprintHash = "AB" } });
        var noInstance = Params(deployment, "AB");
        noInstance.Context.HubAssignedInstanceId = null;

        Assert.True(notIssued.IsSuccess);
        Assert.Null(notIssued.Result);
        Assert.Equal(0, deployment.Hub.Downloads);
        Assert.False(noHub.IsSuccess);
        Assert.StartsWith("Management Hub API client is not available.", noHub.Message);
        Assert.Equal("This instance does not have a Hub-assigned instance ID.", (await NetworkDevice.LoadCertificate(noInstance)).Message);
    }
}

public class DeviceCertificateTests
{
    [Fact]
    public void Pkcs8KeyPemConvertsRsaAndEcKeysAndPassesOthersThrough()
    {
        using var rsa = RSA.Create(2048);
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = rsa.ExportPkcs8PrivateKeyPem();

        var fromRsa = new DeviceCertificate { KeyPem = rsa.ExportRSAPrivateKeyPem() }.Pkcs8KeyPem();
        var fromEc = new DeviceCertificate { KeyPem = ec.ExportECPrivateKeyPem() }.Pkcs8KeyPem();

        Assert.Equal(pkcs8, fromRsa);
        Assert.Equal(ec.ExportPkcs8PrivateKeyPem(), fromEc);
        Assert.Same(pkcs8, new DeviceCertificate { KeyPem = pkcs8 }.Pkcs8KeyPem());
    }

    [Fact]
    public void SecretJsonHoldsTheChainsAndAPfxOnlyWhenGiven()
    {
        using var rsa = RSA.Create(2048);
        var certificate = new DeviceCertificate
        {
            KeyPem = rsa.ExportRSAPrivateKeyPem(),
            CertPem = "LEAF+\n",
            Intermediates = [new DeviceCaCertificate { Pem = "CA1\n" }, new DeviceCaCertificate { Pem = "CA2\n" }]
        };

        var json = JsonNode.Parse(certificate.SecretJson())!;
        var withPfx = JsonNode.Parse(certificate.SecretJson([1, 2, 255]))!;

        Assert.Equal("LEAF+\n", (string?)json["certificate"]);
        Assert.Equal(rsa.ExportPkcs8PrivateKeyPem(), (string?)json["private_key"]);
        Assert.Equal("CA1\nCA2\n", (string?)json["chain"]);
        Assert.Equal("LEAF+\nCA1\nCA2\n", (string?)json["fullchain"]);
        Assert.Null(json["pfx"]);
        Assert.Equal("AQL/", (string?)withPfx["pfx"]);
        Assert.Contains("LEAF+", certificate.SecretJson());
    }
}
