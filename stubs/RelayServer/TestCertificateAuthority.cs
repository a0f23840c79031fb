// Test CA of the relay stand-in: a CA kept in a folder (to be put into the system trust store),
// a localhost certificate issued at each start whose CRL distribution point is a loopback URL, and
// a tiny HTTP listener serving the CA's (empty) CRL there, so online revocation checks pass.
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalreLor.Stubs;

public static class TestCertificateAuthority
{
    public const string CaCertificateFileName = "galrelor-relay-test-ca.crt";
    private const string CaPfxFileName = "galrelor-relay-test-ca.pfx";

    public static X509Certificate2 LoadOrCreate(string folder)
    {
        string pfxPath = Path.Combine(folder, CaPfxFileName);
        if (File.Exists(pfxPath))
        {
            return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
        }
        Directory.CreateDirectory(folder);
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=GalreLor Relay Stand-in Test CA", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        X509Certificate2 ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(pfxPath, ca.Export(X509ContentType.Pkcs12));
        File.WriteAllText(Path.Combine(folder, CaCertificateFileName), ca.ExportCertificatePem() + "\n");
        return ca;
    }

    /// <summary>A server certificate for localhost, 127.0.0.1 and ::1, with its CRL at crlUrl.</summary>
    public static X509Certificate2 IssueLocalhost(X509Certificate2 ca, string crlUrl)
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([crlUrl]));
        using X509Certificate2 issued = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30),
            RandomNumberGenerator.GetBytes(16));
        using X509Certificate2 withKey = issued.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Serves the CA's empty CRL for every GET on http://127.0.0.1:port/.</summary>
    public static HttpListener ServeCrl(X509Certificate2 ca, int port)
    {
        byte[] crl = new CertificateRevocationListBuilder().Build(ca, new BigInteger(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.ContentType = "application/pkix-crl";
                await context.Response.OutputStream.WriteAsync(crl);
                context.Response.Close();
            }
        });
        return listener;
    }
}
