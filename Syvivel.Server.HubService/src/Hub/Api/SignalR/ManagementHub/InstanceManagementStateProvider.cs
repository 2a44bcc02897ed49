/*
 * The hub's in-memory view of its managed instances: the managed certificates each one last
 * reported, by instance id, and the system status items shown to the user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Syvivel.Models;

namespace Syvivel.Server.Hub.Api.SignalR.ManagementHub
{
    public interface IInstanceManagementStateProvider
    {
        void SetManagementHubInstanceId(string instanceId);

        void AddOrUpdateSystemStatusItem(ActionStep item);

        List<ActionStep> GetSystemStatusItems();

        ConcurrentDictionary<string, ManagedInstanceItems> GetManagedInstanceItems();

        void UpdateCachedManagedInstanceItem(string instanceId, ManagedCertificate item);
    }

    public class ManagedInstanceItems
    {
        public string InstanceId { get; set; } = "";

        public List<ManagedCertificate>? Items { get; set; }
    }

    public class InstanceManagementStateProvider : IInstanceManagementStateProvider
    {
        private readonly ConcurrentDictionary<string, ManagedInstanceItems> _managedInstanceItems = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, ActionStep> _systemStatusItems = new();
        /// <summary>
        /// The id of the hub's own managed instance.
        /// </summary>
        public string? ManagementHubInstanceId { get; private set; }

        public void SetManagementHubInstanceId(string instanceId) => ManagementHubInstanceId = instanceId;

        public void AddOrUpdateSystemStatusItem(ActionStep item) => _systemStatusItems[item.Key] = item;

        public List<ActionStep> GetSystemStatusItems() => _systemStatusItems.Values.ToList();

        public ConcurrentDictionary<string, ManagedInstanceItems> GetManagedInstanceItems() => _managedInstanceItems;

        /// <summary>
        /// Replaces the instance's cached copy of the item, matching ids ignoring case, or adds it.
        /// </summary>
        public void UpdateCachedManagedInstanceItem(string instanceId, ManagedCertificate item)
        {
            var instance = _managedInstanceItems.GetOrAdd(instanceId, id => new ManagedInstanceItems { InstanceId = id });

            lock (instance)
            {
                var items = (instance.Items ?? []).Where(i => !string.Equals(i.Id, item.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                items.Add(item);
                instance.Items = items;
            }
        }
    }
}
