/*
 * Accepts a TLS server certificate only if it chains to one embedded root certificate. A missing
 * certificate or a host name mismatch rejects it at once. Otherwise the certificate is rebuilt
 * into a private, offline chain whose only trust anchor is the embedded root, and which requires
 * server-authentication usage. The chain's last element must then match the pinned thumbprint.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalreLor;

/// <summary>Restricts the client's development TLS exception to certificates issued by the embedded development root.</summary>
/// <remarks>
/// The leaf certificate must chain to the exact embedded development root and must contain TLS server authentication.
/// </remarks>
internal static class ServerCertificateValidator
{
    internal const string DevelopmentServerHost = "devserver.example";

    /// <summary>
    /// Compared case-insensitively against the top element of the built chain.
    /// </summary>
    private const string DevelopmentRootThumbprint = "204C9AFA9557807D52404BB1800E79F8EF07DA20";
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    // The public development CA only.
    private const string DevelopmentRootCertificateBase64 =
        "MIIFFzCCAv+gAwIBAgIQLT+OKKaTgIlLNijC8o8aRjANBgkqhkiG9w0BAQsFADAkMSIwIAYDVQQDDBlGc1JkcCBEZXZlbG9wbWVudCBSb290IENBMB4XDTI2MDcyODEzMDM1NloXDTM2MDcyODEzMDg1NlowJDEiMCAGA1UEAwwZRnNSZHAgRGV2ZWxvcG1lbnQgUm9vdCBDQTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBANrXLMarW1jqz0u/2A9udxAwoNkGMHzfJKeJYv7W+pQR6e+j+ZCk5vjIcpYvQTkJcQshdip37lllu5PEd19AsAj5Sbr+60Eyca6oauTBZb7yhi3LpwIbw8ThrTGyhqBNEdQXfPvA253rkfq0FdVk6+XvrfixokuUW7BxL7jPuBJbikZpZQSah1+cD7Yvy0OL1kDYpZJGf1oE8gtNgiUaIZA06rL2uThvg6xPltFVaHuBOK1RS0J3RHMZkRTALJCXYXt455+aRr6Usakc50dPKX1mBSKDgKpMrGiBKywAty3+u+PlID0xCNvKxyLiwAgbLWRznCT/+QObjV5WMDk5UNlEL4YAYj1WITYSicmg8Acqay5WET7ZBD6C8uTULHNFzhweLSNmLvga88xE9UTp4OddI+8Xqc9TtlFFihXsUoYQduTLJ8qJiBJz9iLfxxv+Fk8XIZk8AZfb8NPoYii08bhKrzf8uG7R2O+75sENFHOGftMMkZvOHq8J2whSsFbdNkLiBNUExduF7ltoCwfb4S1E0FBIFgh2oHksFJ1DWVdh24Ui7rajWYkhhyRTAXUIdNEEXTUWXKAbBfbTNM29zWPfI1KT2SGzqWVY3Ca4NrSrKx6AY59rL2EOINrpRT+uJi7n92dtKqPHFsBNkXLBVY/zBUHa2GOE8vzxJ/xrY7CJAgMBAAGjRTBDMA4GA1UdDwEB/wQEAwIBhjASBgNVHRMBAf8ECDAGAQH/AgEAMB0GA1UdDgQWBBQx5l6mKfZxhwQ+kdHF/XlvsEbTjjANBgkqhkiG9w0BAQsFAAOCAgEA1L6lpEDytoGBYGAl5KPhjxE4pMJ/7bXqa9h7ZQhb9vEjbbY21vm1SBupRp7FGx0XtadEIWLV/ZPjYVKlt1IpAKezLaSlbUqmnba51ZCQwta32hvtNcoqfXtuA9XP7fKk5B1JqkC+AGQ6lEi1ziADpL+c3hWK6I/5eCcgQ51ttInpEVSIcdOp43oVriKTvBSCaJiBPap54bEwwR0BvLRtHeuBiY4UqnRgDcvy93F6+Rl0rjsWy6IXBkQZIjj/oNaycY9WyLRzRHMbJFS4B9uLVJYUXeWKl7S6o2HaHuxYP2XRhw/ijLVfuPO7zdY7gu9oGmAVLoSaOE8cEO2Z8PB6N4TKMp9g9DGgVVdyH+ik2XGJSb6xKJqb2c3Hy7V70R8k0oO6Yk4PB5749Y9Ufx1ntX4Sni9c3MGmGHG904KOdtuQ3Z49D3WxisIVFs9uTbnmcumeKU2w4FoXrthJ8LIJJOGOqUvzJ3lSih68Bc8p1bpbIY+CBVfaAqBNZy72wDFeo7phlI0GHAidp0cQD/ellEWBZa9vx/Y6kJKc/L57wIW2G/sruiNo65+vAWZfmDxP6DCmxeWX78torVDYzb/SFiRHx4DGE7lculLsOu1bsexPQnodXpbEzLjv2zcsge+nRg95Y7frI5WWeKIEOQJQ5yoBMzEx0hZ6rZVxOxNakYw=";

    internal static bool ValidateDevelopmentCertificate(
        object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // A null certificate is rejected before the flag test, so the later steps always have a
        // certificate to work on.
        if (certificate is null)
            return false;

        // Chain errors are checked against the pinned root below; a missing certificate or a name mismatch is fatal.
        if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            return false;

        // Loads a new certificate from the raw bytes so this method owns an instance it can build
        // and dispose.
        using var endpointCertificate = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        // The root is parsed again on every call; malformed Base64 here would throw rather than
        // return false.
        using var pinnedRootCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(DevelopmentRootCertificateBase64));
        using var privateChain = new X509Chain();

        // CustomRootTrust ignores the system store, which is why any RemoteCertificateChainErrors
        // flag above is left to this chain.
        privateChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        privateChain.ChainPolicy.CustomTrustStore.Add(pinnedRootCertificate);
        // No revocation lookups and no certificate downloads, so the build makes no network calls.
        privateChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // NoFlag tolerates no chain error, so an expired or not-yet-valid certificate fails.
        privateChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        privateChain.ChainPolicy.DisableCertificateDownloads = true;
        // The chain only builds if its certificates permit the server-authentication usage.
        privateChain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuthenticationOid));

        if (!privateChain.Build(endpointCertificate) || privateChain.ChainElements.Count == 0)
            return false;

        // [^1] is the last element, the anchor. For the check to pass, its thumbprint must equal
        // the pinned value exactly.
        var root = privateChain.ChainElements[^1].Certificate;
        return string.Equals(root.Thumbprint, DevelopmentRootThumbprint, StringComparison.OrdinalIgnoreCase);
    }
}
