/*
 * Deploys the current certificate to a BIG-IP through its REST API in a fixed sequence: settings
 * and credentials are read and checked, the certificate is loaded, a session is opened, and
 * whether each target object exists decides between add and update. The PEM texts are uploaded as
 * files and then queued into one transaction, which is committed or discarded as a unit; the
 * uploads are removed afterwards whatever the outcome. Saving the configuration and syncing to a
 * device group happen only after a successful commit. The nested client keeps the session token in
 * the shared HttpClient's default headers, so sign-in must come before every other call, and
 * sign-out ends the session. Preview follows the same path up to the existence checks and reports
 * what would change without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Models.Reporting;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploys the latest managed certificate to an F5 BIG-IP via its iControl REST API.
    ///
    /// The certificate, key and - if there is one - the chain are uploaded as a transfer file each, then loaded with
    /// the sys/file/ssl-cert and sys/file/ssl-key endpoints, which accept an uploaded file path as sourcePath. The
    /// objects are created or updated within the Common partition with a single name.
    /// </summary>
    public class F5BigIp : IDeploymentTaskProvider
    {
        /// <summary>
        /// Static description of the provider. The Key of each parameter below is the exact string
        /// GetSettings looks up, so renaming a key here without changing that lookup makes
        /// GetSettings read the setting as missing.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.F5BigIp",
            Title = "Deploy to F5 BIG-IP",
            ProviderCategoryId = "load-balancers",
            Icon = "f5",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.PostRequest,
            SupportedContexts = DeploymentContextType.ExternalCredential,
            ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
            RequiresManagementHub = true,
            Description = "Add or update a named SSL certificate, key and chain on an F5 BIG-IP using the iControl REST API. Client SSL profiles using them pick up the new certificate automatically.",
            ProviderParameters = new List<ProviderParameter>
            {
                new ProviderParameter
                {
                    // The address is trimmed and parsed in GetSettings. Only its scheme, host and
                    // port are used, because IControlClient rebuilds the base address as that
                    // authority plus /mgmt/.
                    Key = "bigip_address",
                    Name = "BIG-IP Address",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Management address, e.g. https://192.168.1.245"
                },
                new ProviderParameter
                {
                    Key = "cert_name",
                    Name = "Certificate Name",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Name of the SSL certificate and key on the BIG-IP (in the Common partition), e.g. www.example.com. The chain is stored as <name>_chain. Existing objects with these names are updated."
                },
                new ProviderParameter
                {
                    Key = "save_config",
                    Name = "Save Configuration",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "true",
                    Description = "Save the running configuration afterwards, so the change survives a restart. This also saves any other unsaved changes."
                },
                new ProviderParameter
                {
                    Key = "sync_group",
                    Name = "Sync to Device Group",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Optional. For an HA pair or cluster, the device group to sync the configuration to afterwards (config-sync to-group). Leave blank if the group syncs automatically or you sync manually."
                },
                new ProviderParameter
                {
                    Key = "allow_invalid_tls",
                    Name = "Allow Untrusted BIG-IP Certificate",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "false",
                    Description = "Connect even if the BIG-IP management certificate is not trusted (e.g. the default self-signed certificate)."
                }
            }
        };

        /// <summary>The partition objects are created in. The objects are referenced as /Common/&lt;name&gt;.</summary>
        private const string Partition = "Common";

        /// <summary>
        /// Passed as the {Prefix} value of the structured log calls and to
        /// NetworkDevice.CreateHttpClient.
        /// </summary>
        private const string LogPrefix = "BIG-IP";

        /// <summary>Where uploaded files are stored on the BIG-IP.</summary>
        private const string UploadFolder = "/var/config/rest/downloads";

        /// <summary>A tmsh object name.</summary>
        private static readonly Regex ValidObjectName = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\-]{0,99}$", RegexOptions.Compiled);

        /// <summary>
        /// Returns the definition the caller already holds when one is given, otherwise the static
        /// Definition; passing null selects the static one.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
        {
            return currentDefinition ?? Definition;
        }

        /// <summary>
        /// Runs Validate first, which in preview mode already contains the output of Deploy with
        /// apply false. A real deployment happens only when not previewing and every validation
        /// result succeeded.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var results = await Validate(execParams);

            // Returning here in preview keeps Deploy from running twice, because Validate has
            // already appended the preview results.
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            return await Deploy(execParams, apply: true);
        }

        /// <summary>
        /// Adds a failed result for each problem found rather than stopping at the first. The
        /// device is contacted only in preview, and only when every check passed.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();
            // Only the address, certName and syncGroup are checked here; saveConfig and
            // allowInvalidTls are booleans with defaults from GetSettings, so they cannot be
            // invalid.
            var (address, uri, certName, saveConfig, syncGroup, allowInvalidTls) = GetSettings(execParams);

            NetworkDevice.ValidateAddress(address, "BIG-IP Address", results);

            // A whitespace-only name counts as missing. GetSettings has already trimmed the value,
            // so surrounding spaces never reach the regex.
            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidObjectName.IsMatch(certName))
            {
                results.Add(new ActionResult("Certificate Name must start with a letter or underscore, and may only contain letters, numbers, '.', '-' and '_' (up to 100 characters).", false));
            }

            // The sync group is optional. An empty value skips this check and later skips the
            // config-sync step; a given value must match the same name pattern, which rules out
            // spaces inside the command string Deploy builds from it.
            if (!string.IsNullOrEmpty(syncGroup) && !ValidObjectName.IsMatch(syncGroup))
            {
                results.Add(new ActionResult("Sync to Device Group must be a device group name, e.g. failover-group.", false));
            }

            // GetCredentials returns null when the username or password is missing. Deploy is only
            // reached after this check passes, so it can read the result with .Value.
            if (GetCredentials(execParams) == null)
            {
                results.Add(new ActionResult("A BIG-IP username and password credential is required.", false));
            }

            // The preview needs a valid address and credentials, so it is skipped when any earlier
            // check failed. Its results are appended after the validation results.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Shared by preview and deployment. With apply false it signs in, loads the certificate
        /// and checks which objects exist, then returns a description; with apply true it goes on
        /// to upload, commit, clean up, save and sync. API, connection and timeout errors are
        /// returned as one failed result instead of thrown, but a cancellation requested by the
        /// caller propagates.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();
            var (address, uri, certName, saveConfig, syncGroup, allowInvalidTls) = GetSettings(execParams);

            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A failed certificate load ends the run before any connection is made.
            var deviceCertificateResult = await NetworkDevice.LoadCertificate(execParams);

            if (!deviceCertificateResult.IsSuccess)
            {
                results.Add(new ActionResult(deviceCertificateResult.Message, false));
                return results;
            }

            var certificate = deviceCertificateResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', save config: {SaveConfig}, sync group: {SyncGroup:l}, allow untrusted device certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", uri, certName, saveConfig, string.IsNullOrEmpty(syncGroup) ? "(none)" : syncGroup, allowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, certificate);

            // A missing certificate fails only a real deployment. A preview continues and reports
            // what would happen to the name; the null PEM values below are never uploaded, because
            // the preview returns before the upload step.
            if (certificate == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Deploy is only called after Validate has found credentials, so .Value does not throw
            // here.
            var credentials = GetCredentials(execParams).Value;
            var username = credentials.username;
            var password = credentials.password;

            // The finally below signs out before this using block disposes the client, so the
            // token is deleted while the HttpClient is still usable.
            using (var client = new IControlClient(uri, allowInvalidTls, log))
            {
                try
                {
                    log?.Debug("{Prefix}: signing in as '{Username:l}'", LogPrefix, username);

                    // SignIn throws IControlApiException when no token comes back, and the catch
                    // below turns that into a failed result. SignOut then does nothing, because no
                    // token was stored.
                    await client.SignIn(username, password, cancellationToken);

                    var chainName = certName + "_chain";

                    // The chain is stored as a second certificate object, only when the certificate has intermediates.
                    var hasChain = certificate != null && certificate.Intermediates.Any();

                    // The order of this list (key, then certificate, then chain) is the order of
                    // the existence checks, the uploads and the queued transaction requests. The
                    // chain PEM is the intermediates' PEM texts concatenated in the order the
                    // certificate lists them.
                    var uploads = new List<(string type, string name, string pem)>
                    {
                        ("ssl-key", certName, certificate?.KeyPem),
                        ("ssl-cert", certName, certificate?.CertPem)
                    };

                    if (hasChain)
                    {
                        uploads.Add(("ssl-cert", chainName, string.Concat(certificate.Intermediates.Select(i => i.Pem))));
                    }

                    // Which of the existing objects are already there decides whether this is an add or an update.
                    var existing = new HashSet<(string type, string name)>();

                    // Sends one GET per object. A 404 means the object is absent; any other
                    // failure throws and ends the run before anything is uploaded.
                    foreach (var upload in uploads)
                    {
                        if (await client.Exists(upload.type, upload.name, cancellationToken))
                        {
                            existing.Add((upload.type, upload.name));
                        }
                    }

                    // Only the certificate object decides the add/update wording in the messages.
                    // The key and chain are each added or updated according to their own entry in
                    // existing.
                    var certificateExists = existing.Contains(("ssl-cert", certName));

                    log?.Debug("{Prefix}: existing objects in partition {Partition:l}: {Existing:l}",
                        LogPrefix, Partition, existing.Count == 0 ? "none" : string.Join(", ", existing.Select(e => e.type + " '" + e.name + "'")));

                    // The preview stops here, after the read-only requests, so nothing is uploaded
                    // or changed; the outer finally still signs out.
                    if (!apply)
                    {
                        var message = new StringBuilder($"Signed in to BIG-IP {uri} as '{username}'. ");

                        if (certificate == null)
                        {
                            message.Append($"No certificate has been issued yet; certificate '{certName}' {(certificateExists ? "exists and would be updated" : "would be added")}.");
                        }
                        else
                        {
                            message.Append(certificateExists ? $"Would update certificate and key '{certName}'" : $"Would add new certificate and key '{certName}'");

                            if (hasChain)
                            {
                                message.Append($", {(existing.Contains(("ssl-cert", chainName)) ? "update" : "add")} chain '{chainName}' ({string.Join(", ", certificate.Intermediates.Select(i => i.Subject))})");
                            }

                            message.Append(saveConfig ? " and save the configuration" : "");
                            message.Append(string.IsNullOrEmpty(syncGroup) ? "." : $", then sync to device group '{syncGroup}'.");
                        }

                        results.Add(new ActionResult(message.ToString(), true));
                        return results;
                    }

                    // Upload the files first, one request each.
                    var uploaded = uploads.Select(o => (o.type, o.name, o.pem, file: $"syvivel-{Guid.NewGuid():N}{(o.type == "ssl-key" ? ".key" : ".crt")}")).ToList();
                    // Only uploads that succeeded are recorded, so the cleanup in the finally
                    // tries to remove just those files. Each file is named 'syvivel-' plus the 32
                    // hexadecimal digits of a new GUID, ending in .key for the key and .crt
                    // otherwise, so runs do not reuse each other's names.
                    var uploadedFiles = new List<string>();

                    try
                    {
                        foreach (var item in uploaded)
                        {
                            log?.Debug("{Prefix}: uploading {Type:l} '{Name:l}' as {File:l}", LogPrefix, item.type, item.name, item.file);

                            // Upload throws IControlApiException on failure; the finally below
                            // still removes the files that were uploaded before it.
                            await client.Upload(item.file, item.pem, cancellationToken);
                            uploadedFiles.Add(item.file);
                        }

                        // The objects are loaded and committed as one transaction, so the BIG-IP is never left with
                        // a certificate and its chain out of step.
                        log?.Information($"BIG-IP: {(certificateExists ? "updating" : "adding")} certificate and key '{certName}' on {uri}");

                        // BeginTransaction throws if no transaction id comes back, so the loop
                        // below always has an id to scope its requests to.
                        var transaction = await client.BeginTransaction(cancellationToken);

                        log?.Debug("{Prefix}: started transaction {Transaction:l}", LogPrefix, transaction);

                        foreach (var item in uploaded)
                        {
                            var sourcePath = $"file://{UploadFolder}/{item.file}";

                            // An existing object is updated in place with a PATCH on its
                            // ~Common~name path; a new one is created with a POST carrying name,
                            // partition and sourcePath. Both requests are only queued, because the
                            // transaction id is passed.
                            var response = existing.Contains((item.type, item.name))
                                ? await client.Send(HttpMethod.Patch, $"sys/file/{item.type}/~{Partition}~{item.name}",
                                    new JsonObject { ["sourcePath"] = sourcePath }, cancellationToken, transaction)
                                : await client.Send(HttpMethod.Post, $"sys/file/{item.type}",
                                    new JsonObject { ["name"] = item.name, ["partition"] = Partition, ["sourcePath"] = sourcePath }, cancellationToken, transaction);

                            // A failure while queueing discards the whole transaction, so the
                            // objects queued before it are not applied either.
                            if (!response.IsSuccess)
                            {
                                log?.Debug("{Prefix}: discarding transaction {Transaction:l}, as queueing {Type:l} '{Name:l}' failed: {Message:l}",
                                    LogPrefix, transaction, item.type, item.name, response.Message);

                                await client.DiscardTransaction(transaction);

                                results.Add(new ActionResult($"BIG-IP: failed to {(existing.Contains((item.type, item.name)) ? "update" : "add")} {item.type} '{item.name}', nothing was changed: {response.Message}", false));
                                // The list returned here is the same object that the finally below
                                // adds cleanup warnings to, so those warnings still reach the
                                // caller.
                                return results;
                            }
                        }

                        // Returns a failed result rather than throwing when the device reports a
                        // final state other than COMPLETED.
                        var committed = await client.CommitTransaction(transaction, cancellationToken);

                        log?.Debug("{Prefix}: commit of transaction {Transaction:l} {Outcome:l}",
                            LogPrefix, transaction, committed.IsSuccess ? "succeeded" : "failed: " + committed.Message);

                        if (!committed.IsSuccess)
                        {
                            results.Add(new ActionResult($"BIG-IP: failed to {(certificateExists ? "update" : "add")} certificate and key '{certName}', nothing was changed: {committed.Message}", false));
                            return results;
                        }
                    }
                    finally
                    {
                        // The uploaded files contain the private key: always remove them, whatever the outcome.
                        foreach (var file in uploadedFiles)
                        {
                            // RemoveUpload turns API, connection and timeout errors into a failed
                            // result instead of throwing. One failed removal therefore does not
                            // stop the others or replace the outcome already recorded.
                            var removed = await client.RemoveUpload($"{UploadFolder}/{file}");

                            if (!removed.IsSuccess)
                            {
                                // A failed removal is added as a successful result flagged as a
                                // warning, so it does not turn a completed deployment into a
                                // failure.
                                var warning = $"BIG-IP: could not remove uploaded file {UploadFolder}/{file}{(file.EndsWith(".key") ? ", which contains the private key" : "")}. Remove it manually, or allow the user to run unix-rm: {removed.Message}";

                                log?.Warning(warning);
                                results.Add(new ActionResult(warning, true) { IsWarning = true });
                            }
                        }
                    }

                    // Saving and syncing run only after a successful commit. A failure in either
                    // step returns at once, so no sync is attempted after a failed save.
                    if (saveConfig)
                    {
                        // Sent through Send, so the path becomes tm/sys/config and the body runs
                        // the save command.
                        var saved = await client.Send(HttpMethod.Post, "sys/config", new JsonObject { ["command"] = "save" }, cancellationToken);

                        if (!saved.IsSuccess)
                        {
                            results.Add(new ActionResult("BIG-IP: the certificate is in use, but saving the configuration failed, so the change will be lost when the BIG-IP restarts: " + saved.Message, false));
                            return results;
                        }
                    }

                    if (!string.IsNullOrEmpty(syncGroup))
                    {
                        // Sent to tm/cm as a run command with the argument 'config-sync to-group
                        // <group>'; the group name was checked against the object-name pattern in
                        // Validate.
                        var synced = await client.Send(HttpMethod.Post, "cm", new JsonObject { ["command"] = "run", ["utilCmdArgs"] = "config-sync to-group " + syncGroup }, cancellationToken);

                        if (!synced.IsSuccess)
                        {
                            results.Add(new ActionResult($"BIG-IP: the certificate is in use on this device, but syncing to device group '{syncGroup}' failed: " + synced.Message, false));
                            return results;
                        }
                    }

                    var success = new StringBuilder($"BIG-IP: certificate and key '{certName}' {(certificateExists ? "updated" : "added")}");

                    if (hasChain)
                    {
                        success.Append($", with chain '{chainName}'");
                    }

                    success.Append(saveConfig ? ", configuration saved" : "");
                    success.Append(string.IsNullOrEmpty(syncGroup) ? "." : $" and synced to '{syncGroup}'.");

                    // A newly added object is not yet selected in any profile, so the message asks
                    // the user to select it. Updating an existing object keeps the same name, so
                    // profiles that already reference it stay as they are.
                    if (!certificateExists)
                    {
                        success.Append($" Select it{(hasChain ? $" and chain '{chainName}'" : "")} in the client SSL profiles that should use it.");
                    }

                    results.Add(new ActionResult(success.ToString(), true));
                }
                catch (IControlApiException api)
                {
                    // The exception message is passed through to the result, with only the
                    // 'BIG-IP: ' prefix added.
                    log?.Debug("{Prefix}: {Error:l}", LogPrefix, api.Message);

                    results.Add(new ActionResult("BIG-IP: " + api.Message, false));
                }
                catch (HttpRequestException ex)
                {
                    log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, uri, DebugLog.Describe(ex));

                    // The extra hint text comes from NetworkDevice.ConnectionFailureHint, which is
                    // given the current allowInvalidTls value and the display name of that option.
                    results.Add(new ActionResult($"BIG-IP: could not connect to {uri}: {ex.Message}{NetworkDevice.ConnectionFailureHint(allowInvalidTls, "Allow Untrusted BIG-IP Certificate")}", false));
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A Task cancelled by its own timeout raises TaskCanceledException too: report it instead of
                    // letting it surface as "Task was cancelled" with no indication the device was the problem.
                    log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, uri);

                    // When the caller's own token was cancelled, the filter above is false, so the
                    // exception propagates to the caller after SignOut has run.
                    results.Add(new ActionResult($"BIG-IP: request to {uri} timed out.", false));
                }
                finally
                {
                    // Runs on every path, including preview returns and failures, and does nothing
                    // if sign-in never stored a token.
                    await client.SignOut();
                }
            }

            return results;
        }

        /// <summary>
        /// Returns null unless the credential dictionary holds a non-blank username and a non-empty
        /// password. The username is trimmed; the password is returned exactly as stored, including
        /// any spaces.
        /// </summary>
        private static (string username, string password)? GetCredentials(DeploymentTaskExecutionParams execParams)
        {
            var credentials = execParams.Credentials;

            if (credentials == null ||
                !credentials.TryGetValue("username", out var userValue) ||
                string.IsNullOrWhiteSpace(userValue) ||
                !credentials.TryGetValue("password", out var passValue) ||
                string.IsNullOrEmpty(passValue))
            {
                return null;
            }

            return (userValue.Trim(), passValue);
        }

        /// <summary>
        /// Reads each setting by its key; a missing text setting comes back null. saveConfig is
        /// true unless the value parses as false: absent, empty or 'yes' all give true, and only
        /// 'false' in any case gives false. allowInvalidTls works the other way round: anything
        /// that does not parse as true gives false.
        /// </summary>
        private static (string address, Uri uri, string certName, bool saveConfig, string syncGroup, bool allowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;
            var address = parameters.FirstOrDefault(c => c.Key == "bigip_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            var syncGroup = parameters.FirstOrDefault(c => c.Key == "sync_group")?.Value?.Trim();

            var saveConfig = !bool.TryParse(parameters.FirstOrDefault(c => c.Key == "save_config")?.Value, out var parsedSaveConfig) || parsedSaveConfig;
            _ = bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            // The trimmed address text is returned alongside the parsed Uri, and Validate checks
            // that text.
            return (address, NetworkDevice.ParseAddress(address), certName, saveConfig, syncGroup, allowInvalidTls);
        }

        /// <summary>An unexpected response from the iControl REST API.</summary>
        private sealed class IControlApiException : Exception
        {
            /// <summary>
            /// Carries a message meant for the user; Deploy turns it into a failed result prefixed
            /// with 'BIG-IP: '.
            /// </summary>
            public IControlApiException(string message) : base(message)
            {
            }
        }

        /// <summary>The outcome of a single iControl REST request.</summary>
        private sealed record IControlResult(bool IsSuccess, string Message, JsonNode Body);

        /// <summary>A thin client for the BIG-IP iControl REST API.</summary>
        private sealed class IControlClient : IDisposable
        {
            /// <summary>
            /// One HttpClient serves the whole session. After SignIn its default headers carry the
            /// auth token, so every later request is authenticated with it.
            /// </summary>
            private readonly HttpClient _http;
            private readonly ILog _log;
            /// <summary>
            /// Set only by a successful SignIn; SignOut treats null as meaning there is no session
            /// to end.
            /// </summary>
            private string _token;

            public IControlClient(Uri address, bool allowInvalidTls, ILog log)
            {
                _log = log;
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/mgmt/"), allowInvalidTls, null, log, LogPrefix);
            }

            /// <summary>
            /// Posts the credentials to the token login endpoint with the tmos login provider, and
            /// reads the token from the nested token.token field of the reply.
            /// </summary>
            public async Task SignIn(string username, string password, CancellationToken cancellationToken)
            {
                var body = new JsonObject
                {
                    ["username"] = username,
                    ["password"] = password,
                    ["loginProviderName"] = "tmos"
                };

                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("shared/authn/login", content, cancellationToken);

                var result = await ReadResult("sign in", response);
                var token = result.Body?["token"]?["token"]?.GetValue<string>();

                // A 2xx reply without a token is treated the same as a rejected sign-in, so no
                // caller proceeds without a session.
                if (!result.IsSuccess || string.IsNullOrEmpty(token))
                {
                    throw new IControlApiException("sign in failed: " + result.Message);
                }

                _token = token;
                // The token goes into the default headers rather than each request, so Exists,
                // Upload, Send and the other calls all carry it without it being passed around.
                _http.DefaultRequestHeaders.TryAddWithoutValidation("X-F5-Auth-Token", token);
            }

            /// <summary>
            /// Deletes the token on the device. It uses no cancellation token, so it still runs
            /// after the caller has cancelled, and it swallows every error because it runs in a
            /// finally where an exception would hide the real outcome.
            /// </summary>
            public async Task SignOut()
            {
                if (_token == null)
                {
                    return;
                }

                try
                {
                    using (var request = DebugLog.WithLoggedUrl(new HttpRequestMessage(HttpMethod.Delete, "shared/authz/tokens/" + Uri.EscapeDataString(_token)), "shared/authz/tokens/***"))
                    using (await _http.SendAsync(request))
                    {
                    }
                }
                catch (Exception ex)
                {
                    _log?.Debug("{Prefix}: sign out failed: {Error:l}", LogPrefix, DebugLog.Describe(ex));
                }
            }

            /// <summary>Whether an ssl-cert or ssl-key object already exists in the partition.</summary>
            public async Task<bool> Exists(string type, string name, CancellationToken cancellationToken)
            {
                using var response = await _http.GetAsync($"tm/sys/file/{type}/~{Partition}~{name}", cancellationToken);

                // A 404 is checked before ReadResult, which would report it as a failure or throw
                // on a non-JSON body; Exists would then throw instead of returning false.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return false;
                }

                var result = await ReadResult("sys/file/" + type, response);

                if (!result.IsSuccess)
                {
                    throw new IControlApiException($"could not read {type} '{name}': {result.Message}");
                }

                return true;
            }

            /// <summary>
            /// Sends the whole text in a single request. The Content-Range header covers the full
            /// byte range, e.g. 1700 bytes gives 0-1699/1700, and the file is stored under the name
            /// given, in the folder that Deploy's sourcePath points to.
            /// </summary>
            public async Task Upload(string fileName, string text, CancellationToken cancellationToken)
            {
                // PEM text is ASCII, so the byte count here equals the character count.
                var bytes = Encoding.ASCII.GetBytes(text);

                using var content = new ByteArrayContent(bytes);

                content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                content.Headers.TryAddWithoutValidation("Content-Range", $"0-{bytes.Length - 1}/{bytes.Length}");

                using var response = await _http.PostAsync("shared/file-transfer/uploads/" + fileName, content, cancellationToken);
                var result = await ReadResult("file upload", response);

                if (!result.IsSuccess)
                {
                    throw new IControlApiException($"failed to upload {fileName}: {result.Message}");
                }
            }

            /// <summary>
            /// Posts an empty object to tm/transaction. transId is read with ToString, so the id is
            /// accepted whether the device returns it as a number or a string.
            /// </summary>
            public async Task<string> BeginTransaction(CancellationToken cancellationToken)
            {
                var result = await Send(HttpMethod.Post, "transaction", new JsonObject(), cancellationToken);
                var id = result.Body?["transId"]?.ToString();

                if (!result.IsSuccess || string.IsNullOrEmpty(id))
                {
                    throw new IControlApiException("could not start a transaction: " + result.Message);
                }

                return id;
            }

            /// <summary>
            /// Deletes the transaction without a cancellation token and only logs failures, because
            /// it is called on an error path whose own failure message must still be returned.
            /// </summary>
            public async Task DiscardTransaction(string transaction)
            {
                try
                {
                    using (await _http.DeleteAsync("tm/transaction/" + transaction))
                    {
                    }
                }
                catch (Exception ex)
                {
                    _log?.Debug("{Prefix}: discarding transaction {Transaction:l} failed: {Error:l}", LogPrefix, transaction, DebugLog.Describe(ex));
                }
            }

            /// <summary>
            /// Runs unix-rm on the full path through tm/util/unix-rm. CancellationToken.None lets
            /// cleanup run even after the caller has cancelled, and the listed exceptions become a
            /// failed result so the caller can warn instead of failing.
            /// </summary>
            public async Task<IControlResult> RemoveUpload(string path)
            {
                try
                {
                    return await Send(HttpMethod.Post, "util/unix-rm", new JsonObject { ["command"] = "run", ["utilCmdArgs"] = path }, CancellationToken.None);
                }
                catch (Exception ex) when (ex is IControlApiException || ex is HttpRequestException || ex is TaskCanceledException)
                {
                    return new IControlResult(false, ex.Message, null);
                }
            }

            /// <summary>
            /// Patching the state to VALIDATING asks the device to validate and apply the queued
            /// requests. A 2xx reply whose state is not COMPLETED becomes a failure, e.g. state
            /// FAILED with a failureReason gives 'transaction failed: &lt;reason&gt;'; a reply
            /// without a state is returned unchanged.
            /// </summary>
            public async Task<IControlResult> CommitTransaction(string transaction, CancellationToken cancellationToken)
            {
                var result = await Send(HttpMethod.Patch, "transaction/" + transaction, new JsonObject { ["state"] = "VALIDATING" }, cancellationToken);
                var state = result.Body?["state"]?.GetValue<string>();

                if (result.IsSuccess && state != null && state != "COMPLETED")
                {
                    return new IControlResult(false, $"transaction {state.ToLowerInvariant()}{(result.Body?["failureReason"] == null ? "" : ": " + result.Body["failureReason"])}", result.Body);
                }

                return result;
            }

            /// <summary>
            /// Every path is prefixed with tm/, and a JSON body is always sent, even when it is an
            /// empty object.
            /// </summary>
            public async Task<IControlResult> Send(HttpMethod method, string path, JsonObject body, CancellationToken cancellationToken, string transaction = null)
            {
                using var request = new HttpRequestMessage(method, "tm/" + path)
                {
                    Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
                };

                if (transaction != null)
                {
                    // Scoping a request to a transaction queues it instead of running it at once.
                    request.Headers.TryAddWithoutValidation("X-F5-REST-Coordination-Id", transaction);
                }

                // ReadResult throws for 401/403 and for replies that are not a JSON object; other
                // HTTP errors come back as a failed result for the caller to judge.
                using var response = await _http.SendAsync(request, cancellationToken);

                return await ReadResult(path, response);
            }

            /// <summary>
            /// Turns a reply into a result. 401/403 and replies that are not a JSON object throw
            /// IControlApiException; anything else returns success for 2xx and failure otherwise,
            /// carrying the device's message field when present.
            /// </summary>
            private static async Task<IControlResult> ReadResult(string resource, HttpResponseMessage response)
            {
                // The body is read before the status is judged, so its message can be included in
                // both exceptions and failed results.
                var text = await response.Content.ReadAsStringAsync();
                JsonNode body = null;

                try
                {
                    body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    // Not JSON: the body is inspected below.
                }

                // Only a scalar 'message' value at the top level is used; e.g.
                // {"code":404,"message":"Object not found"} gives "Object not found".
                var message = body is JsonObject obj && obj["message"] is JsonValue value ? value.ToString().Trim() : null;

                // Authorization errors throw rather than return a result, so every caller,
                // including Exists, stops at the first rejected request.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new IControlApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(message) ? "" : ": " + message)}). Check the username and password, and that the user's role allows managing SSL certificates and using the REST API.");
                }

                // A reply that is not iControl JSON is an error, unless it is an empty body on success.
                if (!(body is JsonObject) && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(text)))
                {
                    throw new IControlApiException($"unexpected response to '{resource}' (HTTP {(int)response.StatusCode}). Check the BIG-IP Address is the management address.");
                }

                // A failure without a message falls back to the status code, e.g. 'HTTP 500'. A
                // 2xx reply with an empty body succeeds with a null message and body.
                return response.IsSuccessStatusCode
                    ? new IControlResult(true, message, body)
                    : new IControlResult(false, string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : message, body);
            }

            /// <summary>
            /// Disposes only the HttpClient; SignOut has to be awaited before this, as Deploy's
            /// finally does.
            /// </summary>
            public void Dispose()
            {
                _http.Dispose();
            }
        }
    }
}
