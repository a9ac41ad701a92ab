/*
 * Maps an incoming MIDI Note On to a transport command, using the mapping in the current app data,
 * and runs that command on the TransportController.
 */
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Midi;

public class MidiTriggerResolver
{
    private readonly IAppDataStore _store;
    private readonly TransportController _transport;
    private readonly ILogger<MidiTriggerResolver> _logger;

    public MidiTriggerResolver(IAppDataStore store, TransportController transport, ILogger<MidiTriggerResolver> logger)
    {
        _store = store;
        _transport = transport;
        _logger = logger;
    }

    /// <summary>
    /// Handles an incoming Note On: if its note/channel is mapped to a transport command, runs
    /// that command and returns true.
    /// </summary>
    public bool ApplyNoteOn(int noteNumber, int channel)
    {
        // The mapping is read from the store's current data on each note, so changes to the MIDI
        // settings apply to the next note without a restart.
        var command = _store.Current.MidiTransportInputSettings.FindCommand(noteNumber, channel);

        if (!command.HasValue)
        {
            _logger.LogDebug("MIDI Note {Note} on channel {Channel} arrived but isn't mapped to a transport command", noteNumber, channel);
            return false;
        }

        _logger.LogInformation("MIDI Note {Note} on channel {Channel} -> transport {Command}", noteNumber, channel, command);

        // A mapped command other than these four does nothing, yet the method still returns true.
        switch (command.Value)
        {
            case TransportCommand.Play: _transport.Play(); break;
            case TransportCommand.Stop: _transport.Stop(); break;
            case TransportCommand.Next: _transport.Next(); break;
            case TransportCommand.Previous: _transport.Previous(); break;
            default: break;
        }

        return true;
    }
}
