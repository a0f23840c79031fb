/*
 * Checks a TLS peer certificate against one packaged root instead of the system trust store. The
 * method has the shape of a remote-certificate validation callback. It rejects a missing
 * certificate or a host-name mismatch first. It then rebuilds the chain with the embedded root as
 * the only trust anchor, with no revocation checks or downloads, and it requires the
 * server-authentication usage. It accepts the certificate only when that chain builds and ends at
 * the certificate whose thumbprint matches the constant.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalreLor.Core.Security;

/// <summary>
/// Validates the development server certificate against the packaged development root certificate.
/// </summary>
internal static class ServerCertificateValidator
{
    internal const string DevelopmentServerHost = "tcp-dev.example";
    /// <summary>
    /// Compared case-insensitively with the Thumbprint of the last chain element, so the hex case
    /// of this constant does not matter.
    /// </summary>
    private const string DevelopmentRootThumbprint = "204C9AFA9557807D52404BB1800E79F8EF07DA20";
    /// <summary>
    /// The standard extended-key-usage identifier for TLS server authentication.
    /// </summary>
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>The expected root public certificate, without its private key.</summary>
    private const string DevelopmentRootCertificateBase64 =
        "MIIFFzCCAv+gAwIBAgIQLT+OKKaTgIlLNijC8o8aRjANBgkqhkiG9w0BAQsFADAkMSIwIAYDVQQD"
        + "DBlGc1JkcCBEZXZlbG9wbWVudCBSb290IENBMB4XDTI2MDcyODEzMDM1NloXDTM2MDcyODEzMDg1"
        + "NlowJDEiMCAGA1UEAwwZRnNSZHAgRGV2ZWxvcG1lbnQgUm9vdCBDQTCCAiIwDQYJKoZIhvcNAQEB"
        + "BQADggIPADCCAgoCggIBANrXLMarW1jqz0u/2A9udxAwoNkGMHzfJKeJYv7W+pQR6e+j+ZCk5vjI"
        + "cpYvQTkJcQshdip37lllu5PEd19AsAj5Sbr+60Eyca6oauTBZb7yhi3LpwIbw8ThrTGyhqBNEdQX"
        + "fPvA253rkfq0FdVk6+XvrfixokuUW7BxL7jPuBJbikZpZQSah1+cD7Yvy0OL1kDYpZJGf1oE8gtN"
        + "giUaIZA06rL2uThvg6xPltFVaHuBOK1RS0J3RHMZkRTALJCXYXt455+aRr6Usakc50dPKX1mBSKD"
        + "gKpMrGiBKywAty3+u+PlID0xCNvKxyLiwAgbLWRznCT/+QObjV5WMDk5UNlEL4YAYj1WITYSicmg"
        + "8Acqay5WET7ZBD6C8uTULHNFzhweLSNmLvga88xE9UTp4OddI+8Xqc9TtlFFihXsUoYQduTLJ8qJ"
        + "iBJz9iLfxxv+Fk8XIZk8AZfb8NPoYii08bhKrzf8uG7R2O+75sENFHOGftMMkZvOHq8J2whSsFbd"
        + "NkLiBNUExduF7ltoCwfb4S1E0FBIFgh2oHksFJ1DWVdh24Ui7rajWYkhhyRTAXUIdNEEXTUWXKAb"
        + "BfbTNM29zWPfI1KT2SGzqWVY3Ca4NrSrKx6AY59rL2EOINrpRT+uJi7n92dtKqPHFsBNkXLBVY/z"
        + "BUHa2GOE8vzxJ/xrY7CJAgMBAAGjRTBDMA4GA1UdDwEB/wQEAwIBhjASBgNVHRMBAf8ECDAGAQH/"
        + "AgEAMB0GA1UdDgQWBBQx5l6mKfZxhwQ+kdHF/XlvsEbTjjANBgkqhkiG9w0BAQsFAAOCAgEA1L6l"
        + "pEDytoGBYGAl5KPhjxE4pMJ/7bXqa9h7ZQhb9vEjbbY21vm1SBupRp7FGx0XtadEIWLV/ZPjYVKl"
        + "t1IpAKezLaSlbUqmnba51ZCQwta32hvtNcoqfXtuA9XP7fKk5B1JqkC+AGQ6lEi1ziADpL+c3hWK"
        + "6I/5eCcgQ51ttInpEVSIcdOp43oVriKTvBSCaJiBPap54bEwwR0BvLRtHeuBiY4UqnRgDcvy93F6"
        + "+Rl0rjsWy6IXBkQZIjj/oNaycY9WyLRzRHMbJFS4B9uLVJYUXeWKl7S6o2HaHuxYP2XRhw/ijLVf"
        + "uPO7zdY7gu9oGmAVLoSaOE8cEO2Z8PB6N4TKMp9g9DGgVVdyH+ik2XGJSb6xKJqb2c3Hy7V70R8k"
        + "0oO6Yk4PB5749Y9Ufx1ntX4Sni9c3MGmGHG904KOdtuQ3Z49D3WxisIVFs9uTbnmcumeKU2w4Fo"
        + "XrthJ8LIJJOGOqUvzJ3lSih68Bc8p1bpbIY+CBVfaAqBNZy72wDFeo7phlI0GHAidp0cQD/ellEW"
        + "BZa9vx/Y6kJKc/L57wIW2G/sruiNo65+vAWZfmDxP6DCmxeWX78torVDYzb/SFiRHx4DGE7lculL"
        + "sOu1bsexPQnodXpbEzLjv2zcsge+nRg95Y7frI5WWeKIEOQJQ5yoBMzEx0hZ6rZVxOxNakYw=";

    internal static bool ValidateDevelopmentCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // Returning false here makes the TLS handshake fail instead of continuing without a
        // certificate.
        if (certificate is null)
        {
            return false;
        }

        // Never accept an unavailable certificate or a name mismatch; an untrusted chain
        // is checked below against the packaged root.
        if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }

        // Loads a new certificate object from the DER bytes, so the chain works on an instance
        // that this method owns and disposes.
        using var server = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        // The embedded root is parsed again on every call and disposed when the method returns.
        using var trustedRoot = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(DevelopmentRootCertificateBase64));
        using var customChain = new X509Chain();
        // With custom root trust, only certificates in CustomTrustStore can anchor the chain, so a
        // root trusted by the operating system does not satisfy it.
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(trustedRoot);
        // Revocation is not checked, and certificate downloads are disabled below, so validation
        // makes no network requests.
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // NoFlag ignores no chain errors, so an expired element or a bad signature makes Build
        // return false.
        customChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        customChain.ChainPolicy.DisableCertificateDownloads = true;
        // A server certificate without the server-authentication usage fails Build.
        customChain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuthenticationOid));

        // The Count check guards the [^1] index. For a server certificate issued directly by the
        // root, the chain has two elements, and [^1] is the root, whose thumbprint must equal the
        // constant.
        return customChain.Build(server)
            && customChain.ChainElements.Count != 0
            && string.Equals(
                customChain.ChainElements[^1].Certificate.Thumbprint,
                DevelopmentRootThumbprint,
                StringComparison.OrdinalIgnoreCase);
    }
}
