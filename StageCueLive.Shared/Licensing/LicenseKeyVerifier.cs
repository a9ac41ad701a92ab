using System.Security.Cryptography;

namespace StageCueLive.Shared.Licensing;

/// <summary>
/// Why LicenseKeyVerifier.Check rejected a key. Valid = signature check passed and
/// the payload deserialized; the rest are the distinct failure reasons Verify's
/// API collapses into null.
/// </summary>
public enum LicenseKeyCheck
{
    Valid,
    Empty,
    BadFormat,
    BadPublicKey,
    SignatureMismatch,
    BadPayload,
}

/// <summary>
/// Verify side of the license key format. Works offline — only the public key
/// is needed to check that a key was signed correctly.
/// </summary>
public static class LicenseKeyVerifier
{
    /// <returns>The payload if both the signature and the payload are valid; otherwise null.</returns>
    public static LicenseKeyPayload? Verify(string licenseKey, string publicKeyBase64) =>
        Check(licenseKey, publicKeyBase64, out var payload) == LicenseKeyCheck.Valid ? payload : null;

    public static LicenseKeyCheck Check(string licenseKey, string publicKeyBase64, out LicenseKeyPayload? payload)
    {
        payload = null;
        // A license key of null, empty or only whitespace counts as Empty.
        if (string.IsNullOrWhiteSpace(licenseKey)) return LicenseKeyCheck.Empty;

        // The limit of 2 keeps any extra dots in the signature part, where they then fail base64
        // decoding.
        var parts = licenseKey.Trim().Split('.', 2);
        if (parts.Length != 2) return LicenseKeyCheck.BadFormat;

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            return LicenseKeyCheck.BadFormat;
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            // A null public key becomes "", which then fails import as BadPublicKey.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String((publicKeyBase64 ?? "").Trim()), out _);
        }
        catch (Exception)
        {
            return LicenseKeyCheck.BadPublicKey;
        }

        bool signatureValid;
        try
        {
            // The signature is checked before the payload is parsed, so unsigned JSON is never
            // deserialized.
            signatureValid = ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            signatureValid = false;
        }
        if (!signatureValid) return LicenseKeyCheck.SignatureMismatch;

        // The signature can be valid while the JSON is unusable; that case is reported separately
        // as BadPayload.
        payload = LicenseKeyCodec.DecodePayload(payloadBytes);
        return payload is null ? LicenseKeyCheck.BadPayload : LicenseKeyCheck.Valid;
    }
}
