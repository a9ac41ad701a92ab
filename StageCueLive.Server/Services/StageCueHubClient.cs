/*
 * Builds the SignalR client connection to the app's hub. When the LAN connection info carries a
 * certificate, the server certificate is matched against that certificate's thumbprint. The
 * connection reconnects automatically using the default retry delays.
 */
using Microsoft.AspNetCore.SignalR.Client;
using StageCueLive.Server.Services.Connections;

namespace StageCueLive.Server.Services;

public static class StageCueHubClient
{
    public static HubConnection Create(Uri hubUrl, LanConnectionInfo lanInfo)
    {
        return new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                if (lanInfo.Certificate is { } certificate)
                {
                    var expectedThumbprint = certificate.Thumbprint;
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        if (handler is HttpClientHandler clientHandler)
                        {
                            // The server certificate is accepted only when its hash equals the
                            // expected thumbprint, compared ignoring case, and the usual chain
                            // checks are not consulted. Without a certificate in lanInfo, or with
                            // a handler that is not an HttpClientHandler, the default validation
                            // stays in place.
                            clientHandler.ServerCertificateCustomValidationCallback =
                                (_, cert, _, _) => cert is not null
                                    && string.Equals(cert.GetCertHashString(), expectedThumbprint, StringComparison.OrdinalIgnoreCase);
                        }
                        return handler;
                    };
                }
            })
            .WithAutomaticReconnect()
            .Build();
    }
}
