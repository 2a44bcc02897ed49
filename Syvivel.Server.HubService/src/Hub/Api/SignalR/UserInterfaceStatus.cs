/*
 * Status updates for the user interface. Clients connect to UserInterfaceStatusHub over SignalR;
 * UserInterfaceStatusBroadcaster sends to all of them, and UserInterfaceStatusHubReporting is the
 * status reporting a certificate manager reports through, which also raises
 * OnManagedCertificateUpdated for each managed certificate update.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Syvivel.Models;
using Syvivel.Models.Reporting;

namespace Syvivel.Server.Hub.Api.SignalR
{
    public class UserInterfaceStatusHub : Microsoft.AspNetCore.SignalR.Hub
    {
        public const string Path = "/api/internal/status";
    }

    public class UserInterfaceStatusBroadcaster(IHubContext<UserInterfaceStatusHub> hubContext, ILogger<UserInterfaceStatusBroadcaster> logger)
    {
        public async Task SendManagedCertificateUpdate(ManagedCertificate item)
        {
            try
            {
                await hubContext.Clients.All.SendAsync("ManagedCertificateUpdated", item);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not send the update of managed certificate {Id} to the user interface.", item.Id);
            }
        }
    }

    public class UserInterfaceStatusHubReporting(UserInterfaceStatusBroadcaster broadcaster) : IStatusReporting
    {
        public event Action<ManagedCertificate>? OnManagedCertificateUpdated;

        public void ReportManagedCertificateUpdated(ManagedCertificate item)
        {
            _ = broadcaster.SendManagedCertificateUpdate(item);
            OnManagedCertificateUpdated?.Invoke(item);
        }
    }
}
