/*
 * Where a certificate manager reports changes to its managed certificates, such as to the user
 * interface.
 */
namespace Syvivel.Models.Reporting
{
    public interface IStatusReporting
    {
        void ReportManagedCertificateUpdated(ManagedCertificate item);
    }
}
