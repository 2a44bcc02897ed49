/*
 * Adds or updates a certificate-key pair on a NetScaler through NITRO calls, or describes the
 * changes without making them. Execute always runs Validate first. In preview mode Validate calls
 * Deploy with apply false, which signs in and reports. Otherwise Execute calls Deploy with apply
 * true, which adds missing intermediates, uploads timestamped files, adds or updates the pair,
 * relinks the chain, saves the configuration and deletes older files. That order matters:
 * intermediates must exist before links, files before the pair, and the save before old files go.
 * NitroClient sends the credentials as headers on every request, and ReadResult either returns a
 * NitroResult or throws NitroApiException, which Deploy catches along with connection and timeout
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploys a certificate to Citrix ADC / NetScaler ADC using the NITRO API.
    /// 
    /// The certificate and key are uploaded to /nsconfig/ssl as new files, and the named certificate-key pair is then
    /// added or updated to use them. Virtual servers bound to the certificate-key pair pick up the change automatically.
    /// Missing intermediate certificates are added as pairs and linked into a chain, the configuration is saved if
    /// enabled, and the files previously uploaded for the pair are removed.
    /// </summary>
    public class NetScaler : IDeploymentTaskProvider
    {
        /// <summary>
        /// Every upload and delete targets this folder, and the pair's cert and key properties
        /// carry bare file names only, so all files this task creates or removes live here.
        /// </summary>
        private const string SslFolder = "/nsconfig/ssl";

        private const string LogPrefix = "NetScaler";

        /// <summary>
        /// The first character must be a letter, digit or underscore, and up to 62 more characters
        /// may follow from the wider set, so names are 1 to 63 characters long. For example,
        /// "www_example_com" matches, while "-web" fails on its first character.
        /// </summary>
        private static readonly Regex ValidCertKeyName = new("^[A-Za-z0-9_][A-Za-z0-9_#. :@=-]{0,62}$", RegexOptions.Compiled);

        /// <summary>
        /// Built once in the static constructor. GetDefinition returns this only when the caller
        /// passes no definition of its own.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; }

        /// <summary>
        /// Returns the definition used for this task provider.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        static NetScaler()
        {
            // The parameter keys here must match the keys GetSettings looks up. The Value entries
            // are only the form defaults; GetSettings applies the same defaults itself when a
            // value is missing.
            Definition = new DeploymentProviderDefinition
            {
                Id = "Syvivel.Providers.DeploymentTasks.NetScaler",
                Title = "Deploy to NetScaler ADC",
                ProviderCategoryId = "load-balancers",
                Icon = "load-balancer",
                IsExperimental = false,
                UsageType = DeploymentProviderUsage.PostRequestOnly,
                SupportedContexts = DeploymentContextType.ExternalCredential,
                ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
                RequiresManagementHub = true,
                Description = "Add or update a named certificate-key pair on a NetScaler ADC (Citrix ADC) using the NITRO API. " +
                    "Virtual servers bound to it pick up the new certificate automatically.",
                ProviderParameters = new List<ProviderParameter>
                {
                    new() { Key = "ns_address", Name = "NetScaler Address", IsRequired = true, IsCredential = false, Type = OptionType.TextSingleLine, Description = "Management address (NSIP), e.g. https://192.168.1.10" },
                    new() { Key = "certkey_name", Name = "Certificate-Key Pair Name", IsRequired = true, IsCredential = false, Type = OptionType.TextSingleLine, Description = "Name of the certificate-key pair on the NetScaler, e.g. www_example_com. An existing pair with this name is updated." },
                    new() { Key = "save_config", Name = "Save Configuration", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "true", Description = "Save the running configuration afterwards, so the change survives a restart. This also saves any other unsaved changes." },
                    new() { Key = "allow_invalid_tls", Name = "Allow Untrusted NetScaler Certificate", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "false", Description = "Connect even if the NetScaler management certificate is not trusted (e.g. the default self-signed certificate)." }
                }
            };
        }

        /// <summary>
        /// Validate in non-preview mode only checks settings and never connects. Any failed result
        /// stops the run before Deploy touches the device, and in preview mode the validation list
        /// already holds the dry-run report.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var validate = await Validate(execParams);

            if (execParams.IsPreviewOnly || validate.Any(r => r.IsSuccess == false))
            {
                return validate;
            }

            return await Deploy(execParams, apply: true);
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            // All problems are collected rather than stopping at the first, so one run reports
            // every bad setting.
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);

            NetworkDevice.ValidateAddress(settings.AddressText, "NetScaler Address", results);

            if (string.IsNullOrWhiteSpace(settings.CertKeyName))
            {
                results.Add(new ActionResult("Certificate-Key Pair Name is required.", false));
            }
            else if (!ValidCertKeyName.IsMatch(settings.CertKeyName))
            {
                results.Add(new ActionResult("Certificate-Key Pair Name must start with a letter, number or underscore, and may only contain letters, numbers, spaces and _ # . : @ = - (up to 63 characters).", false));
            }

            var credentials = GetCredentials(execParams);

            if (!credentials.HasValue)
            {
                results.Add(new ActionResult("A NetScaler username and password credential is required.", false));
            }

            // The dry run happens only when nothing has failed so far. Deploy reads
            // credentials.Value without a check, so this guard and the one in Execute are what
            // keep it from running without credentials.
            if (execParams.IsPreviewOnly && results.Any(r => !r.IsSuccess) == false)
            {
                // uploads and adds nothing, but reports what a deployment would do, and that it is able to connect and sign in
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Add/update the certificate-key pair, or, if <paramref name="apply"/> is false, describe the changes that would be made.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            // Every outcome, including API, connection and timeout failures, is returned as
            // ActionResult entries. The only exception left to propagate is a cancellation the
            // caller asked for.
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            var loadCert = await NetworkDevice.LoadCertificate(execParams);

            // A certificate that cannot be loaded ends the run before any connection is made.
            if (!loadCert.IsSuccess)
            {
                results.Add(new ActionResult(loadCert.Message, false));
                return results;
            }

            var cert = loadCert.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate-key pair '{CertKeyName:l}', save config: {SaveConfig}, allow untrusted device certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", settings.Address, settings.CertKeyName, settings.SaveConfig, settings.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // A null certificate is tolerated only in preview, so a task can be checked before the
            // first certificate is issued.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            var credentials = GetCredentials(execParams);
            // credentials.Value is read directly because both callers reach this point only after
            // Validate has found a username and password.
            var username = credentials.Value.Username;

            // The using declaration disposes the client when the method returns, including from
            // the catch blocks.
            using var client = new NitroClient(settings.Address, username, credentials.Value.Password, settings.AllowInvalidTls, log);

            try
            {
                log?.Debug("{Prefix}: authenticating as '{Username:l}'", LogPrefix, username);

                // certificate-key pairs already on the NetScaler
                var certKeys = await client.ListCertKeys(cancellationToken);
                // The dictionary uses ordinal comparison, so the name must match the device's pair
                // name exactly, including case. When no pair matches, existing stays null, which
                // later selects add rather than update.
                certKeys.TryGetValue(settings.CertKeyName, out var existing);

                // Each intermediate is named "syvivel-ca-" plus the first 16 characters of its
                // thumbprint, which is 27 characters and within the 63 the device allows. This
                // assumes every thumbprint has at least 16 characters. The linking below treats
                // this list as ordered from the server certificate's issuer upwards.
                var chain = (cert?.Intermediates ?? new List<DeviceCaCertificate>())
                            .Select(i => (Name: "syvivel-ca-" + i.Thumbprint[..16], i.Subject, i.Pem))
                            .ToList();

                // intermediate pairs which are not already on the NetScaler have to be added
                var missingIntermediates = chain.Where(i => !certKeys.ContainsKey(i.Name)).ToList();

                log?.Debug("{Prefix}: found {Count} certificate-key pairs; '{CertKeyName:l}' {Existing:l}", LogPrefix, certKeys.Count, settings.CertKeyName,
                    existing != null ? $"exists (cert {existing.CertFile ?? "none"}, key {existing.KeyFile ?? "none"}, linked to {existing.LinkedTo ?? "nothing"}), so will be updated" : "does not exist, so will be added");
                log?.Debug("{Prefix}: intermediate pairs: {Chain:l}", LogPrefix,
                    chain.Count == 0 ? "none" : string.Join(", ", chain.Select(i => $"'{i.Name}' for '{i.Subject}' ({(certKeys.ContainsKey(i.Name) ? "exists" : "missing")})")));

                // At this point only ListCertKeys has been called, so the preview has changed
                // nothing. It still proves the address and credentials work.
                if (!apply)
                {
                    var preview = new StringBuilder($"Signed in to NetScaler {settings.Address} as '{username}'. ");

                    if (cert == null)
                    {
                        preview.Append($"No certificate has been issued yet; certificate-key pair '{settings.CertKeyName}' {(existing != null ? "exists and would be updated" : "would be added")}.");
                    }
                    else
                    {
                        preview.Append(existing != null ? $"Would update certificate-key pair '{settings.CertKeyName}'" : $"Would add new certificate-key pair '{settings.CertKeyName}'");

                        if (missingIntermediates.Any())
                        {
                            preview.Append($", add {missingIntermediates.Count} intermediate certificate(s): {string.Join(", ", missingIntermediates.Select(i => i.Subject))}");
                        }

                        preview.Append(settings.SaveConfig ? " and save the configuration." : ". The configuration would not be saved.");
                    }

                    results.Add(new ActionResult(preview.ToString(), isSuccess: true));
                    return results;
                }

                // intermediate certificate pairs, added first with names based on their thumbprints so
                // they are reused if encountered again, and so that the server certificate can be linked to them
                foreach (var intermediate in missingIntermediates)
                {
                    log?.Information($"NetScaler: adding intermediate certificate {intermediate.Subject} as '{intermediate.Name}'");

                    var fileName = intermediate.Name + ".crt";
                    var upload = await client.UploadFile(fileName, intermediate.Pem, cancellationToken);
                    // A 409 conflict on upload means the file is already in the folder, so the
                    // pair is still added from it. Any other upload failure makes add refer to the
                    // upload result itself, which the log below detects with ReferenceEquals and
                    // reports as "skipped".
                    var add = upload.IsSuccess || upload.AlreadyExists
                              ? await client.Post("sslcertkey", null, new JsonObject { ["certkey"] = intermediate.Name, ["cert"] = fileName, ["inform"] = "PEM" }, cancellationToken)
                              : upload;

                    log?.Debug("{Prefix}: intermediate '{Name:l}': upload {Upload:l}, add {Add:l}", LogPrefix, intermediate.Name,
                        upload.IsSuccess ? "succeeded" : upload.AlreadyExists ? "file already exists" : "failed: " + upload.Message,
                        ReferenceEquals(add, upload) ? "skipped" : add.IsSuccess ? "succeeded" : add.AlreadyExists ? "pair already exists" : "failed: " + add.Message);

                    if (add.IsSuccess || add.AlreadyExists)
                    {
                        // Recording the pair, even when the add reported it already exists, lets
                        // the link loop treat it as present. Its LinkedTo is null, so no unlink is
                        // attempted before linking it.
                        certKeys[intermediate.Name] = new CertKey(intermediate.Name, fileName, null, null);
                    }
                    else
                    {
                        // A missing intermediate is only a warning: the deployment continues, and
                        // the link loop skips every link that involves this pair.
                        var message = "NetScaler: could not add intermediate certificate " + intermediate.Subject + ": " + add.Message;
                        log?.Warning(message);
                        results.Add(new ActionResult(message, isSuccess: true) { IsWarning = true });
                    }
                }

                // files are uploaded with new names derived from the certificate-key pair name and a timestamp, so that no
                // existing files are overwritten
                var fileBase = GetFileBase(settings.CertKeyName);
                // The stamp is UTC: 8 date digits, a dash, then 9 time digits including
                // milliseconds. IsUploadedFile recognises old files by exactly this shape
                // (\d{8}-\d{9}), so changing the format here stops the cleanup from finding
                // earlier files.
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
                var certFile = $"{fileBase}-{stamp}.crt";
                var keyFile = $"{fileBase}-{stamp}.key";

                // Tracks only the files this run uploaded, so a later failure deletes those files
                // and nothing else.
                var uploaded = new List<string>();

                // upload certificate file, then key file
                foreach (var (fileName, content) in new[] { (fileName: certFile, content: cert.CertPem), (fileName: keyFile, content: cert.KeyPem) })
                {
                    log?.Debug("{Prefix}: uploading {File:l} to {Folder:l}", LogPrefix, fileName, SslFolder);

                    var upload = await client.UploadFile(fileName, content, cancellationToken);

                    // Unlike the intermediates, a conflict is treated as failure here, since the
                    // timestamped names are meant to be new.
                    if (!upload.IsSuccess)
                    {
                        log?.Debug("{Prefix}: upload of {File:l} failed: {Error:l}", LogPrefix, fileName, upload.Message);
                        results.Add(new ActionResult($"NetScaler: failed to upload {fileName} to {SslFolder}: {upload.Message}", false));
                        await DeleteFiles(client, uploaded, log, cancellationToken);
                        return results;
                    }

                    uploaded.Add(fileName);
                }

                log?.Information($"NetScaler: {(existing != null ? "updating" : "adding")} certificate-key pair '{settings.CertKeyName}' on {settings.Address}");

                var properties = new JsonObject
                {
                    ["certkey"] = settings.CertKeyName,
                    ["cert"] = certFile,
                    ["key"] = keyFile,
                    ["inform"] = "PEM"
                };

                if (existing != null)
                {
                    properties["nodomaincheck"] = true; // overwriting an existing pair, which this deployment replaces
                }

                // A plain POST adds the pair, and the "update" action replaces the files of an
                // existing pair. If this fails, the new files are deleted and the existing pair
                // keeps its previous files.
                var send = await client.Post("sslcertkey", existing != null ? "update" : null, properties, cancellationToken);

                log?.Debug("{Prefix}: {Action:l} of '{CertKeyName:l}' with {CertFile:l} and {KeyFile:l} {Outcome:l}", LogPrefix,
                    existing != null ? "update" : "add", settings.CertKeyName, certFile, keyFile, send.IsSuccess ? "succeeded" : "failed: " + send.Message);

                if (!send.IsSuccess)
                {
                    results.Add(new ActionResult($"NetScaler: failed to {(existing != null ? "update" : "add")} certificate-key pair '{settings.CertKeyName}': {send.Message}", false));
                    await DeleteFiles(client, uploaded, log, cancellationToken);
                    return results;
                }

                // rebuild the chain links: each pair in the chain (the server certificate's pair, then its issuers) linked
                // to the next, so clients receive the full chain; a pair already linked to another pair is unlinked first
                var linkFailed = false;
                // The chain names are the server pair followed by every intermediate. Zip with the
                // intermediates stops at the shorter list. For intermediates A and B this gives
                // (server, A) and (A, B), so the last issuer links to nothing, and with no
                // intermediates the loop does not run.
                var chainNames = new[] { settings.CertKeyName }.Concat(chain.Select(i => i.Name));

                foreach (var (name, linkCertKeyName) in chainNames.Zip(chain.Select(i => i.Name)))
                {
                    // The server pair is exempt from the presence check because a newly added pair
                    // was never put into certKeys, yet its add has just succeeded.
                    if (!certKeys.ContainsKey(linkCertKeyName) || (name != settings.CertKeyName && !certKeys.ContainsKey(name)))
                    {
                        log?.Debug("{Prefix}: not linking '{From:l}' to '{To:l}', as one of them could not be added", LogPrefix, name, linkCertKeyName);
                        continue;
                    }

                    // This is null for a newly added server pair and for intermediates added in
                    // this run, so those are linked without an unlink first.
                    var current = certKeys.GetValueOrDefault(name)?.LinkedTo;

                    if (current == linkCertKeyName)
                    {
                        log?.Debug("{Prefix}: '{From:l}' is already linked to '{To:l}'", LogPrefix, name, linkCertKeyName);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(current))
                    {
                        // A failed unlink is only logged. If the pair is still linked elsewhere,
                        // the link call below fails and is reported there.
                        var unlink = await client.Post("sslcertkey", "unlink", new JsonObject { ["certkey"] = name }, cancellationToken);
                        log?.Debug("{Prefix}: unlinking '{From:l}' from '{Current:l}' {Outcome:l}", LogPrefix,
                                   name, current, unlink.IsSuccess ? "succeeded" : "failed: " + unlink.Message);
                    }

                    var link = await client.Post("sslcertkey", "link", new JsonObject { ["certkey"] = name, ["linkcertkeyname"] = linkCertKeyName }, cancellationToken);

                    log?.Debug("{Prefix}: linking '{From:l}' to '{To:l}' {Outcome:l}", LogPrefix,
                               name, linkCertKeyName, link.IsSuccess ? "succeeded" : "failed: " + link.Message);

                    if (!link.IsSuccess)
                    {
                        // A link failure is reported, but the remaining links, the save and the
                        // cleanup still run. The flag only suppresses the final success message.
                        linkFailed = true;
                        results.Add(new ActionResult($"NetScaler: certificate-key pair '{settings.CertKeyName}' was {(existing != null ? "updated" : "added")}, but '{name}' could not be linked to its issuer '{linkCertKeyName}', so clients may not receive the full certificate chain: {link.Message}", false));
                    }
                }

                // save the running configuration, so the change survives a restart
                if (settings.SaveConfig)
                {
                    // This sends {"nsconfig":{}} with the save action. A failed save returns
                    // before old files are deleted, because the saved configuration may still
                    // refer to them.
                    var save = await client.Post("nsconfig", "save", new JsonObject(), cancellationToken);
                    log?.Debug("{Prefix}: saving the configuration {Outcome:l}", LogPrefix, save.IsSuccess ? "succeeded" : "failed: " + save.Message);

                    if (!save.IsSuccess)
                    {
                        results.Add(new ActionResult("NetScaler: the certificate is in use, but saving the configuration failed, so the change will be lost when the NetScaler restarts: " + save.Message, false));
                        return results;
                    }
                }

                // the previous certificate and key files are no longer in use; only files uploaded by this task are removed
                if (existing != null)
                {
                    // FileName has already stripped the folder, so these are bare names. Only
                    // names with this pair's file base, a stamp and .crt or .key are removed,
                    // which means files uploaded by hand are never deleted.
                    var previousFiles = new[] { existing.CertFile, existing.KeyFile }
                                        .Where(f => f != null && f != certFile && f != keyFile
                                                    && IsUploadedFile(fileBase, f))
                                        .ToList();

                    log?.Debug("{Prefix}: previous files uploaded by this task: {Files:l}", LogPrefix,
                               previousFiles.Count == 0 ? "none" : string.Join(", ", previousFiles));

                    // Without a save, the files are kept and reported, and clearing the list makes
                    // the delete loop do nothing.
                    if (!settings.SaveConfig && previousFiles.Any())
                    {
                        var message = $"NetScaler: left the previous files ({string.Join(", ", previousFiles)}) in {SslFolder}, as this task does not save the configuration and the saved configuration may still use them. Remove them once the configuration has been saved.";
                        log?.Information(message);
                        results.Add(new ActionResult(message, isSuccess: true));
                        previousFiles.Clear();
                    }

                    foreach (var previousFile in previousFiles)
                    {
                        var delete = await client.DeleteFile(previousFile, cancellationToken);

                        log?.Debug("{Prefix}: removing previous file {File:l} {Outcome:l}", LogPrefix, previousFile, delete.IsSuccess ? "succeeded" : "failed: " + delete.Message);

                        if (!delete.IsSuccess)
                        {
                            // A failed delete is only a warning, because the new certificate is
                            // already in use.
                            results.Add(new ActionResult($"NetScaler: could not remove previous file {SslFolder}/{previousFile}: {delete.Message}", isSuccess: true) { IsWarning = true });
                        }
                    }
                }

                if (!linkFailed)
                {
                    // When the pair was updated, the second sentence is empty, and Trim removes
                    // the trailing space. For example, "NetScaler: certificate-key pair 'web'
                    // updated and configuration saved."
                    results.Add(new ActionResult($"NetScaler: certificate-key pair '{settings.CertKeyName}' {(existing != null ? "updated" : "added")}{(settings.SaveConfig ? " and configuration saved" : "")}. {(existing != null ? "" : "Bind it to the required virtual servers on the NetScaler.")}".Trim(), true));
                }

                return results;
            }
            catch (NitroApiException ex)
            {
                // This catches failures thrown by ListCertKeys or ReadResult at any step, such as
                // access denied or a non-NITRO response. The message gets the "NetScaler: " prefix
                // here.
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, ex.Message);
                results.Add(new ActionResult("NetScaler: " + ex.Message, false));
                return results;
            }
            catch (HttpRequestException ex)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.Address, DebugLog.Describe(ex));
                results.Add(new ActionResult($"NetScaler: could not connect to {settings.Address}: {ex.Message}" + NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted NetScaler Certificate"), false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.Address);
                results.Add(new ActionResult($"NetScaler: request to {settings.Address} timed out.", false));
                return results;
            }
        }

        /// <summary>
        /// Deletes are best effort: each failure is only logged, and the next file is still tried.
        /// </summary>
        private static async Task DeleteFiles(NitroClient client, IEnumerable<string> files, ILog log, CancellationToken cancellationToken)
        {
            foreach (var file in files)
            {
                var delete = await client.DeleteFile(file, cancellationToken);
                log?.Debug("{Prefix}: removing uploaded file {File:l} {Outcome:l}", LogPrefix, file, delete.IsSuccess ? "succeeded" : "failed: " + delete.Message);
            }
        }

        /// <summary>
        /// Base name for files used by a certificate-key pair; sanitised to letters, numbers and -, _ and . characters and 
        /// limited to 40 characters.
        /// </summary>
        private static string GetFileBase(string certKeyName)
        {
            var value = Regex.Replace(certKeyName, @"[^A-Za-z0-9_.-]", "_");
            return value.Length > 40 ? value[..40] : value;
        }

        /// <summary>
        /// Checks if a file name matches the names this task gives to uploaded certificate and key files.
        /// </summary>
        private static bool IsUploadedFile(string fileBase, string file)
            => Regex.IsMatch(file, "^" + Regex.Escape(fileBase) + @"-\d{8}-\d{9}\.(crt|key)$");

        /// <summary>
        /// Returns null unless both values are present. The username is trimmed, and the password
        /// is kept exactly as given; it may not be empty but may be whitespace.
        /// </summary>
        private static (string Username, string Password)? GetCredentials(DeploymentTaskExecutionParams execParams)
        {
            var credentials = execParams.Credentials;

            if (credentials != null
                && credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username)
                && credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
            {
                return (username.Trim(), password);
            }

            return null;
        }

        private static (string AddressText, Uri Address, string CertKeyName, bool SaveConfig, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            // Both values are trimmed, and a missing parameter gives null, which Validate reports.
            var address = parameters.FirstOrDefault(c => c.Key == "ns_address")?.Value?.Trim();
            var certKeyName = parameters.FirstOrDefault(c => c.Key == "certkey_name")?.Value?.Trim();

            // saving the configuration is the default
            var saveConfig = !bool.TryParse(parameters.FirstOrDefault(c => c.Key == "save_config")?.Value, out var save) || save;

            // A missing or unparsable value leaves allowInvalidTls false. saveConfig above is
            // false only when the value parses as false.
            bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            return (address, NetworkDevice.ParseAddress(address), certKeyName, saveConfig, allowInvalidTls);
        }

        /// <summary>
        /// A NetScaler certificate-key pair, its file names and the pair it is linked to.
        /// </summary>
        private sealed record CertKey(string Name, string CertFile, string KeyFile, string LinkedTo);

        /// <summary>
        /// NITRO API call failure which should be reported as a failed deployment, rather than an unexpected error.
        /// </summary>
        private sealed class NitroApiException : Exception
        {
            /// <summary>
            /// The message is shown to the user with a "NetScaler: " prefix, so it is phrased as a
            /// lower-case clause.
            /// </summary>
            public NitroApiException(string message) : base(message) { }
        }

        /// <summary>
        /// Result of a NITRO API call; AlreadyExists is set when the NetScaler reports a conflict.
        /// </summary>
        private sealed record NitroResult(bool IsSuccess, bool AlreadyExists, string Message, JsonNode Body);

        /// <summary>
        /// NITRO API client. Resource actions are reported in the response message, with errorcode 0 indicating success.
        /// </summary>
        private sealed class NitroClient : IDisposable
        {
            /// <summary>
            /// The base address ends with a slash, so relative paths such as "sslcertkey" resolve
            /// under /nitro/v1/config/.
            /// </summary>
            private readonly HttpClient _http;

            public NitroClient(Uri address, string username, string password, bool allowInvalidTls, ILog log)
            {
                // NITRO API is at /nitro/v1/config on the management address; any path in the address is ignored
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/nitro/v1/config/"), allowInvalidTls, null, log, LogPrefix);
                // Credentials go as headers on every request instead of a login session, so each
                // call authenticates on its own and there is no logout step.
                _http.DefaultRequestHeaders.TryAddWithoutValidation("X-NITRO-USER", username);
                _http.DefaultRequestHeaders.TryAddWithoutValidation("X-NITRO-PASS", password);
            }

            /// <summary>
            /// Lists certificate-key pairs, keyed by their names.
            /// </summary>
            public async Task<Dictionary<string, CertKey>> ListCertKeys(CancellationToken cancellationToken)
            {
                using var response = await _http.GetAsync("sslcertkey", cancellationToken);
                var result = await ReadResult("sslcertkey", response);

                if (!result.IsSuccess)
                {
                    // This is the first call of every run, so bad credentials or a wrong address
                    // surface here as a thrown NitroApiException.
                    throw new NitroApiException("could not list certificate-key pairs: " + result.Message);
                }

                // A response without an sslcertkey array gives an empty list, so the dictionary is
                // empty.
                var pairs = result.Body?["sslcertkey"] as JsonArray ?? new JsonArray();

                // Entries without a certkey are skipped. File references are reduced to bare
                // names, so they can be compared with the names used for uploads and deletes.
                return pairs.Where(p => p?["certkey"] != null)
                            .Select(p => new CertKey(p["certkey"].GetValue<string>(),
                                                     FileName(p["cert"]),
                                                     FileName(p["key"]),
                                                     p["linkcertkeyname"]?.GetValue<string>()))
                            .ToDictionary(p => p.Name, StringComparer.Ordinal);
            }

            /// <summary>
            /// Uploads content as a file in the SSL folder, as base64.
            /// </summary>
            public async Task<NitroResult> UploadFile(string fileName, string content, CancellationToken cancellationToken)
            {
                var properties = new JsonObject
                {
                    ["filename"] = fileName,
                    ["filelocation"] = SslFolder,
                    ["filecontent"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(content)),
                    ["fileencoding"] = "BASE64"
                };

                return await Post("systemfile", null, properties, cancellationToken);
            }

            /// <summary>
            /// Removes a file from the SSL folder.
            /// </summary>
            public async Task<NitroResult> DeleteFile(string fileName, CancellationToken cancellationToken)
            {
                // The folder is passed as an args query value. Both parts are escaped, so
                // "/nsconfig/ssl" becomes "%2Fnsconfig%2Fssl".
                using var response = await _http.DeleteAsync("systemfile/" + Uri.EscapeDataString(fileName) + "?args=filelocation:" + Uri.EscapeDataString(SslFolder), cancellationToken);

                return await ReadResult("systemfile", response);
            }

            /// <summary>
            /// Posts a resource, optionally with a NITRO action (eg update, link, unlink or save). Failed calls are
            /// returned as a <see cref="NitroResult"/> rather than thrown.
            /// </summary>
            public async Task<NitroResult> Post(string resource, string action, JsonObject properties, CancellationToken cancellationToken)
            {
                // the properties are sent in an object named after the resource
                var body = new JsonObject { [resource] = properties };

                using var content = new StringContent(body.ToJsonString(), new MediaTypeHeaderValue("application/json"));
                // An action is sent as a query parameter, for example "sslcertkey?action=link",
                // and the body keeps the same resource wrapper.
                using var response = await _http.PostAsync(action == null ? resource : resource + "?action=" + action, content, cancellationToken);

                return await ReadResult(resource, response);
            }

            /// <summary>
            /// Reads a NITRO API result, converting access problems and unexpected responses into <see cref="NitroApiException"/>.
            /// </summary>
            private static async Task<NitroResult> ReadResult(string resource, HttpResponseMessage response)
            {
                // The body is read whatever the status, because NITRO reports errors in the JSON
                // body. A parse failure leaves body null, and the checks below deal with it.
                var raw = await response.Content.ReadAsStringAsync();

                JsonNode body = null;

                try
                {
                    body = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw);
                }
                catch (System.Text.Json.JsonException) { }

                var message = (body as JsonObject)?["message"]?.GetValue<string>()?.Trim();
                // A missing errorcode counts as 0, so success then depends only on the HTTP
                // status.
                var errorCode = (body as JsonObject)?["errorcode"]?.GetValue<int>() ?? 0;

                // 401 and 403 always throw, because no later call can succeed with the same
                // credentials.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new NitroApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(message) ? "" : ": " + message)}). Check the username and password, and that the user's command policy allows managing SSL certificates and files.");
                }

                // A body that is not a JSON object throws when the status is an error or the body
                // is non-empty text such as HTML. An empty body with a success status passes
                // through as success with a null body.
                if (body is not JsonObject && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(raw)))
                {
                    // eg an HTML page, when the address is not the NetScaler's management address
                    throw new NitroApiException($"unexpected response to '{resource}' (HTTP {(int)response.StatusCode}). Check the NetScaler Address is the management address (NSIP).");
                }

                if (response.IsSuccessStatusCode && errorCode == 0)
                {
                    return new NitroResult(true, false, message, body);
                }

                // With no message, the detail falls back to the status, for example "HTTP 500".
                var detail = string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : $"{message} (errorcode {errorCode})";

                // AlreadyExists is set only for 409, which is how callers tell "already there"
                // from other failures.
                return new NitroResult(false, response.StatusCode == System.Net.HttpStatusCode.Conflict, detail, body);
            }

            /// <summary>
            /// Reads a file reference, eg /nsconfig/ssl/cert.pem => cert.pem.
            /// </summary>
            internal static string FileName(JsonNode path)
            {
                var value = path?.GetValue<string>();
                // With no slash, LastIndexOf gives -1, the slice starts at 0 and the whole value
                // is returned. An empty or missing value gives null.
                return string.IsNullOrEmpty(value) ? null : value[(value.LastIndexOf('/') + 1)..];
            }

            /// <summary>
            /// Disposing the client also disposes the HttpClient created in the constructor.
            /// </summary>
            public void Dispose() => _http.Dispose();
        }
    }
}
