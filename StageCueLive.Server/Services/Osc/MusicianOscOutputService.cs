using System.Net.Sockets;

namespace StageCueLive.Server.Services.Osc;

/// <summary>
/// Sends a Control Change, Program Change or note event, via OSC, to the Musician's IP/port - a *different
/// destination* from the musician's own subscription port (the musician listens on one port, its
/// subscriptions; it sends its MIDI-OSC output somewhere *else* (a VPT/MIDI Pipe or similar that
/// sits on whatever MIDI port the synth is actually on - often MIDI *output*, since USB MIDI gear
/// is output-only and nothing here *receives* MIDI).
/// </summary>
public class MusicianOscOutputService
{
    /// <summary>
    /// The bridge tells the message kinds apart only by these strings.
    /// </summary>
    public const string ControlChangeAddress = "/stagecue/cc";
    public const string ProgramChangeAddress = "/stagecue/pgm";
    public const string NoteOnAddress = "/stagecue/note_on";
    public const string NoteOffAddress = "/stagecue/note_off";

    readonly ILogger<MusicianOscOutputService> _logger;

    public MusicianOscOutputService(ILogger<MusicianOscOutputService> logger)
    {
        _logger = logger;
    }

    /// <summary>Fires and forgets one OSC message - <c>/stagecue/cc, int32 channel, int32 ccNumber, int32 ccValue</c> - to its own UDP socket each call; a transient per-call cost (no shared socket state), same trade-off as the tablet subscriptions so far.</summary>
    public virtual Task SendControlChangeAsync(string host, int port, int channel, int ccNumber, int ccValue) =>
        SendAsync(host, port, ControlChangeAddress, channel, ccNumber, ccValue);

    /// <summary>Fires and forgets one OSC message - <c>/stagecue/pgm, int32 channel, int32 programNumber, int32 bankMsb (-1 = ignore), int32 bankLsb (-1 = ignore)</c>.</summary>
    public virtual Task SendProgramChangeAsync(string host, int port, int channel, int programNumber, int? bankMsb, int? bankLsb) =>
        SendAsync(host, port, ProgramChangeAddress, channel, programNumber, bankMsb ?? -1, bankLsb ?? -1);

    /// <summary>Fires and forgets one OSC message - <c>/stagecue/note_on, int32 channel, int32 noteNumber, int32 velocity</c> - the soundboard's SYNTH-page keyboard triggering the Musician's own controller synth, routed through the same MIDI→OSC → output path as the performer's own keyboard (so it goes through the musician's configured MIDI output, not the OS-default on the computer that's *displaying* the page).</summary>
    public virtual Task SendNoteOnAsync(string host, int port, int channel, int noteNumber, int velocity) =>
        SendAsync(host, port, NoteOnAddress, channel, noteNumber, velocity);

    /// <summary>
    /// Same argument layout as note-on. Only the address differs.
    /// </summary>
    public virtual Task SendNoteOffAsync(string host, int port, int channel, int noteNumber, int velocity) =>
        SendAsync(host, port, NoteOffAddress, channel, noteNumber, velocity);

    /// <summary>
    /// Every argument passed here must be an int or a string. The writer throws
    /// NotSupportedException for anything else, which is caught below and only logged.
    /// </summary>
    async Task SendAsync(string host, int port, string address, params object[] args)
    {
        try
        {
            // A new socket for each message, disposed after one send, so calls from different
            // callers share no state.
            using var client = new UdpClient();
            var packet = OscPacketWriter.WriteMessage(address, args);
            await client.SendAsync(packet, packet.Length, host, port);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so callers never see a failure. A lost UDP datagram
            // is not detected at all.
            _logger.LogWarning(ex, "Failed to send MIDI-via-OSC message ({Address}) to {Host}:{Port}", address, host, port);
        }
    }
}
