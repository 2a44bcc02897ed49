/*
 * A certificate managed by an instance: which instance holds it, and which issued certificate and
 * saved version of its settings it is at.
 */
namespace Syvivel.Models
{
    public class ManagedCertificate
    {
        public string Id { get; set; }

        /// <summary>
        /// The managed instance that holds this certificate.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Raised each time the managed certificate is saved.
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// Thumbprint of the current certificate, null until one has been issued.
        /// </summary>
        public string CertificateThumbprintHash { get; set; }
    }
}
