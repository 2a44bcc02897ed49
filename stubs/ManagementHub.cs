/*
 * Stand-in for the management hub's temporary certificate download API, not part of the product.
 * It serves the one PKCS#12 certificate file it was started with: prepare gives a download URL
 * holding a new token, download answers while the token is live, and revoke ends it.
 */
namespace Stubs;

public class ManagementHub(byte[] pfx) : StubServer
{
    /// <summary>
    /// Live download tokens, with the managed certificate each was prepared for.
    /// </summary>
    public Dictionary<string, string> Tokens { get; } = [];

    public int Downloads { get; private set; }

    protected override IEnumerable<KeyValuePair<string, string>> Installed => [];

    protected override Task<IResult> Handle(HttpContext context, string path)
    {
        var parts = path.Split('/');
        var method = context.Request.Method;

        // api/v1/instances/{instance}/managedcertificates/{id}/temp-download
        if (method == "POST" && parts is ["api", "v1", "instances", _, "managedcertificates", var certId, "temp-download"])
        {
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            Tokens[token] = certId;
            return Task.FromResult(Results.Json(new { downloadUrl = $"{Url}/api/v1/temp-download/{token}", token }));
        }

        if (parts is ["api", "v1", "temp-download", var live] && Tokens.ContainsKey(live))
        {
            if (method == "GET")
            {
                Downloads++;
                return Task.FromResult(Results.Bytes(pfx, "application/x-pkcs12"));
            }

            if (method == "DELETE")
            {
                Tokens.Remove(live);
                return Task.FromResult(Results.NoContent());
            }
        }

        return Task.FromResult(Results.NotFound(new { message = "No such download." }));
    }
}
