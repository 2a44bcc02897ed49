/*
 * The certificate manager of a managed instance. Init gives the instance its id, kept in the data
 * folder so it stays the same across restarts. Managed certificate updates are kept in memory and
 * reported through the status reporting set with SetStatusReporting. As the management hub's own
 * backend, the manager registers its instance with the hub through the direct management client.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Syvivel.Client;
using Syvivel.Models;
using Syvivel.Models.Reporting;

namespace Syvivel.Management
{
    public interface ISyvivelManager
    {
        void EnableManagementHubBackend(bool enabled);

        void SetStatusReporting(IStatusReporting statusReporting);

        Task Init(bool loadSavedInstanceId);

        ManagedInstanceInfo GetManagedInstanceInfo();

        void SetDirectManagementClient(IManagementServerClient client);

        void UpdateManagedCertificate(ManagedCertificate item);
    }

    public class ManagedInstanceInfo
    {
        public string InstanceId { get; set; } = "";

        public string Title { get; set; } = "";
    }

    public class SyvivelManager(ILogger<SyvivelManager> logger) : ISyvivelManager
    {
        private readonly ConcurrentDictionary<string, ManagedCertificate> _items = new(StringComparer.OrdinalIgnoreCase);
        private bool _isManagementHubBackend;
        private IStatusReporting? _statusReporting;
        private string? _instanceId;

        public void EnableManagementHubBackend(bool enabled) => _isManagementHubBackend = enabled;

        public void SetStatusReporting(IStatusReporting statusReporting) => _statusReporting = statusReporting;

        /// <summary>
        /// Without loadSavedInstanceId, the instance gets a new id and saves it.
        /// </summary>
        public async Task Init(bool loadSavedInstanceId)
        {
            var path = Path.Combine(EnvironmentUtil.EnsuredAppDataPath(), "instance-id");

            _instanceId = loadSavedInstanceId && File.Exists(path) ? (await File.ReadAllTextAsync(path)).Trim() : null;

            if (string.IsNullOrEmpty(_instanceId))
            {
                _instanceId = Guid.NewGuid().ToString();
                await File.WriteAllTextAsync(path, _instanceId);
            }

            logger.LogInformation("Certificate manager initialized as instance {InstanceId} (management hub backend: {IsBackend}).", _instanceId, _isManagementHubBackend);
        }

        public ManagedInstanceInfo GetManagedInstanceInfo() => new()
        {
            InstanceId = _instanceId ?? throw new InvalidOperationException("The certificate manager has not been initialized."),
            Title = Environment.MachineName
        };

        public void SetDirectManagementClient(IManagementServerClient client)
        {
            if (_isManagementHubBackend)
            {
                client.SendInstanceInfo(GetManagedInstanceInfo());
            }
        }

        /// <summary>
        /// Saves the item as this instance's, at the next version, and reports the update.
        /// </summary>
        public void UpdateManagedCertificate(ManagedCertificate item)
        {
            item.InstanceId = GetManagedInstanceInfo().InstanceId;
            item.Version = _items.TryGetValue(item.Id, out var previous) ? previous.Version + 1 : 1;
            _items[item.Id] = item;

            _statusReporting?.ReportManagedCertificateUpdated(item);
        }
    }
}
