/*
 * Deploys an issued certificate and its key to a Kemp LoadMaster through its management API, or in
 * preview signs in and reports what would change. Execute runs Validate first, and Validate runs
 * Deploy with apply false when previewing, so a preview never reaches the upload steps. Deploy
 * drives one LoadMasterClient in a fixed order: list certificates and intermediates, work out
 * which intermediates are missing, optionally find the Virtual Services using the certificate,
 * then upload intermediates, add or replace the certificate, and unassign and reassign it on those
 * services. The client sends each command under /access/ and parses the XML reply, throwing
 * LoadMasterApiException on a refused sign-in or an unreadable reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Adds or replaces a named SSL certificate on a Kemp LoadMaster via its RESTful API.
    /// </summary>
    /// <remarks>
    /// The LoadMaster management API answers commands with an XML body: success carries
    /// <c>code="ok"</c> on the <c>&lt;Response&gt;</c> element, failure carries an
    /// <c>&lt;Error&gt;...&lt;/Error&gt;</c> element, and sign-in failures are HTTP 401 or 403. A
    /// certificate and its private key are sent together in the body of PEM upload commands.
    ///
    /// Note: certificate names may not contain "IDENT", "CFILE", "KFILE", "FFILE", "REPLACE" or
    /// "PASSWORD".
    ///
    /// Virtual Services keep using whichever certificate they were last given when it is replaced -
    /// after updating those Virtual Services, 'Reassign After Replacing' unassigns and reassigns
    /// the certificate on each of them so they serve the new certificate.
    /// </remarks>
    public class KempLoadMaster : IDeploymentTaskProvider
    {
        private const string LogPrefix = "Kemp LoadMaster";
        /// <summary>
        /// Upper bound, in characters, on reply text that Summarize places in a message or log
        /// line; longer text is cut to this length and ends with '...'.
        /// </summary>
        private const int MaxResponseDetailLength = 400;

        //a-z, A-Z and 0-9 plus .-_ only.
        private static readonly Regex ValidCertName = new(@"^[A-Za-z0-9._-]{1,128}$", RegexOptions.Compiled);

        //the LoadMaster rejects certificate names containing these words, so they are refused
        //client side.
        private static readonly string[] ReservedCertNameWords = { "ident", "cfile", "kfile", "ffile", "replace", "password" };

        //the form this task gives the intermediate certificates it adds, distinct from any the
        //LoadMaster already holds under the name the CA used.
        private static readonly Regex NamedByThumbprint = new(@"-[0-9a-f]{40}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The parameter keys here are the ones GetSettings looks up by exact key, so a key renamed
        /// here alone would leave that setting null or false.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.KempLoadMaster",
            Title = "Deploy to Kemp LoadMaster",
            ProviderCategoryId = "load-balancers",
            Icon = "progress",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.Certificates,
            SupportedContexts = DeploymentContextType.AfterHttpChallengeServerDeployment,
            ExternalCredentialType = "ExternalAuth.Kemp.LoadMaster",
            RequiresManagementHub = true,
            Description = "Add or replace a named SSL certificate on a Progress Kemp LoadMaster using its API. Virtual Services using the certificate keep using it.",
            ProviderParameters = new List<ProviderParameter>
            {
                new() { Key = "lm_address", Name = "LoadMaster Address", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "Management address, e.g. https://192.168.1.10 or https://lm.example.com:8443" },
                new() { Key = "cert_name", Name = "Certificate Name", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "Name of the certificate on the LoadMaster, e.g. www.example.com. An existing certificate with this name is replaced." },
                new() { Key = "reassign_virtual_services", Name = "Reassign After Replacing", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "false", Description = "After replacing the certificate, unassign and reassign it on each Virtual Service using it. Enable this if Virtual Services keep serving the previous certificate after a renewal." },
                new() { Key = "allow_invalid_tls", Name = "Allow Untrusted LoadMaster Certificate", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "false", Description = "Connect even if the LoadMaster management certificate is not trusted (e.g. the default self-signed certificate)." }
            }
        };

        /// <summary>
        /// Returns the definition passed in when there is one, otherwise the static Definition.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// In preview, Validate has already run the read-only deployment and its summary is among
        /// the results, so nothing more is done here.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var results = await Validate(execParams);

            // Any failed check stops here, so Deploy with apply true only runs with an address,
            // certificate name and credential that passed validation.
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            return await Deploy(execParams, apply: true);
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);

            // The shared address check appends its own results to the same list, so its failures
            // also block Deploy.
            NetworkDevice.ValidateAddress(settings.Address, "LoadMaster Address", results);

            // The name checks form an else-if chain, so at most one name failure is reported, the
            // first that applies; for example 'my cert' fails the character check and is not also
            // tested for reserved words.
            if (string.IsNullOrWhiteSpace(settings.CertName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidCertName.IsMatch(settings.CertName))
            {
                results.Add(new ActionResult("Certificate Name may only contain letters, numbers, '.', '-' and '_'.", false));
            }
            else if (ReservedCertNameWords.Any(w => settings.CertName.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new ActionResult("Certificate Name cannot contain any of the words the LoadMaster reserves: " + string.Join(", ", ReservedCertNameWords) + ".", false));
            }

            // Only checks that a sign-in can be built from the credential; it is not tried against
            // the LoadMaster here.
            if (SignIn.FromCredentials(execParams.Credentials) == null)
            {
                results.Add(new ActionResult("A Kemp LoadMaster API credential with an API key, or a username and password, is required.", false));
            }

            if (execParams.IsPreviewOnly)
            {
                // The preview contacts the LoadMaster only when every check above passed;
                // otherwise only the failures are returned.
                if (!results.Any(r => !r.IsSuccess))
                {
                    results.AddRange(await Deploy(execParams, apply: false));
                }
            }

            return results;
        }

        /// <summary>
        /// Shared by preview and deployment: with apply false it performs only reads and returns a
        /// summary, and with apply true it makes the changes. Every failure ends up as an
        /// ActionResult rather than an exception, apart from a cancellation of the task's own
        /// token.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A certificate that cannot be loaded ends the run with that message before anything
            // is sent to the LoadMaster.
            var load = await NetworkDevice.LoadCertificate(execParams);

            if (!load.IsSuccess)
            {
                results.Add(new ActionResult(load.Message, false));
                return results;
            }

            // A successful load without a result means no certificate has been issued yet; a
            // preview still signs in and reports what it would do.
            var hasCertificate = load.Result != null;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', allow untrusted LoadMaster certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", settings.AddressUri, settings.CertName, settings.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, load.Result);

            // Deploying needs a certificate, while a preview can go on without one.
            if (!hasCertificate && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // The upload body is the private key PEM followed by the certificate PEM, sent
            // together in one addcert request; it stays null only in a preview with nothing
            // issued, which returns before any upload.
            var certAndKeyPem = hasCertificate ? load.Result.KeyPem + load.Result.CertPem : null;
            // Each chain certificate is paired with the name IntermediateName gives it, which ends
            // in '-' plus its thumbprint; that ending is how stored intermediates are matched
            // below.
            var intermediates = (load.Result?.Intermediates ?? new List<DeviceCaCertificate>())
                .Select(i => (Name: IntermediateName(i), i.Thumbprint, i.Subject, i.Pem)).ToList();

            // Not null here: Validate refuses a missing credential before Deploy is reached with
            // apply true, and the preview path only runs once that check passed.
            var signIn = SignIn.FromCredentials(execParams.Credentials);

            // The client and its HttpClient last only for this run; the client also remembers
            // whether any well-formed reply has been seen, which changes the hint in later failure
            // messages.
            using (var client = new LoadMasterClient(settings.AddressUri, signIn, settings.AllowInvalidTls, log))
            {
                try
                {
                    log?.Debug("{Prefix}: signing in using {SignIn:l}", LogPrefix, signIn.Description);

                    // This is the first request, so a wrong address, a refused sign-in or a
                    // disabled API shows up here and ends the run through the outer catch blocks.
                    var existingCerts = await client.ListNames("listcert", cancellationToken);

                    //each of these is needed independently, so they are fetched separately: a
                    //failure in one must not stop the other from being added.
                    var existingIntermediates = new List<string>();

                    try
                    {
                        existingIntermediates = await client.ListNames("listintermediate", cancellationToken);
                    }
                    catch (LoadMasterApiException lm)
                    {
                        //no listing, so ask each certificate already in the chain whether it is
                        //held, by its name - which is what is used to add it if it is not.
                        foreach (var intermediate in intermediates)
                        {
                            // Each probe is one readintermediate request by the name this task
                            // would use; an unreadable or absent name gives null and the
                            // certificate is not counted as held, while the comparison ignores
                            // case.
                            if (string.Equals(await client.ReadIntermediateThumbprint(intermediate.Name, cancellationToken),
                                intermediate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                            {
                                existingIntermediates.Add(intermediate.Name);
                            }
                        }

                        // When every chain certificate was found, nothing is missing and the
                        // listing failure is only informational; otherwise the warning still
                        // counts as success and the deployment goes on.
                        if (existingIntermediates.Count == intermediates.Count)
                        {
                            var message = "Kemp LoadMaster: could not list the intermediate certificates on the LoadMaster, but found those in the certificate chain by name: " + lm.Message;
                            log?.Information(message);
                            results.Add(new ActionResult(message, true));
                        }
                        else
                        {
                            var warning = "Kemp LoadMaster: could not list the intermediate certificates on the LoadMaster, so those in the certificate chain are only checked for under the names this task gives them: " + lm.Message;
                            log?.Warning(warning);
                            results.Add(new ActionResult(warning, true) { IsWarning = true });
                        }
                    }

                    var replace = existingCerts.Contains(settings.CertName, StringComparer.OrdinalIgnoreCase);

                    // A chain certificate is missing unless a stored name ends in '-' plus its
                    // thumbprint, which matches any name this task gave it whatever subject label
                    // precedes the thumbprint.
                    var missingIntermediates = intermediates.Where(i => !existingIntermediates.Any(n => n.EndsWith("-" + i.Thumbprint, StringComparison.OrdinalIgnoreCase))).ToList();

                    //intermediates stored under another name (e.g. the CA's own) may still be in
                    //the chain, so those are read back and compared by thumbprint.
                    foreach (var name in existingIntermediates.Where(n => !NamedByThumbprint.IsMatch(n)))
                    {
                        // Stops once everything is accounted for, so foreign names are read one
                        // request each only while something is still missing.
                        if (!missingIntermediates.Any())
                        {
                            break;
                        }

                        // Returns the stored certificate's thumbprint in lowercase, or null if it
                        // cannot be read.
                        var thumbprint = await client.ReadIntermediateThumbprint(name, cancellationToken);

                        // RemoveAll drops every chain certificate with this thumbprint, so a
                        // certificate already held under the CA's name is not uploaded a second
                        // time.
                        if (missingIntermediates.RemoveAll(i => string.Equals(i.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) > 0)
                        {
                            log?.Debug("{Prefix}: intermediate certificate {Thumbprint:l} is already stored as '{Name:l}'", LogPrefix, thumbprint, name);
                        }
                    }

                    // Stays empty unless reassigning applies, so by default the reassign loop and
                    // the preview's reassign sentence do nothing.
                    var toReassign = new List<VirtualService>();
                    // A listing failure is kept here rather than thrown, so the certificate is
                    // still replaced and the failure is reported as a failed result afterwards.
                    string virtualServicesError = null;

                    //Reassigning is opt-in, and only applies to a replacement - a new certificate
                    //can be assigned to Virtual Services through the LoadMaster's user interface.
                    if (settings.ReassignVirtualServices && replace)
                    {
                        try
                        {
                            var virtualServices = await client.ListVirtualServices(cancellationToken);
                            toReassign = virtualServices.Where(vs => vs.Certificates.Contains(settings.CertName, StringComparer.OrdinalIgnoreCase)).ToList();
                            log?.Debug("{Prefix}: found {Count} Virtual Services, to reassign the certificate on: {Reassign:l}", LogPrefix, virtualServices.Count, toReassign.Any() ? string.Join(", ", toReassign.Select(vs => vs.Label)) : "none");
                        }
                        catch (LoadMasterApiException lm)
                        {
                            virtualServicesError = "Kemp LoadMaster: could not list the Virtual Services on the LoadMaster to reassign the certificate: " + lm.Message;
                        }
                    }

                    log?.Debug("{Prefix}: found {Count} certificates, '{CertName:l}' {Decision:l}",
                        LogPrefix, existingCerts.Count, settings.CertName, replace ? "exists and will be replaced" : "not found and will be added");

                    log?.Debug("{Prefix}: found {Count} intermediate certificates, to add: {Missing:l}",
                        LogPrefix, existingIntermediates.Count, missingIntermediates.Any() ? string.Join(", ", missingIntermediates.Select(i => $"'{i.Subject}' ({i.Name})")) : "none");

                    // The preview returns here after all the reads, having changed nothing on the
                    // LoadMaster.
                    if (!apply)
                    {
                        var summary = new StringBuilder($"Signed in to LoadMaster {settings.AddressUri} using {signIn.Description}. ");

                        if (!hasCertificate)
                        {
                            summary.Append($"No certificate has been issued yet; certificate '{settings.CertName}' {(replace ? "exists and would be replaced" : "would be added")}.");
                        }
                        else
                        {
                            summary.Append(replace ? $"Would replace certificate '{settings.CertName}'" : $"Would add new certificate '{settings.CertName}'");

                            if (missingIntermediates.Any())
                            {
                                summary.Append($" and add {missingIntermediates.Count} intermediate certificate(s): {string.Join(", ", missingIntermediates.Select(i => i.Subject))}");
                            }

                            summary.Append('.');
                        }

                        if (toReassign.Any())
                        {
                            summary.Append($" Would unassign and reassign it on Virtual Service{(toReassign.Count == 1 ? "" : "s")} {string.Join(", ", toReassign.Select(vs => vs.Label))}.");
                        }

                        results.Add(new ActionResult(summary.ToString(), true));

                        // A failed Virtual Service listing is reported as a failure even in
                        // preview, so the user sees that the reassign step could not be planned.
                        if (virtualServicesError != null)
                        {
                            results.Add(new ActionResult(virtualServicesError, false));
                        }

                        return results;
                    }

                    // Intermediates are uploaded before the certificate. A rejected upload becomes
                    // a warning that still counts as success, so the certificate is added even
                    // with an incomplete chain; a refused sign-in or unreadable reply throws
                    // instead and ends the run.
                    foreach (var intermediate in missingIntermediates)
                    {
                        log?.Information($"Kemp LoadMaster: adding intermediate certificate {intermediate.Subject} as '{intermediate.Name}'");

                        // The PEM goes in the body and the intermediate's name in the 'cert' query
                        // value.
                        var add = await client.Post("addintermediate", new Dictionary<string, string> { { "cert", intermediate.Name } }, intermediate.Pem, cancellationToken);

                        log?.Debug("{Prefix}: adding intermediate certificate '{Name:l}' {Outcome:l}", LogPrefix, intermediate.Name, add.Success ? "succeeded" : "failed: " + add.Message);

                        if (!add.Success)
                        {
                            var warning = $"Kemp LoadMaster: could not add intermediate certificate {intermediate.Subject}: " + add.Message;
                            log?.Warning(warning);
                            results.Add(new ActionResult(warning, true) { IsWarning = true });
                        }
                    }

                    log?.Information($"Kemp LoadMaster: {(replace ? "replacing" : "adding")} certificate '{settings.CertName}' on {settings.AddressUri}");

                    // 'replace' is '1' only when the name was found in the listing, and '0'
                    // otherwise.
                    var outcome = await client.Post("addcert", new Dictionary<string, string> { { "cert", settings.CertName }, { "replace", replace ? "1" : "0" } }, certAndKeyPem, cancellationToken);

                    log?.Debug("{Prefix}: {Action:l} certificate '{CertName:l}' {Outcome:l}",
                        LogPrefix, replace ? "replacing" : "adding", settings.CertName, outcome.Success ? "succeeded" : "failed: " + outcome.Message);

                    // A failed upload returns before any reassigning, so no Virtual Service is
                    // unassigned from a certificate that was not replaced.
                    if (!outcome.Success)
                    {
                        results.Add(new ActionResult($"Kemp LoadMaster: failed to {(replace ? "replace" : "add")} certificate '{settings.CertName}': {outcome.Message}", false));
                        return results;
                    }

                    // Trim removes the trailing space left after 'replaced.' when no advice
                    // follows; a newly added certificate gets the advice to assign it.
                    results.Add(new ActionResult($"Kemp LoadMaster: certificate '{settings.CertName}' {(replace ? "replaced" : "added")}. {(replace ? "" : "Assign it to the required Virtual Services on the LoadMaster.")}".Trim(), true));

                    // The deferred listing failure is reported only after the certificate itself
                    // succeeded.
                    if (virtualServicesError != null)
                    {
                        log?.Debug("{Prefix}: {Error:l}", LogPrefix, virtualServicesError);
                        results.Add(new ActionResult(virtualServicesError, false));
                    }

                    // Services are handled one after another, and cancellation is checked only
                    // between them; the modvs requests do not use the task's token, so a cancel
                    // does not separate one service's unassign from its reassign.
                    foreach (var virtualService in toReassign)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        log?.Information("Kemp LoadMaster: reassigning certificate '" + settings.CertName + "' on Virtual Service " + virtualService.Label);

                        var withoutCert = virtualService.Certificates.Where(c => !string.Equals(c, settings.CertName, StringComparison.OrdinalIgnoreCase));
                        // mustInclude is null, so the unassign is judged on the reply status
                        // alone.
                        var removed = await client.SetVirtualServiceCertificates(virtualService, withoutCert, mustInclude: null);

                        if (!removed.Success)
                        {
                            results.Add(new ActionResult($"Kemp LoadMaster: could not unassign certificate '{settings.CertName}' from Virtual Service {virtualService.Label} to reassign it: {removed.Message}", false));
                            // A failed unassign leaves the service with its previous list, so the
                            // reassign is skipped for it and the failure is reported.
                            continue;
                        }

                        //if the certificate was not reassigned, retry once before reporting it.
                        var reassigned = await client.SetVirtualServiceCertificates(virtualService, virtualService.Certificates, settings.CertName);

                        // The reassign sends the service's original list in its original order
                        // and, when the reply shows the configuration, requires the certificate to
                        // be in it.
                        if (!reassigned.Success)
                        {
                            reassigned = await client.SetVirtualServiceCertificates(virtualService, virtualService.Certificates, settings.CertName);
                        }

                        // A service still unassigned after the retry is reported as a failure that
                        // asks the user to assign the certificate on the LoadMaster.
                        results.Add(reassigned.Success
                            ? new ActionResult($"Kemp LoadMaster: certificate '{settings.CertName}' reassigned on Virtual Service {virtualService.Label}.", true)
                            : new ActionResult($"Kemp LoadMaster: certificate '{settings.CertName}' was unassigned from Virtual Service {virtualService.Label} and could not be reassigned: {reassigned.Message}. Assign it to the Virtual Service on the LoadMaster.", false));
                    }

                    return results;
                }
                catch (LoadMasterApiException lm)
                {
                    // Any LoadMasterApiException that escapes, from a listing or from a refused
                    // sign-in or unreadable reply to an upload, ends the run with one failed
                    // result; results already added, such as warnings, are kept.
                    log?.Debug("{Prefix}: {Error:l}", LogPrefix, lm.Message);
                    results.Add(new ActionResult("Kemp LoadMaster: " + lm.Message, false));
                    return results;
                }
                catch (HttpRequestException rex)
                {
                    // HttpRequestException covers connection and TLS failures; the hint added by
                    // the shared helper depends on whether untrusted LoadMaster certificates are
                    // allowed.
                    log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.AddressUri, DebugLog.Describe(rex));
                    results.Add(new ActionResult($"Kemp LoadMaster: could not connect to {settings.AddressUri}: {rex.Message}" + NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted LoadMaster Certificate"), false));
                    return results;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A TaskCanceledException while the task's own token is not cancelled is
                    // reported as a request timeout; a real cancellation is not caught here and
                    // propagates out of Deploy.
                    log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.AddressUri);
                    results.Add(new ActionResult($"Kemp LoadMaster: request to {settings.AddressUri} timed out.", false));
                    return results;
                }
            }
        }

        /// <summary>
        /// A name for an intermediate certificate on the LoadMaster, made from its subject. A
        /// subject that yields no usable name, or one containing any of the words the LoadMaster
        /// reserves, is named "ca" instead.
        /// </summary>
        private static string IntermediateName(DeviceCaCertificate intermediate)
        {
            // Every run of characters outside letters, digits, '.' and '_' becomes one '-'.
            // Example: 'CN=Example CA, O=Example, C=GB' gives 'CN-Example-CA-O-Example-C-GB', so
            // the name is 'syvivel-CN-Example-CA-O-Example-C-GB-' plus the thumbprint.
            var label = Regex.Replace(intermediate.Subject ?? "", @"[^A-Za-z0-9._]+", "-").Trim('-');

            if (label.Length > 64)
            {
                // Cutting at 64 characters can leave a trailing '-', which is removed.
                label = label[..64].TrimEnd('-');
            }

            // Uses the same reserved words as Validate; a subject containing 'Identity' therefore
            // gives 'syvivel-ca-' plus the thumbprint.
            if (label.Length == 0 || ReservedCertNameWords.Any(w => label.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                label = "ca";
            }

            //the thumbprint keeps two intermediates that share a subject (cross-signed, or reissued
            //after a renewal) apart - under another name either would overwrite the other.
            return "syvivel-" + label + "-" + intermediate.Thumbprint;
        }

        /// <summary>
        /// Reads the task's parameters by key on every call, so Validate and Deploy each get the
        /// same values from the same settings.
        /// </summary>
        private static (string Address, Uri AddressUri, string CertName, bool AllowInvalidTls, bool ReassignVirtualServices) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            // A missing parameter gives null; surrounding spaces are removed.
            var address = parameters.FirstOrDefault(c => c.Key == "lm_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            // A missing or unparseable value leaves false, so both options are off unless set to a
            // value bool.TryParse reads as true.
            bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);
            bool.TryParse(parameters.FirstOrDefault(c => c.Key == "reassign_virtual_services")?.Value, out var reassignVirtualServices);

            // The address is kept both as typed, for validation, and as a parsed Uri for requests
            // and messages.
            return (address, NetworkDevice.ParseAddress(address), certName, allowInvalidTls, reassignVirtualServices);
        }

        /// <summary>
        /// How the plugin signs in to the LoadMaster: with an API key, or with a username and
        /// password sent as a Basic Authorization header.
        /// </summary>
        private sealed class SignIn
        {
            public string ApiKey { get; private init; }
            public string Username { get; private init; }
            public string Password { get; private init; }

            /// <summary>
            /// FromCredentials sets either ApiKey or the username and password, never both, so this
            /// decides how every request is signed in.
            /// </summary>
            public bool UsesApiKey => ApiKey != null;

            /// <summary>
            /// Used in logs and the preview summary; it names the user but includes neither the key
            /// nor the password.
            /// </summary>
            public string Description => UsesApiKey ? "an API key" : $"user '{Username}'";

            public static SignIn FromCredentials(Dictionary<string, string> credentials)
            {
                // The helper treats a missing dictionary, a missing key or a blank value as
                // absent, and trims what it returns.
                string value(string key) => credentials != null && credentials.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

                var apiKey = value("api_key");

                // An API key takes precedence: when present, any username and password are
                // ignored.
                if (apiKey != null)
                {
                    return new SignIn { ApiKey = apiKey };
                }

                var username = value("username");

                // The password is read directly rather than through the helper, so it is not
                // trimmed and only an empty value is refused; credentials cannot be null here
                // because the username was found in them.
                if (username != null && credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
                {
                    return new SignIn { Username = username, Password = password };
                }

                // Null is what Validate treats as no usable credential.
                return null;
            }
        }

        /// <summary>
        /// A command the LoadMaster rejected (a bad request, bad sign-in details, or an unexpected
        /// reply).
        /// </summary>
        private sealed class LoadMasterApiException : Exception
        {
            public LoadMasterApiException(string message) : base(message) { }
        }

        /// <summary>
        /// Index selects the service in modvs requests; Certificates holds the names from its
        /// CertFile value, split on whitespace.
        /// </summary>
        private sealed record VirtualService(string Index, string Name, string Address, string Port, List<string> Certificates)
        {
            public string Label => string.IsNullOrEmpty(Name) ? $"{Address}:{Port}" : $"'{Name}' ({Address}:{Port})";
        }

        /// <summary>
        /// The LoadMaster RESTful API: each command is a request to /access/ plus the command
        /// name, answered in XML.
        /// </summary>
        private sealed class LoadMasterClient : IDisposable
        {
            private readonly HttpClient _http;
            private readonly SignIn _signIn;
            private readonly ILog _log;
            /// <summary>
            /// Set after the first well-formed Response reply and never cleared, so later
            /// unreadable replies drop the hint about the address and the API interface.
            /// </summary>
            private bool _hasValidResponse;

            public LoadMasterClient(Uri address, SignIn signIn, bool allowInvalidTls, ILog log)
            {
                _signIn = signIn;
                _log = log;
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/access/"), allowInvalidTls, null, log, LogPrefix);

                //without an API key, the username and password go in a Basic Authorization header.
                if (!signIn.UsesApiKey)
                {
                    // Example: user 'admin' with password 'pw' sends the Base64 of the UTF-8 bytes
                    // of 'admin:pw' on every request of this client.
                    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(signIn.Username + ":" + signIn.Password)));
                }
            }

            /// <summary>
            /// The names of the facility being listed, e.g. "listcert".
            /// </summary>
            public async Task<List<string>> ListNames(string command, CancellationToken cancellationToken)
            {
                // Serves both listcert and listintermediate: names come from the name child of
                // every cert element anywhere in the reply, and entries without a name are
                // skipped.
                using var response = await _http.GetAsync(GetRequestUri(command, null), cancellationToken);
                var (success, message, doc) = await ReadResult(command, response);

                if (!success)
                {
                    // A failed listing throws; Deploy catches this for listintermediate, and
                    // otherwise it ends the run.
                    throw new LoadMasterApiException(message);
                }

                return doc?.Descendants("cert")
                    .Select(c => c.Element("name")?.Value)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList() ?? new List<string>();
            }

            /// <summary>
            /// The SHA-1 thumbprint of an intermediate certificate the LoadMaster holds by name.
            /// </summary>
            public async Task<string> ReadIntermediateThumbprint(string name, CancellationToken cancellationToken)
            {
                // Only rejected commands and unreadable certificates are caught here; connection
                // failures and timeouts still reach Deploy's handlers.
                try
                {
                    using var response = await _http.GetAsync(GetRequestUri("readintermediate", new Dictionary<string, string> { { "cert", name } }), cancellationToken);
                    var (success, _, doc) = await ReadResult("readintermediate", response);

                    // The PEM is the text of the first certificate element anywhere in the reply;
                    // a failed reply or an empty PEM gives null.
                    var pem = doc?.Descendants("certificate").FirstOrDefault()?.Value;

                    if (!success || string.IsNullOrWhiteSpace(pem))
                    {
                        return null;
                    }

                    using var certificate = X509Certificate2.CreateFromPem(pem.AsSpan());
                    // The framework gives the thumbprint as uppercase hex; it is lowercased here,
                    // and callers compare ignoring case.
                    return certificate.Thumbprint.ToLowerInvariant();
                }
                catch (Exception ex) when (ex is LoadMasterApiException or CryptographicException)
                {
                    //a certificate that cannot be read counts as not held.
                    _log?.Debug("{Prefix}: could not read intermediate certificate '{Name:l}': {Error:l}", LogPrefix, name, ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// All the Virtual Services on the LoadMaster.
            /// </summary>
            public async Task<List<VirtualService>> ListVirtualServices(CancellationToken cancellationToken)
            {
                using var response = await _http.GetAsync(GetRequestUri("listvs", null), cancellationToken);
                var (success, message, doc) = await ReadResult("listvs", response);

                if (!success)
                {
                    throw new LoadMasterApiException(message);
                }

                // Only VS elements with a non-empty Index are kept, because modvs selects a
                // service by it; NickName is trimmed and may be null, which Label allows for.
                return doc?.Descendants("VS")
                    .Where(vs => !string.IsNullOrEmpty(vs.Element("Index")?.Value))
                    .Select(vs => new VirtualService(
                        Index: vs.Element("Index").Value,
                        Name: vs.Element("NickName")?.Value?.Trim(),
                        Address: vs.Element("VSAddress")?.Value,
                        Port: vs.Element("VSPort")?.Value,
                        Certificates: CertificateNames(vs.Element("CertFile")?.Value)))
                    .ToList() ?? new List<VirtualService>();
            }

            /// <summary>
            /// Sets the certificates a Virtual Service presents, separated by spaces.
            /// </summary>
            public async Task<(bool Success, string Message)> SetVirtualServiceCertificates(VirtualService virtualService, IEnumerable<string> certificates, string mustInclude)
            {
                try
                {
                    // 'vs' selects the service by Index and 'CertFile' replaces its whole
                    // certificate list with the names joined by single spaces.
                    var query = new Dictionary<string, string>
                    {
                        { "vs", virtualService.Index },
                        { "CertFile", string.Join(" ", certificates) }
                    };

                    // Sent without the caller's cancellation token, so a started unassign or
                    // reassign is not cut short by cancelling the task.
                    using var response = await _http.GetAsync(GetRequestUri("modvs", query), CancellationToken.None);
                    var (success, message, doc) = await ReadResult("modvs", response);

                    _log?.Debug("{Prefix}: setting the certificates of Virtual Service {Label:l} (index {Index:l}) to '{Certificates:l}' {Outcome:l}",
                        LogPrefix, virtualService.Label, virtualService.Index, query["CertFile"], success ? "succeeded" : "failed: " + message);

                    if (!success)
                    {
                        return (false, message);
                    }

                    //where the reply returns the Virtual Service's configuration, check that it
                    //holds the certificate rather than relying on the success status alone.
                    var fields = doc?.Root?.Element("Success")?.Element("Data");

                    // The check applies only when mustInclude is set and the reply carries the
                    // service's Index; a reply without that data is accepted on its status alone.
                    if (mustInclude != null && fields?.Element("Index") != null && !CertificateNames(fields.Element("CertFile")?.Value).Contains(mustInclude, StringComparer.OrdinalIgnoreCase))
                    {
                        return (false, "the LoadMaster did not apply the change");
                    }

                    return (true, message);
                }
                catch (Exception ex) when (ex is LoadMasterApiException or HttpRequestException or TaskCanceledException)
                {
                    _log?.Debug("{Prefix}: could not set the certificates of Virtual Service {Label:l}: {Error:l}", LogPrefix, virtualService.Label, ex.Message);
                    // Every failure, including a refused sign-in or a timeout, comes back as a
                    // result rather than an exception, so one service's failure does not stop the
                    // others.
                    return (false, ex is TaskCanceledException ? "the request timed out" : ex.Message);
                }
            }

            /// <summary>
            /// Splitting with an empty separator array splits on any whitespace, and empty entries
            /// are dropped: 'a  b' gives 'a' and 'b', and null or empty gives an empty list.
            /// </summary>
            private static List<string> CertificateNames(string certFile) => (certFile ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).ToList();

            /// <summary>
            /// Sends a command as an HTTP POST, with the certificate (and key) as an ASCII body.
            /// </summary>
            public async Task<(bool Success, string Message, XDocument Doc)> Post(string command, Dictionary<string, string> query, string body, CancellationToken cancellationToken)
            {
                // The body is encoded as ASCII, so it is expected to be PEM text.
                using var content = new ByteArrayContent(Encoding.ASCII.GetBytes(body));
                using var response = await _http.PostAsync(GetRequestUri(command, query), content, cancellationToken);

                // A refused sign-in or unreadable reply throws from ReadResult; any other
                // rejection comes back with Success false.
                return await ReadResult(command, response);
            }

            private string GetRequestUri(string command, Dictionary<string, string> query)
            {
                var q = new List<KeyValuePair<string, string>>();

                //an API key is sent with each command.
                if (_signIn.UsesApiKey)
                {
                    q.Add(new KeyValuePair<string, string>("apikey", _signIn.ApiKey));
                }

                q.AddRange(query ?? new Dictionary<string, string>());

                // Keys and values are percent-escaped; with no API key and no query the bare
                // command is returned.
                return q.Any() ? command + "?" + string.Join("&", q.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))) : command;
            }

            /// <summary>
            /// Reads the LoadMaster's XML reply, a '&lt;Response&gt;' element holding either a
            /// '&lt;Success&gt;' or an '&lt;Error&gt;' element.
            /// </summary>
            private async Task<(bool Success, string Message, XDocument Doc)> ReadResult(string command, HttpResponseMessage response)
            {
                var content = await response.Content.ReadAsStringAsync();

                //a reply may carry output before the XML, so the XML is taken from its declaration
                //or its Response element and anything before that is reported.
                var start = content.IndexOf("<?xml", StringComparison.Ordinal);

                // A reply with no XML declaration is looked for from its Response element instead.
                if (start < 0)
                {
                    start = content.IndexOf("<Response", StringComparison.Ordinal);
                }

                // Only text before the XML counts as stray; when the XML starts at the beginning
                // or neither marker is found, there is none.
                var stray = Summarize(start > 0 ? content[..start] : "");

                XDocument doc = null;

                try
                {
                    // When neither marker is found the whole text is parsed; a parse failure is
                    // logged and leaves doc null, which the checks below turn into an exception.
                    doc = XDocument.Parse(start > 0 ? content[start..] : content);
                }
                catch (XmlException ex)
                {
                    _log?.Debug("{Prefix}: response to '{Command:l}' is not XML ({ContentType:l}, {Length} characters, {Error:l}): {Body:l}",
                        LogPrefix, command, response.Content.Headers.ContentType?.ToString() ?? "no content type", content.Length, ex.Message, Summarize(content));
                }

                var reply = doc?.Root;
                var error = reply?.Element("Error")?.Value?.Trim();

                // Stray output is joined to the error text; an 'ok' reply does not return that
                // text, so it only shows up in failures.
                if (stray.Any())
                {
                    _log?.Debug("{Prefix}: response to '{Command:l}' has output before the XML: {Detail:l}", LogPrefix, command, stray);
                    error = string.IsNullOrEmpty(error) ? stray : error + " (" + stray + ")";
                }

                //401 or 403: the sign-in details or the user's rights were refused.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // Refused sign-in is checked before the reply's shape, so a 401 or 403 throws
                    // even when the body is not XML, and the message names the sign-in form in
                    // use.
                    var subject = _signIn.UsesApiKey ? "the API key" : "the username and password";
                    throw new LoadMasterApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(error) ? "" : ": " + error)}). Check {subject}, that the user can manage certificates, and that the API interface is enabled (Certificates & Security > Remote Access).");
                }

                // Any reply whose root is not Response, including one that could not be parsed,
                // throws.
                if (reply == null || reply.Name.LocalName != "Response")
                {
                    //no well-formed reply at all points at the address or the API being disabled,
                    //rather than at any one command.
                    var detail = Summarize(content);
                    // The address hint is given only until some command has had a well-formed
                    // reply.
                    var hint = _hasValidResponse ? "" : " Check the LoadMaster Address and that the API interface is enabled (Certificates & Security > Remote Access).";
                    throw new LoadMasterApiException($"unexpected response to '{command}' (HTTP {(int)response.StatusCode}).{hint}" + (detail.Length > 0 ? " Response: " + detail : ""));
                }

                _hasValidResponse = true;

                // Success is decided only by code='ok' on Response, not by the HTTP status; the
                // Success element's text becomes the message.
                if (string.Equals((string)reply.Attribute("code"), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return (true, reply.Element("Success")?.Value, doc);
                }

                _log?.Debug("{Prefix}: '{Command:l}' returned stat {Stat:l}, code {Code:l}: {Error:l}", LogPrefix, command, (string)reply.Attribute("stat") ?? "(none)", (string)reply.Attribute("code") ?? "(none)", string.IsNullOrWhiteSpace(error) ? "(no error message)" : error);

                // A failure with no Error text gets a generic message naming the command and the
                // HTTP status.
                return (false, string.IsNullOrWhiteSpace(error) ? $"'{command}' failed (HTTP {(int)response.StatusCode})" : error, doc);
            }

            /// <summary>
            /// A reply body, turned into something that fits on one line of a failure message and
            /// keeps none of the request's API key.
            /// </summary>
            private string Summarize(string text)
            {
                // Blank lines and lines starting 'Content-Type:' or 'Status:' are dropped, so
                // header lines printed before the XML are not reported as stray output.
                var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0
                    && !l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)
                    && !l.StartsWith("Status:", StringComparison.OrdinalIgnoreCase));

                var flat = string.Join(" ", lines);

                //keep the API key out of failure messages and logs.
                if (_signIn.UsesApiKey)
                {
                    // The escaped form is masked before the raw one, so the key is hidden whether
                    // it appears as sent in a query string or as typed.
                    flat = flat.Replace(Uri.EscapeDataString(_signIn.ApiKey), "***", StringComparison.Ordinal).Replace(_signIn.ApiKey, "***", StringComparison.Ordinal);
                }

                // Example: 450 characters keep the first 400 followed by '...'.
                return flat.Length <= MaxResponseDetailLength ? flat : flat[..MaxResponseDetailLength] + "...";
            }

            /// <summary>
            /// Releases the HttpClient; Deploy's using block calls this after the last request.
            /// </summary>
            public void Dispose() => _http.Dispose();
        }
    }
}
