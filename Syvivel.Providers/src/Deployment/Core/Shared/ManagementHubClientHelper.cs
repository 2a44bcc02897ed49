/*
 * Requests and revokes temporary certificate downloads through the Management Hub client held in
 * the deployment's execution context. PrepareTempDownloadAsync checks the client, the hub-assigned
 * instance ID and the managed certificate ID in that order, then calls the hub. It reports every
 * failure except cancellation as a failed ActionResult instead of throwing.
 * RevokeTempDownloadAsync is best effort: it does nothing without a token or client and only logs
 * a failure at debug level.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Config;
using Syvivel.Models.Hub;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.Server.Hub.Api;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    public static class ManagementHubClientHelper
    {
        /// <summary>
        /// Retrieves the Management Hub API client from execution parameters if available
        /// </summary>
        public static Client GetHubClient(DeploymentTaskExecutionParams execParams)
        {
            // Yields null when execParams or Context is null, or when the context's client isn't a
            // Client.
            if (execParams?.Context?.ManagementHubApiClient is Client client)
            {
                return client;
            }

            return null;
        }

        /// <summary>
        /// Gets the Hub-assigned instance ID from execution parameters
        /// </summary>
        public static string GetHubAssignedInstanceId(DeploymentTaskExecutionParams execParams)
        {
            // May return null; callers check for null or blank themselves.
            return execParams?.Context?.HubAssignedInstanceId;
        }

        public static async Task<ActionResult<TempCertificateDownloadResponse>> PrepareTempDownloadAsync(
            DeploymentTaskExecutionParams execParams,
            string managedCertId,
            TempCertificateDownloadRequest request,
            CancellationToken cancellationToken = default)
        {
            var hubClient = GetHubClient(execParams);
            if (hubClient == null)
            {
                return new ActionResult<TempCertificateDownloadResponse>(
                    "Management Hub API client is not available. Ensure this instance is connected to a Management Hub with a configured Hub URL.",
                    false
                );
            }

            var hubInstanceId = GetHubAssignedInstanceId(execParams);
            if (string.IsNullOrWhiteSpace(hubInstanceId))
            {
                return new ActionResult<TempCertificateDownloadResponse>(
                    "This instance does not have a Hub-assigned instance ID.",
                    false
                );
            }

            if (string.IsNullOrWhiteSpace(managedCertId))
            {
                return new ActionResult<TempCertificateDownloadResponse>(
                    "Managed certificate ID is missing.",
                    false
                );
            }

            try
            {
                var prepared = await hubClient.PrepareTempDownloadAsync(
                    hubInstanceId,
                    managedCertId,
                    request ?? new TempCertificateDownloadRequest(),
                    cancellationToken
                );

                // Success requires a response with a non-blank DownloadUrl; anything less is
                // reported as a failure.
                if (prepared == null || string.IsNullOrWhiteSpace(prepared.DownloadUrl))
                {
                    return new ActionResult<TempCertificateDownloadResponse>(
                        "Management Hub returned an empty temporary download response.",
                        false
                    );
                }

                return new ActionResult<TempCertificateDownloadResponse>
                {
                    IsSuccess = true,
                    Result = prepared
                };
            }
            catch (ApiException apiEx)
            {
                // Puts the hub's HTTP status and raw response text into the message.
                return new ActionResult<TempCertificateDownloadResponse>(
                    $"Management Hub returned HTTP {apiEx.StatusCode} preparing temporary download: {apiEx.Response}",
                    false
                );
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate to the caller; every other exception
                // becomes a failed result carrying its message.
                return new ActionResult<TempCertificateDownloadResponse>(
                    $"Failed to prepare temporary certificate download on Management Hub: {ex.Message}",
                    false
                );
            }
        }

        public static async Task RevokeTempDownloadAsync(DeploymentTaskExecutionParams execParams, string token)
        {
            // A blank token means there is nothing to revoke, so the method returns without
            // contacting the hub.
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            var hubClient = GetHubClient(execParams);
            if (hubClient == null)
            {
                return;
            }

            try
            {
                // Revocation can't be cancelled: the method takes no token and passes
                // CancellationToken.None.
                await hubClient.RevokeTempDownloadAsync(token, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any exception is swallowed and logged at debug level, so revocation never fails
                // the caller. Nothing is logged if execParams or its Log is null.
                execParams?.Log?.Debug(
                    "Management Hub: failed to revoke temporary download token: {Error:l}",
                    ex.Message);
            }
        }
    }
}
