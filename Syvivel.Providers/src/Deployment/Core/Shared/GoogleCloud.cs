/*
 * Turns a service account key credential into authenticated calls to Google Cloud REST APIs.
 * GetKey parses and checks the JSON key file and test-imports its RSA key. Api.SignIn then builds
 * an RS256 JWT with CreateAssertion, exchanges it at the key's token URI, and stores the access
 * token as the bearer header on the HttpClient that Api owns. Send relies on that header, so
 * SignIn has to succeed before Send is called. Send turns Google's error bodies into readable
 * messages in ApiResponse. ValidateProjectId and LabelValue check or reshape user strings before
 * they reach a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;
using Newtonsoft.Json.Linq;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// Authentication and requests against the Google Cloud REST APIs.
    ///
    /// Google Cloud has no single endpoint, so an access token from a signed service account
    /// key is used directly against whichever service's endpoint is being called.
    /// </summary>
    public static class GoogleCloud
    {
        /// <summary>
        /// Sent as the scope claim of every assertion, so every access token is requested for this
        /// single scope.
        /// </summary>
        private const string Scope = "https://www.googleapis.com/auth/cloud-platform";

        /// <summary>
        /// Used when the key file has no token_uri, or has one that isn't an absolute URI.
        /// </summary>
        private const string DefaultTokenUri = "https://oauth2.googleapis.com/token";

        /// <summary>
        /// A service account credential, as held in a key file.
        /// </summary>
        /// <param name="ClientEmail">Like deploy-certs@my-project.iam.gserviceaccount.com.</param>
        /// <param name="PrivateKeyPem">PEM encoded private key.</param>
        /// <param name="PrivateKeyId">Optional.</param>
        /// <param name="TokenUri">Where access tokens are requested from.</param>
        /// <param name="ProjectId">
        /// The project the service account lives in. Not the project a certificate is deployed
        /// to, as a service account can manage resources in any project it's been granted
        /// access to.
        /// </param>
        public sealed record ServiceAccountKey(string ClientEmail, string PrivateKeyPem, string PrivateKeyId, Uri TokenUri, string ProjectId);

        /// <param name="Error">A description of the problem if the request didn't succeed.</param>
        public sealed record ApiResponse(HttpStatusCode Status, JsonNode Body, string Error)
        {
            /// <summary>
            /// Covers the same 200–299 range as HttpResponseMessage.IsSuccessStatusCode, so this is
            /// true exactly when Send has left Error null.
            /// </summary>
            public bool IsSuccess => (int)Status >= 200 && (int)Status < 300;
        }

        /// <summary>
        /// Validates the service account key in the execution parameters' credentials.
        /// </summary>
        /// <returns>The key, or a description of problem with it.</returns>
        public static (ServiceAccountKey Key, string Error) GetKey(DeploymentTaskExecutionParams execParams)
        {
            // A null Credentials dictionary gives null here, so the whitespace check below rejects
            // it along with a missing or blank entry.
            var serviceAccountKey = execParams.Credentials?.GetValueOrDefault("service_account_key");
            if (string.IsNullOrWhiteSpace(serviceAccountKey))
            {
                return (null, "A Google Cloud Service Account Key credential is required.");
            }

            JsonNode json;

            try
            {
                // Malformed text throws JsonException. The text "null" parses to a null node,
                // which the JsonObject test below rejects along with an array or bare value.
                json = JsonNode.Parse(serviceAccountKey);
            }
            catch (JsonException)
            {
                return (null, "The Google Cloud Service Account Key credential must be the contents of a service account's JSON key file.");
            }

            // A key of any other type, or one without a client email or private key, gets the same
            // message as text that isn't JSON.
            if (json is not JsonObject || (string)json["type"] != "service_account"
             || string.IsNullOrEmpty((string)json["client_email"])
             || string.IsNullOrEmpty((string)json["private_key"]))
            {
                return (null, "The Google Cloud Service Account Key credential must be the contents of a service account's JSON key file.");
            }

            try
            {
                // The key is imported only to prove it can be read, then thrown away;
                // CreateAssertion imports it again for each signing. A non-RSA or damaged key
                // therefore fails here with a readable message instead of at sign-in.
                using var rsa = RSA.Create();
                rsa.ImportFromPem(((string)json["private_key"]).AsSpan());
            }
            catch (Exception exc) when (exc is ArgumentException or CryptographicException)
            {
                return (null, "The private key in the Google Cloud Service Account Key credential can't be read. Paste the whole JSON key file again.");
            }

            // private_key_id and project_id may be null. A token_uri that is missing or not
            // absolute falls back to DefaultTokenUri.
            return (new ServiceAccountKey(
                (string)json["client_email"],
                (string)json["private_key"],
                (string)json["private_key_id"],
                Uri.TryCreate((string)json["token_uri"] ?? DefaultTokenUri, UriKind.Absolute, out var tokenUri) ? tokenUri : new Uri(DefaultTokenUri),
                (string)json["project_id"]), null);
        }

        /// <summary>
        /// Google Cloud REST APIs keep resources in projects, in addition to any other location
        /// identifier the resources may have. Every request needs to identify the project.
        /// </summary>
        /// <param name="results">This will be appended with the problem if one is found.</param>
        public static void ValidateProjectId(string projectId, List<Models.Config.ActionResult> results)
        {
            // Null means neither the caller nor the key supplied a project. An empty string is not
            // null and fails the pattern check instead.
            if (projectId == null)
            {
                results.Add(new Models.Config.ActionResult("Project ID is required, as the service account key doesn't give one.", false));
            }
            else if (!ValidProjectId.IsMatch(projectId))
            {
                results.Add(new Models.Config.ActionResult($"Project ID '{projectId}' isn't a Google Cloud project ID, e.g. my-project-123456.", false));
            }
        }

        /// <summary>
        /// Creates the signed JWT which is exchanged for an access token.
        /// </summary>
        public static string CreateAssertion(ServiceAccountKey key, DateTimeOffset now)
        {
            var header = new JsonObject
            {
                ["alg"] = "RS256",
                ["typ"] = "JWT"
            };

            // kid is added only when the key file has a private_key_id; otherwise the header
            // carries just alg and typ.
            if (key.PrivateKeyId != null)
            {
                header["kid"] = key.PrivateKeyId;
            }

            // iat is the given time and exp is 60 minutes later. aud is the same token URI that
            // SignIn posts the assertion to.
            var claims = new JsonObject
            {
                ["iss"] = key.ClientEmail,
                ["scope"] = Scope,
                ["aud"] = key.TokenUri.ToString(),
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddMinutes(60).ToUnixTimeSeconds()
            };

            // Compact JWT form: base64url(header) "." base64url(claims). The signature covers
            // exactly this string, which is pure ASCII because base64url uses only ASCII
            // characters.
            var unsigned = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));

            using var rsa = RSA.Create();
            rsa.ImportFromPem(key.PrivateKeyPem.AsSpan());
            // RS256 means RSASSA-PKCS1-v1_5 with SHA-256, matching the alg in the header.
            var signature = rsa.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            return unsigned + "." + Base64Url(signature);
        }

        /// <summary>
        /// Unpadded base64url, e.g. a standard encoding "ab+/cQ==" becomes "ab-_cQ".
        /// </summary>
        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// A label value is limited to 63 characters of lower case letters, digits, underscores
        /// and hyphens. https://cloud.google.com/resource-manager/docs/creating-managing-labels
        /// </summary>
        public static string LabelValue(string value)
        {
            // After lower-casing, each character outside a-z, 0-9, '_' and '-' becomes one hyphen,
            // e.g. "Cert.Example.COM" becomes "cert-example-com". value must not be null.
            var sanitized = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9_-]", "-");
            // Results of 63 characters or fewer are returned whole, and an empty string stays
            // empty; longer ones keep their first 63 characters.
            return sanitized.Length <= 63 ? sanitized : sanitized[..63];
        }

        /// <summary>
        /// Accepts 6 to 30 characters: a lowercase letter, then 4–28 lowercase letters, digits or
        /// hyphens, then a letter or digit. "my-project-123456" matches; "1project" fails on its
        /// first character and "project-" on its last.
        /// </summary>
        private static readonly Regex ValidProjectId = new(@"^[a-z][a-z0-9-]{4,28}[a-z0-9]$", RegexOptions.Compiled);

        /// <summary>
        /// Holds one HttpClient that carries the bearer token from SignIn. Use one instance per
        /// sign-in and dispose it when done.
        /// </summary>
        public sealed class Api : IDisposable
        {
            private readonly HttpClient _http;

            private readonly GoogleCloud.ServiceAccountKey _key;

            /// <summary>
            /// Used only to name the missing permissions in the message for a 403 response.
            /// </summary>
            private readonly IReadOnlyList<string> _permissions;

            private readonly ILog _log;

            private readonly string _logPrefix;

            public Api(GoogleCloud.ServiceAccountKey key, IReadOnlyList<string> permissions,
                ILog log = null, string logPrefix = null)
            {
                _key = key;
                _permissions = permissions;
                _log = log;
                _logPrefix = logPrefix;
                // Every request, including the token exchange, goes through DebugLog.HttpHandler
                // wrapped around a plain HttpClientHandler. The 60-second timeout applies to each
                // request.
                _http = new HttpClient(new DebugLog.HttpHandler(log, logPrefix, new HttpClientHandler()))
                {
                    Timeout = TimeSpan.FromSeconds(60)
                };

                // Set once, so every request, including the token exchange, asks for JSON.
                _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }

            /// <summary>
            /// Signs in as the service account and sets the bearer token used by subsequent
            /// requests to whichever Google Cloud REST API endpoint is called.
            /// </summary>
            /// <returns>A description of the problem if signing in failed, or null if it succeeded.</returns>
            public async Task<string> SignIn(CancellationToken cancellationToken)
            {
                // Logs only the email, key ID, key project and token URI, with "(none)" for an
                // absent ID or project.
                _log?.Debug("{Prefix}: signing in as service account {ClientEmail:l} (key ID {KeyId:l}, key project {ProjectId:l}) at {TokenUri:l}", _logPrefix, _key.ClientEmail, _key.PrivateKeyId ?? "(none)", _key.ProjectId ?? "(none)", _key.TokenUri);

                // OAuth 2.0 JWT bearer grant: the signed assertion is the only proof of identity
                // sent.
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                    ["assertion"] = GoogleCloud.CreateAssertion(_key, DateTimeOffset.UtcNow)
                });

                using var response = await _http.PostAsync(_key.TokenUri, content, cancellationToken);
                // Parse gives null for an empty or non-JSON body, which is why every read below
                // uses json?.
                var json = Parse(await response.Content.ReadAsStringAsync(cancellationToken));

                // Requires both a success status and a string access_token; a 2xx without a token
                // takes the error path. Signing in again replaces any earlier Authorization
                // header.
                if (response.IsSuccessStatusCode && (string)json?["access_token"] is string token)
                {
                    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    _log?.Debug("{Prefix}: signed in, access token expires in {ExpiresIn}s", _logPrefix, (int?)json?["expires_in"]);

                    return null;
                }

                // {"error": "invalid_grant", "error_description": "Account not found"}
                var error = (string)json?["error_description"] ?? (string)json?["error"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";

                // The trailing period is trimmed so that "Account not found." doesn't become
                // "...found.)".
                return "Google Cloud didn't accept the service account key (" + error.TrimEnd('.') + "). Check the key and its service account haven't been deleted or disabled.";
            }

            /// <summary>
            /// Makes a JSON request, unwrapping Google Cloud's standard error responses.
            /// https://cloud.google.com/apis/design/errors#http_mapping
            /// </summary>
            public async Task<GoogleCloud.ApiResponse> Send(HttpMethod method, string url, JsonNode body,
                                                CancellationToken cancellationToken)
            {
                using var request = new HttpRequestMessage(method, url);
                // A null body sends no content at all, which fits GET and DELETE.
                if (body != null)
                {
                    request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                }

                // Sends whatever Authorization header SignIn set; without a successful SignIn the
                // request carries none.
                using var response = await _http.SendAsync(request, cancellationToken);
                var json = Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                if (response.IsSuccessStatusCode)
                {
                    return new GoogleCloud.ApiResponse(response.StatusCode, json, null);
                }

                // Google's error.message is used when present, otherwise the status line. Its
                // trailing period is trimmed so each case below can add exactly one.
                var detail = ((string)json?["error"]?["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}").TrimEnd('.');
                // 401 blames the token. A 403 whose wording says an API is disabled or unused is
                // passed through as it stands. Any other 403 lists the configured permissions,
                // e.g. ["a", "b", "c"] becomes "a, b and c". All other statuses use the detail as
                // it is.
                var error = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => $"Google Cloud didn't accept the access token ({detail}).",

                    // a disabled API is reported as a 403, with a message like 'Secret Manager API
                    // has not been used in project 123 before or it is disabled'
                    HttpStatusCode.Forbidden when detail.Contains("has not been used in project") || detail.Contains("is disabled") =>
                        detail + ".",

                    HttpStatusCode.Forbidden => $"access denied ({detail}). The service account needs the {JoinList(_permissions)} permissions.",

                    _ => detail + "."
                };

                // The parsed body is returned even on failure so callers can inspect it.
                return new GoogleCloud.ApiResponse(response.StatusCode, json, error);
            }

            private static JsonNode Parse(string text)
            {
                try
                {
                    // Never throws for bad JSON: blank or unparsable text gives null.
                    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    return null;
                }
            }

            /// <summary>
            /// [] gives "", ["x"] gives "x", ["x", "y", "z"] gives "x, y and z".
            /// </summary>
            private static string JoinList(IReadOnlyList<string> items) => items.Count > 1 ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items.Last() : string.Concat(items);

            /// <summary>
            /// Disposing the HttpClient also disposes the handler chain passed to it in the
            /// constructor.
            /// </summary>
            public void Dispose() => _http.Dispose();
        }
    }
}
