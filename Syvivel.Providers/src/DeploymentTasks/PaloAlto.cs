/*
 * Deploys a certificate, its private key and chain to a firewall over the firewall's XML API, with
 * a preview mode that only signs in and reads. Execute runs Validate first and only calls Deploy
 * with apply set when every check passed. In preview, Validate itself calls Deploy without apply
 * and appends that outcome to its own results. Deploy drives a PanOsClient in a fixed order: sign
 * in, read the running certificate, compare thumbprints, import the key pair, then run a partial
 * commit for the signed-in administrator and poll the commit job until it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploy is reached only from Execute and Validate, and each of them runs the setting and
    /// credential checks first, so Deploy can rely on those settings being present.
    /// </summary>
    public class PaloAlto : IDeploymentTaskProvider
    {
        /// <summary>
        /// Starts both log lines and the messages shown to the user, so the user can tell which
        /// task produced them.
        /// </summary>
        private const string LogPrefix = "Palo Alto";

        /// <summary>
        /// Each parameter Key here must match the key that GetSettings looks up, or the value is
        /// read as missing.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.PaloAlto",
            Title = "Deploy to Palo Alto Networks Firewall",
            ProviderCategoryId = "firewalls",
            Icon = "palo-alto",
            IsExperimental = false,

            UsageType = DeploymentProviderUsage.CertificateManager,
            SupportedContexts = DeploymentContextType.Standard,
            ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
            RequiresManagementHub = true,

            Description = "Import the certificate to a Palo Alto Networks firewall (PAN-OS) using the XML API, replacing the named certificate, then commit the change. Settings which use the certificate, such as SSL/TLS service profiles, pick up each renewal.",
            ProviderParameters = new List<ProviderParameter>
            {
                new ProviderParameter
                {
                    // GetSettings reads this key and trims the value; the definition marks it as
                    // required.
                    Key = "panos_address",
                    Name = "Firewall Address",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Management address, e.g. https://192.168.1.1 or https://fw.example.com"
                },
                new ProviderParameter
                {
                    Key = "cert_name",
                    Name = "Certificate Name",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Name of the certificate on the firewall, e.g. www.example.com. It is added if it doesn't exist, otherwise replaced."
                },
                new ProviderParameter
                {
                    Key = "vsys",
                    Name = "Virtual System",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Leave blank to import to Shared. On a firewall with multiple virtual systems, the virtual system to import into instead, e.g. vsys1."
                },
                new ProviderParameter
                {
                    Key = "allow_invalid_tls",
                    Name = "Allow Untrusted Firewall Certificate",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "false",
                    Description = "Connect even if the firewall management certificate is not trusted (e.g. the default self-signed certificate)."
                }
            }
        };

        /// <summary>
        /// A definition passed in by the caller always takes priority over the static one.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// A certificate in the running configuration.
        /// </summary>
        private sealed record RunningCertificate(string Thumbprint, bool HasPrivateKey);

        /// <summary>
        /// An XML API request was rejected by the firewall.
        /// </summary>
        private sealed class PanOsApiException : Exception
        {
            public PanOsApiException(string message) : base(message) { }
        }

        /// <summary>
        /// The outcome of an XML API request. The message is already cleaned up for display.
        /// </summary>
        private sealed record PanOsResult(bool IsSuccess, string Code, string Message, XElement Body);

        /// <summary>
        /// Connection to a Palo Alto Networks firewall via the PAN-OS XML API.
        /// </summary>
        private sealed class PanOsClient : IDisposable
        {
            /// <summary>
            /// The base address always ends in "/api/", so Send posts to it directly and
            /// ImportKeyPair adds only a query string.
            /// </summary>
            private readonly HttpClient _http;
            private readonly ILog _log;

            /// <summary>
            /// Stays null until SignIn succeeds. Send adds the key only when it is set, so the
            /// keygen request itself goes out without one.
            /// </summary>
            private string _apiKey;

            public PanOsClient(Uri address, bool allowInvalidTls, ILog log)
            {
                _log = log;
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/api/"), allowInvalidTls, null, log, LogPrefix);
            }

            /// <summary>
            /// Has to run before any other call, because ImportKeyPair encodes _apiKey directly and
            /// every later Send depends on it.
            /// </summary>
            public async Task SignIn(string username, string password, System.Threading.CancellationToken cancellationToken)
            {
                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "keygen",
                    ["user"] = username,
                    ["password"] = password
                }, cancellationToken);

                // A failed keygen leaves the key null, which leads to the exception below with the
                // firewall's cleaned-up message.
                _apiKey = result.IsSuccess
                    ? result.Body.Descendants("key").FirstOrDefault()?.Value?.Trim()
                    : null;

                if (string.IsNullOrEmpty(_apiKey))
                {
                    // Post has already thrown its own access-denied exception for 401, 403 or API
                    // code 403, so this only covers other errors, or a success that returned no
                    // key.
                    throw new PanOsApiException("could not sign in: " + (result.Message ?? "no API key was returned"));
                }

                _log?.Debug("{Prefix}: signed in, API key received", LogPrefix);
            }

            /// <summary>
            /// The certificate in the running configuration, or null if there is no certificate with this name.
            /// </summary>
            public async Task<RunningCertificate> GetRunningCertificate(string name, string vsys, System.Threading.CancellationToken cancellationToken)
            {
                // A null vsys means Shared. The name and vsys are placed straight into the XPath,
                // and Execute only reaches here after ValidName and ValidVsys accepted them.
                var scope = vsys == null
                    ? "/config/shared"
                    : $"/config/devices/entry[@name='localhost.localdomain']/vsys/entry[@name='{vsys}']";

                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "config",
                    ["action"] = "show",
                    ["xpath"] = $"{scope}/certificate/entry[@name='{name}']"
                }, cancellationToken);

                if (!result.IsSuccess)
                {
                    // Code 7 is 'Object not found', which just means there is no certificate with this name yet.
                    if (result.Code == "7")
                    {
                        return null;
                    }

                    throw new PanOsApiException($"could not read certificate '{name}': " + result.Message);
                }

                // The show response can wrap the entry in other elements, so it searches all
                // descendants for an exact name match. Finding none counts as not found.
                var entry = result.Body.Descendants("entry").FirstOrDefault(e => (string)e.Attribute("name") == name);
                if (entry == null)
                {
                    return null;
                }

                // A missing or unreadable public-key element gives a null thumbprint.
                // HasPrivateKey only requires a non-blank private-key element, not that the key
                // can be parsed.
                var publicKey = entry.Element("public-key")?.Value;
                return new RunningCertificate(
                    Thumbprint: Thumbprint(publicKey),
                    HasPrivateKey: !string.IsNullOrWhiteSpace(entry.Element("private-key")?.Value));
            }

            public async Task<PanOsResult> ImportKeyPair(string name, string vsys, string pem, System.Threading.CancellationToken cancellationToken)
            {
                var query =
                    "?type=import" +
                    "&category=keypair" +
                    $"&certificate-name={Uri.EscapeDataString(name)}" +
                    "&format=pem" +
                    (vsys != null ? $"&vsys={Uri.EscapeDataString(vsys)}" : "");

                // The API key goes in the form body here, not in the query string. Each call makes
                // a new random passphrase: 16 bytes, hex-encoded into 32 characters.
                using var content = NetworkDevice.MultipartForm(new[]
                {
                    ("key", null, Encoding.ASCII.GetBytes(_apiKey)),
                    ("passphrase", null, Encoding.ASCII.GetBytes(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)))),
                    ("file", name + ".pem", Encoding.ASCII.GetBytes(pem))
                });

                return await Post(query, content, cancellationToken);
            }

            /// <summary>
            /// Commit the changes made by the given admin only, and wait for the commit job to finish.
            /// Committing all changes, the default, could commit changes made by anyone else who has
            /// left uncommitted ones on the firewall.
            /// </summary>
            public async Task<PanOsResult> Commit(string admin, TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
            {
                // The admin name is XML-escaped before going into the cmd element, so a name such
                // as "a&b" is sent as "a&amp;b".
                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "commit",
                    ["action"] = "partial",
                    ["cmd"] = $"<commit><partial><admin><member>{SecurityElement.Escape(admin)}</member></admin></partial></commit>"
                }, cancellationToken);

                // When the request succeeds but returns no job element or an empty one, a success
                // result comes back, so Deploy reports it as committed.
                var jobId = result.Body?.Descendants("job").FirstOrDefault()?.Value?.Trim();

                // An empty job means there was nothing to commit.
                if (!result.IsSuccess || string.IsNullOrEmpty(jobId))
                {
                    _log?.Debug("{Prefix}: commit request {Outcome:l}", LogPrefix, result.IsSuccess ? "started no job, so there was nothing to commit" : $"failed (code {result.Code ?? "none"}): {result.Message}");
                    return result;
                }

                _log?.Debug("{Prefix}: commit job {JobId:l} started, waiting up to {Timeout} minutes", LogPrefix, jobId, timeout.TotalMinutes);

                // The deadline is counted from when the job started, and it is checked only after
                // a poll, so the last poll can come slightly after it.
                var deadline = DateTime.UtcNow + timeout;
                var wait = TimeSpan.Zero;

                while (true)
                {
                    await Task.Delay(wait, cancellationToken);
                    // The first pass waits nothing. The waits then run 1, 2, 4 and 5 seconds, and
                    // stay at 5: 0×2 is clamped up to 1, and 8 is clamped down to 5.
                    wait = TimeSpan.FromSeconds(Math.Clamp(wait.TotalSeconds * 2, 1, 5));

                    PanOsResult job;
                    try
                    {
                        job = await Send(new Dictionary<string, string>
                        {
                            ["type"] = "op",
                            ["cmd"] = $"<show><jobs><id>{SecurityElement.Escape(jobId)}</id></jobs></show>"
                        }, cancellationToken);
                    }
                    catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested) && DateTime.UtcNow < deadline)
                    {
                        // A transient network error. The firewall carries on with the job either way, so keep checking on it until the deadline.
                        _log?.Debug("{Prefix}: checking commit job {JobId:l} failed, retrying: {Error:l}", LogPrefix, jobId, DebugLog.Describe(ex));
                        // This retry applies only before the deadline and only to network errors
                        // or client timeouts. Once the deadline has passed, the exception goes to
                        // Deploy's handlers, and caller cancellation always goes there too.
                        continue;
                    }

                    if (!job.IsSuccess)
                    {
                        // Not a transient network error, the firewall said something is wrong, so stop here rather than wait out the deadline.
                        _log?.Debug("{Prefix}: checking commit job {JobId:l} failed (code {Code:l}): {Error:l}", LogPrefix, jobId, job.Code ?? "none", job.Message);
                        // The `with` copy keeps IsSuccess false and the firewall's code, and only
                        // puts the job ID in front of the message.
                        return job with { Message = $"could not check commit job {jobId}: " + job.Message };
                    }

                    // When the job element is missing, status is null. The status check below then
                    // fails and the null-node case reports that the job was not found.
                    var node = job.Body.Descendants("job").FirstOrDefault();
                    var status = node?.Element("status")?.Value?.Trim();

                    _log?.Debug("{Prefix}: commit job {JobId:l} status: {State:l}, progress: {Progress:l}, result: {Result:l}",
                        LogPrefix, jobId, status ?? "(job not found)", node?.Element("progress")?.Value?.Trim() ?? "-", node?.Element("result")?.Value?.Trim() ?? "-");

                    // Both FIN and FAIL end the job, so the result element decides the outcome.
                    // Only "OK" counts as committed.
                    if (status == "FIN" || status == "FAIL")
                    {
                        if (node.Element("result")?.Value?.Trim() == "OK")
                        {
                            return job;
                        }

                        // Non-blank detail lines are joined with "; ". With no details the message
                        // just ends with a full stop.
                        var details = node.Element("details")?.Descendants("line")
                            .Select(l => l.Value.Trim())
                            .Where(l => l.Length > 0)
                            .ToList() ?? new List<string>();

                        return new PanOsResult(false, null,
                            $"commit job {jobId} failed" + (details.Any() ? ": " + string.Join("; ", details) : "."),
                            job.Body);
                    }

                    if (node == null)
                    {
                        return new PanOsResult(false, null, $"commit job {jobId} was not found.", job.Body);
                    }

                    // A job still running at the deadline is reported as a failure, even though
                    // the firewall may still finish it later.
                    if (DateTime.UtcNow >= deadline)
                    {
                        return new PanOsResult(false, null, $"commit job {jobId} was still running after {timeout.TotalMinutes} minutes. Check its result under Tasks on the firewall.", job.Body);
                    }
                }
            }

            /// <summary>
            /// Adds the key to the caller's dictionary in place, then posts it form-URL-encoded to
            /// the base address.
            /// </summary>
            private Task<PanOsResult> Send(Dictionary<string, string> fields, System.Threading.CancellationToken cancellationToken)
            {
                if (_apiKey != null)
                {
                    fields["key"] = _apiKey;
                }

                return Post("", new FormUrlEncodedContent(fields), cancellationToken);
            }

            private async Task<PanOsResult> Post(string query, HttpContent content, System.Threading.CancellationToken cancellationToken)
            {
                using var response = await _http.PostAsync(query, content, cancellationToken);

                // A blank body gives a null root, and text that isn't XML is logged and also
                // leaves root null. Both then fall into the unexpected-response error below.
                var text = await response.Content.ReadAsStringAsync();
                XElement root = null;
                try
                {
                    root = string.IsNullOrWhiteSpace(text) ? null : XDocument.Parse(text).Root;
                }
                catch (System.Xml.XmlException ex)
                {
                    _log?.Debug("{Prefix}: response is not XML ({ContentType:l}, {Length} characters): {Error:l}", LogPrefix, response.Content.Headers.ContentType?.ToString() ?? "no content type", text.Length, ex.Message);
                }

                // Computed before the root check so that a 401 or 403 with a body that isn't XML
                // still gives the access-denied message.
                var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden;

                // Any root element other than response, or none at all, ends in an exception, so
                // every PanOsResult returned from here carries a non-null Body.
                if (root?.Name != "response")
                {
                    if (unauthorized)
                    {
                        throw AccessDenied($"HTTP {(int)response.StatusCode}");
                    }

                    throw new PanOsApiException($"unexpected response from the XML API (HTTP {(int)response.StatusCode}). Check the Firewall Address is the management address, and that the XML API is enabled.");
                }

                var code = (string)root.Attribute("code");

                // Success needs both a 2xx status and status="success". A 2xx with status="error"
                // is handled as a failure below.
                if (response.IsSuccessStatusCode && (string)root.Attribute("status") == "success")
                {
                    return new PanOsResult(true, code, null, root);
                }

                // Errors usually come back as <line> elements under <msg>, e.g. <msg><line>...</line></msg>
                var lines = root.Descendants("line")
                    .Select(l => l.Value.Trim())
                    .Where(l => l.Length > 0)
                    .ToList();

                // For <msg><line>A</line><line>B</line></msg> the message is "A; B". With no line
                // elements, it falls back to the first msg text, then to all of the root's text.
                string message = lines.Any()
                    ? string.Join("; ", lines)
                    : (root.Descendants("msg").FirstOrDefault()?.Value ?? root.Value).Trim();

                if (string.IsNullOrEmpty(message))
                {
                    // When the firewall gave no text at all, the HTTP status is used instead, for
                    // example "HTTP 400".
                    message = $"HTTP {(int)response.StatusCode}";
                }

                _log?.Debug("{Prefix}: XML API returned status '{Status:l}', code {Code:l}: {Message:l}", LogPrefix, (string)root.Attribute("status") ?? "(none)", code ?? "none", message);

                // Invalid credentials come back as a plain error (code 403), not an HTTP error.
                if (unauthorized || code == "403")
                {
                    throw AccessDenied(message);
                }

                // Other API errors come back as results rather than exceptions, so each caller
                // decides what to do, as GetRunningCertificate does with code 7.
                return new PanOsResult(false, code, message, root);
            }

            private static PanOsApiException AccessDenied(string detail) => new PanOsApiException(
                "access denied (" + detail + "). Check the username and password, and that the administrator's role allows the XML API for Configuration, Operational Requests, Commit and Import.");

            public void Dispose() => _http.Dispose();
        }

        private static readonly Regex ValidName = new Regex(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,62}$", RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive: "vsys" followed by 1 to 3 digits. "vsys1" and "vsys255" pass; "VSYS1"
        /// and "vsys1000" fail.
        /// </summary>
        private static readonly Regex ValidVsys = new Regex(@"^vsys[0-9]{1,3}$", RegexOptions.Compiled);

        /// <summary>
        /// The body may not contain '-', so a match cannot run past the first END line, and Match
        /// only ever picks the first certificate block.
        /// </summary>
        private static readonly Regex PemCertBlock = new Regex(@"-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----", RegexOptions.Compiled);

        /// <summary>
        /// Passed to Commit as the longest time to keep polling the commit job.
        /// </summary>
        private static readonly TimeSpan CommitTimeout = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Thumbprint of the certificate in a PEM file, or null if it cannot be read.
        /// </summary>
        private static string Thumbprint(string pem)
        {
            // A null PEM is treated as empty, so a missing public key simply gives no match and a
            // null thumbprint.
            var block = PemCertBlock.Match(pem ?? "");
            if (!block.Success)
            {
                return null;
            }

            try
            {
                // Only the first certificate block is parsed, so in a PEM that contains a chain,
                // the leaf certificate decides the thumbprint.
                using var cert = X509Certificate2.CreateFromPem(block.Value.AsSpan());
                return cert.Thumbprint;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            // In preview, Validate has already connected and added the preview outcome, so those
            // results are returned as they are.
            var results = await Validate(execParams);

            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            // Reached only when not previewing and no check failed, so Deploy gets valid settings
            // and credentials.
            return await Deploy(execParams, apply: true);
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            // ParsedAddress is not used here; only the raw address is checked.
            var (address, parsedAddress, certName, vsys, allowInvalidTls) = GetSettings(execParams);

            NetworkDevice.ValidateAddress(address, "Firewall Address", results);

            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidName.IsMatch(certName))
            {
                results.Add(new ActionResult("Certificate Name may only contain letters, numbers, '.', '-' and '_', up to 63 characters.", false));
            }

            if (vsys != null && !ValidVsys.IsMatch(vsys))
            {
                results.Add(new ActionResult("Virtual System must be blank (Shared) or a virtual system ID, e.g. vsys1.", false));
            }

            // Null when the username is missing or blank, or the password is missing or empty.
            if (GetCredentials(execParams) == null)
            {
                results.Add(new ActionResult("A username and password credential for the firewall is required.", false));
            }

            if (execParams.IsPreviewOnly)
            {
                // The preview connects to the firewall only when every check above passed, and its
                // result is added after them.
                if (!results.Any(r => !r.IsSuccess))
                {
                    results.AddRange(await Deploy(execParams, apply: false));
                }
            }

            return results;
        }

        /// <summary>
        /// Deploys the certificate to the firewall.
        /// When not applying, signs in and queries the firewall only, making no changes.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);

            ILog log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A failed load stops here, before any connection, in both preview and apply.
            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', location: {Location:l}, allow untrusted firewall certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", settings.ParsedAddress, settings.CertName, settings.Vsys ?? "shared", settings.AllowInvalidTls);
            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // Only the preview may go on without an issued certificate; it then describes what a
            // deployment would do.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Not null here, because both callers have already rejected missing credentials.
            var (username, password) = GetCredentials(execParams).Value;

            var location = settings.Vsys == null ? "Shared" : "virtual system " + settings.Vsys;

            // Once the certificate has been imported, anything that goes wrong after that point has
            // left it uncommitted on the firewall, so say that rather than imply nothing was changed.
            var imported = false;
            // Reads imported when called, not when defined, so every failure after the import,
            // including the exception handlers, mentions the uncommitted certificate.
            string describe(string message) => imported
                ? LogPrefix + ": certificate '" + settings.CertName + "' was imported, but committing it failed, so the firewall isn't using it yet: " + message
                : LogPrefix + ": " + message;

            // Disposed when Deploy returns, which also disposes the HttpClient on every path.
            using var client = new PanOsClient(settings.ParsedAddress, settings.AllowInvalidTls, log);

            try
            {
                log?.Debug("{Prefix}: signing in as '{Username:l}'", LogPrefix, username);
                await client.SignIn(username, password, cancellationToken);

                var existing = await client.GetRunningCertificate(settings.CertName, settings.Vsys, cancellationToken);

                // Up to date needs an existing certificate that has a private key and exactly the
                // same thumbprint. A match without a private key is still imported again.
                var upToDate = cert != null && existing != null && existing.HasPrivateKey && existing.Thumbprint == Thumbprint(cert.CertPem);

                if (existing == null)
                {
                    log?.Debug("{Prefix}: no certificate '{CertName:l}' in the running configuration of {Location:l}", LogPrefix, settings.CertName, location);
                }
                else
                {
                    log?.Debug("{Prefix}: running certificate '{CertName:l}' in {Location:l}: thumbprint {Thumbprint:l}, has private key: {HasPrivateKey}, up to date: {UpToDate}",
                        LogPrefix, settings.CertName, location, existing.Thumbprint ?? "(unreadable)", existing.HasPrivateKey, upToDate);
                }

                // Preview returns here, so only the keygen and show requests are ever sent, and
                // nothing is imported or committed.
                if (!apply)
                {
                    var preview = new StringBuilder($"Connected to firewall {settings.ParsedAddress} as '{username}'. ");

                    if (upToDate)
                    {
                        preview.Append($"Certificate '{settings.CertName}' in {location} is already this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        preview.Append(cert == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                        preview.Append($"{(existing != null ? $"replace certificate '{settings.CertName}' in {location}" : $"add certificate '{settings.CertName}' to {location}")}, then commit the changes made by '{username}'.");
                    }

                    results.Add(new ActionResult(preview.ToString(), true));
                    return results;
                }

                // Skips both the import and the commit, so a certificate that is already current
                // leaves no pending change on the firewall.
                if (upToDate)
                {
                    results.Add(new ActionResult($"{LogPrefix}: certificate '{settings.CertName}' in {location} is already up to date.", true));
                    return results;
                }

                log?.Information($"{LogPrefix}: importing certificate '{settings.CertName}' to {location} on {settings.ParsedAddress}");

                // Key first, then the certificate, then the intermediates in order, all sent as
                // one PEM file.
                var import = await client.ImportKeyPair(
                    settings.CertName,
                    settings.Vsys,
                    cert.KeyPem + cert.CertPem + string.Concat(cert.Intermediates.Select(i => i.Pem)),
                    cancellationToken);

                log?.Debug("{Prefix}: import of certificate '{CertName:l}' {Outcome:l}", LogPrefix, settings.CertName, import.IsSuccess ? "succeeded" : $"failed (code {import.Code ?? "none"}): {import.Message}");

                // A failed import returns before imported is set, so the message can honestly say
                // nothing was changed.
                if (!import.IsSuccess)
                {
                    results.Add(new ActionResult($"{LogPrefix}: failed to import certificate '{settings.CertName}', nothing was changed: " + import.Message, false));
                    return results;
                }

                imported = true;

                // Commit only the changes made now, so any changes left uncommitted by other
                // administrators are not committed as well.
                log?.Information($"{LogPrefix}: committing changes made by '{username}'");

                // The trimmed username is the admin whose changes are committed, which is the same
                // name SignIn used.
                var commit = await client.Commit(username, CommitTimeout, cancellationToken);

                if (!commit.IsSuccess)
                {
                    results.Add(new ActionResult(describe(commit.Message), false));
                    return results;
                }

                // The wording depends on whether a certificate of this name existed before the
                // import.
                var done = new StringBuilder($"{LogPrefix}: {(existing != null ? $"replaced certificate '{settings.CertName}' in" : $"added certificate '{settings.CertName}' to")} {location} and committed the change.");

                // A certificate that is new on the firewall is not yet used by anything; one that
                // already existed keeps the settings that pointed at it.
                if (existing == null)
                {
                    done.Append(" Select it where it should be used on the firewall, for example in an SSL/TLS service profile. Later renewals replace it in place.");
                }

                results.Add(new ActionResult(done.ToString(), true));
                return results;
            }
            catch (PanOsApiException ex)
            {
                // Covers sign-in failures, failed certificate reads, access denied and unexpected
                // responses. describe adds the uncommitted note if the import had already
                // happened.
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, ex.Message);
                results.Add(new ActionResult(describe(ex.Message), false));
                return results;
            }
            catch (HttpRequestException ex)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.ParsedAddress, DebugLog.Describe(ex));
                // Also reached when a commit poll fails on the network after the deadline, in
                // which case describe reports the import as uncommitted.
                results.Add(new ActionResult(describe($"could not connect to {settings.ParsedAddress}: {ex.Message}" + NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted Firewall Certificate")), false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.ParsedAddress);
                results.Add(new ActionResult(describe($"request to {settings.ParsedAddress} timed out."), false));
                return results;
            }
        }

        private static (string Username, string Password)? GetCredentials(DeploymentTaskExecutionParams execParams)
        {
            var credentials = execParams.Credentials;

            if (credentials != null
                && credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username)
                && credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
            {
                // The username is trimmed, so " admin " becomes "admin", but the password is
                // passed as it is. A password of spaces only is accepted, because just null and
                // empty are rejected.
                return (username.Trim(), password);
            }

            return null;
        }

        private static (string Address, Uri ParsedAddress, string CertName, string Vsys, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var address = execParams.Settings.Parameters.FirstOrDefault(c => c.Key == "panos_address")?.Value?.Trim();
            var certName = execParams.Settings.Parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            var vsys = execParams.Settings.Parameters.FirstOrDefault(c => c.Key == "vsys")?.Value?.Trim();
            // A missing or unparsable value leaves allowInvalidTls false. bool.TryParse accepts
            // "true" in any letter case.
            bool.TryParse(execParams.Settings.Parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            // A blank or whitespace-only vsys becomes null, which the rest of the code treats as
            // Shared.
            return (address, NetworkDevice.ParseAddress(address), certName, string.IsNullOrEmpty(vsys) ? null : vsys, allowInvalidTls);
        }
    }
}
