/*
 * What the network device deployment tasks share: checking and parsing the management address,
 * the HttpClient they talk to the device with, multipart uploads, and the certificate to deploy,
 * which comes from the management hub as a temporary PKCS#12 download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    public static class NetworkDevice
    {
        /// <summary>
        /// An address without a scheme is taken as https, e.g. 192.168.1.10 gives https://192.168.1.10/.
        /// Null when the address is blank or not an http or https address.
        /// </summary>
        public static Uri ParseAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            var text = address.Contains("://") ? address.Trim() : "https://" + address.Trim();

            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri
                : null;
        }

        public static void ValidateAddress(string address, string name, List<ActionResult> results)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                results.Add(new ActionResult($"{name} is required.", false));
            }
            else if (ParseAddress(address) == null)
            {
                results.Add(new ActionResult($"{name} must be a management address, e.g. https://192.168.1.10 or https://device.example.com:8443.", false));
            }
        }

        /// <summary>
        /// An HttpClient for the device's API under baseAddress, which logs its requests. Credentials,
        /// when given, answer the device's Basic or Digest authentication challenge.
        /// </summary>
        public static HttpClient CreateHttpClient(Uri baseAddress, bool allowInvalidTls, NetworkCredential credentials, ILog log, string logPrefix)
        {
            var handler = new HttpClientHandler { Credentials = credentials };

            if (allowInvalidTls)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            return new HttpClient(new DebugLog.HttpHandler(log, logPrefix, handler))
            {
                BaseAddress = baseAddress,
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public static string ConnectionFailureHint(bool allowInvalidTls, string allowInvalidTlsOption) => allowInvalidTls
            ? " Check the address and port, and that this computer can reach the device's management interface."
            : $" Check the address and port. If the device uses its default self-signed certificate, enable '{allowInvalidTlsOption}'.";

        /// <summary>
        /// A multipart/form-data body; a part with a file name is sent as a file.
        /// </summary>
        public static MultipartFormDataContent MultipartForm(params (string Name, string FileName, byte[] Content)[] parts)
        {
            var form = new MultipartFormDataContent();

            foreach (var (name, fileName, content) in parts)
            {
                var part = new ByteArrayContent(content);

                if (fileName == null)
                {
                    form.Add(part, name);
                }
                else
                {
                    part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(part, name, fileName);
                }
            }

            return form;
        }

        /// <summary>
        /// Downloads the managed certificate from the management hub. Succeeds with a null Result
        /// when no certificate has been issued yet.
        /// </summary>
        public static async Task<ActionResult<DeviceCertificate>> LoadCertificate(DeploymentTaskExecutionParams execParams)
        {
            if (execParams.Subject != null && execParams.Subject.CertificateThumbprintHash == null)
            {
                return new ActionResult<DeviceCertificate>("No certificate has been issued yet.", true);
            }

            var prepared = await ManagementHubClientHelper.PrepareTempDownloadAsync(execParams, execParams.Subject?.Id, null, execParams.CancellationToken);

            if (!prepared.IsSuccess)
            {
                return new ActionResult<DeviceCertificate>(prepared.Message, false);
            }

            byte[] pfx;

            try
            {
                using var http = new HttpClient(new DebugLog.HttpHandler(execParams.Log, "Management Hub", new HttpClientHandler()));
                using var request = new HttpRequestMessage(HttpMethod.Get, prepared.Result.DownloadUrl).WithLoggedUrl("temporary certificate download");
                using var response = await http.SendAsync(request, execParams.CancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return new ActionResult<DeviceCertificate>($"Management Hub returned HTTP {(int)response.StatusCode} downloading the certificate.", false);
                }

                pfx = await response.Content.ReadAsByteArrayAsync(execParams.CancellationToken);
            }
            catch (HttpRequestException ex)
            {
                return new ActionResult<DeviceCertificate>("Failed to download the certificate from Management Hub: " + ex.Message, false);
            }
            finally
            {
                await ManagementHubClientHelper.RevokeTempDownloadAsync(execParams, prepared.Result.Token);
            }

            try
            {
                return new ActionResult<DeviceCertificate> { IsSuccess = true, Result = ReadPkcs12(pfx) };
            }
            catch (CryptographicException ex)
            {
                return new ActionResult<DeviceCertificate>("The certificate downloaded from Management Hub can't be read: " + ex.Message, false);
            }
        }

        /// <summary>
        /// The certificate with a private key, its key as PKCS#1 (RSA) or SEC1 (EC) PEM, and the
        /// CA certificates from its issuer up to, but not including, a self-signed root.
        /// </summary>
        private static DeviceCertificate ReadPkcs12(byte[] pfx)
        {
            var collection = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.Exportable);

            try
            {
                var leaf = collection.FirstOrDefault(c => c.HasPrivateKey) ?? throw new CryptographicException("it holds no certificate with a private key.");

                string keyPem;
                using (var rsa = leaf.GetRSAPrivateKey())
                using (var ec = leaf.GetECDsaPrivateKey())
                {
                    keyPem = rsa != null ? rsa.ExportRSAPrivateKeyPem()
                        : ec != null ? ec.ExportECPrivateKeyPem()
                        : throw new CryptographicException("its private key is neither RSA nor EC.");
                }

                var intermediates = new List<DeviceCaCertificate>();

                for (var issuer = IssuerOf(leaf, collection); issuer != null && issuer.SubjectName.Name != issuer.IssuerName.Name && intermediates.Count < collection.Count; issuer = IssuerOf(issuer, collection))
                {
                    intermediates.Add(new DeviceCaCertificate
                    {
                        Thumbprint = issuer.Thumbprint.ToLowerInvariant(),
                        Subject = issuer.Subject,
                        Pem = issuer.ExportCertificatePem() + "\n"
                    });
                }

                return new DeviceCertificate
                {
                    KeyPem = keyPem + "\n",
                    CertPem = leaf.ExportCertificatePem() + "\n",
                    Intermediates = intermediates
                };
            }
            finally
            {
                foreach (var certificate in collection)
                {
                    certificate.Dispose();
                }
            }
        }

        private static X509Certificate2 IssuerOf(X509Certificate2 certificate, X509Certificate2Collection collection) =>
            collection.FirstOrDefault(c => c != certificate && c.SubjectName.Name == certificate.IssuerName.Name);

        public static void LogCertificate(ILog log, string logPrefix, DeviceCertificate certificate)
        {
            if (certificate == null)
            {
                log?.Debug("{Prefix}: no certificate has been issued yet", logPrefix);
                return;
            }

            using var leaf = X509Certificate2.CreateFromPem(certificate.CertPem);

            log?.Debug("{Prefix}: certificate {Subject:l}, thumbprint {Thumbprint:l}, valid until {NotAfter:u}, intermediates: {Intermediates:l}",
                logPrefix, leaf.Subject, leaf.Thumbprint, leaf.NotAfter.ToUniversalTime(),
                certificate.Intermediates.Any() ? string.Join(", ", certificate.Intermediates.Select(i => $"'{i.Subject}' ({i.Thumbprint})")) : "none");
        }
    }
}
