/*
 * A deployment task: its definition, a check of its settings (which in preview also shows what it
 * would do) and the deployment itself. DeploymentTaskExecutionParams is what the host hands a task
 * for one run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.DeploymentTasks
{
    public interface IDeploymentTaskProvider
    {
        DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null);

        Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams);

        Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams);
    }

    public class DeploymentTaskExecutionParams
    {
        public DeploymentTaskConfig Settings { get; set; } = new();

        /// <summary>
        /// The values of the task's stored credential, by parameter key.
        /// </summary>
        public Dictionary<string, string> Credentials { get; set; }

        public bool IsPreviewOnly { get; set; }

        public ILog Log { get; set; }

        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// The managed certificate the task deploys.
        /// </summary>
        public ManagedCertificate Subject { get; set; }

        public DeploymentContext Context { get; set; }
    }

    /// <summary>
    /// What the host is connected to while running a task.
    /// </summary>
    public class DeploymentContext
    {
        /// <summary>
        /// The management hub's API client, a Syvivel.Server.Hub.Api.Client when connected.
        /// </summary>
        public object ManagementHubApiClient { get; set; }

        public string HubAssignedInstanceId { get; set; }
    }
}
