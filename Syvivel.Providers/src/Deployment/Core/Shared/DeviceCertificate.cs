/*
 * Holds a certificate, its private key and its intermediates as PEM text, ready to deploy. The
 * chain properties concatenate the stored PEM strings without parsing them. Pkcs8KeyPem re-encodes
 * PKCS#1 RSA and SEC1 EC keys as PKCS#8. SecretJson packs all of these, plus an optional PFX, into
 * one JSON string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// A certificate with its private key and chain, for deploying onto a device or service.
    /// </summary>
    public class DeviceCertificate
    {
        /// <summary>
        /// Private key in PEM format, such as PKCS#1 ("BEGIN RSA PRIVATE KEY") or SEC1 ("BEGIN EC PRIVATE KEY").
        /// </summary>
        public string KeyPem { get; init; }

        public string CertPem { get; init; }

        /// <summary>
        /// Immediate (not root) CA certificates, starting with the CA which issued the certificate.
        /// </summary>
        public List<DeviceCaCertificate> Intermediates { get; init; } = [];

        /// <summary>
        /// The PEM strings are joined with no separator, so each intermediate's Pem needs its own
        /// trailing newline. An empty list gives "".
        /// </summary>
        public string ChainPem => string.Concat(Intermediates.Select(i => i.Pem));

        /// <summary>
        /// End entity and intermediates in PEM format.
        /// </summary>
        public string FullChainPem => CertPem + ChainPem;

        /// <summary>
        /// Some platforms and tools only accept a private key in PKCS#8 encoding
        /// ("BEGIN PRIVATE KEY").
        ///
        /// Encodings which can't be handled, such as an already encrypted key, are
        /// passed through unchanged.
        /// </summary>
        public string Pkcs8KeyPem()
        {
            // The key type is detected by header text, with RSA checked first. KeyPem must not be
            // null.
            if (KeyPem.Contains("BEGIN RSA PRIVATE KEY"))
            {
                using var key = RSA.Create();
                // A key whose header matches but whose contents can't be read throws here instead
                // of being passed through.
                key.ImportFromPem(KeyPem);
                return key.ExportPkcs8PrivateKeyPem();
            }

            if (KeyPem.Contains("BEGIN EC PRIVATE KEY"))
            {
                using var key = ECDsa.Create();
                key.ImportFromPem(KeyPem);
                return key.ExportPkcs8PrivateKeyPem();
            }

            // Anything else, such as "BEGIN PRIVATE KEY" (already PKCS#8) or "BEGIN ENCRYPTED
            // PRIVATE KEY", is returned unchanged.
            return KeyPem;
        }

        /// <summary>
        /// As the JSON stored by cloud secret managers.
        ///
        /// The private key will be in PKCS#8 encoding ("BEGIN PRIVATE KEY").
        /// </summary>
        /// <param name="pfx">A PKCS12 (PFX) bundle of the end entity, key and chain, for those secrets which carry one.</param>
        public string SecretJson(byte[] pfx = null)
        {
            // chain excludes the end-entity certificate and fullchain includes it; private_key
            // always goes through Pkcs8KeyPem.
            var json = new System.Text.Json.Nodes.JsonObject
            {
                ["certificate"] = CertPem,
                ["private_key"] = Pkcs8KeyPem(),
                ["chain"] = ChainPem,
                ["fullchain"] = FullChainPem
            };

            if (pfx != null)
            {
                // Standard padded base64. The pfx property is left out entirely when no bundle is
                // given.
                json["pfx"] = Convert.ToBase64String(pfx);
            }

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            return json.ToJsonString(options);
        }
    }

    /// <summary>
    /// One intermediate CA certificate; ChainPem reads only its Pem.
    /// </summary>
    public class DeviceCaCertificate
    {
        public string Thumbprint { get; init; }

        public string Subject { get; init; }

        public string Pem { get; init; }
    }
}
