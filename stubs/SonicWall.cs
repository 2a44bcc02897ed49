/*
 * Stand-in for a SonicWall firewall's SonicOS API, not part of the product. It asks for HTTP Basic
 * authentication, signs an administrator in and out, and keeps in memory the certificates and the
 * certificates the HTTPS management and SSL VPN settings use. Changes need config mode and go to
 * pending configuration, which reads show, until committed to the running configuration.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public class SonicWall(string username, string password) : StubServer
{
    public class Config
    {
        /// <summary>
        /// Certificate PEM by name.
        /// </summary>
        public Dictionary<string, string> Certificates { get; init; } = [];
        public string? Management { get; set; }
        public string? SslVpn { get; set; }

        public Config Copy() => new() { Certificates = new(Certificates), Management = Management, SslVpn = SslVpn };

        public bool SameAs(Config other) => Management == other.Management && SslVpn == other.SslVpn && Certificates.Keys.Order().SequenceEqual(other.Certificates.Keys.Order());
    }

    private bool _session;
    private bool _configMode;

    public Config Running { get; private set; } = new();

    public Config Pending { get; private set; } = new();

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Running.Certificates;

    /// <summary>
    /// Another administrator is managing the firewall, until a sign-in overrides them.
    /// </summary>
    public bool OtherAdministrator { get; set; }

    /// <summary>
    /// Has the HTTPS management and SSL VPN settings use a certificate, as committed.
    /// </summary>
    public void Use(string certificate)
    {
        Running.Management = Running.SslVpn = certificate;
        Pending = Running.Copy();
    }

    private static IResult Reply(bool success, string message, JsonObject? data = null, int status = 200)
    {
        var body = data ?? new JsonObject();
        body["status"] = new JsonObject { ["success"] = success, ["info"] = new JsonArray(new JsonObject { ["level"] = success ? "info" : "error", ["code"] = success ? "E_OK" : "E_ERROR", ["message"] = message }) };
        return Results.Json(body, statusCode: status);
    }

    private static JsonObject Named(string? name) => new() { ["certificate"] = new JsonObject { ["name"] = name } };

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) != username + ":" + password)
        {
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"SonicOS API\"";
            return Reply(false, "Unauthorized", status: 401);
        }

        var method = context.Request.Method;
        var route = path["api/sonicos/".Length..];

        if (route == "auth")
        {
            if (method == "DELETE")
            {
                _session = _configMode = false;
                return Reply(true, "Success.");
            }

            var body = JsonNode.Parse(await ReadBody(context));
            OtherAdministrator &= body?["override"]?.GetValue<bool>() != true;
            _session = true;
            return Reply(true, "Success.");
        }

        if (!_session)
        {
            return Reply(false, "Not authenticated", status: 401);
        }

        switch (method, route)
        {
            case ("POST", "config-mode"):
                _configMode = !OtherAdministrator;
                return _configMode ? Reply(true, "Success.") : Reply(false, "Another administrator is managing the firewall.", status: 409);

            case ("POST", "start-management"):
                return Reply(true, "Success.");

            case ("GET", "reporting/certificates"):
                return Reply(true, "Success.", new JsonObject { ["certificates"] = new JsonArray(Pending.Certificates.Keys.Select(n => (JsonNode)new JsonObject { ["certificate"] = n, ["type"] = "local" }).ToArray()) });

            case ("GET", "administration/global"):
                return Reply(true, "Success.", new JsonObject { ["administration"] = new JsonObject { ["web_management"] = Named(Pending.Management) } });

            case ("GET", "ssl-vpn/server/base"):
                return Reply(true, "Success.", new JsonObject { ["ssl_vpn"] = new JsonObject { ["server"] = Named(Pending.SslVpn) } });

            case ("GET", "config/pending"):
                var pending = new JsonObject();
                // Only the names of pending certificates are given, and only when certificates or
                // the two settings differ from running; SonicOS returns the pending changes
                // themselves.
                if (!Pending.SameAs(Running))
                {
                    pending["certificates"] = new JsonArray(Pending.Certificates.Keys.Select(n => (JsonNode)n).ToArray());
                }

                return Reply(true, "Success.", pending);
        }

        if (!_configMode)
        {
            return Reply(false, "Not in config mode.", status: 403);
        }

        if (method == "POST" && route == "config/pending")
        {
            Running = Pending.Copy();
            return Reply(true, "Success.");
        }

        if (method == "PUT" && route is "administration/global" or "ssl-vpn/server/base")
        {
            var body = JsonNode.Parse(await ReadBody(context))!;
            // Only the certificate name in the body is read and kept, so any other setting the
            // request carries is dropped, where SonicOS applies each setting it is given.
            var name = (string?)(body["administration"]?["web_management"] ?? body["ssl_vpn"]?["server"])?["certificate"]?["name"];

            if (name == null || !Pending.Certificates.ContainsKey(name))
            {
                return Reply(false, $"Certificate '{name}' not found.", status: 400);
            }

            if (route == "administration/global")
            {
                Pending.Management = name;
            }
            else
            {
                Pending.SslVpn = name;
            }

            return Reply(true, "Success.");
        }

        if (method == "PUT" && route.StartsWith("import/certificates/cert-key-pair/name/") && !route.Contains("/password/"))
        {
            var name = Uri.UnescapeDataString(route["import/certificates/cert-key-pair/name/".Length..]);
            var form = await context.Request.ReadFormAsync();
            using var stream = new MemoryStream();
            await form.Files["certificate.exp"]!.CopyToAsync(stream);

            try
            {
                var collection = X509CertificateLoader.LoadPkcs12Collection(stream.ToArray(), form["certPasswd"]);
                // Only the first certificate that has a private key is kept, and only as
                // certificate PEM, so its key and any other certificate in the file are dropped;
                // SonicOS keeps the imported key for the HTTPS management and SSL VPN services to
                // use.
                var leaf = collection.FirstOrDefault(c => c.HasPrivateKey);

                if (leaf == null || !Pending.Certificates.TryAdd(name, leaf.ExportCertificatePem()))
                {
                    return Reply(false, leaf == null ? "The file holds no private key." : $"Certificate '{name}' already exists.", status: 400);
                }
            }
            catch (CryptographicException)
            {
                return Reply(false, "Wrong password or file.", status: 400);
            }

            return Reply(true, "Success.");
        }

        if (method == "DELETE" && route.StartsWith("certificates/name/"))
        {
            var name = Uri.UnescapeDataString(route["certificates/name/".Length..]);

            if (name == Pending.Management || name == Pending.SslVpn)
            {
                return Reply(false, $"Certificate '{name}' is in use.", status: 400);
            }

            return Pending.Certificates.Remove(name) ? Reply(true, "Success.") : Reply(false, $"Certificate '{name}' not found.", status: 404);
        }

        return Reply(false, "Not found.", status: 404);
    }
}
