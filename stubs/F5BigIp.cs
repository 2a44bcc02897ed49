/*
 * Stand-in for an F5 BIG-IP's iControl REST API, not part of the product. It signs users in with
 * tokens, takes file uploads, and keeps the Common partition's ssl-cert and ssl-key objects in
 * memory. Object changes sent with a transaction id are queued and applied together when the
 * transaction is committed, after checking each uploaded file holds a readable certificate or key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Stubs;

public class F5BigIp(string username, string password) : StubServer
{
    private const string UploadFolder = "/var/config/rest/downloads/";
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<string, List<(string Method, string Type, string Name, string Source)>> _transactions = [];
    private int _nextTransaction = 1;

    public Dictionary<string, byte[]> Uploads { get; } = [];

    /// <summary>
    /// PEM text by "ssl-cert/name" or "ssl-key/name".
    /// </summary>
    public Dictionary<string, string> Objects { get; } = [];

    public int Saves { get; private set; }

    public List<string> SyncedGroups { get; } = [];

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Objects;

    private static IResult Error(int code, string message) => Results.Json(new { code, message }, statusCode: code);

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        var method = context.Request.Method;
        var text = await ReadBody(context);
        var body = method is "POST" or "PATCH" && text.StartsWith('{') ? JsonNode.Parse(text) : null;

        if (method == "POST" && path == "mgmt/shared/authn/login")
        {
            if ((string?)body?["username"] != username || (string?)body?["password"] != password)
            {
                return Error(401, "Authentication failed.");
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
            _tokens.Add(token);
            return Results.Json(new { username, token = new { token, timeout = 1200 } });
        }

        if (!_tokens.Contains(context.Request.Headers["X-F5-Auth-Token"].ToString()))
        {
            return Error(401, "X-F5-Auth-Token does not exist.");
        }

        var parts = path.Split('/');
        var transaction = context.Request.Headers["X-F5-REST-Coordination-Id"].ToString();

        switch (method, parts)
        {
            case ("DELETE", ["mgmt", "shared", "authz", "tokens", var token]):
                _tokens.Remove(token);
                return Results.Json(new { token });

            // Each POST is stored as the whole file and any Content-Range header is ignored, while
            // BIG-IP builds an upload from chunks placed by that header.
            case ("POST", ["mgmt", "shared", "file-transfer", "uploads", var file]):
                Uploads[UploadFolder + file] = System.Text.Encoding.ASCII.GetBytes(text);
                return Results.Json(new { remainingByteCount = 0, totalByteCount = text.Length, localFilePath = UploadFolder + file });

            case ("GET", ["mgmt", "tm", "sys", "file", var type, var objectName]):
                return Objects.TryGetValue(type + "/" + objectName.Replace("~Common~", ""), out _)
                    ? Results.Json(new { kind = $"tm:sys:file:{type}:{type}state", name = objectName.Replace("~Common~", ""), partition = "Common" })
                    : Error(404, $"01020036:3: The requested {type} ({objectName.Replace('~', '/')}) was not found.");

            case ("POST" or "PATCH", ["mgmt", "tm", "sys", "file", var type, ..]) when _transactions.TryGetValue(transaction, out var queued):
                queued.Add((method, type, method == "POST" ? (string)body!["name"]! : parts[^1].Replace("~Common~", ""), (string)body!["sourcePath"]!));
                return Results.Json(body);

            case ("POST", ["mgmt", "tm", "transaction"]):
                _transactions[_nextTransaction.ToString()] = [];
                return Results.Json(new { transId = _nextTransaction++, state = "STARTED" });

            // Any PATCH commits the transaction, whatever its body holds, while BIG-IP commits
            // only when the body sets state to VALIDATING.
            case ("PATCH", ["mgmt", "tm", "transaction", var id]) when _transactions.Remove(id, out var operations):
                var failure = operations.Select(Check).FirstOrDefault(f => f != null);

                if (failure == null)
                {
                    foreach (var operation in operations)
                    {
                        Objects[operation.Type + "/" + operation.Name] = System.Text.Encoding.ASCII.GetString(Uploads[operation.Source["file://".Length..]]);
                    }
                }

                return Results.Json(new { transId = long.Parse(id), state = failure == null ? "COMPLETED" : "FAILED", failureReason = failure });

            case ("DELETE", ["mgmt", "tm", "transaction", var id]):
                return _transactions.Remove(id) ? Results.Json(new { }) : Error(404, $"Transaction {id} not found.");

            case ("POST", ["mgmt", "tm", "util", "unix-rm"]):
                return Uploads.Remove((string)body!["utilCmdArgs"]!) ? Results.Json(new { kind = "tm:util:unix-rm:runstate", command = "run" }) : Error(400, "rm: cannot remove: No such file or directory");

            case ("POST", ["mgmt", "tm", "sys", "config"]) when (string?)body!["command"] == "save":
                Saves++;
                return Results.Json(new { kind = "tm:sys:config:savestate", command = "save" });

            case ("POST", ["mgmt", "tm", "cm"]) when ((string?)body!["utilCmdArgs"])?.StartsWith("config-sync to-group ") == true:
                SyncedGroups.Add(((string)body["utilCmdArgs"]!)["config-sync to-group ".Length..]);
                return Results.Json(new { kind = "tm:cm:runstate", command = "run" });
        }

        return Error(404, $"URI path /{path} not registered.");
    }

    /// <returns>Why the queued change can't be made, or null.</returns>
    private string? Check((string Method, string Type, string Name, string Source) operation)
    {
        var exists = Objects.ContainsKey(operation.Type + "/" + operation.Name);

        if (operation.Method == "POST" ? exists : !exists)
        {
            return $"01020066:3: The requested {operation.Type} (/Common/{operation.Name}) {(exists ? "already exists" : "was not found")}.";
        }

        if (!operation.Source.StartsWith("file://") || !Uploads.TryGetValue(operation.Source["file://".Length..], out var file))
        {
            return $"File not found: {operation.Source}";
        }

        try
        {
            var pem = System.Text.Encoding.ASCII.GetString(file);

            if (operation.Type == "ssl-key")
            {
                // Only RSA keys pass here: an EC key PEM holds no RSA key, so ImportFromPem throws
                // ArgumentException and the change fails, though BIG-IP accepts EC keys.
                using var key = RSA.Create();
                key.ImportFromPem(pem);
            }
            else
            {
                var certificates = new X509Certificate2Collection();
                certificates.ImportFromPem(pem);
                if (certificates.Count == 0)
                {
                    return $"{operation.Source} holds no certificate.";
                }
            }
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return $"{operation.Source} can't be read: {ex.Message}";
        }

        return null;
    }
}
