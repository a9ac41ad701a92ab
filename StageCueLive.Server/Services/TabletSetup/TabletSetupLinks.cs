using QRCoder;

namespace StageCueLive.Server.Services.TabletSetup;

/// <summary>The link a tablet opens to set itself up, and its QR code.</summary>
public static class TabletSetupLinks
{
    /// <summary>The preferred host when given, else the first LAN address; null with no network.</summary>
    public static string? PickHost(string? preferred, IReadOnlyList<string> lanAddresses) =>
        !string.IsNullOrWhiteSpace(preferred) ? preferred : lanAddresses.FirstOrDefault();

    public static string TrustUrl(string host, int port) => $"http://{host}:{port}/trust";

    public static string QrCodeSvg(string url)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(4);
    }
}
