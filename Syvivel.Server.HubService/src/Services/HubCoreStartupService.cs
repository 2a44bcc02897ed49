/*
 * Runs once at host startup to bring the hub's certificate manager online. It first maintains the
 * ACME config store, migrates the ACME saved state and initializes the activity store, recording
 * any failure as an error status item instead of aborting. It then switches the manager into
 * management-hub mode with UI status reporting, initializes it, records its instance id with the
 * hub state provider and gives it a direct management client. After that, each managed certificate
 * update reported through the status reporting object refreshes the hub's cached copy and, when
 * the version differs from the cached one, starts a notification to external subscribers that is
 * not awaited.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Client;
using Syvivel.Models;
using Syvivel.Server.Hub.Api.Services;
using Syvivel.Server.Hub.Api.Services.Acme;
using Syvivel.Server.Hub.Api.Services.Activity;
using Syvivel.Server.Hub.Api.SignalR;
using Syvivel.Server.Hub.Api.SignalR.ManagementHub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Syvivel.Server.HubService.Services
{
    /// <summary>
    /// Handles startup callback to init
    /// </summary>
    public class HubCoreStartupService : IHostedService
    {
        /// <summary>
        /// core application manager for this managed instance
        /// </summary>
        private readonly Management.ISyvivelManager _syvivelManager;
        /// <summary>
        /// Holds the per-instance cached managed items and the system status items that startup
        /// failures are written to.
        /// </summary>
        private readonly IInstanceManagementStateProvider _hubStateProvider;
        /// <summary>
        /// Used only in StartAsync, to fetch IManagementServerClient after the manager has been
        /// initialized.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly UserInterfaceStatusBroadcaster _statusBroadcaster;
        private readonly ExternalSubscriberNotificationService _externalSubscriberNotificationService;
        private readonly Syvivel.Datastore.SQLite.SQLiteConfigurationStore _acmeStore;
        private readonly AcmeServerConfig _acmeServerState;
        private readonly ActivityStore _activityStore;
        private readonly ILogger<HubCoreStartupService> _logger;

        public HubCoreStartupService(Management.ISyvivelManager syvivelManager,
            IInstanceManagementStateProvider hubStateProvider,
            IServiceProvider serviceProvider,
            UserInterfaceStatusBroadcaster statusBroadcaster,
            ExternalSubscriberNotificationService externalSubscriberNotificationService,
            Syvivel.Datastore.SQLite.SQLiteConfigurationStore acmeStore,
            AcmeServerConfig acmeServerState,
            ActivityStore activityStore,
            ILogger<HubCoreStartupService> logger)
        {
            _syvivelManager = syvivelManager;
            _hubStateProvider = hubStateProvider;
            _serviceProvider = serviceProvider;
            _statusBroadcaster = statusBroadcaster;
            _externalSubscriberNotificationService = externalSubscriberNotificationService;
            _acmeStore = acmeStore;
            _acmeServerState = acmeServerState;
            _activityStore = activityStore;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Secondary stores must be initialized BEFORE SyvivelManager.Init()
            await InitializeSecondaryStoresAsync();

            // The same reporting object is handed to the manager and later subscribed to, so
            // updates the manager reports through it reach OnManagedCertificateUpdated.
            var statusReporting = new UserInterfaceStatusHubReporting(_statusBroadcaster);

            _syvivelManager.EnableManagementHubBackend(true);
            _syvivelManager.SetStatusReporting(statusReporting);

            // Hub backend mode and status reporting are set before Init, so they are in place when
            // Init runs; the instance id is only read once Init has completed.
            await _syvivelManager.Init(true);
            _hubStateProvider.SetManagementHubInstanceId(_syvivelManager.GetManagedInstanceInfo().InstanceId);

            _syvivelManager.SetDirectManagementClient(_serviceProvider.GetRequiredService<IManagementServerClient>());

            // Subscribed last, so updates raised while Init runs do not reach the handler;
            // StopAsync leaves the subscription in place.
            statusReporting.OnManagedCertificateUpdated += OnManagedCertificateUpdated;
        }

        /// <summary>
        /// Each step has its own try block, so a failure logs a warning and posts an error status
        /// item under that step's fixed id without skipping the later steps or stopping startup.
        /// </summary>
        private async Task InitializeSecondaryStoresAsync()
        {
            // ACME config store — must run before SyvivelManager.Init()
            try
            {
                await _acmeStore.PerformMaintenance();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ACME config store maintenance failed during startup; continuing.");
                _hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "hub-acme-store-maintenance", "hub.api", "ACME Config Store Maintenance",
                    $"Maintenance failed during startup: {ex.Message}",
                    inProgress: false, hasError: true));
            }

            try
            {
                await _acmeServerState.MigrateSavedState();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ACME saved state migration failed during startup; continuing.");
                _hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "hub-acme-state-migration", "hub.api", "ACME State Migration",
                    $"Saved ACME state migration failed during startup: {ex.Message}",
                    inProgress: false, hasError: true));
            }

            try
            {
                await _activityStore.InitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hub activity store initialization failed during startup; activity history will retry on demand.");
                _hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "hub-activity-store-init", "hub.api", "Hub Activity History Store",
                    $"Activity database could not be initialized at startup: {ex.Message}",
                    inProgress: false, hasError: true));
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// If notification target is registered, notify it
        /// </summary>
        private void OnManagedCertificateUpdated(Models.ManagedCertificate item)
        {
            // An update without an instance id has no key in the per-instance cache, so it is
            // dropped with no cache update or notification.
            if (item.InstanceId == null)
            {
                return;
            }

            // The previous version is read before the cache is updated, so the change check
            // compares against the prior cached copy. Ids match ignoring case; an unknown instance
            // or a null item list gives a null previous version.
            var items = _hubStateProvider.GetManagedInstanceItems();
            Models.ManagedCertificate? previousVersion;
            if (items.TryGetValue(item.InstanceId, out var managedInstanceItems))
            {
                previousVersion = managedInstanceItems.Items?.FirstOrDefault(i =>
                        string.Equals(i.Id, item.Id, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                previousVersion = null;
            }

            _hubStateProvider.UpdateCachedManagedInstanceItem(item.InstanceId, item);

            if (_externalSubscriberNotificationService.HasManagedCertificateVersionChanged(previousVersion, item))
            {
                // The task is discarded, so this handler returns at once and any failure in the
                // notification is not observed here.
                _ = _externalSubscriberNotificationService.NotifyExternalSubscribersOfManagedItemUpdateAsync(item);
            }
        }

    }
}
