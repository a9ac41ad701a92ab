/*
 * Tests the tablet-facing parts of the shared server: hub registration and cue pushes, MIDI sent
 * as OSC to a musician's UDP target, the LAN certificate download and the tablet and setup pages.
 * The tests change server.Store.Current directly and then call NotifyChanged so the server reacts
 * to the new live state. LiveSong adds a setlist to that shared store and makes it active. The
 * "Program" collection keeps these tests from running alongside the other tests that share the
 * fixture.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Connections;
using StageCueLive.Server.Services.Osc;
using StageCueLive.Server.Services.TabletSetup;
using StageCueLive.Shared.Models;
using StageCueLive.Shared.Realtime;

namespace StageCueLive.Tests;

[Collection("Program")]
public sealed class TabletJobTests(ServerFixture server)
{
    /// <summary>
    /// At least two parts are needed, or parts[1] throws. The setlist is added to the shared store
    /// and is never removed.
    /// </summary>
    private (Song Song, SongPart First, SongPart Second) LiveSong(params SongPart[] parts)
    {
        var song = new Song { Title = "Tablet song", Parts = [.. parts] };
        var setlist = new Setlist { Name = "Tablets", Songs = [song] };
        server.Store.Current.Setlists.Add(setlist);
        server.Store.Current.ActiveSetlistId = setlist.Id;
        return (song, parts[0], parts[1]);
    }

    [Fact]
    public async Task A_tablet_registers_on_the_hub_gets_every_live_cue_and_is_forgotten_on_disconnect()
    {
        var (song, verse, chorus) = LiveSong(new SongPart { Name = "Verse", Order = 0 }, new SongPart { Name = "Chorus", Order = 1 });
        server.Store.Current.TriggerSong(song.Id, chorus.Id);
        var received = new List<CurrentCue?>();
        // Long polling runs through the test server's own message handler, so no real socket is
        // opened.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.Server.BaseAddress, "/hubs/stagecue"), options =>
            {
                options.HttpMessageHandlerFactory = _ => server.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // The handler runs on a SignalR thread while the assertions read the list, hence the lock
        // on both sides.
        connection.On<CurrentCue?>("CurrentCueChanged", cue => { lock (received) received.Add(cue); });
        await connection.StartAsync();
        // The role goes over the wire as the string "Keys", and the tracker is expected to hold it
        // as MusicianRole.Keys.
        await connection.InvokeAsync("RegisterClient", "Kim (Keys)", "Keys");

        var clients = server.Get<ConnectedClientsTracker>();
        Assert.Contains(new ConnectedClient("Kim (Keys)", MusicianRole.Keys), clients.ConnectedClients);
        // Chorus was triggered before connecting, so registering alone must deliver it.
        Assert.True(await ServerFixture.Eventually(() => Last()?.PartName == "Chorus"));   // the live cue, on registering

        server.Store.Current.TriggerSong(song.Id, verse.Id);
        server.Store.NotifyChanged();
        Assert.True(await ServerFixture.Eventually(() => Last()?.PartName == "Verse"));
        // NextPartName is Chorus because its Order of 1 follows Verse's 0.
        Assert.Equal("Chorus", Last()!.NextPartName);
        server.Store.Current.AdvanceLivePart(song.Id, chorus.Id);
        server.Store.NotifyChanged();
        Assert.True(await ServerFixture.Eventually(() => Last()?.PartName == "Chorus"));

        await connection.DisposeAsync();
        // Disposing closes the connection, and the tracker must drop the display name on its own.
        Assert.True(await ServerFixture.Eventually(() => !clients.ConnectedDisplayNames.Contains("Kim (Keys)")));

        CurrentCue? Last() { lock (received) return received.LastOrDefault(); }
    }

    [Fact]
    public async Task Midi_via_osc_cues_reach_the_musicians_target_once_per_cue()
    {
        // Port 0 lets the OS pick a free port, which is read back and given to the musician as the
        // OSC target.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        var drummer = new Musician { Name = "Jo", Role = MusicianRole.Drums, OscTargetHost = "127.0.0.1", OscTargetPort = port };
        server.Store.Current.Musicians.Add(drummer);
        // Both cues carry every MIDI field, so the expected arguments show which fields each
        // command type actually sends.
        MusicianAction Cue(MidiCommandType command) => new()
        {
            MusicianId = drummer.Id, ActionType = ActionType.SendMidiViaOsc, MidiCommand = command, MidiChannel = 9,
            MidiControlNumber = 20, MidiControlValue = 127, MidiProgramNumber = 3
        };
        var (song, first, second) = LiveSong(
            new SongPart { Name = "A", Order = 0, MusicianActions = [Cue(MidiCommandType.ControlChange)] },
            new SongPart { Name = "B", Order = 1, MusicianActions = [Cue(MidiCommandType.ProgramChange)] });

        var messages = new List<OscMessage>();
        // Part B is triggered twice; the repeat must send nothing, so its receive times out after
        // 500 ms and the catch skips it, leaving two messages.
        foreach (var part in new[] { first, second, second })
        {
            server.Store.Current.TriggerSong(song.Id, part.Id);
            server.Store.NotifyChanged();
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try
            {
                var packet = await listener.ReceiveAsync(wait.Token);
                Assert.True(OscPacketParser.TryParseMessage(packet.Buffer, out var message));
                messages.Add(message!);
            }
            catch (OperationCanceledException) { }
        }

        Assert.Equal(2, messages.Count);
        Assert.Equal(MusicianOscOutputService.ControlChangeAddress, messages[0].Address);
        // Channel 9, control 20, value 127, taken from the cue.
        Assert.Equal(new object[] { 9, 20, 127 }, messages[0].Arguments);
        Assert.Equal(MusicianOscOutputService.ProgramChangeAddress, messages[1].Address);
        // Channel 9 and program 3, followed by two -1 values.
        Assert.Equal(new object[] { 9, 3, -1, -1 }, messages[1].Arguments);
    }

    [Fact]
    public async Task The_LAN_certificate_downloads_without_its_private_key()
    {
        var response = await server.CreateClient().GetAsync("/cert");

        Assert.Equal("application/x-x509-ca-cert", response.Content.Headers.ContentType?.MediaType);
        using var certificate = X509CertificateLoader.LoadCertificate(await response.Content.ReadAsByteArrayAsync());
        Assert.False(certificate.HasPrivateKey);
        // A matching thumbprint shows this is the server's own LAN certificate, served without its
        // key.
        Assert.Equal(server.Get<LanConnectionInfo>().Certificate!.Thumbprint, certificate.Thumbprint);
    }

    [Fact]
    public async Task The_tablet_page_and_the_setup_page_are_served()
    {
        var client = server.CreateClient();
        // The tablet page asks the musician to pick who they are.
        Assert.Contains("Who are you?", await client.GetStringAsync("/client"));
        var trust = await client.GetStringAsync("/trust");
        Assert.Contains("/cert", trust);
        // The QR card when this machine has a LAN address, else the page's hint to join the WiFi.
        var hasLanHost = TabletSetupLinks.PickHost(null, server.Get<LanConnectionInfo>().LanAddresses) is not null;
        Assert.Contains(hasLanHost ? "<svg" : "No network address found yet", trust);
    }
}
