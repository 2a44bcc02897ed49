/*
 * Stand-in for a Palo Alto Networks firewall's PAN-OS XML API, not part of the product. keygen
 * gives an API key for a user's password, and every other request must carry one. Certificates
 * are imported into the candidate configuration, by Shared or virtual system; a partial commit of
 * an administrator's changes makes them part of the running configuration, which config show
 * reads, as a commit job that the jobs command reports.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Stubs;

public partial class PanOs(string username, string password) : StubServer
{
    public record Entry(string PublicKey, string PrivateKey);

    private readonly Dictionary<string, string> _apiKeys = [];
    private readonly Dictionary<string, Entry> _candidate = [];
    private readonly Dictionary<string, HashSet<string>> _changesByAdmin = [];
    private readonly List<string> _jobs = [];

    /// <summary>
    /// By "shared/name" or "vsys1/name".
    /// </summary>
    public Dictionary<string, Entry> Running { get; } = [];

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Running.Select(e => KeyValuePair.Create(e.Key, e.Value.PublicKey));

    [GeneratedRegex(@"^(?:/config/shared|/config/devices/entry\[@name='localhost\.localdomain'\]/vsys/entry\[@name='(vsys\d+)'\])/certificate/entry\[@name='([^']+)'\]$")]
    private static partial Regex CertificateXPath();

    private static IResult Reply(string status, string inner, string? code = null, int http = 200) =>
        Results.Text($"<response status=\"{status}\"{(code == null ? "" : $" code=\"{code}\"")}>{inner}</response>", "application/xml", null, http);

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        var request = context.Request;
        var fields = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());

        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            foreach (var field in form)
            {
                fields[field.Key] = field.Value.ToString();
            }

            foreach (var file in form.Files)
            {
                fields[file.Name] = await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
            }
        }

        var type = fields.GetValueOrDefault("type");

        if (type == "keygen")
        {
            if (fields.GetValueOrDefault("user") != username || fields.GetValueOrDefault("password") != password)
            {
                return Reply("error", "<result><msg>Invalid Credential</msg></result>", "403", 403);
            }

            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _apiKeys[key] = username;
            return Reply("success", $"<result><key>{key}</key></result>");
        }

        if (!_apiKeys.TryGetValue(fields.GetValueOrDefault("key") ?? "", out var admin))
        {
            return Reply("error", "<result><msg>Invalid Credential</msg></result>", "403", 403);
        }

        switch (type, fields.GetValueOrDefault("action") ?? fields.GetValueOrDefault("category"))
        {
            case ("config", "show"):
                // Only certificate entries under Shared or a vsys of localhost.localdomain match,
                // and they are read only from the running configuration; any other xpath gives No
                // such node, while PAN-OS shows any node of its configuration.
                var xpath = CertificateXPath().Match(fields.GetValueOrDefault("xpath") ?? "");
                if (!xpath.Success || !Running.TryGetValue(Location(xpath.Groups[1].Value) + "/" + xpath.Groups[2].Value, out var entry))
                {
                    return Reply("error", "<msg>No such node</msg>", "7");
                }

                // The private key shows as a Base64 SHA-256 digest of its PEM, so the same key
                // always shows the same text; PAN-OS shows the key encrypted instead.
                return Reply("success", $"<result total-count=\"1\" count=\"1\"><entry name=\"{SecurityElement.Escape(xpath.Groups[2].Value)}\"><public-key>{entry.PublicKey}</public-key><private-key>{SecurityElement.Escape(Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(entry.PrivateKey))))}</private-key></entry></result>", "19");

            case ("import", "keypair"):
                var name = fields.GetValueOrDefault("certificate-name") ?? "";
                var pem = fields.GetValueOrDefault("file") ?? "";

                try
                {
                    using var certificate = X509Certificate2.CreateFromPem(pem, pem);
                    using var rsa = certificate.GetRSAPrivateKey();
                    var entryKey = Location(fields.GetValueOrDefault("vsys")) + "/" + name;
                    _candidate[entryKey] = new Entry(certificate.ExportCertificatePem(), rsa?.ExportRSAPrivateKeyPem() ?? "");
                    (_changesByAdmin.TryGetValue(admin, out var changes) ? changes : _changesByAdmin[admin] = []).Add(entryKey);
                }
                catch (CryptographicException ex)
                {
                    return Reply("error", $"<msg><line>Import of {SecurityElement.Escape(name)} failed: {SecurityElement.Escape(ex.Message)}</line></msg>", "400", 400);
                }

                return Reply("success", $"<result>Successfully imported {SecurityElement.Escape(name)} into candidate configuration</result>");

            case ("commit", "partial"):
                var member = Regex.Match(fields.GetValueOrDefault("cmd") ?? "", "<admin><member>(.*?)</member></admin>").Groups[1].Value;
                if (!_changesByAdmin.Remove(System.Net.WebUtility.HtmlDecode(member), out var committed))
                {
                    return Reply("success", "<msg>There are no changes to commit.</msg>", "19");
                }

                foreach (var key in committed)
                {
                    Running[key] = _candidate[key];
                }

                _jobs.Add("Configuration committed successfully");
                return Reply("success", $"<result><msg><line>Commit job enqueued with jobid {_jobs.Count}</line></msg><job>{_jobs.Count}</job></result>", "19");

            case ("op", _):
                // Only a show jobs command with one id is understood, and each job reads as
                // finished and OK at once; PAN-OS runs many other op commands, and its commit jobs
                // take time and can fail.
                var id = Regex.Match(fields.GetValueOrDefault("cmd") ?? "", @"^<show><jobs><id>(\d+)</id></jobs></show>$").Groups[1].Value;
                return int.TryParse(id, out var job) && job >= 1 && job <= _jobs.Count
                    ? Reply("success", $"<result><job><id>{job}</id><type>Commit</type><status>FIN</status><result>OK</result><progress>100</progress><details><line>{_jobs[job - 1]}</line></details></job></result>")
                    : Reply("error", $"<msg><line>job {SecurityElement.Escape(id)} not found</line></msg>");
        }

        return Reply("error", "<msg>Invalid request</msg>", "400", 400);
    }

    private static string Location(string? vsys) => string.IsNullOrEmpty(vsys) ? "shared" : vsys;
}
