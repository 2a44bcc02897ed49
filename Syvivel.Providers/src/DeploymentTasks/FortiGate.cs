/*
 * Deploys a certificate to a firewall over its management REST API, runs the same steps as a
 * preview, and ends by summing up the outcome. Execute runs Validate first; Validate checks the
 * settings locally and, in preview mode only, runs Deploy with apply false, so a preview connects
 * but changes nothing. Deploy takes a fixed order: list the certificates and check the unit's HA
 * role and cfg-save mode, find the previous certificates and where they are used, import or reuse
 * the target, move each reference, then delete the old certificates that nothing still uses.
 * FortiOsClient sends every request, and its failures reach Deploy as failed results or
 * exceptions, which Deploy turns into ActionResult entries.
 */
namespace Syvivel.Providers.DeploymentTasks
{
  /// <summary>
  /// Deployment task provider for FortiGate firewalls, appliances and VMs.
  ///
  /// Certificate deployment uses the FortiOS REST API: the device certificate is imported
  /// as a local certificate with a per-deployment name, any references to the previous
  /// certificate (the admin interface, SSL VPN portals, virtual IPs and SSL inspection
  /// profiles etc) are moved to it, and previous certificates are then deleted.
  /// Optionally the previous certificate can be kept for quick manual rollback.
  /// </summary>
  public class FortiGate : IDeploymentTaskProvider
  {
    /// <summary>
    /// One entry from the available-certificates listing: Source "factory" is never replaced,
    /// reused or deleted; QType is passed to the object usage query; Fingerprint is normalized hex;
    /// Range "global" picks the global delete path.
    /// </summary>
    private sealed record LocalCertificate(string Name, string Source, int QType, string Fingerprint, string Range);

    /// <summary>
    /// Null AdminServerCerts never occurs here, but the whole record is null when system/global
    /// could not be read, so callers use it null-safely.
    /// </summary>
    private sealed record SystemGlobalInfo(string CfgSave, List<string> AdminServerCerts);

    /// <summary>
    /// Limits only the configured base name; Deploy appends an underscore and a 12-digit timestamp
    /// to it.
    /// </summary>
    private const int MaxNameLength = 22;
    private const string LogPrefix = "FortiGate";

    /// <summary>
    /// First character must be a letter, digit or underscore, followed by at most 21 more of
    /// letters, digits, '.', '-' or '_', so at most 22 characters in all.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ValidName = new(
      $"^[A-Za-z0-9_][A-Za-z0-9_.-]{{0,{MaxNameLength - 1}}}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Accepts 1 to 31 characters; the value is sent as the vdom query parameter on every request,
    /// and "global" in any case also switches import scope and delete path.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ValidVdom = new(
      "^[A-Za-z0-9_.-]{1,31}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Describes a reference to a certificate object, such as an interface, SSL VPN portal, virtual IP or VIP group.
    /// </summary>
    private sealed record CertificateReference(string Certificate, string Path, string Name, string MKey, string Attribute)
    {
      /// <summary>
      /// Matches both usage-endpoint results and the synthetic reference FindReferences builds from
      /// the global settings, so the admin interface is always ordered last and tracked the same
      /// way.
      /// </summary>
      public bool IsAdminServerCert =>
        Path == "system" && Name == "global" && Attribute == "admin-server-cert";

      /// <summary>
      /// For Path "firewall", Name "vip", MKey "web" and Attribute "ssl-certificate" this yields
      /// "firewall.vip 'web' ssl-certificate"; with a null MKey the quoted part is left out.
      /// </summary>
      public string Description => IsAdminServerCert
        ? "the admin interface"
        : $"{Path}.{Name}{(MKey != null ? " '" + MKey + "'" : "")} {Attribute}";
    }

    /// <summary>
    /// ErrorCode holds the JSON "error" field when it parses as an integer; Body is the parsed
    /// response, null when it was not JSON.
    /// </summary>
    private sealed record FortiOsResult(bool IsSuccess, int? ErrorCode, string Message, System.Text.Json.Nodes.JsonNode Body);

    /// <summary>
    /// The parameter keys here are the ones GetSettings reads by name, and the API token is read
    /// from the credential key "api_token", so renaming a key here needs the same change there.
    /// </summary>
    public static Syvivel.Models.Config.DeploymentProviderDefinition Definition { get; } = new()
    {
      Id = "Syvivel.Providers.DeploymentTasks.FortiGate",
      Title = "Deploy to FortiGate",
      ProviderCategoryId = "firewalls",
      Icon = "fortinet",
      IsExperimental = false,
      UsageType = Syvivel.Models.Config.DeploymentProviderUsage.Firewalls,
      SupportedContexts = Syvivel.Models.Config.DeploymentContextType.CertificateManagement,
      ExternalCredentialType = "Syvivel.StandardChallenges.ApiToken",
      RequiresManagementHub = true,
      Description = "Import the certificate to a FortiGate using the FortiOS REST API, and move everything that used the previous certificate (admin interface, SSL VPN, virtual IPs, SSL inspection profiles etc) to it.",
      ProviderParameters = [
        new Syvivel.Models.Config.ProviderParameter{ Key = "fgt_address", Name = "FortiGate Address", IsRequired = true, IsCredential = false,
          Type = Syvivel.Models.Config.OptionType.String, Description = "Management address, e.g. https://192.168.1.99 or https://fw.example.com:10443" },
        new Syvivel.Models.Config.ProviderParameter{ Key = "cert_name", Name = "Certificate Name", IsRequired = true, IsCredential = false,
          Type = Syvivel.Models.Config.OptionType.String, Description = "Base name of the local certificate, e.g. www_example_com (up to " + MaxNameLength + " characters). Each deployment is imported as <name>_<date and time>, replacing the previous one." },
        new Syvivel.Models.Config.ProviderParameter{ Key = "vdom", Name = "VDOM", IsRequired = false, IsCredential = false,
          Type = Syvivel.Models.Config.OptionType.String, Value = "root", Description = "The VDOM to import the certificate into (default: root). Use global on multi-VDOM FortiGates when updating the admin interface certificate or sharing a certificate across VDOMs." },
        new Syvivel.Models.Config.ProviderParameter{ Key = "keep_previous_cert", Name = "Keep Previous Certificate", IsRequired = false, IsCredential = false,
          Type = Syvivel.Models.Config.OptionType.Boolean, Value = "false", Description = "Keep the previous deployment's certificate on the FortiGate for quick manual rollback, deleting only older ones." },
        new Syvivel.Models.Config.ProviderParameter{ Key = "allow_invalid_tls", Name = "Allow Untrusted FortiGate Certificate", IsRequired = false, IsCredential = false,
          Type = Syvivel.Models.Config.OptionType.Boolean, Value = "false", Description = "Connect even if the FortiGate management certificate is not trusted (e.g. the default self-signed certificate)." }
      ]
    };

    /// <summary>
    /// A definition passed in by the caller wins over the static one.
    /// </summary>
    public Syvivel.Models.Config.DeploymentProviderDefinition GetDefinition(Syvivel.Models.Config.DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

    public async Task<List<Syvivel.Models.Config.ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
    {
      var validation = await Validate(execParams);
      // In preview mode Validate has already run Deploy without applying, so its results are the
      // whole answer; any failed local check also stops here before a connection is made.
      if (execParams.IsPreviewOnly || validation.Any(r => !r.IsSuccess))
      {
        return validation;
      }

      // Validate only checks the settings here, so this is the only connection made outside
      // preview.
      return await Deploy(execParams, apply: true);
    }

    public async Task<List<Syvivel.Models.Config.ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
    {
      var results = new List<Syvivel.Models.Config.ActionResult>();
      // Settings are read fresh from the execution parameters on each call, so Validate and Deploy
      // always see the same trimmed values.
      var settings = GetSettings(execParams);

      Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.ValidateAddress(settings.Address, "FortiGate Address", results);

      // A whitespace-only name fails here rather than against the pattern, giving the clearer
      // message.
      if (string.IsNullOrWhiteSpace(settings.CertName))
      {
        results.Add(new Syvivel.Models.Config.ActionResult("Certificate Name is required.", false));
      }
      else if (!ValidName.IsMatch(settings.CertName))
      {
        results.Add(new Syvivel.Models.Config.ActionResult($"Certificate Name may only contain letters, numbers, '.', '-' and '_', up to {MaxNameLength} characters.", false));
      }

      // An empty VDOM never reaches this check, because GetSettings replaces it with "root".
      if (!ValidVdom.IsMatch(settings.Vdom))
      {
        results.Add(new Syvivel.Models.Config.ActionResult("VDOM must be a VDOM name, e.g. root or global.", false));
      }

      // Deploy trims the token without a null check, so this check is what guarantees a token
      // before Deploy runs.
      if (string.IsNullOrWhiteSpace(GetApiToken(execParams)))
      {
        results.Add(new Syvivel.Models.Config.ActionResult("A FortiGate REST API token credential is required.", false));
      }

      if (execParams.IsPreviewOnly)
      {
        // as preview considers all options, also check the attempt to connect
        if (!results.Any(r => !r.IsSuccess))
        {
          // Runs only when every local check passed, so a bad address or name is reported without
          // a connection attempt.
          results.AddRange(await Deploy(execParams, apply: false));
        }
      }

      return results;
    }

    /// <summary>
    /// With apply false it reads from the device and builds one summary result; with apply true it
    /// imports, moves references and deletes, and every device error is returned as a failed result
    /// instead of thrown.
    /// </summary>
    private async Task<List<Syvivel.Models.Config.ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
    {
      var results = new List<Syvivel.Models.Config.ActionResult>();
      var settings = GetSettings(execParams);
      var log = execParams.Log;
      var cancellationToken = execParams.CancellationToken;
      // The comparison ignores case, so "Global" is treated as global scope; the original text is
      // still sent as the vdom query parameter.
      var isGlobal = string.Equals(settings.Vdom, "global", StringComparison.OrdinalIgnoreCase);
      var scope = isGlobal ? "global" : "vdom";

      // In preview a missing certificate is allowed so the connection and the current state can
      // still be shown.
      var certResult = await Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.LoadCertificate(execParams);
      if (!certResult.IsSuccess)
      {
        results.Add(new Syvivel.Models.Config.ActionResult(certResult.Message, false));
        return results;
      }

      var cert = certResult.Result;

      log?.Debug("{Prefix}: {Mode:l} to {Address:l}, VDOM {Vdom:l} (scope {Scope:l}), certificate name '{CertName:l}', keep previous: {KeepPrevious}, allow untrusted device certificate: {AllowInvalidTls}",
        LogPrefix, apply ? "deploying" : "previewing", settings.Uri, settings.Vdom, scope, settings.CertName, settings.KeepPreviousCert, settings.AllowInvalidTls);

      Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.LogCertificate(log, LogPrefix, cert);

      // Preview continues with a null certificate; the fingerprints are then null, so no existing
      // match is found and the preview reports that nothing has been issued.
      if (cert == null && apply)
      {
        results.Add(new Syvivel.Models.Config.ActionResult("No certificate to deploy.", false));
        return results;
      }

      // The token is not null here because Validate has rejected a missing one on both paths that
      // call Deploy.
      using var client = new FortiOsClient(settings.Uri, GetApiToken(execParams).Trim(), settings.Vdom, settings.AllowInvalidTls, log);

      try
      {
        log?.Debug("{Prefix}: authenticating with the API token credential", LogPrefix);

        // The first request; a rejected token or untrusted host throws FortiOsApiException from
        // Send here, before anything else is read.
        var available = await client.ListCertificates(cancellationToken);

        // Checked before any change, so a task pointed at a secondary unit changes nothing.
        if (await client.IsHaSecondaryUnit(cancellationToken))
        {
          results.Add(new Syvivel.Models.Config.ActionResult($"FortiGate: {settings.Uri} is a secondary unit in an HA cluster. Point the task at the HA cluster's primary management address instead; nothing was changed.", false));
          return results;
        }

        // Null when system/global is unreadable; cfg-save is then not checked and the admin
        // certificate is found only through the usage endpoint.
        var globalSettings = await client.GetSystemGlobal(cancellationToken);
        var cfgSave = globalSettings?.CfgSave;

        // Stops before any change, since the device would discard unsaved API changes in this
        // mode.
        if (string.Equals(cfgSave, "revert", StringComparison.OrdinalIgnoreCase))
        {
          results.Add(new Syvivel.Models.Config.ActionResult("FortiGate: configuration save mode (cfg-save) is set to 'revert', so nothing was changed. Unsaved changes are automatically reverted by FortiOS; set cfg-save to 'automatic' (or 'manual') before automating certificate deployment.", false));
          return results;
        }

        // Only a warning: the result is marked successful, so deployment goes on and the final
        // summary is still added.
        if (string.Equals(cfgSave, "manual", StringComparison.OrdinalIgnoreCase))
        {
          var warning = "FortiGate: configuration save mode (cfg-save) is set to 'manual'. Changes made via the REST API may not persist across a reboot until the configuration is saved (execute cfg save).";
          log?.Warning(warning);
          results.Add(new Syvivel.Models.Config.ActionResult(warning, true) { IsWarning = true });
        }

        // Matches the base name alone or with the 12-digit timestamp suffix that Deploy appends;
        // for base name "www" it matches "www" and "www" plus an underscore and 12 digits, but not
        // "www_old".
        var previousName = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(settings.CertName) + "(_\\d{12})?$");
        // Both are lowercase hex without separators, the same form NormalizeHex gives the device's
        // fingerprints, so plain string equality works.
        var (leafSha256, leafSha1) = GetCertFingerprints(cert);

        // When the same certificate is already on the device (for example after a retried run), it
        // is reused instead of imported twice.
        var existingMatch = FindExistingCertificate(available, previousName, leafSha256, leafSha1, isGlobal);

        // Excludes the reused certificate by name so it is never treated as something to replace
        // or delete; factory certificates are always excluded.
        var previous = available.Where(c => previousName.IsMatch(c.Name) && c.Source != "factory"
                                            && (existingMatch == null || !string.Equals(c.Name, existingMatch.Name, StringComparison.Ordinal))).ToList();

        log?.Debug("{Prefix}: found {Count} certificates, existing match: {Existing:l}, previous certificates to replace: {Previous:l}",
          LogPrefix, available.Count, existingMatch?.Name ?? "none", previous.Count == 0 ? "none" : string.Join(", ", previous.Select(p => $"'{p.Name}' (source {p.Source ?? "unknown"}, q_type {p.QType})")));

        var references = new List<CertificateReference>();

        // All usage lookups happen before any change; FindReferences throws on failure, which
        // aborts the run with nothing changed.
        foreach (var old in previous)
        {
          // References to every previous certificate are collected together, so one run also moves
          // settings still pointing at older deployments.
          var refs = await client.FindReferences(old, globalSettings, cancellationToken);
          log?.Debug("{Prefix}: '{Name:l}' is used by: {References:l}", LogPrefix, old.Name, refs.Count == 0 ? "nothing" : string.Join(", ", refs.Select(r => r.Description)));
          references.AddRange(refs);
        }

        // New names take the UTC time as 12 digits, two each for year, month, day, hour, minute
        // and second, which fits the suffix the name pattern accepts and makes names sort by age.
        var targetName = existingMatch?.Name ?? $"{settings.CertName}_{DateTime.UtcNow:yyMMddHHmmss}";

        log?.Debug("{Prefix}: target certificate name '{TargetName:l}' ({Action:l})", LogPrefix, targetName, existingMatch != null ? "reusing existing" : "importing new");

        // Passes an empty still-used set, so the preview assumes every reference move succeeds.
        var previewToDelete = SelectCertificatesToDelete(previous, new HashSet<string>(), settings.KeepPreviousCert);
        // With keep enabled, whatever previous certificates are not scheduled for deletion are
        // reported as kept; otherwise nothing is reported as kept.
        var previewKept = settings.KeepPreviousCert ? previous.Except(previewToDelete).ToList() : new List<LocalCertificate>();

        // Everything above only reads from the device, so the preview returns here without any
        // change.
        if (!apply)
        {
          var preview = new System.Text.StringBuilder($"Connected to FortiGate {settings.Uri} (VDOM {settings.Vdom}). ");

          // An existing match is reused as is, so the preview also shows what currently uses it.
          if (existingMatch != null)
          {
            preview.Append($"Certificate is already imported as '{existingMatch.Name}'");
            // Looked up only for the preview text; with apply true the reused certificate's own
            // references are left as they are.
            var currentRefs = await client.FindReferences(existingMatch, globalSettings, cancellationToken);
            log?.Debug("{Prefix}: '{Name:l}' is currently used by: {References:l}", LogPrefix, existingMatch.Name, currentRefs.Count == 0 ? "nothing" : string.Join(", ", currentRefs.Select(r => r.Description)));

            if (references.Any())
            {
              preview.Append($", move {references.Count} reference(s) to it ({string.Join(", ", references.Select(r => r.Description))})");
            }

            if (currentRefs.Any())
            {
              preview.Append($", currently used by {currentRefs.Count} target(s) which will be updated on the next renewal ({string.Join(", ", currentRefs.Select(r => r.Description))})");
            }
            else if (!references.Any())
            {
              preview.Append(", not currently used by any settings (select it on the FortiGate where it should be used so future renewals update them automatically)");
            }
          }
          else
          {
            // With no certificate yet, the wording says what deploying would do once one exists,
            // using the name that would be generated now.
            preview.Append(cert == null ? "No certificate has been issued yet. Deploying would import" : "Would import");
            preview.Append($" it as local certificate '{targetName}'");
            if (references.Any())
            {
              preview.Append($", move {references.Count} reference(s) to it ({string.Join(", ", references.Select(r => r.Description))})");
            }
          }

          // The preview ends with delete and keep details and a final period, so the summary is
          // always one sentence.
          if (previewToDelete.Any())
          {
            preview.Append($", then delete {string.Join(", ", previewToDelete.Select(p => "'" + p.Name + "'"))}");
          }

          if (previewKept.Any())
          {
            preview.Append($", keeping {string.Join(", ", previewKept.Select(p => "'" + p.Name + "'"))}");
          }

          preview.Append('.');

          results.Add(new Syvivel.Models.Config.ActionResult(preview.ToString(), true));
          return results;
        }

        // Import is skipped entirely when a matching certificate is already present, so a rerun
        // does not create duplicates.
        if (existingMatch == null)
        {
          // intermediate CA certificates are imported separately, disregard 'already exists' responses
          foreach (var intermediate in cert.Intermediates)
          {
            log?.Debug("{Prefix}: importing intermediate CA certificate '{Subject:l}' ({Thumbprint:l})", LogPrefix, intermediate.Subject, intermediate.Thumbprint);
            // Each intermediate goes to the CA store separately, with the same global or VDOM
            // scope as the leaf.
            var intermediateResult = await client.Monitor("vpn-certificate/ca/import", new System.Text.Json.Nodes.JsonObject
            {
              ["import_method"] = "file",
              ["scope"] = scope,
              ["file_content"] = Base64(intermediate.Pem)
            }, cancellationToken);

            log?.Debug("{Prefix}: intermediate CA certificate '{Subject:l}' {Outcome:l}", LogPrefix, intermediate.Subject,
              intermediateResult.IsSuccess ? "imported" : intermediateResult.ErrorCode == -328 ? "already exists" : "import failed: " + intermediateResult.Message);

            // Error -328, which the log above reports as already existing, is not a failure; any
            // other failure is only a warning, and the leaf import still goes ahead.
            if (!intermediateResult.IsSuccess && intermediateResult.ErrorCode != -328)
            {
              var warning = $"FortiGate: could not import intermediate certificate {intermediate.Subject}: {intermediateResult.Message}";
              log?.Warning(warning);
              results.Add(new Syvivel.Models.Config.ActionResult(warning, true) { IsWarning = true });
            }
          }

          // The leaf import below sends the certificate followed by its intermediates as one PEM,
          // and the private key separately.
          log?.Information($"FortiGate: importing certificate as '{targetName}' on {settings.Uri} (scope {scope})");

          // the certificate with its chain, and the key, are sent as base64 encoded PEM
          var importResult = await client.Monitor("vpn-certificate/local/import", new System.Text.Json.Nodes.JsonObject
          {
            ["type"] = "regular",
            ["certname"] = targetName,
            ["scope"] = scope,
            ["file_content"] = Base64(cert.CertPem + string.Concat(cert.Intermediates.Select(i => i.Pem))),
            ["key_file_content"] = Base64(cert.KeyPem)
          }, cancellationToken);

          // A failed leaf import returns at once, before any reference is moved or certificate
          // deleted.
          log?.Debug("{Prefix}: import of '{TargetName:l}' {Outcome:l}", LogPrefix, targetName, importResult.IsSuccess ? "succeeded" : "failed: " + importResult.Message);

          if (!importResult.IsSuccess)
          {
            results.Add(new Syvivel.Models.Config.ActionResult($"FortiGate: failed to import certificate '{targetName}', nothing was changed: {importResult.Message}", false));
            return results;
          }
        }
        else
        {
          log?.Information($"FortiGate: certificate is already imported as '{targetName}' on {settings.Uri}");
        }

        // update references first; certificates still referenced by settings that could not be updated are not deleted
        var stillUsed = new HashSet<string>();
        // Set only after the admin interface reference moves successfully, and it turns on
        // connection-level retries for the deletions that follow.
        var movedAdminCert = false;

        // OrderBy on a bool puts false first, so all other references move before the admin
        // interface and later requests are not made over a connection whose certificate has just
        // changed.
        foreach (var reference in references.OrderBy(r => r.IsAdminServerCert)) // the admin interface last
        {
          log?.Information($"FortiGate: moving {reference.Description} from '{reference.Certificate}' to '{targetName}'");

          // Each move reads the object and writes back only the one attribute; a failed move is
          // returned as a result and does not stop the other moves.
          var moveResult = await client.MoveReference(reference, targetName, cancellationToken);

          log?.Debug("{Prefix}: moving {Reference:l} {Outcome:l}", LogPrefix, reference.Description, moveResult.IsSuccess ? "succeeded" : "failed: " + moveResult.Message);

          // A successful move needs no result entry; the final summary lists all references once.
          if (moveResult.IsSuccess)
          {
            if (reference.IsAdminServerCert)
            {
              movedAdminCert = true;
            }
          }
          else
          {
            // The old certificate stays on the device because a setting still uses it, and the
            // failed result added below also suppresses the final summary.
            stillUsed.Add(reference.Certificate);

            // The VDOM hint is added only for the admin interface, outside global scope, and only
            // when the device returns error -651.
            var hint = reference.IsAdminServerCert && !isGlobal && moveResult.ErrorCode == -651
              ? " (on multi-VDOM FortiGates, updating the admin interface certificate requires setting VDOM to 'global')"
              : "";

            results.Add(new Syvivel.Models.Config.ActionResult($"FortiGate: certificate '{targetName}' was {(existingMatch != null ? "reused" : "imported")}, but {reference.Description} could not be changed to use it, so it still uses '{reference.Certificate}': {moveResult.Message}{hint}", false));
          }
        }

        if (stillUsed.Any())
        {
          log?.Debug("{Prefix}: keeping previous certificates still in use: {Names:l}", LogPrefix, string.Join(", ", stillUsed.Select(n => $"'{n}'")));
        }

        // Computed after the moves so certificates still in use are excluded; with keep enabled
        // the newest of the rest is also kept.
        var toDelete = SelectCertificatesToDelete(previous, stillUsed, settings.KeepPreviousCert);

        // A failed deletion is only a warning and the loop goes on with the next certificate.
        foreach (var old in toDelete)
        {
          log?.Debug("{Prefix}: deleting previous certificate '{Name:l}'", LogPrefix, old.Name);
          // An HttpRequestException that outlasts the retries comes back as a failed result, but a
          // FortiOsApiException from Send still reaches the catch below.
          var deleteResult = await client.DeleteCertificate(old, isGlobal, movedAdminCert, cancellationToken);

          if (!deleteResult.IsSuccess)
          {
            var warning = $"FortiGate: could not delete previous certificate '{old.Name}': {deleteResult.Message}";
            log?.Warning(warning);
            results.Add(new Syvivel.Models.Config.ActionResult(warning, true) { IsWarning = true });
          }
        }

        // Warnings are successful results, so the summary is still added after a warning but not
        // after a failed move.
        if (!results.Any(r => !r.IsSuccess))
        {
          var suffix = new System.Text.StringBuilder();

          // Reports an up-to-date certificate only when nothing was imported, moved or deleted on
          // this run.
          if (existingMatch != null && !references.Any() && !toDelete.Any())
          {
            suffix.Append($"FortiGate: certificate '{targetName}' is already imported and up to date.");
          }
          else
          {
            suffix.Append(existingMatch != null ? $"FortiGate: reused already-imported certificate '{targetName}'" : $"FortiGate: imported certificate '{targetName}'");
            suffix.Append(references.Any() ? $" and moved {references.Count} reference(s) to it ({string.Join(", ", references.Select(r => r.Description))})." : ".");

            // A fresh import that nothing used yet needs the user to select it once; later runs
            // then find it through the usage lookup.
            if (existingMatch == null && !references.Any())
            {
              suffix.Append(" Nothing used the previous certificate, so select it where it should be used on the FortiGate. Later renewals move those settings automatically.");
            }
          }

          results.Add(new Syvivel.Models.Config.ActionResult(suffix.ToString(), true));
        }

        return results;
      }
      catch (FortiOsApiException apiEx)
      {
        // Raised by Send for rejected credentials or a non-JSON response, or by the client when
        // listing or usage lookup fails; the message already explains the problem.
        log?.Debug("{Prefix}: {Error:l}", LogPrefix, apiEx.Message);
        results.Add(new Syvivel.Models.Config.ActionResult("FortiGate: " + apiEx.Message, false));
        return results;
      }
      catch (System.Net.Http.HttpRequestException httpEx)
      {
        // Covers connection and TLS failures; the hint refers to the untrusted-certificate option
        // by its display name.
        log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.Uri, Syvivel.Providers.Deployment.Core.Shared.DebugLog.Describe(httpEx));
        results.Add(new Syvivel.Models.Config.ActionResult($"FortiGate: could not connect to {settings.Uri}: {httpEx.Message}" +
          Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted FortiGate Certificate"), false));
        return results;
      }
      catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
        // The filter separates an HTTP timeout from a real cancellation, which is left to
        // propagate to the caller.
        log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.Uri);
        results.Add(new Syvivel.Models.Config.ActionResult($"FortiGate: request to {settings.Uri} timed out.", false));
        return results;
      }
    }

    /// <summary>
    /// Encodes the PEM text as ASCII bytes, which holds for PEM since its text is ASCII only.
    /// </summary>
    private static string Base64(string pem) => Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(pem));

    /// <summary>
    /// Turns "AB:CD ef" into "abcdef"; null or blank input gives null, so an unknown fingerprint
    /// never equals a computed one.
    /// </summary>
    private static string NormalizeHex(string value)
    {
      return string.IsNullOrWhiteSpace(value) ? null : value.Replace(":", "").Replace(" ", "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns the leaf's SHA-256 hash and SHA-1 thumbprint in lowercase hex, or two nulls when
    /// there is no certificate PEM.
    /// </summary>
    private static (string Sha256, string Sha1) GetCertFingerprints(Syvivel.Providers.Deployment.Core.Shared.DeviceCertificate cert)
    {
      if (cert == null || string.IsNullOrWhiteSpace(cert.CertPem))
      {
        return (null, null);
      }

      using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(cert.CertPem);
      // Thumbprint is the SHA-1 hash in uppercase hex, so both values are lowercased to match
      // NormalizeHex.
      return (certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant(), certificate.Thumbprint.ToLowerInvariant());
    }

    /// <summary>
    /// Find an already-imported certificate matching the deployment certificate by its SHA-256 or SHA-1 fingerprint,
    /// preferring one that follows the configured name. When deploying to global scope, only global certificates
    /// are considered.
    /// </summary>
    private static LocalCertificate FindExistingCertificate(List<LocalCertificate> available, System.Text.RegularExpressions.Regex previousName, string leafSha256, string leafSha1, bool isGlobal)
    {
      // Without fingerprints nothing can match, which also covers the preview with no issued
      // certificate.
      if (leafSha256 == null && leafSha1 == null)
      {
        return null;
      }

      // A certificate with an empty Range counts as usable in global scope too; in VDOM scope the
      // range is not checked at all.
      var matches = available.Where(c => c.Source != "factory" && c.Fingerprint != null && (c.Fingerprint == leafSha256 || c.Fingerprint == leafSha1))
        .Where(c => !isGlobal || string.IsNullOrEmpty(c.Range) || string.Equals(c.Range, "global", StringComparison.OrdinalIgnoreCase))
        .ToList();

      // A fingerprint match under another name, such as one imported by hand, is still reused when
      // none follows the configured name.
      return matches.FirstOrDefault(c => previousName.IsMatch(c.Name)) ?? matches.FirstOrDefault();
    }

    /// <summary>
    /// Select the previous certificates to delete: those no longer in use, newest first. The newest is kept if requested.
    /// </summary>
    private static List<LocalCertificate> SelectCertificatesToDelete(List<LocalCertificate> previous, HashSet<string> stillUsed, bool keepPreviousCert)
    {
      // Sorting names by ordinal in descending order puts the latest 12-digit timestamp first, and
      // the bare base name sorts after all suffixed names.
      var toDelete = previous.Where(p => !stillUsed.Contains(p.Name)).OrderByDescending(p => p.Name, StringComparer.Ordinal).ToList();
      // Certificates still in use were already removed, so keeping one here keeps the newest
      // unused certificate in addition to those in use.
      return keepPreviousCert ? toDelete.Skip(1).ToList() : toDelete;
    }

    /// <summary>
    /// Determine from the system status and HA peer responses whether the unit is a secondary member of an HA cluster.
    /// </summary>
    public static bool IsHaSecondary(System.Text.Json.Nodes.JsonNode statusBody, System.Text.Json.Nodes.JsonNode haPeerBody)
    {
      // Every missing field leads to false, so an unreadable response never blocks deployment.
      var status = statusBody?["results"];
      if (string.Equals(status?["ha_mode"]?.ToString(), "standalone", StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      // The serial is taken from the top level first, then from results under either field name.
      var serial = statusBody?["serial"]?.ToString() ?? status?["serial"]?.ToString() ?? status?["serial_number"]?.ToString();
      // Without our own serial or a peer list the unit cannot be matched, and it is treated as not
      // secondary.
      if (string.IsNullOrWhiteSpace(serial) || haPeerBody?["results"] is not System.Text.Json.Nodes.JsonArray peers)
      {
        return false;
      }

      // Only the peer whose serial matches our own is checked; the other peers do not affect the
      // result.
      foreach (var peer in peers.OfType<System.Text.Json.Nodes.JsonObject>())
      {
        var peerSerial = peer["serial"]?.ToString() ?? peer["serial_no"]?.ToString();
        if (string.Equals(peerSerial, serial, StringComparison.OrdinalIgnoreCase))
        {
          // A boolean "master" flag is used when present; "true" returns false, and "false" marks
          // this unit as secondary.
          if (peer["master"] is System.Text.Json.Nodes.JsonValue m && m.TryGetValue<bool>(out var master))
          {
            return !master;
          }

          var role = peer["role"]?.ToString() ?? peer["state"]?.ToString();
          // Without the flag, the role or state text must contain secondary, slave or backup as a
          // whole word, in any case; for example "Secondary" gives true and "primary" gives false.
          return !string.IsNullOrEmpty(role) && System.Text.RegularExpressions.Regex.IsMatch(role, @"\b(secondary|slave|backup)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
      }

      // A unit missing from its own peer list is treated as not secondary.
      return false;
    }

    private static string GetApiToken(DeploymentTaskExecutionParams execParams) =>
      execParams.Credentials?.GetValueOrDefault("api_token");

    /// <summary>
    /// The address is trimmed before parsing; an empty VDOM becomes "root", and a boolean that is
    /// missing or unparsable becomes false, because TryParse leaves false on failure.
    /// </summary>
    private static (string Address, System.Uri Uri, string CertName, string Vdom, bool KeepPreviousCert, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
    {
      var parameters = execParams.Settings.Parameters;
      var address = parameters.FirstOrDefault(c => c.Key == "fgt_address")?.Value?.Trim();
      var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
      var vdom = parameters.FirstOrDefault(c => c.Key == "vdom")?.Value?.Trim();
      bool.TryParse(parameters.FirstOrDefault(c => c.Key == "keep_previous_cert")?.Value, out var keepPreviousCert);
      bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

      return (address, Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.ParseAddress(address), certName, string.IsNullOrEmpty(vdom) ? "root" : vdom, keepPreviousCert, allowInvalidTls);
    }

    /// <summary>
    /// Minimal FortiOS REST API client.
    /// </summary>
    private sealed class FortiOsClient : IDisposable
    {
      private readonly System.Net.Http.HttpClient _http;
      private readonly string _vdom;
      private readonly Syvivel.Models.Providers.ILog _log;

      /// <summary>
      /// Every request is sent relative to /api/v2/ on the scheme, host and port of the address, so
      /// any path in the configured address is dropped.
      /// </summary>
      public FortiOsClient(System.Uri address, string apiToken, string vdom, bool allowInvalidTls, Syvivel.Models.Providers.ILog log)
      {
        _vdom = vdom;
        _log = log;

        _http = Syvivel.Providers.Deployment.Core.Shared.NetworkDevice.CreateHttpClient(
          new System.Uri(address.GetLeftPart(System.UriPartial.Authority) + "/api/v2/"), allowInvalidTls, null, log, LogPrefix);
        // The bearer token goes on every request; TryAddWithoutValidation adds it without
        // header-format checks.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + apiToken);
      }

      public async Task<List<LocalCertificate>> ListCertificates(CancellationToken cancellationToken)
      {
        // Failure here throws, because without the certificate list there is nothing to compare or
        // replace.
        var response = await Send(HttpMethod.Get, "monitor/system/available-certificates", null, null, cancellationToken);

        if (!response.IsSuccess)
        {
          throw new FortiOsApiException("could not list certificates: " + response.Message);
        }

        // A missing or non-array results field gives an empty list, and entries without a name are
        // skipped.
        var results = response.Body?["results"] as System.Text.Json.Nodes.JsonArray ?? [];

        // A q_type that does not parse becomes 0, which is then used as is in the usage query.
        return results.OfType<System.Text.Json.Nodes.JsonObject>()
          .Where(c => c["name"] != null)
          .Select(c => new LocalCertificate(c["name"].ToString(),
                                            c["source"]?.ToString(),
                                            int.TryParse(c["q_type"]?.ToString(), out var qType) ? qType : 0,
                                            NormalizeHex(c["fingerprint"]?.ToString()),
                                            c["range"]?.ToString()))
          .ToList();
      }

      /// <summary>
      /// Detect a secondary unit of an HA cluster over the API itself. Best effort: on any failure reading
      /// the status or the HA peers, deployment proceeds.
      /// </summary>
      public async Task<bool> IsHaSecondaryUnit(CancellationToken cancellationToken)
      {
        // a 403 response is returned as a failed result, in which case the check is skipped
        var status = await Send(HttpMethod.Get, "monitor/system/status", null, null, cancellationToken, allowForbidden: true);
        // A 403 or any API error skips the check rather than failing, because of allowForbidden
        // above.
        if (!status.IsSuccess)
        {
          _log?.Debug("{Prefix}: could not read system status, skipping HA role check: {Error:l}", LogPrefix, status.Message);
          return false;
        }
        // The same standalone test as IsHaSecondary, repeated here to skip the peer request.
        if (string.Equals(status.Body?["results"]?["ha_mode"]?.ToString(), "standalone", StringComparison.OrdinalIgnoreCase))
        {
          return false; // common case, avoid the extra request
        }
        // The peer list is requested only for HA units and is also read best effort.
        var peers = await Send(HttpMethod.Get, "monitor/system/ha-peer", null, null, cancellationToken, allowForbidden: true);
        if (!peers.IsSuccess)
        {
          _log?.Debug("{Prefix}: could not read HA peers, skipping HA role check: {Error:l}", LogPrefix, peers.Message);
          return false;
        }

        return FortiGate.IsHaSecondary(status.Body, peers.Body);
      }

      /// <summary>
      /// Read the admin interface certificate (admin-server-cert) and the configuration save mode (cfg-save)
      /// from the global system settings.
      /// </summary>
      public async Task<SystemGlobalInfo> GetSystemGlobal(CancellationToken cancellationToken)
      {
        // best effort: the API user may not have read access to system/global
        var response = await Send(HttpMethod.Get, "cmdb/system/global", null, null, cancellationToken, allowForbidden: true);

        // Null here tells FindReferences and Deploy that the global settings are unknown.
        if (!response.IsSuccess)
        {
          _log?.Debug("{Prefix}: could not read system/global, so admin-server-cert and cfg-save are not checked: {Error:l}", LogPrefix, response.Message);
          return null;
        }

        // ReadAttribute accepts results either as an object or as a list holding it.
        var cfgSave = ReadAttribute(response.Body, "cfg-save")?.ToString();
        var value = ReadAttribute(response.Body, "admin-server-cert");
        // Names flattens a string, an object or a list of objects into plain certificate names.
        var certs = value == null ? new List<string>() : Names(value);

        return new SystemGlobalInfo(cfgSave, certs);
      }

      /// <summary>
      /// Find the settings that use a certificate, including the admin interface certificate from the global settings.
      /// </summary>
      public async Task<List<CertificateReference>> FindReferences(LocalCertificate certificate, SystemGlobalInfo globalSettings, CancellationToken cancellationToken)
      {
        var references = new List<CertificateReference>();

        // qtypes takes a bracketed list, so a QType of 5 is sent as "[5]", URL-encoded.
        var usage = await Send(HttpMethod.Get, "monitor/system/object/usage", $"mkey={Uri.EscapeDataString(certificate.Name)}&qtypes={Uri.EscapeDataString($"[{certificate.QType}]")}", null, cancellationToken);

        if (!usage.IsSuccess)
        {
          throw new FortiOsApiException($"could not check where certificate '{certificate.Name}' is used: {usage.Message}");
        }

        // Only currently_using is read; other parts of the usage response are ignored.
        var results = usage.Body?["results"];

        var currentlyUsing = results?["currently_using"] as System.Text.Json.Nodes.JsonArray ?? [];

        foreach (var item in currentlyUsing.OfType<System.Text.Json.Nodes.JsonObject>())
        {
          var path = item["path"]?.ToString();
          var name = item["name"]?.ToString();
          var attribute = item["attribute"]?.ToString();
          // Entries without path, name and attribute cannot be turned into a request path and are
          // skipped.
          if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(attribute))
          {
            continue;
          }

          // An empty mkey becomes null, so Description and MoveReference leave out the key
          // segment.
          var mkey = item["mkey"]?.ToString();
          references.Add(new CertificateReference(certificate.Name, path, name, string.IsNullOrEmpty(mkey) ? null : mkey, attribute));
        }

        // if the usage endpoint doesn't report the global admin-server-cert, check the global settings
        if (!references.Any(r => r.IsAdminServerCert) && (globalSettings?.AdminServerCerts.Contains(certificate.Name) ?? false))
        {
          // Added under the same path, name and attribute as a usage result, so IsAdminServerCert
          // and the ordering treat it the same way.
          references.Add(new CertificateReference(certificate.Name, "system", "global", null, "admin-server-cert"));
        }

        return references;
      }

      /// <summary>
      /// Reads the object, replaces the old certificate name in one attribute and writes that
      /// attribute back with PUT; the result of the GET or PUT is returned and never thrown, apart
      /// from Send's exceptions.
      /// </summary>
      public async Task<FortiOsResult> MoveReference(CertificateReference reference, string newName, CancellationToken cancellationToken)
      {
        // For path "firewall", name "vip" and mkey "web" this gives "cmdb/firewall/vip/web"; path
        // and name are used as given, and only the mkey is escaped.
        var objectPath = $"cmdb/{reference.Path}/{reference.Name}{(reference.MKey != null ? "/" + Uri.EscapeDataString(reference.MKey) : "")}";

        var response = await Send(HttpMethod.Get, objectPath, null, null, cancellationToken);
        if (!response.IsSuccess)
        {
          return response;
        }

        // references to multiple certificates are lists, preserve the other members as written
        var existing = ReadAttribute(response.Body, reference.Attribute);
        // Always set by one of the two branches below.
        System.Text.Json.Nodes.JsonNode value;
        // A list attribute keeps the other certificates it names, in the same order.
        if (existing is System.Text.Json.Nodes.JsonArray list)
        {
          value = new System.Text.Json.Nodes.JsonArray(list.Select(i => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
          {
            // For [{"name":"old"},{"name":"other"}] with old certificate "old", the result is
            // [{"name":"<new>"},{"name":"other"}]; each member is rebuilt holding only its name.
            ["name"] = Names(i).Contains(reference.Certificate) ? newName : Names(i).FirstOrDefault()
          }).ToArray());
        }
        else
        {
          // A single-value attribute is replaced with the new name as a plain string.
          value = newName;
        }

        _log?.Debug("{Prefix}: setting {Path:l} {Attribute:l} to {Value:l}", LogPrefix, objectPath, reference.Attribute, value.ToJsonString());

        // The PUT body holds only the changed attribute, so other fields of the object are not
        // sent.
        return await Send(HttpMethod.Put, objectPath, null, new System.Text.Json.Nodes.JsonObject { [reference.Attribute] = value }, cancellationToken);
      }

      /// <summary>
      /// Deletes one local certificate, using the global path in global scope or for a global-range
      /// certificate, and retries connection-level failures when asked to.
      /// </summary>
      public async Task<FortiOsResult> DeleteCertificate(LocalCertificate cert, bool isGlobal, bool retryOnConnectionReset, CancellationToken cancellationToken)
      {
        // factory certificates are filtered out before deletion
        var isCert = isGlobal || string.Equals(cert.Range, "global", StringComparison.OrdinalIgnoreCase);
        // The name is escaped because it becomes a path segment.
        var path = isCert ? "cmdb/certificate/local/" + Uri.EscapeDataString(cert.Name) : "cmdb/vpn.certificate/local/" + Uri.EscapeDataString(cert.Name);

        // when requested (after moving the admin interface certificate), retry if the request fails at connection level
        var retryDelays = retryOnConnectionReset ? new[] { TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(2) } : Array.Empty<TimeSpan>();

        // With the two delays there are three attempts, and without them a single attempt.
        for (var attempt = 0; attempt <= retryDelays.Length; attempt++)
        {
          try
          {
            // API errors return at once and are not retried; only HttpRequestException is.
            return await Send(HttpMethod.Delete, path, null, null, cancellationToken);
          }
          catch (System.Net.Http.HttpRequestException ex)
          {
            _log?.Debug("{Prefix}: deleting '{Name:l}' failed (attempt {Attempt}/{MaxAttempts}): {Error:l}", LogPrefix, cert.Name, attempt + 1, retryDelays.Length + 1, Syvivel.Providers.Deployment.Core.Shared.DebugLog.Describe(ex));

            // After the last attempt the exception becomes a failed result, so Deploy reports a
            // warning instead of a connection failure.
            if (attempt == retryDelays.Length)
            {
              return new FortiOsResult(false, null, ex.Message, null);
            }

            // Waits 500 ms after the first failure and 2 s after the second, and stops waiting if
            // the task is cancelled.
            await Task.Delay(retryDelays[attempt], cancellationToken);
          }
        }

        // Keeps the compiler satisfied; every path through the loop returns before this line.
        return new FortiOsResult(false, null, "Delete failed.", null);
      }

      /// <summary>
      /// Monitor calls are POSTs under monitor/, used here for both certificate imports.
      /// </summary>
      public Task<FortiOsResult> Monitor(string path, System.Text.Json.Nodes.JsonObject body, CancellationToken cancellationToken) =>
        Send(HttpMethod.Post, "monitor/" + path, null, body, cancellationToken);

      private static System.Text.Json.Nodes.JsonNode ReadAttribute(System.Text.Json.Nodes.JsonNode body, string attribute)
      {
        // results is either the object itself or a list holding it
        var results = body?["results"];
        // When results is a list, only its first element is read.
        var obj = (results is System.Text.Json.Nodes.JsonArray results_list ? results_list.FirstOrDefault() : results) as System.Text.Json.Nodes.JsonObject;

        return obj?[attribute];
      }

      private static List<string> Names(System.Text.Json.Nodes.JsonNode value)
      {
        // A string gives itself; an object gives its name and q_origin_key, both kept even when
        // equal; a list is flattened; anything else gives an empty list.
        return value is System.Text.Json.Nodes.JsonValue v
          ? new List<string> { v.ToString() }
          : value is System.Text.Json.Nodes.JsonObject o
            ? new[] { o["name"]?.ToString(), o["q_origin_key"]?.ToString() }.Where(n => n != null).ToList()
            : value is System.Text.Json.Nodes.JsonArray a
              ? a.SelectMany(Names).ToList()
              : new List<string>();
      }

      /// <summary>
      /// Builds the URL, sends the request and turns the response into a FortiOsResult, throwing
      /// FortiOsApiException for rejected credentials and for non-JSON responses.
      /// </summary>
      private async Task<FortiOsResult> Send(HttpMethod method, string path, string query, System.Text.Json.Nodes.JsonObject body, CancellationToken cancellationToken, bool allowForbidden = false)
      {
        // vdom always comes first in the query and any extra query is appended after "&", so
        // callers must pass the query already escaped.
        using var request = new HttpRequestMessage(method, path + "?vdom=" + Uri.EscapeDataString(_vdom) + (query != null ? "&" + query : ""));

        if (body != null)
        {
          // Only requests with a body get a JSON content type; GET and DELETE send none.
          request.Content = new System.Net.Http.StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read before the status is checked so that error responses can still be
        // parsed for their messages.
        var content = await response.Content.ReadAsStringAsync();

        System.Text.Json.Nodes.JsonNode parsed = null;
        try
        {
          // A body that is not valid JSON leaves parsed null, and the check below then throws.
          parsed = string.IsNullOrWhiteSpace(content) ? null : System.Text.Json.Nodes.JsonNode.Parse(content);
        }
        catch (System.Text.Json.JsonException) { }

        // 401 always throws; 403 throws only when the caller has not asked to treat it as a
        // result.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || (response.StatusCode == System.Net.HttpStatusCode.Forbidden && !allowForbidden))
        {
          throw new FortiOsApiException($"access denied ({(int)response.StatusCode}). Check the API token, that the REST API administrator's trusted hosts include this computer, and that its admin profile allows reading and changing the configuration.");
        }

        // The parsed body is attached even though the result is a failure.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && allowForbidden)
        {
          // when allowed, a 403 is returned as a failed result rather than an error
          return new FortiOsResult(false, null, $"HTTP {(int)response.StatusCode}", parsed);
        }

        // A non-object response, such as an HTML page from a wrong port, throws instead of being
        // returned as a result.
        if (parsed is not System.Text.Json.Nodes.JsonObject root)
        {
          throw new FortiOsApiException($"unexpected response to '{path}' (HTTP {(int)response.StatusCode}). Check the FortiGate Address is the management address, including the admin HTTPS port.");
        }

        // The error code is kept whenever the "error" field parses as an integer, even on a
        // successful response.
        int? apiError = int.TryParse(root["error"]?.ToString(), out var e) ? e : null;

        // success requires a success status code and a status other than 'error'
        if (response.IsSuccessStatusCode && root["status"]?.ToString() != "error")
        {
          // On success the message and error code are always null, even if the body carries an
          // error field.
          return new FortiOsResult(true, null, null, root);
        }

        // cli_error, when present, is preferred over message because it is used first.
        var cliError = root["cli_error"]?.ToString()?.Trim();
        var message = string.IsNullOrEmpty(cliError) ? root["message"]?.ToString()?.Trim() : cliError;
        // For a body with no cli_error or message, an HTTP 500 reply with an integer error code n
        // reads "HTTP 500 (error n)".
        var text = (string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : message) + (apiError.HasValue ? $" (error {apiError})" : "");

        // Only the case of a 2xx status with status "error" is logged here; non-2xx failures are
        // left to the caller to report.
        if (response.IsSuccessStatusCode)
        {
          _log?.Debug("{Prefix}: {Path:l} returned an error: {Error:l}", LogPrefix, path, text);
        }

        return new FortiOsResult(false, apiError, text, root);
      }

      /// <summary>
      /// Disposes the HttpClient that CreateHttpClient returned for this client.
      /// </summary>
      public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Signals a failure that makes continuing pointless; Deploy catches it and reports its message
    /// after a "FortiGate: " prefix.
    /// </summary>
    private sealed class FortiOsApiException : Exception
    {
      /// <summary>
      /// The message is written to follow that prefix, so it starts in lowercase.
      /// </summary>
      public FortiOsApiException(string message) : base(message) { }
    }
  }
}
