/*
 * How a managed instance talks to its management hub. InProcessManagementServerClient serves the
 * hub's own instance, which runs in the hub's process, by handing its reports straight to the
 * hub's state.
 */
using Syvivel.Management;
using Syvivel.Server.Hub.Api.SignalR.ManagementHub;

namespace Syvivel.Client
{
    public interface IManagementServerClient
    {
        void SendInstanceInfo(ManagedInstanceInfo info);
    }

    public class InProcessManagementServerClient(IInstanceManagementStateProvider hubState) : IManagementServerClient
    {
        /// <summary>
        /// Registers the instance with the hub, with no managed items until it reports some.
        /// </summary>
        public void SendInstanceInfo(ManagedInstanceInfo info) =>
            hubState.GetManagedInstanceItems().TryAdd(info.InstanceId, new ManagedInstanceItems { InstanceId = info.InstanceId, Items = [] });
    }
}
