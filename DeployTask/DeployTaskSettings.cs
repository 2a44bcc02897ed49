/*
 * The settings file of the deployment task start, and how the start joins a task to them.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.Server.Hub.Api;

public class DeployTaskSettings
{
    /// <summary>
    /// The Definition.Id of the task to run.
    /// </summary>
    public string ProviderId { get; set; }

    public Dictionary<string, string> Parameters { get; set; } = [];

    /// <summary>
    /// The stored credential's kind, e.g. ExternalAuth.Google.ServiceAccountKey to make GoogleApiCall.
    /// </summary>
    public string CredentialType { get; set; }

    public Dictionary<string, string> Credentials { get; set; } = [];

    /// <summary>
    /// Credentials read from files, e.g. a Google service account's JSON key file.
    /// </summary>
    public Dictionary<string, string> CredentialFiles { get; set; } = [];

    public bool IsPreviewOnly { get; set; }

    /// <summary>
    /// Id and current certificate thumbprint; leave out the thumbprint when nothing has been issued.
    /// </summary>
    public ManagedCertificate ManagedCertificate { get; set; }

    public string HubUrl { get; set; }

    public string HubAssignedInstanceId { get; set; }

    public GoogleApiCall GoogleApiCall { get; set; }

    public static async Task<List<ActionResult>> Run(DeployTaskSettings settings, ILog log, CancellationToken cancellationToken)
    {
        var execParams = new DeploymentTaskExecutionParams
        {
            Settings = new DeploymentTaskConfig { Parameters = settings.Parameters.Select(p => new ProviderParameter { Key = p.Key, Value = p.Value }).ToList() },
            Credentials = settings.Credentials.Concat(settings.CredentialFiles.Select(f => KeyValuePair.Create(f.Key, File.ReadAllText(f.Value)))).ToDictionary(),
            IsPreviewOnly = settings.IsPreviewOnly,
            Log = log,
            CancellationToken = cancellationToken,
            Subject = settings.ManagedCertificate,
            Context = new DeploymentContext
            {
                ManagementHubApiClient = settings.HubUrl == null ? null : new Client(settings.HubUrl, new HttpClient()),
                HubAssignedInstanceId = settings.HubAssignedInstanceId
            }
        };

        if (settings.CredentialType == CredentialTypes.GoogleServiceAccountKey)
        {
            return [await CallGoogle(execParams, settings.GoogleApiCall)];
        }

        IDeploymentTaskProvider[] providers = [new F5BigIp(), new FortiGate(), new KempLoadMaster(), new NetScaler(), new PaloAlto(), new SonicWall()];
        var provider = providers.FirstOrDefault(p => p.GetDefinition().Id == settings.ProviderId);

        return provider == null
            ? [new ActionResult($"There is no deployment task with the id '{settings.ProviderId}'.", false)]
            : await provider.Execute(execParams);
    }

    private static async Task<ActionResult> CallGoogle(DeploymentTaskExecutionParams execParams, GoogleApiCall call)
    {
        var (key, error) = GoogleCloud.GetKey(execParams);

        if (key == null)
        {
            return new ActionResult(error, false);
        }

        using var api = new GoogleCloud.Api(key, call.Permissions, execParams.Log, "Google Cloud");

        if (await api.SignIn(execParams.CancellationToken) is string signInError)
        {
            return new ActionResult(signInError, false);
        }

        var response = await api.Send(new HttpMethod(call.Method), call.Url, call.Body, execParams.CancellationToken);

        return new ActionResult($"HTTP {(int)response.Status}: {response.Error ?? response.Body?.ToJsonString()}", response.IsSuccess);
    }
}

public class GoogleApiCall
{
    public string Method { get; set; } = "GET";

    public string Url { get; set; }

    public JsonNode Body { get; set; }

    /// <summary>
    /// Named in the message when the call is refused for want of them.
    /// </summary>
    public List<string> Permissions { get; set; } = [];
}
