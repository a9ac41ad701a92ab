using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using StageCueLive.Server.Services.TabletSetup;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The tablet setup page's QR code card - picks a LAN address, builds the absolute <c>/trust</c> URL
/// with <see cref="TabletSetupLinks.PickHost"/>/<see cref="TabletSetupLinks.TrustUrl"/> and shows it
/// as a QR code from <see cref="TabletSetupLinks.QrCodeSvg"/> plus the plain URL. With no network
/// address yet it shows a hint instead.
/// </summary>
public sealed class TabletQrCode : ComponentBase
{
    [Inject] private LanConnectionInfo LanInfo { get; set; } = null!;

    private string? _url;
    private string? _svg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no usable LAN host, OnInitialized leaves _url and _svg null, and only the hint is
        // rendered.
        if (_url == null)
        {
            builder.AddMarkupContent(0, "<p class=\"hint-text\">No network address found yet - connect to the venue WiFi, then reload this page.</p>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "tablet-qr");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tablet-qr-code");
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", "QR code for the tablet setup page");
        // Emitted as raw markup so the SVG draws instead of showing as escaped text; _svg is set
        // together with _url, so it is non-null whenever this line is reached.
        builder.AddContent(7, (MarkupString)_svg!);
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "tablet-qr-caption");
        builder.AddMarkupContent(11, " Scan with the tablet's camera, or type<br> ");
        builder.OpenElement(12, "code");
        builder.AddContent(13, _url);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Null is passed as the first argument and the known LAN addresses as the second; a null
        // result means there is no address to put in the link.
        var host = TabletSetupLinks.PickHost(null, LanInfo.LanAddresses);
        if (host == null) return;

        _url = TabletSetupLinks.TrustUrl(host, LanInfo.HttpPort);
        // Runs once per component instance, so the URL and QR code stay as they were until the
        // page is reloaded.
        _svg = TabletSetupLinks.QrCodeSvg(_url);
    }
}
