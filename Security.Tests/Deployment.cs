using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Stubs;
using Syvivel.Models;
using Syvivel.Models.Config;

namespace Security.Tests;

/// <summary>
/// A managed certificate (leaf, intermediate and root) served by the hub stand-in, and runs of the
/// deployment task start against it.
/// </summary>
public sealed class Deployment : IAsyncDisposable
{
    public ManagementHub Hub { get; }
    public X509Certificate2 Leaf { get; }
    public X509Certificate2 Intermediate { get; }

    private Deployment(ManagementHub hub, X509Certificate2 leaf, X509Certificate2 intermediate)
    {
        Hub = hub;
        Leaf = leaf;
        Intermediate = intermediate;
    }

    public static async Task<Deployment> Start(string subject = "CN=www.example.com")
    {
        var (pfx, leaf, intermediate) = CreatePfx(subject);
        var hub = new ManagementHub(pfx);
        await hub.StartAsync(0, https: false);
        return new Deployment(hub, leaf, intermediate);
    }

    public static (byte[] Pfx, X509Certificate2 Leaf, X509Certificate2 Intermediate) CreatePfx(string subject)
    {
        using var rootKey = RSA.Create(2048);
        using var intermediateKey = RSA.Create(2048);
        using var leafKey = RSA.Create(2048);
        var now = DateTimeOffset.UtcNow;

        var rootRequest = new CertificateRequest("CN=Test Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));

        var intermediateRequest = new CertificateRequest("CN=Test Intermediate, O=Test", intermediateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        intermediateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var intermediatePublic = intermediateRequest.Create(root, now.AddDays(-1), now.AddYears(1), [1]);
        using var intermediate = intermediatePublic.CopyWithPrivateKey(intermediateKey);

        var leafRequest = new CertificateRequest(subject, leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var leafPublic = leafRequest.Create(intermediate, now.AddDays(-1), now.AddDays(90), RandomNumberGenerator.GetBytes(8));
        using var leaf = leafPublic.CopyWithPrivateKey(leafKey);

        var pfx = new X509Certificate2Collection(new[] { leaf, X509CertificateLoader.LoadCertificate(intermediate.RawData), X509CertificateLoader.LoadCertificate(root.RawData) }).Export(X509ContentType.Pfx)!;
        return (pfx, X509CertificateLoader.LoadCertificate(leaf.RawData), X509CertificateLoader.LoadCertificate(intermediate.RawData));
    }

    public Task<List<ActionResult>> Run(string providerId, Dictionary<string, string> parameters, Dictionary<string, string> credentials, bool preview = false, bool issued = true) =>
        DeployTaskSettings.Run(new DeployTaskSettings
        {
            ProviderId = providerId,
            Parameters = parameters,
            Credentials = credentials,
            IsPreviewOnly = preview,
            ManagedCertificate = new ManagedCertificate { Id = "www", CertificateThumbprintHash = issued ? Leaf.Thumbprint : null },
            HubUrl = Hub.Url,
            HubAssignedInstanceId = "instance-1"
        }, null, CancellationToken.None);

    public async ValueTask DisposeAsync() => await Hub.DisposeAsync();
}
