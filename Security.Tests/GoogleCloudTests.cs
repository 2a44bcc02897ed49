using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Stubs;
using Syvivel.Models.Config;
using Syvivel.Providers.Deployment.Core.Shared;
using Syvivel.Providers.DeploymentTasks;
using Xunit;

namespace Security.Tests;

public class GoogleCloudTests
{
    private static string KeyJson(int port, RSA rsa) => new JsonObject
    {
        ["type"] = "service_account",
        ["project_id"] = "example-project",
        ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
        ["client_email"] = "deploy-certs@example-project.iam.gserviceaccount.com",
        ["token_uri"] = $"http://127.0.0.1:{port}/token"
    }.ToJsonString();

    private static async Task<(GoogleCloudApi Stub, string KeyJson)> StartStandIn()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var rsa = RSA.Create(2048);
        var keyJson = KeyJson(port, rsa);
        var stub = new GoogleCloudApi(keyJson);
        await stub.StartAsync(port, https: false);
        return (stub, keyJson);
    }

    private static async Task<List<ActionResult>> Call(string keyJson, string url)
    {
        var keyFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(keyFile, keyJson);

        return await DeployTaskSettings.Run(new DeployTaskSettings
        {
            CredentialType = CredentialTypes.GoogleServiceAccountKey,
            CredentialFiles = new() { ["service_account_key"] = keyFile },
            GoogleApiCall = new GoogleApiCall { Method = "POST", Url = url, Body = new JsonObject { ["labels"] = new JsonObject { ["cert"] = "www" } } }
        }, null, CancellationToken.None);
    }

    [Fact]
    public async Task TheStartSignsInAndMakesTheCall()
    {
        var (stub, keyJson) = await StartStandIn();
        await using var _ = stub;

        var result = Assert.Single(await Call(keyJson, stub.Url + "/v1/projects/example-project/secrets?secretId=www"));

        Assert.True(result.IsSuccess, result.Message);
        Assert.StartsWith("HTTP 200: ", result.Message);
        Assert.Equal("www", (string?)stub.Secrets["projects/example-project/secrets/www"]["labels"]!["cert"]);
    }

    [Fact]
    public async Task ATamperedKeyIsRefusedAtSignIn()
    {
        var (stub, keyJson) = await StartStandIn();
        await using var _ = stub;
        using var otherKey = RSA.Create(2048);
        var tampered = JsonNode.Parse(keyJson)!;
        tampered["private_key"] = otherKey.ExportPkcs8PrivateKeyPem();

        var result = Assert.Single(await Call(tampered.ToJsonString(), stub.Url + "/v1/projects/example-project/secrets?secretId=www"));

        Assert.False(result.IsSuccess);
        Assert.Equal("Google Cloud didn't accept the service account key (Invalid JWT Signature). Check the key and its service account haven't been deleted or disabled.", result.Message);
        Assert.Empty(stub.Secrets);
    }

    [Theory]
    [InlineData("not json", "must be the contents of a service account's JSON key file")]
    [InlineData("""{"type":"authorized_user","client_email":"a@b","private_key":"x"}""", "must be the contents of a service account's JSON key file")]
    [InlineData("""{"type":"service_account","client_email":"a@b","private_key":"-----BEGIN PRIVATE KEY-----\nAAAA\n-----END PRIVATE KEY-----"}""", "can't be read")]
    public void GetKeyRefusesAMalformedKeyFile(string keyJson, string expected)
    {
        var (key, error) = GoogleCloud.GetKey(new DeploymentTaskExecutionParams { Credentials = new() { ["service_account_key"] = keyJson } });

        Assert.Null(key);
        Assert.Contains(expected, error);
    }

    [Fact]
    public async Task SendTurnsGoogleErrorBodiesIntoMessages()
    {
        var (stub, keyJson) = await StartStandIn();
        await using var _ = stub;
        var (key, _) = GoogleCloud.GetKey(new DeploymentTaskExecutionParams { Credentials = new() { ["service_account_key"] = keyJson } });

        using (var signedOut = new GoogleCloud.Api(key, []))
        {
            var refused = await signedOut.Send(HttpMethod.Get, stub.Url + "/v1/projects/example-project/secrets", null, CancellationToken.None);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
            Assert.StartsWith("Google Cloud didn't accept the access token (Request had invalid authentication credentials.", refused.Error);
        }

        using var api = new GoogleCloud.Api(key, ["secretmanager.secrets.list", "secretmanager.secrets.create"]);
        Assert.Null(await api.SignIn(CancellationToken.None));

        var denied = await api.Send(HttpMethod.Get, stub.Url + "/v1/projects/other-project/secrets", null, CancellationToken.None);
        Assert.Equal("access denied (Permission denied on resource 'projects/other-project' (or it may not exist)). The service account needs the secretmanager.secrets.list and secretmanager.secrets.create permissions.", denied.Error);
        Assert.False(denied.IsSuccess);
    }
}
