/*
 * Signs and checks JSON update manifests that describe one package by version, platform, file
 * name, size and SHA-256 checksum. CreateSigned fills a manifest, runs it through
 * TryValidateShape, then signs the canonical text from CreateSigningPayload with RSA-PSS over
 * SHA-256, and Serialize writes it as JSON. ParseAndVerifyPinned bounds and strictly deserializes
 * received JSON, loads the public key from an embedded PEM resource and hands both to TryVerify,
 * which repeats the shape checks, matches platform, file name and key ID, then checks the
 * signature. After download, VerifyArtifact compares the file's size and hash with the signed
 * values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavoVex;

/// <summary>Signed update manifest describing an update package.</summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Held as 64 uppercase hex characters; CreateSigned uppercases its input so lowercase hex
    /// still passes IsUpperHexSha256.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    /// <summary>
    /// Base64 RSA-PSS signature over every other property; it is left out of the signing payload
    /// and set last by CreateSigned.
    /// </summary>
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Creates and verifies signed update manifests. Clients trust only the pinned RSA public key
/// embedded in this assembly. The package checksum is part of the manifest signature payload.
/// </summary>
public static class UpdateManifestSecurity
{
    public const int CurrentSchemaVersion = 1;
    public const string ProductName = "GalreLor";
    public const string SignatureAlgorithm = "RSASSA-PSS-SHA256";
    /// <summary>
    /// Counted in UTF-8 bytes of the JSON text, not in characters.
    /// </summary>
    public const int MaximumManifestBytes = 16 * 1024;
    /// <summary>
    /// 200 MiB, that is 209,715,200 bytes.
    /// </summary>
    public const long MaximumArtifactBytes = 200L * 1024 * 1024;

    /// <summary>
    /// The resource is found by suffix, so the assembly's namespace prefix on the embedded name
    /// does not matter.
    /// </summary>
    const string PublicKeyResourceSuffix = ".UpdateSigningPublicKey.pem";
    static readonly HashSet<string> SupportedPlatforms = new(StringComparer.Ordinal)
    {
        "windows-x64",
        "linux-x64",
        "linux-arm64"
    };
    /// <summary>
    /// Property names must match exactly in case, and comments, trailing commas or unknown members
    /// make deserialization throw JsonException.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public static UpdateManifest CreateSigned(
        Version version,
        string platform,
        string fileName,
        long size,
        string sha256,
        RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(privateKey);
        // The 3072-bit minimum is enforced only when signing; verification accepts whatever key it
        // is given.
        if (privateKey.KeySize < 3072)
        {
            throw new CryptographicException("The update signing key must contain at least 3072 RSA bits.");
        }

        var manifest = new UpdateManifest
        {
            SchemaVersion = CurrentSchemaVersion,
            Product = ProductName,
            Version = version.ToString(),
            Platform = platform,
            FileName = fileName,
            Size = size,
            Sha256 = sha256.ToUpperInvariant(),
            Algorithm = SignatureAlgorithm,
            KeyId = GetKeyId(privateKey)
        };

        // The same checks the verifier runs are applied before signing, so a manifest that would
        // be rejected is never signed.
        if (!TryValidateShape(manifest, out _, out var error))
        {
            throw new ArgumentException(error);
        }

        // Signature is still empty here, but the payload does not include it in any case.
        var payload = CreateSigningPayload(manifest);
        manifest.Signature = Convert.ToBase64String(privateKey.SignData(
            payload,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss));
        return manifest;
    }

    public static string Serialize(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    public static UpdateManifest ParseAndVerifyPinned(
        string json,
        string expectedPlatform,
        string expectedFileName,
        out Version version)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Multibyte characters count once per UTF-8 byte, so the 16 KiB limit is on the encoded
        // size.
        var jsonByteCount = Encoding.UTF8.GetByteCount(json);
        if (jsonByteCount is <= 0 or > MaximumManifestBytes)
        {
            throw new InvalidDataException("The update manifest is empty or too large.");
        }

        UpdateManifest manifest;
        try
        {
            // Deserialize yields null for the JSON literal null, which is reported as an empty
            // manifest.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions)
                ?? throw new InvalidDataException("The update manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The update manifest is malformed.", exception);
        }

        // The key is reloaded from the resource on each call and disposed once verification
        // finishes.
        using var publicKey = OpenPinnedPublicKey();
        if (!TryVerify(manifest, publicKey, expectedPlatform, expectedFileName, out version, out var error))
        {
            throw new InvalidDataException(error);
        }
        return manifest;
    }

    public static bool TryVerify(
        UpdateManifest manifest,
        RSA publicKey,
        string expectedPlatform,
        string expectedFileName,
        out Version? version,
        out string error)
    {
        // A null manifest is not thrown on here; TryValidateShape reports it through error
        // instead.
        ArgumentNullException.ThrowIfNull(publicKey);
        version = null;
        error = string.Empty;

        // Shape checks run first so later comparisons and the signature work only on bounded,
        // well-formed fields.
        if (!TryValidateShape(manifest, out version, out error))
        {
            return false;
        }

        if (!string.Equals(manifest.Platform, expectedPlatform, StringComparison.Ordinal))
        {
            error = "The update manifest targets a different platform.";
            return false;
        }

        if (!string.Equals(manifest.FileName, expectedFileName, StringComparison.Ordinal))
        {
            error = "The update manifest names an unexpected package.";
            return false;
        }

        // A manifest from another key fails early with a clear message; KeyId is also inside the
        // signed payload, so it cannot be swapped without breaking the signature.
        if (!string.Equals(manifest.KeyId, GetKeyId(publicKey), StringComparison.Ordinal))
        {
            error = "The update manifest was issued by an untrusted signing key.";
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException)
        {
            error = "The update manifest contains an invalid signature encoding.";
            return false;
        }

        try
        {
            // The payload is rebuilt from the parsed fields, so changing any signed field after
            // signing makes this return false.
            if (!publicKey.VerifyData(
                CreateSigningPayload(manifest),
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss))
            {
                error = "The update manifest signature is invalid.";
                return false;
            }
        }
        catch (CryptographicException exception)
        {
            error = "The update manifest signature could not be verified: " + exception.Message;
            return false;
        }

        return true;
    }

    /// <summary>Validates both file size and raw SHA-256 bytes before an updater can apply a file.</summary>
    public static void VerifyArtifact(UpdateManifest manifest, long actualSize, ReadOnlySpan<byte> actualSha256)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Size is compared before hashing work on the checksum string.
        if (actualSize != manifest.Size)
        {
            throw new InvalidDataException("The downloaded update size does not match the signed manifest.");
        }

        byte[] expectedSha256;
        try
        {
            // A valid manifest holds 64 hex characters, which decode to 32 bytes.
            expectedSha256 = Convert.FromHexString(manifest.Sha256);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The signed update checksum is malformed.", exception);
        }

        // FixedTimeEquals takes the same time wherever the bytes differ, so timing does not reveal
        // how much of the hash matched.
        if (actualSha256.Length != expectedSha256.Length ||
            !CryptographicOperations.FixedTimeEquals(actualSha256, expectedSha256))
        {
            throw new InvalidDataException("The downloaded update checksum does not match the signed manifest.");
        }
    }

    public static RSA OpenPinnedPublicKey()
    {
        // SingleOrDefault throws if more than one resource ends with the suffix, so exactly one
        // key can be embedded.
        var resourceName = typeof(UpdateManifestSecurity).Assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(PublicKeyResourceSuffix, StringComparison.Ordinal));
        if (resourceName is null)
        {
            throw new InvalidOperationException("The embedded update signing public key is missing.");
        }

        using var stream = typeof(UpdateManifestSecurity).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The embedded update signing public key cannot be read.");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        var pem = reader.ReadToEnd();
        // The RSA object is disposed on import failure because the caller never receives it.
        var publicKey = RSA.Create();
        try
        {
            publicKey.ImportFromPem(pem);
            return publicKey;
        }
        catch
        {
            publicKey.Dispose();
            throw;
        }
    }

    public static string GetKeyId(RSA key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The key ID is the uppercase hex SHA-256 of the SubjectPublicKeyInfo, so it depends only
        // on the public half and signer and verifier derive the same value.
        return Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    static bool TryValidateShape(UpdateManifest? manifest, out Version? version, out string error)
    {
        version = null;
        error = string.Empty;
        if (manifest is null)
        {
            error = "The update manifest is empty.";
            return false;
        }

        // Schema, product and algorithm must equal the constants exactly; there is no fallback for
        // other values.
        if (manifest.SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(manifest.Product, ProductName, StringComparison.Ordinal) ||
            !string.Equals(manifest.Algorithm, SignatureAlgorithm, StringComparison.Ordinal))
        {
            error = "The update manifest schema, product or signature algorithm is unsupported.";
            return false;
        }

        // Build and Revision must not be negative, so four parts are required. The
        // round-trip comparison rejects non-canonical forms such as "01.2.3.4".
        if (manifest.Version is null ||
            manifest.Version.Length is <= 0 or > 64 ||
            !Version.TryParse(manifest.Version, out version) ||
            version.Build < 0 ||
            version.Revision < 0 ||
            !string.Equals(manifest.Version, version.ToString(), StringComparison.Ordinal))
        {
            error = "The update manifest version is invalid.";
            return false;
        }

        // Only the three listed platform strings pass, compared ordinally and case-sensitively.
        if (!SupportedPlatforms.Contains(manifest.Platform))
        {
            error = "The update manifest platform is unsupported.";
            return false;
        }

        // Path.GetFileName strips any directory part, so "sub/pkg.zip" becomes "pkg.zip", no
        // longer equals the original and is rejected; control characters such as newline are
        // refused too.
        if (manifest.FileName is null ||
            manifest.FileName.Length is <= 0 or > 128 ||
            manifest.FileName.Any(char.IsControl) ||
            !string.Equals(Path.GetFileName(manifest.FileName), manifest.FileName, StringComparison.Ordinal))
        {
            error = "The update manifest file name is invalid.";
            return false;
        }

        // Zero, negative and sizes above MaximumArtifactBytes are all rejected.
        if (manifest.Size is <= 0 or > MaximumArtifactBytes)
        {
            error = "The update manifest file size is invalid.";
            return false;
        }

        // Lowercase hex fails here, because both the checksum and the key ID must be exactly 64
        // uppercase hex characters.
        if (!IsUpperHexSha256(manifest.Sha256) || !IsUpperHexSha256(manifest.KeyId))
        {
            error = "The update manifest checksum or key ID is invalid.";
            return false;
        }

        // A 3072-bit signature is 384 bytes, which is 512 Base64 characters, well under the 2048
        // limit.
        if (manifest.Signature is null || manifest.Signature.Length > 2048)
        {
            error = "The update manifest signature is missing or too large.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// "0A1B..." of length 64 passes; any lowercase letter or a length other than 64 fails.
    /// </summary>
    static bool IsUpperHexSha256(string value) =>
        value is not null && value.Length == 64 && value.All(character => (character >= '0' && character <= '9') ||
                                                                         (character >= 'A' && character <= 'F'));

    static byte[] CreateSigningPayload(UpdateManifest manifest)
    {
        // Fields are joined in a fixed order with a newline after each; validation keeps newlines
        // out of every field, so field boundaries stay unambiguous and signer and verifier produce
        // identical bytes.
        var canonical = string.Join('\n',
            "ALREDEX-UPDATE-MANIFEST",
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Product,
            manifest.Version,
            manifest.Platform,
            manifest.FileName,
            manifest.Size.ToString(CultureInfo.InvariantCulture),
            manifest.Sha256,
            manifest.Algorithm,
            manifest.KeyId) + "\n";
        // UTF-8 is the byte form both SignData and VerifyData receive, so it must not change
        // between the two sides.
        return Encoding.UTF8.GetBytes(canonical);
    }
}
