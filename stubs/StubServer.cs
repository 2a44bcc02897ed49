/*
 * Stand-in infrastructure, not part of the product: a small web server on 127.0.0.1 that each
 * stand-in in this folder builds on. HTTPS uses a self-signed certificate made at start. Every
 * request goes to the stand-in's one Handle method, one request at a time, so its in-memory state
 * needs no further locking.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs;

public abstract class StubServer : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;

    /// <summary>
    /// e.g. https://127.0.0.1:8443
    /// </summary>
    public string Url { get; private set; } = "";

    /// <summary>
    /// Where the start prints each certificate that a request installs or replaces.
    /// </summary>
    public Action<string>? Report { get; set; }

    protected abstract Task<IResult> Handle(HttpContext context, string path);

    /// <summary>
    /// The stand-in's certificates by name, as PEM text.
    /// </summary>
    protected abstract IEnumerable<KeyValuePair<string, string>> Installed { get; }

    /// <param name="port">0 picks a free port.</param>
    public async Task StartAsync(int port, bool https = true)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            if (https)
            {
                listen.UseHttps(SelfSigned());
            }
        }));

        _app = builder.Build();
        _app.Map("/{**path}", async (HttpContext context, string? path) =>
        {
            await _gate.WaitAsync();
            try
            {
                var before = Installed.ToDictionary();
                var result = await Handle(context, path ?? "");
                foreach (var (name, pem) in Installed.Where(c => c.Value.Contains("BEGIN CERTIFICATE") && before.GetValueOrDefault(c.Key) != c.Value))
                {
                    using var certificate = X509Certificate2.CreateFromPem(pem);
                    Report?.Invoke($"installed {name}: {certificate.Subject}, thumbprint {certificate.Thumbprint}");
                }

                return result;
            }
            finally
            {
                _gate.Release();
            }
        });

        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());

        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    protected static async Task<string> ReadBody(HttpContext context) => await new StreamReader(context.Request.Body).ReadToEndAsync();

    /// <summary>
    /// Lowercase hex SHA-1 thumbprint of the first certificate in the PEM text.
    /// </summary>
    protected static string Thumbprint(string pem)
    {
        using var certificate = X509Certificate2.CreateFromPem(pem);
        return certificate.Thumbprint.ToLowerInvariant();
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync();
        }
    }
}
