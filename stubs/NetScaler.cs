/*
 * Stand-in for a NetScaler ADC's NITRO configuration API, not part of the product. It checks the
 * X-NITRO-USER and X-NITRO-PASS headers, and keeps in memory the files under /nsconfig/ssl and the
 * certificate-key pairs made from them, with their links to issuer pairs, which must name the
 * certificate's actual issuer.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public class NetScaler(string username, string password) : StubServer
{
    private const string SslFolder = "/nsconfig/ssl";

    public record CertKey(string Cert, string? Key, string? LinkCertKeyName);

    public Dictionary<string, string> Files { get; } = [];

    public Dictionary<string, CertKey> CertKeys { get; } = [];

    public int Saves { get; private set; }

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Files;

    private static IResult Reply(int status, int errorcode = 0, string message = "Done", JsonObject? extra = null)
    {
        var body = extra ?? new JsonObject();
        body["errorcode"] = errorcode;
        body["message"] = message;
        body["severity"] = errorcode == 0 ? "NONE" : "ERROR";
        return Results.Json(body, statusCode: status);
    }

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        if (context.Request.Headers["X-NITRO-USER"] != username || context.Request.Headers["X-NITRO-PASS"] != password)
        {
            return Reply(401, 354, "Invalid username or password");
        }

        var method = context.Request.Method;
        var action = context.Request.Query["action"].ToString();
        var resource = path.Split('/').ElementAtOrDefault(3);
        var text = await ReadBody(context);
        var properties = text.Length > 0 ? JsonNode.Parse(text)![resource!]!.AsObject() : null;

        switch (method, resource, action)
        {
            case ("GET", "sslcertkey", _):
                return Reply(200, extra: new JsonObject
                {
                    ["sslcertkey"] = new JsonArray(CertKeys.Select(p => (JsonNode)new JsonObject
                    {
                        ["certkey"] = p.Key,
                        ["cert"] = SslFolder + "/" + p.Value.Cert,
                        ["key"] = p.Value.Key == null ? null : SslFolder + "/" + p.Value.Key,
                        ["linkcertkeyname"] = p.Value.LinkCertKeyName
                    }).ToArray())
                });

            case ("POST", "systemfile", ""):
                var fileName = (string)properties!["filename"]!;

                if ((string?)properties["filelocation"] != SslFolder)
                {
                    return Reply(400, 3428, "Invalid file location");
                }

                if (!Files.TryAdd(fileName, Encoding.ASCII.GetString(Convert.FromBase64String((string)properties["filecontent"]!))))
                {
                    return Reply(409, 1642, "File already exists");
                }

                return Reply(201);

            case ("DELETE", "systemfile", _):
                // The file is found by name alone and any filelocation argument in the query is
                // ignored, while NITRO takes the file's folder from that argument.
                return Files.Remove(Uri.UnescapeDataString(path.Split('/')[4])) ? Reply(200) : Reply(404, 258, "No such resource");

            case ("POST", "nsconfig", "save"):
                Saves++;
                return Reply(200);

            case ("POST", "sslcertkey", _):
                var name = (string)properties!["certkey"]!;
                CertKeys.TryGetValue(name, out var existing);

                if (action is "link" or "unlink")
                {
                    var link = (string?)properties["linkcertkeyname"];

                    if (existing == null || (link != null && (!CertKeys.TryGetValue(link, out var issuer) || Certificate(issuer.Cert).Subject != Certificate(existing.Cert).Issuer)))
                    {
                        return Reply(400, 1540, "Certificate Verification failed");
                    }

                    // Unlink is handled just as link, so the link becomes whatever linkcertkeyname
                    // the body holds, or null when it has none, while NetScaler's unlink always
                    // clears the link.
                    CertKeys[name] = existing with { LinkCertKeyName = link };
                    return Reply(200);
                }

                if ((action == "update") != (existing != null))
                {
                    return existing == null ? Reply(404, 258, "No such resource") : Reply(409, 273, "Resource already exists");
                }

                var cert = (string)properties["cert"]!;
                var key = (string?)properties["key"];

                try
                {
                    using var certificate = key == null ? Certificate(cert) : X509Certificate2.CreateFromPem(Files[cert], Files[key]);

                    if (existing != null && properties["nodomaincheck"]?.GetValue<bool>() != true && certificate.Subject != Certificate(existing.Cert).Subject)
                    {
                        return Reply(400, 1553, "Certificate domain name mismatch");
                    }
                }
                catch (Exception ex) when (ex is KeyNotFoundException or CryptographicException)
                {
                    return Reply(400, 1540, "Invalid certificate or key file: " + ex.Message);
                }

                CertKeys[name] = new CertKey(cert, key, existing?.LinkCertKeyName);
                return Reply(action == "update" ? 200 : 201);
        }

        return Reply(404, 258, "No such resource");
    }

    private X509Certificate2 Certificate(string file) => X509Certificate2.CreateFromPem(Files[file]);
}
