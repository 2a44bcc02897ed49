/*
 * Tells external subscribers, the web hook URLs under ExternalSubscribers in the settings, about
 * managed certificate updates: each gets the updated item as JSON in a POST. A subscriber that
 * fails is logged and does not stop the others.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syvivel.Models;

namespace Syvivel.Server.Hub.Api.Services
{
    public class ExternalSubscriberNotificationService(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<ExternalSubscriberNotificationService> logger)
    {
        /// <summary>
        /// A new item, with no previous version, counts as changed.
        /// </summary>
        public bool HasManagedCertificateVersionChanged(ManagedCertificate? previousVersion, ManagedCertificate item) =>
            previousVersion == null || previousVersion.Version != item.Version;

        public async Task NotifyExternalSubscribersOfManagedItemUpdateAsync(ManagedCertificate item)
        {
            var subscribers = configuration.GetSection("ExternalSubscribers").Get<string[]>() ?? [];
            using var http = httpClientFactory.CreateClient();

            foreach (var subscriber in subscribers)
            {
                try
                {
                    using var response = await http.PostAsJsonAsync(subscriber, item);
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not notify external subscriber {Subscriber} of the update of managed certificate {Id}.", subscriber, item.Id);
                }
            }
        }
    }
}
