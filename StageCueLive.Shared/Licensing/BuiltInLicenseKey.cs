namespace StageCueLive.Shared.Licensing;

/// <summary>
/// Reads the license public key embedded as an assembly resource. Returns
/// null when the resource is missing or empty.
/// </summary>
public static class BuiltInLicenseKey
{
    public const string ResourceName = "LicensePublicKey.txt";

    public static string? Get()
    {
        // The name must match the embedded resource's manifest name exactly; otherwise null is
        // returned.
        using var stream = typeof(BuiltInLicenseKey).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        // Trimmed so that trailing newlines in the resource file don't become part of the key.
        var key = reader.ReadToEnd().Trim();
        return key.Length is 0 ? null : key;
    }
}
