/*
 * Debug logging of the requests a provider makes: HttpHandler logs each request and its reply
 * status, under the URL set with WithLoggedUrl where the real one holds a secret, and Describe
 * turns an exception and its inner exceptions into one line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    public static class DebugLog
    {
        private static readonly HttpRequestOptionsKey<string> LoggedUrl = new("Syvivel.LoggedUrl");

        /// <summary>
        /// Logs the request under the given URL instead of its own.
        /// </summary>
        public static HttpRequestMessage WithLoggedUrl(this HttpRequestMessage request, string url)
        {
            request.Options.Set(LoggedUrl, url);
            return request;
        }

        /// <summary>
        /// e.g. "HttpRequestException: The SSL connection could not be established -> AuthenticationException: The remote certificate is invalid"
        /// </summary>
        public static string Describe(Exception exception)
        {
            var parts = new List<string>();

            for (var e = exception; e != null; e = e.InnerException)
            {
                parts.Add(e.GetType().Name + ": " + e.Message);
            }

            return string.Join(" -> ", parts);
        }

        public class HttpHandler(ILog log, string logPrefix, HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var url = request.Options.TryGetValue(LoggedUrl, out var loggedUrl) ? loggedUrl : request.RequestUri?.ToString();
                var timer = Stopwatch.StartNew();

                try
                {
                    var response = await base.SendAsync(request, cancellationToken);
                    log?.Debug("{Prefix}: {Method} {Url:l} returned HTTP {Status} in {Elapsed} ms", logPrefix, request.Method, url, (int)response.StatusCode, timer.ElapsedMilliseconds);
                    return response;
                }
                catch (Exception ex)
                {
                    log?.Debug("{Prefix}: {Method} {Url:l} failed after {Elapsed} ms: {Error:l}", logPrefix, request.Method, url, timer.ElapsedMilliseconds, Describe(ex));
                    throw;
                }
            }
        }
    }
}
