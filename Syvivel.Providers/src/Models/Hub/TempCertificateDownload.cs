/*
 * A request to the management hub for a temporary, one-off download of a managed certificate, and
 * the hub's answer: where to download it from, and the token that revokes the download.
 */
namespace Syvivel.Models.Hub
{
    public class TempCertificateDownloadRequest
    {
    }

    public class TempCertificateDownloadResponse
    {
        public string DownloadUrl { get; set; }

        public string Token { get; set; }
    }
}
