/*
 * Stand-in for Google's OAuth token endpoint and one Google Cloud REST resource, not part of the
 * product. It is started with a service account's JSON key file: the token endpoint (the key's
 * token_uri, path /token) takes a JWT bearer assertion only when its RS256 signature verifies with
 * that key's public key and its iss, scope, aud and exp claims hold, and then issues an access
 * token. v1/projects/{project}/secrets lists (GET) and creates (POST ?secretId=) secrets in memory,
 * only for requests bearing an issued token and only in the key's own project. Errors take
 * Google's forms: {"error", "error_description"} from the token endpoint and
 * {"error": {"code", "message", "status"}} from the API.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public class GoogleCloudApi : StubServer
{
    private readonly RSA _publicKey = RSA.Create();
    private readonly JsonNode _key;
    private readonly HashSet<string> _tokens = [];

    /// <summary>
    /// Secret resources by name, e.g. projects/p/secrets/www.
    /// </summary>
    public Dictionary<string, JsonNode> Secrets { get; } = [];

    protected override IEnumerable<KeyValuePair<string, string>> Installed => [];

    public GoogleCloudApi(string keyJson)
    {
        _key = JsonNode.Parse(keyJson)!;
        _publicKey.ImportFromPem((string)_key["private_key"]!);
        _publicKey.ImportParameters(_publicKey.ExportParameters(false));
    }

    private static IResult TokenError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IResult ApiError(int code, string status, string message) =>
        Results.Json(new { error = new { code, message, status } }, statusCode: code);

    private static byte[] FromBase64Url(string text) =>
        Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        var method = context.Request.Method;

        if (method == "POST" && path == "token")
        {
            var form = await context.Request.ReadFormAsync();
            var parts = form["assertion"].ToString().Split('.');

            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || parts.Length != 3)
            {
                return TokenError("invalid_request", "Expected a JWT bearer assertion.");
            }

            if ((string?)JsonNode.Parse(FromBase64Url(parts[0]))?["alg"] != "RS256"
             || !_publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return TokenError("invalid_grant", "Invalid JWT Signature.");
            }

            var claims = JsonNode.Parse(FromBase64Url(parts[1]))!;
            if ((string?)claims["iss"] != (string?)_key["client_email"] || (string?)claims["aud"] != (string?)_key["token_uri"])
            {
                return TokenError("invalid_grant", "Invalid issuer or audience.");
            }

            if ((string?)claims["scope"] != "https://www.googleapis.com/auth/cloud-platform")
            {
                return TokenError("invalid_scope", "Invalid OAuth scope or ID token audience provided.");
            }

            var expires = (long?)claims["exp"] ?? 0;
            if (expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || expires - ((long?)claims["iat"] ?? 0) > 3600)
            {
                return TokenError("invalid_grant", "Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe.");
            }

            var token = "ya29." + Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens.Add(token);
            return Results.Json(new { access_token = token, expires_in = expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), token_type = "Bearer" });
        }

        if (path.Split('/') is not ["v1", "projects", var project, "secrets"])
        {
            return ApiError(404, "NOT_FOUND", $"The requested URL /{path} was not found on this server.");
        }

        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ") || !_tokens.Contains(header[7..]))
        {
            return ApiError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.");
        }

        var parent = $"projects/{project}";
        if (project != (string?)_key["project_id"])
        {
            return ApiError(403, "PERMISSION_DENIED", $"Permission denied on resource '{parent}' (or it may not exist).");
        }

        if (method == "GET")
        {
            return Results.Json(new JsonObject { ["secrets"] = new JsonArray(Secrets.Values.Select(s => s.DeepClone()).ToArray()), ["totalSize"] = Secrets.Count });
        }

        if (method != "POST")
        {
            return ApiError(405, "INVALID_ARGUMENT", $"Method {method} is not allowed on {parent}/secrets.");
        }

        var secretId = context.Request.Query["secretId"].ToString();
        if (secretId.Length == 0)
        {
            return ApiError(400, "INVALID_ARGUMENT", "Secret ID is required.");
        }

        var name = $"{parent}/secrets/{secretId}";
        if (Secrets.ContainsKey(name))
        {
            return ApiError(409, "ALREADY_EXISTS", $"Secret [{name}] already exists.");
        }

        var secret = JsonNode.Parse(await ReadBody(context) is { Length: > 0 } text ? text : "{}")!;
        secret["name"] = name;
        secret["createTime"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        Secrets[name] = secret;
        return Results.Json(secret);
    }
}
