using System.Security.Cryptography;

namespace StageCueLive.Shared.Licensing;

/// <summary>
/// Signing side of the license key format, sharing its encoding with the verifier.
/// </summary>
public static class LicenseKeySigner
{
    /// <returns>&lt;payloadBase64&gt;.&lt;signatureBase64&gt;</returns>
    public static string Sign(LicenseKeyPayload payload, string privateKeyBase64)
    {
        var payloadBytes = LicenseKeyCodec.EncodePayload(payload);
        // The curve comes from the imported PKCS#8 key, so the default curve of Create doesn't
        // matter.
        using var ecdsa = ECDsa.Create();
        // Throws FormatException or CryptographicException on a bad private key; nothing is caught
        // here.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        // The verifier must also use SHA-256, or every signature check fails.
        var signature = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);
        // Base64 never contains '.', so the verifier can split on the first dot.
        return Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signature);
    }

    /// <summary>Generates a fresh P-256 keypair. Base64 strings — private is PKCS#8, public is SubjectPublicKeyInfo.</summary>
    public static (string privateKeyBase64, string publicKeyBase64) GenerateKeyPair()
    {
        // The key pair is P-256, matching the SHA-256 used for signing.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKeyBase64 = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        var publicKeyBase64 = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        return (privateKeyBase64, publicKeyBase64);
    }

    /// <summary>
    /// A short identifier for a public key — the first 8 hex chars of its
    /// SHA-256 hash, written "XXXX-XXXX". Returns null for input that isn't a
    /// parseable public key.
    /// </summary>
    public static string? Fingerprint(string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return null;
        try
        {
            // The public key is trimmed before decoding, matching the trimming in Check.
            var der = Convert.FromBase64String(publicKeyBase64.Trim());
            using var ecdsa = ECDsa.Create();
            // Imported only to validate the key; the result is discarded and the hash is taken
            // over the raw DER.
            ecdsa.ImportSubjectPublicKeyInfo(der, out _);
            // Only the first 4 hash bytes are used, giving 8 hex chars, for example "1A2B3C4D"
            // becomes "1A2B-3C4D".
            var hash = Convert.ToHexString(SHA256.HashData(der), 0, 4);
            return hash[..4] + "-" + hash[4..];
        }
        catch (Exception)
        {
            // Any failure, whether base64 or key parsing, maps to null.
            return null;
        }
    }

    /// <summary>Public key for an existing private key.</summary>
    public static string DerivePublicKey(string privateKeyBase64)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }
}
