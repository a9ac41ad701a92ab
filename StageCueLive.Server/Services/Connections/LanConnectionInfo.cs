using System.Security.Cryptography.X509Certificates;

namespace StageCueLive.Server.Services.Connections;

/// <summary>How tablets reach this server: its ports, LAN IPv4 addresses and HTTPS certificate. Filled at start.</summary>
public sealed class LanConnectionInfo
{
    public required int HttpPort { get; init; }
    public required int HttpsPort { get; init; }
    public required IReadOnlyList<string> LanAddresses { get; init; }

    /// <summary>The LAN certificate, or null when none could be made (see CertificateError).</summary>
    public X509Certificate2? Certificate { get; init; }
    public string? CertificateError { get; init; }
}
