/*
 * Deploys an issued certificate to a firewall through its JSON management API. Execute runs
 * Validate first, then Deploy. Deploy signs in and lists the certificate names. It reads which
 * certificates the HTTPS management and SSL VPN settings use, imports the certificate under the
 * base name plus a UTC stamp, and repoints those settings. It then commits the pending changes and
 * optionally deletes the older copies. A preview takes the same path up to the import and returns
 * a description instead. Every request goes through the nested client's Send, which turns the
 * API's status block into a result or throws an API exception that Deploy reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
	/// <summary>
	/// Deploys the issued certificate to a SonicWall firewall using its SonicOS API
	/// (https://&lt;firewall&gt;/api/sonicos).
	///
	/// The certificate is imported with a timestamped name, so that each deployment creates
	/// a unique certificate rather than overwriting the certificate that is in use.
	///
	/// The HTTPS management certificate and the SSL VPN certificate are switched to the new
	/// certificate, and previously imported certificates that are no longer used are deleted.
	///
	/// Changes made through the API are held as pending changes until they are committed, so
	/// the changes are committed after switching, even when switching a setting has failed.
	/// </summary>
	public class SonicWall : IDeploymentTaskProvider
	{
		private const string LogPrefix = "SonicWall";

		/// <summary>
		/// Limits the base name only; each deployment appends an underscore and 12 digits, so a
		/// 30-character base name gives a 43-character certificate name.
		/// </summary>
		private const int MaxNameLength = 30;

		/// <summary>
		/// The first character must be a letter, digit or underscore, followed by up to
		/// MaxNameLength - 1 more that may also be '.' or '-', so 30 in total. The base name is
		/// concatenated into the import request path and the previous-copy pattern as it stands.
		/// </summary>
		private static readonly Regex ValidName = new Regex(
			$"^[A-Za-z0-9_][A-Za-z0-9_.-]{{0,{MaxNameLength - 1}}}$",
			RegexOptions.Compiled);

		/// <summary>
		/// Parameter values are strings; delete_previous defaults to "true", and GetSettings also
		/// treats a missing or unparsable value as true.
		/// </summary>
		public static DeploymentProviderDefinition Definition
		{
			get;
		} = new DeploymentProviderDefinition
		{
			Id = "Syvivel.Providers.DeploymentTasks.SonicWall",
			Title = "Deploy to SonicWall",
			ProviderCategoryId = "firewalls",
			Icon = "firewall",
			IsExperimental = false,
			UsageType = DeploymentProviderUsage.PostRequest,
			SupportedContexts = DeploymentContextType.ExternalCredential,
			ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
			RequiresManagementHub = true,
			Description = "Import the certificate to a SonicWall firewall (SonicOS 7) using the SonicOS API, and switch the HTTPS management and SSL VPN certificates from the previous certificate to it.",
			ProviderParameters = new List<ProviderParameter>
			{
				new ProviderParameter{Key="sonicwall_address", Name="SonicWall Address", IsRequired=true, IsCredential=false, Type= OptionType.String, Description="Management address, e.g. https://192.168.168.168 or https://fw.example.com:4433"},
				new ProviderParameter{Key="cert_name", Name="Certificate Name", IsRequired=true, IsCredential=false, Type= OptionType.String, Description="Base name of the certificate, e.g. www_example_com (up to 30 characters). Each deployment is imported as <name>_<date and time>, replacing the previous one."},
				new ProviderParameter{Key="delete_previous", Name="Delete Previous Certificates", IsRequired=false, IsCredential=false, Type= OptionType.Boolean, Value="true", Description="Delete the previous certificate once the HTTPS management and SSL VPN settings no longer use it. Turn off if you also use it elsewhere, e.g. in IPsec VPN policies."},
				new ProviderParameter{Key="override_admin", Name="Take Over Management", IsRequired=false, IsCredential=false, Type= OptionType.Boolean, Value="false", Description="If another administrator is managing the firewall, end their session so the task can make its changes. Their unsaved changes are lost."},
				new ProviderParameter{Key="allow_invalid_tls", Name="Allow Untrusted SonicWall Certificate", IsRequired=false, IsCredential=false, Type= OptionType.Boolean, Value="false", Description="Connect even if the SonicWall management certificate is not trusted (e.g. the default self-signed certificate)."},
			}
		};

		/// <summary>
		/// Returns the caller's definition when one is passed, otherwise the static Definition.
		/// </summary>
		public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

		/// <summary>
		/// In preview, Validate has already performed the read-only deployment, so its results are
		/// returned as they stand.
		/// </summary>
		public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
		{
			var results = await Validate(execParams);

			// Any failed validation result stops the deployment before the firewall is contacted
			// for changes.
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

			// ValidateAddress appends its own results to the list; only entries with IsSuccess
			// false stop the deployment below.
			NetworkDevice.ValidateAddress(settings.Address, "SonicWall Address", results);
			// The blank check comes before the pattern so that an empty name gets the clearer
			// message.
			if (string.IsNullOrWhiteSpace(settings.CertName))
			{
				results.Add(new ActionResult("Certificate Name is required.", false));
			}
			else if (!ValidName.IsMatch(settings.CertName))
			{
				results.Add(new ActionResult($"Certificate Name may only contain letters, numbers, '.', '-' and '_', up to {MaxNameLength} characters.", false));
			}

			// Credentials count as present only when both a non-blank username and a non-empty
			// password are stored, as GetCredentials checks.
			if (GetCredentials(execParams) == null)
			{
				results.Add(new ActionResult("A username and password credential for the SonicWall is required.", false));
			}

			// preview deploys as well so that misconfiguration is caught before the next renewal.
			if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
			{
				results.AddRange(await Deploy(execParams, apply: false));
			}

			return results;
		}

		/// <summary>
		/// End to end deployment.  When <paramref name="apply"/> is false the certificate is only fetched,
		/// the firewall is contacted and the changes are described, nothing on the firewall is changed.
		/// </summary>
		private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
		{
			var results = new List<ActionResult>();
			var settings = GetSettings(execParams);
			var log = execParams.Log;
			var cancellationToken = execParams.CancellationToken;

			// A failed load ends the deployment before any connection. A successful load can still
			// carry a null certificate, which preview tolerates below.
			var certResult = await NetworkDevice.LoadCertificate(execParams);
			if (!certResult.IsSuccess)
			{
				results.Add(new ActionResult(certResult.Message, false));
				return results;
			}

			var cert = certResult.Result;

			log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', delete previous: {DeletePrevious}, take over management: {OverrideAdmin}, allow untrusted device certificate: {AllowInvalidTls}",
				LogPrefix, apply ? "deploying" : "previewing", settings.AddressUri, settings.CertName, settings.DeletePrevious, settings.OverrideAdmin, settings.AllowInvalidTls);
			NetworkDevice.LogCertificate(log, LogPrefix, cert);

			// Preview goes on without a certificate so the connection and the settings can still
			// be checked; a real deployment needs one.
			if (cert == null && apply)
			{
				results.Add(new ActionResult("No certificate to deploy.", false));
				return results;
			}

			// Value is not null here because both callers of Deploy reach it only after Validate
			// found the credentials present.
			var credentials = GetCredentials(execParams).Value;

			// The using block disposes the client's HttpClient after the finally below has signed
			// out.
			using (var client = new SonicOsClient(settings.AddressUri, credentials.Username, credentials.Password, settings.AllowInvalidTls, log))
			{
				try
				{
					log?.Debug("{Prefix}: signing in as '{Username:l}', ending another administrator's session: {Override}", LogPrefix, credentials.Username, apply && settings.OverrideAdmin);

					// Taking over another administrator's session is requested only for a real
					// deployment, never in preview.
					await client.SignIn(apply && settings.OverrideAdmin, cancellationToken);

					// previous certificates carry the base name, alone or followed by a timestamp.
					var previousName = new Regex("^" + Regex.Escape(settings.CertName) + "(_\\d{12})?$");

					// With base name www_example_com, the pattern matches www_example_com and
					// www_example_com_ followed by exactly 12 digits, but not www_example_com_old.
					var certificates = await client.ListCertificates(cancellationToken);
					// Distinct drops repeats, since the recursive name search can report the same
					// name more than once.
					var previous = certificates.Where(n => previousName.IsMatch(n)).Distinct().ToList();

					// certificates the firewall is configured to use are the only ones that matter,
					// imported but unused certificates share the base name and would otherwise all be switched.
					var references = await client.FindReferences(cancellationToken);
					// A setting is switched only when its certificate is one of the previous
					// copies; a setting using any other certificate is left alone.
					var toSwitch = references.Where(r => previous.Contains(r.Certificate)).ToList();

					// The yyMMddHHmmss stamp is 12 UTC digits, matching the optional 12-digit
					// group, so this copy is found as a previous one on the next renewal.
					var newName = settings.CertName + "_" + DateTime.UtcNow.ToString("yyMMddHHmmss");

					log?.Debug("{Prefix}: found {Count} certificates, previous certificates matching '{CertName:l}': {Previous:l}", LogPrefix, certificates.Count, settings.CertName, previous.Any() ? string.Join(", ", previous.Select(p => $"'{p}'")) : "none");
					log?.Debug("{Prefix}: certificates in use: {References:l}; to switch to '{NewName:l}': {ToSwitch:l}", LogPrefix, references.Any() ? string.Join(", ", references.Select(r => $"{r.Setting} '{r.Certificate}'")) : "none", newName, toSwitch.Any() ? string.Join(", ", toSwitch.Select(r => r.Setting.ToString())) : "none");

					// Preview returns here after reads only; nothing has been imported, switched
					// or committed.
					if (!apply)
					{
						var preview = new StringBuilder($"Connected to SonicWall {settings.AddressUri} as '{credentials.Username}'. ");
						preview.Append(cert == null ? "No certificate has been issued yet. Deploying would import" : "Would import");
						preview.Append($" it as certificate '{newName}'");
						if (toSwitch.Any())
						{
							preview.Append($", switch {string.Join(" and ", toSwitch.Select(r => r.Description))} to it");
						}
						// Preview lists every previous copy for deletion; a real run also keeps
						// any copy whose setting failed to switch.
						if (previous.Any() && settings.DeletePrevious)
						{
							preview.Append($", then delete {string.Join(", ", previous.Select(p => $"'{p}'"))}");
						}
						preview.Append('.');

						results.Add(new ActionResult(preview.ToString(), true));
						return results;
					}

					// Config mode is entered only after the preview branch, so a preview never
					// enters it.
					await client.EnterConfigMode(cancellationToken);

					log?.Information($"SonicWall: importing certificate as '{newName}' on {settings.AddressUri}");

					// Letters, digits, '.', '-' and '_' are unreserved URI characters, so the name
					// allowed by ValidName needs no escaping in the import path.
					var import = await client.ImportCertificate(newName, cert, cancellationToken);

					log?.Debug("{Prefix}: import of certificate '{NewName:l}' {Outcome:l}", LogPrefix, newName, import.IsSuccess ? "succeeded" : $"failed (HTTP {(int)import.StatusCode}): {import.Message}");
					// A failed import returns before any switch or commit is sent, so the settings
					// keep their previous certificates.
					if (!import.IsSuccess)
					{
						results.Add(new ActionResult($"SonicWall: failed to import certificate '{newName}', nothing was changed: {import.Message}", false));
						return results;
					}

					// Names whose setting could not be switched; the firewall still uses them, so
					// they are excluded from deletion.
					var stillUsed = new HashSet<string>();
					// Settings now pointing at the new certificate, used for the summary and to
					// recognise a cut-off HTTPS management commit.
					var switched = new List<CertificateReference>();

					// the HTTPS management reference is switched last, because saving that change
					// can cut off the connection.
					foreach (var reference in toSwitch.OrderBy(r => r.Setting == ReferenceSetting.HttpsManagement))
					{
						log?.Information($"SonicWall: switching {reference.Description} from '{reference.Certificate}' to '{newName}'");

						// OrderBy on a bool sorts false before true and is stable, so the SSL VPN
						// reference is tried before HTTPS management.
						var move = await client.MoveReference(reference, newName, cancellationToken);

						log?.Debug("{Prefix}: switching {Setting} to '{NewName:l}' {Outcome:l}", LogPrefix, reference.Setting, newName, move.IsSuccess ? "succeeded" : $"failed (HTTP {(int)move.StatusCode}): {move.Message}");

						// A failed switch does not stop the loop; the other setting is still
						// tried, and the commit below still saves the import and whatever did
						// switch.
						if (move.IsSuccess)
						{
							switched.Add(reference);
						}
						else
						{
							stillUsed.Add(reference.Certificate);
							results.Add(new ActionResult($"SonicWall: certificate '{newName}' was imported, but {reference.Description} could not be switched to it, so it still uses '{reference.Certificate}': {move.Message}", false));
						}
					}

					log?.Debug("{Prefix}: saving changes", LogPrefix);

					SonicOsResult save;
					try
					{
						// CommitPending skips the commit request when nothing is pending and
						// returns that read, which counts as success.
						save = await client.CommitPending(cancellationToken);
					}
					catch (Exception exc) when (switched.Any(r => r.Setting == ReferenceSetting.HttpsManagement) && (exc is HttpRequestException || (exc is TaskCanceledException && !cancellationToken.IsCancellationRequested)))
					{
						// the HTTPS management certificate changes when the management web server restarts
						// with the new certificate, so the request can be cut off mid response. The
						// outcome is left to be checked rather than retried, and the previous
						// certificate is not deleted.
						log?.Debug("{Prefix}: connection closed while saving the HTTPS management certificate switch: {Error:l}", LogPrefix, DebugLog.Describe(exc));
						results.Add(new ActionResult($"SonicWall: the connection closed while saving the switch of the HTTPS management certificate to '{newName}', which can happen as the firewall restarts its management web server. Check the SonicWall uses '{newName}'. The previous certificate was kept.", false));
						return results;
					}

					log?.Debug("{Prefix}: saving changes {Outcome:l}", LogPrefix, save.IsSuccess ? "succeeded" : $"failed (HTTP {(int)save.StatusCode}): {save.Message}");
					// A failed save leaves the import and switches unsaved, so deletion is skipped
					// and the previous certificates stay.
					if (!save.IsSuccess)
					{
						results.Add(new ActionResult($"SonicWall: could not save the changes, so the SonicWall still uses the previous certificate: {save.Message}", false));
						return results;
					}

					// Deletion covers every previous copy except those in stillUsed. For example,
					// copy A (SSL VPN, switch failed) and copy B (HTTPS management, switched)
					// leave only B to delete, along with unused copies.
					if (settings.DeletePrevious)
					{
						if (stillUsed.Any())
						{
							log?.Debug("{Prefix}: keeping previous certificates still in use: {StillUsed:l}", LogPrefix, string.Join(", ", stillUsed.Select(p => $"'{p}'")));
						}

						await DeletePrevious(client, previous.Where(p => !stillUsed.Contains(p)).ToList(), results, log, cancellationToken);
					}

					// Deletion failures are added as warnings with IsSuccess true, so they do not
					// suppress this summary; a failed switch does.
					if (!results.Any(r => !r.IsSuccess))
					{
						var outcome = new StringBuilder($"SonicWall: imported certificate '{newName}'");
						outcome.Append(switched.Any()
							? " and switched " + string.Join(" and ", switched.Select(r => r.Description)) + " to it."
							: ".");

						// With no references, the new copy is imported but selected nowhere; once
						// an administrator selects it, later renewals find it as a reference.
						if (!toSwitch.Any())
						{
							outcome.Append(" Nothing used the previous certificate, so select it where it should be used on the SonicWall, e.g. for HTTPS management or SSL VPN. Later renewals switch those settings automatically.");
						}

						results.Add(new ActionResult(outcome.ToString(), true));
					}
				}
				catch (SonicOsApiException exc)
				{
					log?.Debug("{Prefix}: {Error:l}", LogPrefix, exc.Message);
					// API exceptions carry a message written for the user, so it is reported with
					// only the prefix added.
					results.Add(new ActionResult($"SonicWall: {exc.Message}", false));
				}
				catch (HttpRequestException exc)
				{
					log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.AddressUri, DebugLog.Describe(exc));
					// ConnectionFailureHint is given whether untrusted certificates are allowed
					// and the option's display name.
					results.Add(new ActionResult($"SonicWall: could not connect to {settings.AddressUri}: {exc.Message}{NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted SonicWall Certificate")}", false));
				}
				catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					// A TaskCanceledException without a cancellation request is treated as a
					// request timeout; a requested cancellation propagates to the caller after the
					// finally.
					log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.AddressUri);
					results.Add(new ActionResult($"SonicWall: request to {settings.AddressUri} timed out.", false));
				}
				finally
				{
					// Runs after success, failure or early return; SignOut does nothing if sign-in
					// never succeeded and swallows its own errors.
					await client.SignOut();
				}
			}

			return results;
		}

		/// <summary>
		/// Deletes the given certificates, saving the changes only if at least one was deleted.
		/// </summary>
		private static async Task DeletePrevious(SonicOsClient client, List<string> previous, List<ActionResult> results, ILog log, CancellationToken cancellationToken)
		{
			// Counts successful deletions so that a commit is sent only when they left something
			// pending.
			var deleted = 0;

			// An empty list sends no delete requests and no commit.
			foreach (var old in previous)
			{
				var delete = await client.DeleteCertificate(old, cancellationToken);

				log?.Debug("{Prefix}: deleting previous certificate '{Name:l}' {Outcome:l}", LogPrefix, old, delete.IsSuccess ? "succeeded" : $"failed (HTTP {(int)delete.StatusCode}): {delete.Message}");

				if (delete.IsSuccess)
				{
					deleted++;
				}
				else
				{
					var message = "SonicWall: could not delete previous certificate '" + old + "': " + delete.Message;
					log?.Warning(message);
					// Recorded as a warning with IsSuccess true because the import and switches
					// were already saved before deletion began.
					results.Add(new ActionResult(message, true) { IsWarning = true });
				}
			}

			if (deleted > 0)
			{
				// This commit is separate from the one in Deploy; its failure is only a warning.
				var save = await client.CommitPending(cancellationToken);

				log?.Debug("{Prefix}: saving deletion of {Count} previous certificates {Outcome:l}", LogPrefix, deleted, save.IsSuccess ? "succeeded" : $"failed (HTTP {(int)save.StatusCode}): {save.Message}");

				if (!save.IsSuccess)
				{
					var message = "SonicWall: could not save the deletion of the previous certificate: " + save.Message;
					log?.Warning(message);
					results.Add(new ActionResult(message, true) { IsWarning = true });
				}
			}
		}

		/// <summary>
		/// Returns the trimmed username and the password as stored, or null when either key is
		/// missing, the username is blank or the password is empty. A password of only spaces is
		/// accepted and not trimmed.
		/// </summary>
		private static (string Username, string Password)? GetCredentials(DeploymentTaskExecutionParams execParams)
		{
			var credentials = execParams.Credentials;

			if (credentials != null &&
				credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username) &&
				credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
			{
				return (username.Trim(), password);
			}

			return null;
		}

		/// <summary>
		/// Reads each parameter by key. For example, delete_previous missing or "yes" fails
		/// TryParse and gives true, while "False" parses to false. override_admin and
		/// allow_invalid_tls are false when missing or unparsable.
		/// </summary>
		private static (string Address, Uri AddressUri, string CertName, bool DeletePrevious, bool OverrideAdmin, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
		{
			var settings = execParams.Settings.Parameters;

			// Address and name are trimmed, and null when the key is absent.
			var address = settings.FirstOrDefault(c => c.Key == "sonicwall_address")?.Value?.Trim();
			var certName = settings.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();

			var deletePrevious = !bool.TryParse(settings.FirstOrDefault(c => c.Key == "delete_previous")?.Value, out var parsedDeletePrevious) || parsedDeletePrevious;
			_ = bool.TryParse(settings.FirstOrDefault(c => c.Key == "override_admin")?.Value, out var overrideAdmin);
			_ = bool.TryParse(settings.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

			var addressUri = NetworkDevice.ParseAddress(address);

			return (address, addressUri, certName, deletePrevious, overrideAdmin, allowInvalidTls);
		}

		/// <summary>
		/// SonicOS stores the HTTPS management certificate and the SSL VPN server certificate separately,
		/// switching one does not switch the other.
		/// </summary>
		private sealed record CertificateReference(string Certificate, ReferenceSetting Setting)
		{
			/// <summary>
			/// Used in the log, preview and result messages to name the setting.
			/// </summary>
			public string Description => Setting == ReferenceSetting.HttpsManagement ? "the HTTPS management certificate" : "the SSL VPN certificate";
		}

		/// <summary>
		/// The values only tell the two settings apart; the switch order comes from comparing with
		/// HttpsManagement, not from these numbers.
		/// </summary>
		private enum ReferenceSetting
		{
			SslVpn,
			HttpsManagement
		}

		/// <summary>
		/// Thrown for failures that end the deployment; Deploy turns its message into one failed
		/// result.
		/// </summary>
		private sealed class SonicOsApiException : Exception
		{
			public SonicOsApiException(string message) : base(message) { }
		}

		/// <summary>
		/// Message holds the joined status info messages or the HTTP code; Body is null when the
		/// response had no parsable JSON.
		/// </summary>
		private sealed record SonicOsResult(bool IsSuccess, HttpStatusCode StatusCode, string Message, JsonNode Body);

		/// <summary>
		/// Minimal client for the SonicOS 7 API at https://&lt;firewall&gt;/api/sonicos.
		/// Authenticates with HTTP Digest or HTTP Basic.
		/// </summary>
		private sealed class SonicOsClient : IDisposable
		{
			private readonly HttpClient _http;
			private readonly ILog _log;
			/// <summary>
			/// Set only after a successful sign-in, so SignOut sends no sign-out for a session that
			/// never started.
			/// </summary>
			private bool _signedIn;

			public SonicOsClient(Uri address, string username, string password, bool allowInvalidTls, ILog log)
			{
				_log = log;

				_http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/api/sonicos/"), allowInvalidTls, new NetworkCredential(username, password), log, LogPrefix);
			}

			/// <summary>
			/// The override flag is always sent, false unless taking over was requested; a failed
			/// sign-in throws, so no later call runs.
			/// </summary>
			public async Task SignIn(bool overrideAdmin, CancellationToken cancellationToken)
			{
				var body = Json(new JsonObject { ["override"] = overrideAdmin });

				var response = await Send(HttpMethod.Post, "auth", body, cancellationToken);
				if (!response.IsSuccess)
				{
					throw new SonicOsApiException($"could not sign in: {response.Message}. Check the SonicWall Address, and that the SonicOS API is enabled.");
				}

				_signedIn = true;
			}

			public async Task SignOut()
			{
				if (!_signedIn)
				{
					return;
				}

				try
				{
					// CancellationToken.None lets the sign-out go out even after the deployment's
					// token was cancelled.
					await Send(HttpMethod.Delete, "auth", null, CancellationToken.None);
				}
				catch (Exception exc)
				{
					// Failures are only logged, so an error here cannot replace the results Deploy
					// has already gathered.
					_log?.Debug("{Prefix}: sign out failed: {Error:l}", LogPrefix, DebugLog.Describe(exc));
				}
			}

			/// <summary>
			/// Configuration can only be changed once config mode is entered. If entering it fails,
			/// a management session is started and config mode is tried again.
			/// </summary>
			public async Task EnterConfigMode(CancellationToken cancellationToken)
			{
				var response = await Send(HttpMethod.Post, "config-mode", null, cancellationToken);

				if (!response.IsSuccess)
				{
					_log?.Debug("{Prefix}: could not enter config mode (HTTP {Status}: {Message:l}), starting a management session first", LogPrefix, (int)response.StatusCode, response.Message);

					// The result of starting a management session is ignored; the retried
					// config-mode request decides success.
					await Send(HttpMethod.Post, "start-management", null, cancellationToken);

					response = await Send(HttpMethod.Post, "config-mode", null, cancellationToken);
				}

				if (!response.IsSuccess)
				{
					throw new SonicOsApiException($"could not start making changes: {response.Message}. If another administrator is managing the SonicWall, enable Take Over Management, or try again later.");
				}
			}

			public async Task<List<string>> ListCertificates(CancellationToken cancellationToken)
			{
				// Throws on failure because the previous-copy search cannot run without this list.
				var response = await Send(HttpMethod.Get, "reporting/certificates", null, cancellationToken);

				if (!response.IsSuccess)
				{
					throw new SonicOsApiException($"could not list certificates: {response.Message}");
				}

				// Names come from every scalar 'certificate' value anywhere in the report, so
				// repeats are possible and Deploy removes them.
				return CertificateNames(response.Body).ToList();
			}

			/// <summary>
			/// Finds the certificates used by the HTTPS management and SSL VPN settings.
			/// </summary>
			public async Task<List<CertificateReference>> FindReferences(CancellationToken cancellationToken)
			{
				var references = new List<CertificateReference>();

				// Reading the management settings is required; a failure throws and ends the
				// deployment before anything changes.
				var management = await Send(HttpMethod.Get, "administration/global", null, cancellationToken);
				if (!management.IsSuccess)
				{
					throw new SonicOsApiException($"could not read the HTTPS management settings: {management.Message}");
				}

				var managementCert = management.Body?["administration"]?["web_management"]?["certificate"]?["name"]?.ToString();
				if (managementCert != null)
				{
					references.Add(new CertificateReference(managementCert, ReferenceSetting.HttpsManagement));
				}

				var sslVpn = await Send(HttpMethod.Get, "ssl-vpn/server/base", null, cancellationToken);
				// A failed SSL VPN read is not an error and only yields no SSL VPN reference, for
				// example when that endpoint answers 404.
				if (sslVpn.IsSuccess)
				{
					var sslVpnCert = sslVpn.Body?["ssl_vpn"]?["server"]?["certificate"]?["name"]?.ToString();
					if (sslVpnCert != null)
					{
						references.Add(new CertificateReference(sslVpnCert, ReferenceSetting.SslVpn));
					}
				}

				return references;
			}

			public Task<SonicOsResult> MoveReference(CertificateReference reference, string newName, CancellationToken cancellationToken)
			{
				// Only the name is sent, placed under the management or the VPN section depending
				// on the setting.
				var certificate = new JsonObject { ["certificate"] = new JsonObject { ["name"] = newName } };

				if (reference.Setting == ReferenceSetting.HttpsManagement)
				{
					var body = Json(new JsonObject { ["administration"] = new JsonObject { ["web_management"] = certificate } });
					return Send(HttpMethod.Put, "administration/global", body, cancellationToken);
				}

				return Send(HttpMethod.Put, "ssl-vpn/server/base", Json(new JsonObject { ["ssl_vpn"] = new JsonObject { ["server"] = certificate } }), cancellationToken);
			}

			public async Task<SonicOsResult> ImportCertificate(string name, DeviceCertificate cert, CancellationToken cancellationToken)
			{
				// SonicOS 7.3 and later take the certificate password in the request body,
				// earlier versions take it in the request path.
				var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
				var pfx = ExportPkcs12(cert, password);

				using var content = NetworkDevice.MultipartForm(
					("certPasswd", null, Encoding.ASCII.GetBytes(password)),
					("certificate.exp", name + ".p12", pfx));

				var response = await Send(HttpMethod.Put, "import/certificates/cert-key-pair/name/" + name, content, cancellationToken);

				// A 404 or 405 from the newer form means that endpoint is absent, so the older
				// form is tried once; Send returns these codes as results instead of throwing.
				if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
				{
					_log?.Debug("{Prefix}: import endpoint returned HTTP {Status}, using the import for SonicOS before 7.3", LogPrefix, (int)response.StatusCode);

					using var legacyContent = NetworkDevice.MultipartForm(("file", name + ".p12", pfx));
					// Send masks everything after /password/ in the path it logs.
					response = await Send(HttpMethod.Put, "import/certificates/cert-key-pair/name/" + name + "/password/" + password, legacyContent, cancellationToken);
				}

				return response;
			}

			/// <summary>
			/// Exports the certificate, its private key and the intermediate certificates
			/// as a password protected PKCS #12 file.
			/// </summary>
			private static byte[] ExportPkcs12(DeviceCertificate cert, string password)
			{
				// The leaf is disposed by its using declaration; the finally disposes the
				// intermediates, skipping index 0, which is the leaf.
				using var leaf = X509Certificate2.CreateFromPem(cert.CertPem.AsSpan(), cert.KeyPem.AsSpan());

				var chain = new X509Certificate2Collection(leaf);

				foreach (var intermediate in cert.Intermediates)
				{
					chain.Add(X509Certificate2.CreateFromPem(intermediate.Pem.AsSpan()));
				}

				try
				{
					// SonicOS does not accept the AES key encryption modern versions of OpenSSL use by default
					return chain.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password);
				}
				finally
				{
					foreach (var cert2 in chain.Skip(1))
					{
						cert2.Dispose();
					}
				}
			}

			public Task<SonicOsResult> DeleteCertificate(string name, CancellationToken cancellationToken)
				=> Send(HttpMethod.Delete, "certificates/name/" + Uri.EscapeDataString(name), null, cancellationToken);

			/// <summary>
			/// Changes made through the API are held as pending changes until they are committed.
			/// The commit is skipped when there are no pending changes.
			/// </summary>
			public async Task<SonicOsResult> CommitPending(CancellationToken cancellationToken)
			{
				// Reads the pending changes first; a JSON object whose only key is status means
				// nothing is pending.
				var pending = await Send(HttpMethod.Get, "config/pending", null, cancellationToken);

				if (pending.IsSuccess && pending.Body is JsonObject { } pendingObject && !pendingObject.Any(c => c.Key != "status"))
				{
					_log?.Debug("{Prefix}: no pending changes to commit", LogPrefix);
					// The read result is returned, so the caller sees success without a commit
					// having been sent.
					return pending;
				}

				// Logs the pending section keys, excluding status, before committing.
				_log?.Debug("{Prefix}: committing pending changes{Sections:l}", LogPrefix, pending.Body is JsonObject { } pendingSections ? ": " + string.Join(", ", pendingSections.Where(c => c.Key != "status").Select(c => c.Key)) : "");

				return await Send(HttpMethod.Post, "config/pending", null, cancellationToken);
			}

			/// <summary>
			/// Walks the JSON recursively through arrays and objects; a 'certificate' key with a
			/// scalar value contributes its text, and any other value is searched further.
			/// </summary>
			private static IEnumerable<string> CertificateNames(JsonNode node) => node switch
			{
				JsonArray array => array.SelectMany(CertificateNames),
				JsonObject obj => obj.SelectMany(p =>
				{
					// a "certificate" value on its own is a certificate name
					if (p.Key == "certificate" && p.Value is JsonValue value)
					{
						return new[] { value.ToString() };
					}

					return CertificateNames(p.Value);
				}),
				_ => Enumerable.Empty<string>()
			};

			private static StringContent Json(JsonObject body)
				=> new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

			private async Task<SonicOsResult> Send(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
			{
				using var request = new HttpRequestMessage(method, path) { Content = content };
				// Asks for JSON, since the status block parsed below decides the result.
				request.Headers.Accept.ParseAdd("application/json");

				// certificate passwords appear in the request path on older versions
				var passwordPos = path.IndexOf("/password/", StringComparison.Ordinal);
				var shownPath = passwordPos < 0 ? path : path[..passwordPos] + "/password/***";

				if (passwordPos >= 0)
				{
					// The logging is given the masked URL so the export password does not appear
					// in it.
					request.WithLoggedUrl(new Uri(_http.BaseAddress, shownPath).ToString());
				}

				using var response = await _http.SendAsync(request, cancellationToken);
				// The body is read as text first so that a non-JSON response can still be logged
				// and classified.
				var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

				JsonNode body = null;
				try
				{
					if (!string.IsNullOrWhiteSpace(responseBody))
					{
						body = JsonNode.Parse(responseBody);
					}
				}
				catch (System.Text.Json.JsonException exc)
				{
					// a response that is not JSON is handled by the status code checks below.
					_log?.Debug("{Prefix}: response to '{Path:l}' is not JSON ({ContentType:l}, {Length} characters): {Error:l}", LogPrefix, shownPath, response.Content.Headers.ContentType?.ToString() ?? "no content type", responseBody.Length, exc.Message);
				}

				// Collects status.info entries; a missing or non-array info yields no messages.
				var apiResponse = (body as JsonObject)?["status"]?["info"] as JsonArray ?? new JsonArray();

				var messages = apiResponse
					.Select(i => i?["message"]?.ToString()?.Trim().TrimEnd('.'))
					.Where(m => !string.IsNullOrEmpty(m))
					.ToList();

				// For example, messages 'Invalid name.' and ' Busy' become 'Invalid name; Busy';
				// with none, the message is 'HTTP 404'.
				var message = messages.Any() ? string.Join("; ", messages) : $"HTTP {(int)response.StatusCode}";

				// 401 and 403 always throw, so callers never receive them as results.
				if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new SonicOsApiException($"access denied ({message}). Check the username and password, that the SonicOS API is enabled with RFC-7616 HTTP Digest or HTTP Basic authentication, and that the user is an administrator.");
				}

				// Reached when the body was not JSON, or was empty on an error status; an empty
				// body on a success status falls through as success.
				if (body == null && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(responseBody)))
				{
					// 404/405 can mean an endpoint this SonicOS version does not have, so the caller can decide.
					if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
					{
						return new SonicOsResult(false, response.StatusCode, message, null);
					}

					throw new SonicOsApiException($"unexpected response to '{shownPath}' (HTTP {(int)response.StatusCode}). Check the SonicWall Address is the management address, including the management HTTPS port.");
				}

				var success = (body as JsonObject)?["status"]?["success"] as JsonValue;
				// Only an explicit false counts as an API failure; a missing or non-boolean
				// success value leaves the HTTP status to decide.
				var apiFailed = success != null && success.TryGetValue<bool>(out var apiSuccess) && !apiSuccess;

				// Logged only when HTTP reported success, since otherwise the failure would show
				// only in the result.
				if (apiFailed && response.IsSuccessStatusCode)
				{
					_log?.Debug("{Prefix}: {Method} '{Path:l}' failed: {Message:l}", LogPrefix, method, shownPath, message);
				}

				// HTTP 200 with status.success false gives IsSuccess false, and HTTP 500 with a
				// JSON body gives false with its info messages.
				return new SonicOsResult(response.IsSuccessStatusCode && !apiFailed, response.StatusCode, message, body);
			}

			public void Dispose() => _http.Dispose();
		}
	}
}
