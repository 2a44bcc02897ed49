/*
 * Client for the management hub's API, as used by deployment tasks: prepares a temporary download
 * of a managed certificate and revokes it again. A reply other than success throws ApiException
 * with the status code and the reply text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Hub;

namespace Syvivel.Server.Hub.Api
{
    /// <summary>
    /// The HttpClient is passed in and never disposed here, so the caller owns its lifetime;
    /// baseUrl works with or without a trailing slash, as Url trims it.
    /// </summary>
    public class Client(string baseUrl, HttpClient httpClient)
    {
        public string BaseUrl => baseUrl;

        /// <summary>
        /// Both ids are percent-escaped, so an id containing '/' or '?' stays a single path
        /// segment; the request object is sent as the JSON body of a POST.
        /// </summary>
        public async Task<TempCertificateDownloadResponse> PrepareTempDownloadAsync(string instanceId, string managedCertId, TempCertificateDownloadRequest request, CancellationToken cancellationToken)
        {
            using var response = await httpClient.PostAsJsonAsync(Url($"api/v1/instances/{Uri.EscapeDataString(instanceId)}/managedcertificates/{Uri.EscapeDataString(managedCertId)}/temp-download"), request, cancellationToken);
            // The status is checked before the body is read, so a failed reply throws ApiException
            // instead of a JSON parse error.
            await EnsureSuccess(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<TempCertificateDownloadResponse>(cancellationToken);
        }

        public async Task RevokeTempDownloadAsync(string token, CancellationToken cancellationToken)
        {
            // The token is escaped the same way, so any character in it stays inside the last path
            // segment.
            using var response = await httpClient.DeleteAsync(Url("api/v1/temp-download/" + Uri.EscapeDataString(token)), cancellationToken);
            await EnsureSuccess(response, cancellationToken);
        }

        private string Url(string path) => baseUrl.TrimEnd('/') + "/" + path;

        private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The whole reply text becomes ApiException.Response, and the status is kept as
                // its number, such as 404.
                throw new ApiException((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
            }
        }
    }

    public class ApiException(int statusCode, string response)
        : Exception($"The HTTP status code of the response was not expected ({statusCode}).")
    {
        public int StatusCode { get; } = statusCode;

        public string Response { get; } = response;
    }
}
