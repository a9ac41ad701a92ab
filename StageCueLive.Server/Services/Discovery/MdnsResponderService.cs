/*
 * Hosted background service that answers mDNS A-record queries for one fixed hostname.
 * ExecuteAsync binds UDP port 5353 and joins the multicast group on each local address. It then
 * receives packets until shutdown, passing each one to RespondIfRelevant, which uses MdnsMessage
 * to parse the question and build the reply. A failure during setup ends the service with a
 * warning, while errors on a single packet are logged and listening continues.
 */
using System.Net;
using System.Net.Sockets;
using StageCueLive.Server.Services.Security;

namespace StageCueLive.Server.Services.Discovery;

public class MdnsResponderService : BackgroundService
{
    private const string HostName = SelfSignedCertificateProvider.MdnsHostName;
    private const int MdnsPort = 5353;
    private readonly IPAddress _multicastAddress;

    private readonly ILogger<MdnsResponderService> _logger;

    /// <summary>The "Mdns:MulticastAddress" setting can point the responder at this machine for a test run.</summary>
    public MdnsResponderService(ILogger<MdnsResponderService> logger, IConfiguration configuration)
    {
        _logger = logger;
        // IPAddress.Parse throws on a malformed setting, so a bad value makes construction of the
        // service fail; without the setting, the standard mDNS IPv4 group is used.
        _multicastAddress = IPAddress.Parse(configuration["Mdns:MulticastAddress"] ?? "224.0.0.251");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient? udpClient = null;
        try
        {
            udpClient = new UdpClient();
            // Address reuse lets this socket share port 5353 with other mDNS software on the same
            // machine; without it, the bind can fail when that port is already taken.
            udpClient.ExclusiveAddressUse = false;
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));

            // Joins the group once per local address so that queries arriving on any of those
            // interfaces are received; a failure on one interface only skips that interface.
            foreach (var ip in SelfSignedCertificateProvider.GetLocalIPv4Addresses())
            {
                if (IPAddress.TryParse(ip, out var address))
                {
                    try
                    {
                        udpClient.JoinMulticastGroup(_multicastAddress, address);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Could not join the mDNS multicast group on {Address}", address);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Tablets can still connect via this machine's raw IP address from the Settings page,
            // so this isn't fatal - just logging that .local won't resolve.
            udpClient?.Dispose();
            _logger.LogWarning(ex, "Could not start the mDNS responder ({HostName} won't resolve) - tablets can still connect using this machine's IP address directly, from the Settings page's \"Connect a tablet\" panel.", HostName);
            return;
        }

        _logger.LogInformation("mDNS responder ready - tablets can now use {HostName} instead of typing this machine's IP address", HostName);

        using (udpClient)
        {
            // Cancellation comes out of ReceiveAsync as OperationCanceledException, which returns
            // and lets the using block dispose the socket.
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udpClient.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error receiving an mDNS packet - continuing to listen");
                    continue;
                }

                // Errors are caught here so that one malformed or unexpected packet cannot end the
                // listening loop.
                try
                {
                    RespondIfRelevant(udpClient, result.Buffer);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error handling an mDNS packet - ignoring it");
                }
            }
        }
    }

    /// <summary>
    /// Ignores without logging any packet that fails to parse, asks for another name (compared
    /// case-insensitively), or asks for a type other than A or Any.
    /// </summary>
    private void RespondIfRelevant(UdpClient udpClient, byte[] packet)
    {
        if (!MdnsMessage.TryParseFirstQuestion(packet, out var name, out var type))
        {
            return;
        }

        if (!string.Equals(name, HostName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (type != MdnsRecordType.A && type != MdnsRecordType.Any)
        {
            // Someone asking for an IPv6 (AAAA) address instead - this responder only has IPv4
            // addresses, so there's no valid answer to give.
            return;
        }

        // Addresses are read fresh for every query, so the answer reflects the current addresses
        // even though group membership was only set up at start. A string that does not parse
        // throws here, and the caller logs it.
        var addresses = SelfSignedCertificateProvider.GetLocalIPv4Addresses()
            .Select(IPAddress.Parse)
            .ToList();
        if (addresses.Count == 0)
        {
            return;
        }

        var response = MdnsMessage.BuildAResponse(HostName, addresses);
        // The reply goes to the multicast group on port 5353 rather than back to the sender, so
        // every listener on the network receives it.
        udpClient.Send(response, response.Length, new IPEndPoint(_multicastAddress, MdnsPort));
    }
}
