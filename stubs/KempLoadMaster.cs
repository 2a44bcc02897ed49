/*
 * Stand-in for a Kemp LoadMaster's /access/ API, not part of the product. It signs in with an API
 * key or a username and password, and keeps in memory the certificates, intermediate certificates
 * and Virtual Services. As on a LoadMaster, a Virtual Service keeps serving the certificate it was
 * given when that certificate is replaced, until its certificates are set again.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs;

public class KempLoadMaster(string username, string password, string? apiKey) : StubServer
{
    public class VirtualService
    {
        public string Index { get; init; } = "";
        public string NickName { get; init; } = "";
        public List<string> CertFiles { get; set; } = [];

        /// <summary>
        /// Thumbprints of the certificates the service serves, taken when they were assigned.
        /// </summary>
        public List<string> Serving { get; set; } = [];
    }

    /// <summary>
    /// Certificate PEM (after its key) by name.
    /// </summary>
    public Dictionary<string, string> Certificates { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Intermediates { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<VirtualService> VirtualServices { get; } = [];

    protected override IEnumerable<KeyValuePair<string, string>> Installed => Certificates.Concat(Intermediates);

    public void AddVirtualService(string nickName, params string[] certificates) => VirtualServices.Add(Assign(new VirtualService { Index = (VirtualServices.Count + 1).ToString(), NickName = nickName }, certificates));

    private VirtualService Assign(VirtualService service, IEnumerable<string> certificates)
    {
        service.CertFiles = certificates.ToList();
        service.Serving = service.CertFiles.Select(c => Thumbprint(Certificates[c])).ToList();
        return service;
    }

    private static IResult Reply(string inner, bool ok = true, int status = 200) =>
        Results.Text($"<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<Response stat=\"{status}\" code=\"{(ok ? "ok" : "fail")}\">{inner}</Response>", "text/xml", Encoding.UTF8, status);

    private static IResult Fail(string message, int status = 422) => Reply($"<Error>{SecurityElement.Escape(message)}</Error>", false, status);

    private static IResult Data(string data) => Reply($"<Success><Data>{data}</Data></Success>");

    private bool SignedIn(HttpRequest request)
    {
        if (apiKey != null && request.Query["apikey"] == apiKey)
        {
            return true;
        }

        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Basic ") && Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == username + ":" + password;
    }

    protected override async Task<IResult> Handle(HttpContext context, string path)
    {
        if (!SignedIn(context.Request))
        {
            return Fail("Authorization Required", (int)HttpStatusCode.Unauthorized);
        }

        var query = context.Request.Query;
        var name = query["cert"].ToString();
        var body = await ReadBody(context);

        switch (path)
        {
            case "access/listcert":
                // Every certificate is listed with type RSA whatever its key, while a LoadMaster
                // reports each certificate's own key type.
                return Data(string.Concat(Certificates.Keys.Select(n => $"<cert><name>{n}</name><type>RSA</type></cert>")));

            case "access/listintermediate":
                return Data(string.Concat(Intermediates.Keys.Select(n => $"<cert><name>{n}</name></cert>")));

            case "access/readintermediate":
                return Intermediates.TryGetValue(name, out var intermediate) ? Data($"<certificate>{intermediate}</certificate>") : Fail("Certificate not found");

            case "access/listvs":
                return Data(string.Concat(VirtualServices.Select(Describe)));

            case "access/modvs":
                var service = VirtualServices.FirstOrDefault(vs => vs.Index == query["vs"]);
                var names = query["CertFile"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (service == null || names.Any(n => !Certificates.ContainsKey(n)))
                {
                    return Fail(service == null ? "Unknown VS" : "Invalid certificate name");
                }

                return Data(Describe(Assign(service, names))[4..^5]);

            case "access/addintermediate":
                if (Intermediates.ContainsKey(name))
                {
                    return Fail("Certificate already exists");
                }

                try
                {
                    Thumbprint(body);
                }
                catch (CryptographicException)
                {
                    return Fail("Invalid certificate");
                }

                Intermediates[name] = body;
                return Reply("<Success>Intermediate certificate installed</Success>");

            case "access/addcert":
                var replace = query["replace"] == "1";

                if (replace != Certificates.ContainsKey(name))
                {
                    return Fail(replace ? "Certificate does not exist" : "Certificate already exists - use replace");
                }

                try
                {
                    // Only a PEM body holding both certificate and key is accepted, and any
                    // password query argument is ignored, while a LoadMaster also takes PKCS#12
                    // files opened with that password.
                    using var certificate = X509Certificate2.CreateFromPem(body, body);
                    Certificates[name] = certificate.ExportCertificatePem();
                }
                catch (CryptographicException)
                {
                    return Fail("Invalid certificate or key");
                }

                return Reply("<Success>Certificate installed</Success>");
        }

        return Fail("Unknown command");
    }

    /// <summary>
    /// Status is always Up and the address is made up from the index, while a LoadMaster reports
    /// each service's own state and address.
    /// </summary>
    private static string Describe(VirtualService vs) =>
        $"<VS><Status>Up</Status><Index>{vs.Index}</Index><VSAddress>10.0.0.{vs.Index}</VSAddress><VSPort>443</VSPort><NickName>{SecurityElement.Escape(vs.NickName)}</NickName><CertFile>{string.Join(" ", vs.CertFiles)}</CertFile></VS>";
}
