// Stand-in for the GalreLor relay server (not in this repository), for running and testing the
// clients on one machine: it listens on loopback only.
//
//   dotnet run --project stubs/RelayServer [-- options]
//     --main-port N   main port (default 8888)
//     --audio-port N  audio port (default 8889)
//     --crl-port N    loopback HTTP port serving the test CA's CRL (default 8890)
//     --plain         plain TCP instead of TLS (for clients in insecure connection mode)
//     --ca-dir DIR    folder of the test CA (default ~/.galrelor-relay)
//     --make-ca       only create the test CA (if missing), print its certificate file and exit
using GalreLor.Stubs;

int Option(string name, int fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : fallback;
}

int indexOfCaDir = Array.IndexOf(args, "--ca-dir");
string caDir = indexOfCaDir >= 0 && indexOfCaDir + 1 < args.Length
    ? args[indexOfCaDir + 1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galrelor-relay");

if (args.Contains("--make-ca"))
{
    TestCertificateAuthority.LoadOrCreate(caDir).Dispose();
    Console.WriteLine(Path.Combine(caDir, TestCertificateAuthority.CaCertificateFileName));
    return;
}

System.Security.Cryptography.X509Certificates.X509Certificate2? certificate = null;
System.Net.HttpListener? crlListener = null;
if (!args.Contains("--plain"))
{
    using var ca = TestCertificateAuthority.LoadOrCreate(caDir);
    int crlPort = Option("--crl-port", 8890);
    crlListener = TestCertificateAuthority.ServeCrl(ca, crlPort);
    certificate = TestCertificateAuthority.IssueLocalhost(ca, $"http://127.0.0.1:{crlPort}/ca.crl");
    Console.WriteLine($"TLS with the test CA {Path.Combine(caDir, TestCertificateAuthority.CaCertificateFileName)}"
        + $" (must be in the system trust store); CRL on http://127.0.0.1:{crlPort}/");
}

await using var server = new RelayServer(Option("--main-port", 8888), Option("--audio-port", 8889), certificate);
server.Start();
Console.WriteLine($"Relay stand-in listening on 127.0.0.1: main port {server.MainPort}, audio port {server.AudioPort}"
    + (certificate is null ? ", plain TCP." : ", TLS.") + " Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
crlListener?.Close();
