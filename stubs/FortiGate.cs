/*
 * Stand-in for a FortiGate's FortiOS REST API, not part of the product. It checks the API token,
 * and keeps in memory the local and CA certificates and the configuration objects that name
 * certificates: system global's admin-server-cert, vpn.ssl settings' servercert and firewall VIPs'
 * ssl-certificate. Object usage is worked out from those objects, and a certificate still in use,
 * or a factory one, can't be deleted.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public class FortiGate : StubServer
{
    private static readonly string[] CertificateAttributes = ["admin-server-cert", "servercert", "ssl-certificate"];
    private readonly string _apiToken;

    public record LocalCertificate(string Name, string Source, string Pem, string Range);

    public Dictionary<string, LocalCertificate> Certificates { get; } = [];

    /// <summary>
    /// CA certificate PEM by name.
    /// </summary>
    public Dictionary<string, string> CaCertificates { get; } = [];

    /// <summary>
    /// By path, e.g. "system/global" or "firewall/vip/web".
    /// </summary>
    public Dictionary<string, JsonObject> Objects { get; } = [];

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Certificates.Values.Select(c => KeyValuePair.Create(c.Name, c.Pem)).Concat(CaCertificates);

    public FortiGate(string apiToken)
    {
        _apiToken = apiToken;
        using var key = RSA.Create(2048);
        using var factory = new CertificateRequest("CN=FGVM00TEST", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(10));
        Certificates["Fortinet_Factory"] = new("Fortinet_Factory", "factory", factory.ExportCertificatePem(), "global");
        Objects["system/global"] = new() { ["admin-server-cert"] = "Fortinet_Factory", ["cfg-save"] = "automatic" };
        Objects["vpn.ssl/settings"] = new() { ["servercert"] = "Fortinet_Factory" };
    }

    private static IResult Error(int status, int error, string? message = null) =>
        Results.Json(new JsonObject { ["status"] = "error", ["http_status"] = status, ["error"] = error, ["message"] = message }, statusCode: status);

    private static IResult Success(JsonNode? results) => Results.Json(new JsonObject { ["status"] = "success", ["serial"] = "FGVM00TEST", ["results"] = results });

    private static string Pem(JsonNode? base64) => Encoding.ASCII.GetString(Convert.FromBase64String((string)base64!));

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        if (context.Request.Headers.Authorization != "Bearer " + _apiToken)
        {
            return Results.Json(new { http_status = 401 }, statusCode: 401);
        }

        var method = context.Request.Method;
        var text = await ReadBody(context);
        var body = text.Length > 0 ? JsonNode.Parse(text)!.AsObject() : null;
        var query = context.Request.Query;

        switch (method, path)
        {
            case ("GET", "api/v2/monitor/system/available-certificates"):
                return Success(new JsonArray(Certificates.Values.Select(c => (JsonNode)new JsonObject
                {
                    ["name"] = c.Name,
                    ["source"] = c.Source,
                    ["q_type"] = 160,
                    ["range"] = c.Range,
                    ["fingerprint"] = string.Join(":", X509Certificate2.CreateFromPem(c.Pem).GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")))
                }).ToArray()));

            case ("GET", "api/v2/monitor/system/status"):
                return Success(new JsonObject { ["ha_mode"] = "standalone", ["hostname"] = "FGVM00TEST" });

            case ("GET", "api/v2/monitor/system/object/usage"):
                return Success(new JsonObject { ["currently_using"] = new JsonArray(Usage(query["mkey"]!).ToArray()) });

            case ("POST", "api/v2/monitor/vpn-certificate/ca/import"):
                var ca = Pem(body!["file_content"]);
                if (CaCertificates.Values.Any(c => Thumbprint(c) == Thumbprint(ca)))
                {
                    return Error(500, -328, "Certificate already exists.");
                }

                CaCertificates["CA_Cert_" + (CaCertificates.Count + 1)] = ca;
                return Success(new JsonObject());

            // The import's type field and any PKCS#12 password are ignored, and the body is always
            // read as a PEM chain plus a PEM key, while FortiOS also takes PKCS#12 files through
            // this call.
            case ("POST", "api/v2/monitor/vpn-certificate/local/import"):
                var name = (string)body!["certname"]!;
                var chain = Pem(body["file_content"]);

                try
                {
                    using var checkKey = X509Certificate2.CreateFromPem(chain, Pem(body["key_file_content"]));
                }
                catch (CryptographicException ex)
                {
                    return Error(500, -1, "Invalid certificate or key: " + ex.Message);
                }

                if (Certificates.ContainsKey(name))
                {
                    return Error(500, -5, "A certificate with this name already exists.");
                }

                Certificates[name] = new(name, "user", chain, (string?)body["scope"] == "global" ? "global" : "vdom");
                return Success(new JsonObject { ["mkey"] = name });
        }

        if (path.StartsWith("api/v2/cmdb/vpn.certificate/local/") || path.StartsWith("api/v2/cmdb/certificate/local/"))
        {
            var name = Uri.UnescapeDataString(path[(path.LastIndexOf('/') + 1)..]);

            if (method != "DELETE" || !Certificates.TryGetValue(name, out var certificate))
            {
                return Error(404, -3);
            }

            if (certificate.Source == "factory" || Usage(name).Any())
            {
                return Error(500, -23, "Entry is used.");
            }

            Certificates.Remove(name);
            return Success(null);
        }

        if (path.StartsWith("api/v2/cmdb/") && Objects.TryGetValue(Uri.UnescapeDataString(path["api/v2/cmdb/".Length..]), out var obj))
        {
            if (method == "GET")
            {
                return Success(new JsonArray(obj.DeepClone()));
            }

            // Only GET and PUT on objects already in Objects are answered; FortiOS also lets POST
            // create new entries such as firewall VIPs.
            if (method == "PUT")
            {
                // PUT checks only the three certificate attributes against known local
                // certificates and stores any other attribute as sent, while FortiOS validates
                // every attribute it is given.
                foreach (var (attribute, value) in body!)
                {
                    if (CertificateAttributes.Contains(attribute) && Names(value).Any(n => !Certificates.ContainsKey(n)))
                    {
                        return Error(500, -3, "Entry not found: " + attribute);
                    }

                    obj[attribute] = value?.DeepClone();
                }

                return Success(null);
            }
        }

        return Error(404, -3);
    }

    private static IEnumerable<string> Names(JsonNode? value) => value is JsonArray array
        ? array.Select(i => (string)i!["name"]!)
        : value == null ? [] : [(string)value!];

    private IEnumerable<JsonNode> Usage(string certificate) =>
        from entry in Objects
        from attribute in CertificateAttributes
        where Names(entry.Value[attribute]).Contains(certificate)
        let parts = entry.Key.Split('/')
        select (JsonNode)new JsonObject { ["path"] = parts[0], ["name"] = parts[1], ["mkey"] = parts.ElementAtOrDefault(2), ["attribute"] = attribute };
}
