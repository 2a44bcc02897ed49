/*
 * Starts one stand-in, not part of the product, on 127.0.0.1 until Ctrl+C:
 *   hub <port> <certificate.pfx>
 *   f5 | netscaler | panos | sonicwall <port> <username> <password>
 *   fortigate <port> <API token>
 *   kemp <port> <username> <password> [API key]
 *   google <port> <service account key file>
 */
namespace Stubs;

internal static class StubsProgram
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Stubs <hub|f5|fortigate|kemp|netscaler|panos|sonicwall|google> <port> <arguments>");
            return 2;
        }

        StubServer stub = args[0] switch
        {
            "hub" => new ManagementHub(File.ReadAllBytes(args[2])),
            "f5" => new F5BigIp(args[2], args[3]),
            "fortigate" => new FortiGate(args[2]),
            "netscaler" => new NetScaler(args[2], args[3]),
            "panos" => new PanOs(args[2], args[3]),
            "sonicwall" => new SonicWall(args[2], args[3]),
            "kemp" => new KempLoadMaster(args[2], args[3], args.ElementAtOrDefault(4)),
            "google" => new GoogleCloudApi(File.ReadAllText(args[2])),
            _ => throw new ArgumentException("Unknown stand-in " + args[0])
        };

        stub.Report = Console.WriteLine;
        await stub.StartAsync(int.Parse(args[1]), https: args[0] is not ("hub" or "google"));
        Console.WriteLine($"{args[0]} stand-in listening on {stub.Url}");

        if (stub is ManagementHub)
        {
            using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(args[2], null);
            Console.WriteLine($"serving {certificate.Subject}, thumbprint {certificate.Thumbprint}");
        }

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
        await stub.DisposeAsync();
        return 0;
    }
}
