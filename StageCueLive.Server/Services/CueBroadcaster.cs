using Microsoft.AspNetCore.SignalR;
using StageCueLive.Server.Hubs;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.Services.Osc;
using StageCueLive.Shared.Models;
using StageCueLive.Shared.Realtime;

namespace StageCueLive.Server.Services;

/// <summary>
/// Listens for changes to the running app data and pushes the new state (the active song
/// and its parts) to every connected client, so any device viewing the musician-facing pages
/// reflects cues changed elsewhere without reloading.
/// </summary>
public class CueBroadcaster
{
    /// <summary>
    /// Typed against StageCueHub so broadcasts reach only that hub's connections; no hub instance
    /// is needed to send.
    /// </summary>
    private readonly IHubContext<StageCueHub> _hubContext;
    private readonly IAppDataStore _store;
    private readonly MusicianOscOutputService _oscOutput;
    private readonly MidiTransportOutputService _midiOutput;
    private readonly ILogger<CueBroadcaster> _logger;

    /// <summary>
    /// Remembers the last OSC-formatted MIDI cue key emitted per musician.
    /// Prevents repeated Control Change floods when unrelated state (eg. playback position)
    /// forces a rebroadcast of the same cue.
    /// </summary>
    private readonly Dictionary<Guid, string> _lastSentOscKeyByMusician = new();

    /// <summary>
    /// Remembers the last server-output MIDI cue key emitted per musician.
    /// </summary>
    private readonly Dictionary<Guid, string> _lastSentServerOutputKeyByMusician = new();

    /// <summary>
    /// Lets one broadcast run at a time, so overlapping store changes never share the key
    /// dictionaries above.
    /// </summary>
    private readonly SemaphoreSlim _broadcastLock = new(1, 1);

    public CueBroadcaster(
        IHubContext<StageCueHub> hubContext,
        IAppDataStore store,
        MusicianOscOutputService oscOutput,
        MidiTransportOutputService midiOutput,
        ILogger<CueBroadcaster> logger)
    {
        _hubContext = hubContext;
        _store = store;
        _oscOutput = oscOutput;
        _midiOutput = midiOutput;
        _logger = logger;
        // Subscribing here means every store change, local or remote, triggers a rebroadcast for
        // as long as this instance lives.
        _store.Changed += OnStoreChanged;
    }

    /// <summary>
    /// Builds the current cue snapshot from the store. The active song is the one flagged
    /// CurrentSongId on the active setlist, and the current part is the one flagged
    /// CurrentPartId within that song's parts.
    /// </summary>
    public CurrentCue BuildCurrentCue()
    {
        var data = _store.Current;
        // Any lookup that misses leaves the later ones null, so a stale ActiveSetlistId yields an
        // empty cue rather than an exception.
        var setlist = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId);
        var song = setlist?.Songs.FirstOrDefault(s => s.Id == data.CurrentSongId);
        var part = song?.Parts.FirstOrDefault(p => p.Id == data.CurrentPartId);

        var cues = new List<MusicianCue>();
        if (part != null)
        {
            // Actions whose MusicianId matches no musician are dropped silently, so Cues can be
            // shorter than MusicianActions.
            foreach (var action in part.MusicianActions)
            {
                var musician = data.Musicians.FirstOrDefault(m => m.Id == action.MusicianId);
                if (musician != null)
                {
                    cues.Add(new MusicianCue
                    {
                        MusicianId = musician.Id,
                        MusicianName = musician.Name,
                        Role = musician.Role,
                        ActionType = action.ActionType,
                        PdfPath = action.PdfPath,
                        MidiCommand = action.MidiCommand,
                        MidiChannel = action.MidiChannel,
                        MidiControlNumber = action.MidiControlNumber,
                        MidiControlValue = action.MidiControlValue,
                        MidiProgramNumber = action.MidiProgramNumber,
                        MidiProgramBankMsb = action.MidiProgramBankMsb,
                        MidiProgramBankLsb = action.MidiProgramBankLsb,
                        MidiNoteNumber = action.MidiNoteNumber,
                        MidiVelocity = action.MidiVelocity
                    });
                }
            }
        }

        // Computed from the same snapshot as the current cue so "next" never refers to a different
        // data version.
        var (nextPart, nextSong, nextIsNewSong) = ComputeNext(setlist, song, part);

        return new CurrentCue
        {
            SetlistId = setlist?.Id,
            SetlistName = setlist?.Name,
            SongId = song?.Id,
            SongTitle = song?.Title,
            SongKey = song?.Key,
            SongBpm = song?.Bpm,
            PartId = part?.Id,
            PartName = part?.Name,
            NextPartName = nextPart?.Name,
            NextSongTitle = nextSong?.Title,
            NextIsNewSong = nextIsNewSong,
            Cues = cues
        };
    }

    /// <summary>
    /// Walks the cue order forward one step: the rest of the current song's parts first,
    /// then the first part of the next song in the setlist (IsNewSong). Returns nulls and
    /// false when there's nothing after the current part (end of setlist).
    /// </summary>
    private static (SongPart? NextPart, Song? NextSong, bool NextIsNewSong) ComputeNext(Setlist? setlist, Song? song, SongPart? part)
    {
        if (setlist == null || song == null || part == null)
            return (null, null, false);

        // Parts are sorted by Order here but not in BuildCurrentCue, because only the walk forward
        // depends on sequence.
        var parts = song.Parts.OrderBy(p => p.Order).ToList();
        var partIndex = parts.FindIndex(p => p.Id == part.Id);
        // A part not found (index -1) falls through to the song step, as does the last part of the
        // song.
        if (partIndex >= 0 && partIndex < parts.Count - 1)
            return (parts[partIndex + 1], song, false);

        var songs = setlist.Songs.OrderBy(s => s.Order).ToList();
        var songIndex = songs.FindIndex(s => s.Id == song.Id);
        if (songIndex >= 0 && songIndex < songs.Count - 1)
        {
            var nextSong = songs[songIndex + 1];
            // A next song with no parts still returns that song with a null part and NextIsNewSong
            // true.
            var nextPart = nextSong.Parts.OrderBy(p => p.Order).FirstOrDefault();
            return (nextPart, nextSong, true);
        }

        return (null, null, false);
    }

    private void OnStoreChanged()
    {
        // Fire-and-forget so the store's caller isn't blocked on network sends; BroadcastAsync
        // catches its own failures, so the discarded task never faults.
        _ = BroadcastAsync();
    }

    /// <summary>
    /// Broadcasts the currently-loaded cue to all clients, then sends the MIDI cues it holds
    /// over OSC and out of this machine's MIDI ports. Failures are logged, not thrown.
    /// </summary>
    public async Task BroadcastAsync()
    {
        // A broadcast that had to wait goes on off the caller's context, so waiting broadcasts
        // are not queued on a page's renderer.
        await _broadcastLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var cue = BuildCurrentCue();
            // Clients get the cue before any MIDI goes out, so a slow or failing OSC target can't
            // delay the screen update.
            await _hubContext.Clients.All.SendAsync("CurrentCueChanged", cue);
            await SendMidiViaOscCuesAsync(cue);
            // Sits inside the same try, so an OSC send that throws skips every server-output send
            // in this broadcast.
            SendMidiViaServerOutputCues(cue);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast current cue to clients");
        }
        finally
        {
            _broadcastLock.Release();
        }
    }

    /// <summary>
    /// Sends MIDI cues for musicians set to SendViaOsc over OSC to their own configured
    /// Bitfocus Companion instance. Walks the cue's own Cues collection so musicians with
    /// no action in the current part produce nothing.
    /// </summary>
    private async Task SendMidiViaOscCuesAsync(CurrentCue cue)
    {
        // Re-reads the store instead of using the cue snapshot; the musician's OSC target comes
        // from whatever is current now.
        var musicians = _store.Current.Musicians;

        foreach (var musicianCue in cue.Cues)
        {
            if (musicianCue.ActionType != ActionType.SendMidiViaOsc)
                continue;

            // Skip musicians/parts with incomplete MIDI data; this avoids spurious sends.
            if (!TryBuildMidiDedupKey(cue.PartId, musicianCue, out var dedupKey))
                continue;

            var musician = musicians.FirstOrDefault(m => m.Id == musicianCue.MusicianId);
            // Musicians without a host or port are skipped before the dedup key is recorded, so
            // configuring a target later still sends the cue on the next broadcast.
            if (musician == null || string.IsNullOrWhiteSpace(musician.OscTargetHost) || musician.OscTargetPort == null)
                continue;

            // Dedup same cue during repeated broadcasts; OSC MIDI can create command storms.
            if (_lastSentOscKeyByMusician.TryGetValue(musician.Id, out var previousKey) && previousKey == dedupKey)
                continue;

            // Key is stored before sending, so a send that throws is not retried on later
            // broadcasts for the same cue.
            _lastSentOscKeyByMusician[musician.Id] = dedupKey;

            var port = musician.OscTargetPort.Value;
            // A missing channel defaults to 0.
            var channel = musicianCue.MidiChannel ?? 0;

            switch (musicianCue.MidiCommand)
            {
                case MidiCommandType.ControlChange:
                    // The ! is backed by TryBuildMidiDedupKey, which only succeeds when the
                    // fields this case reads are present.
                    await _oscOutput.SendControlChangeAsync(
                        musician.OscTargetHost, port, channel,
                        musicianCue.MidiControlNumber!.Value, musicianCue.MidiControlValue!.Value);
                    break;
                case MidiCommandType.ProgramChange:
                    await _oscOutput.SendProgramChangeAsync(
                        musician.OscTargetHost, port, channel,
                        musicianCue.MidiProgramNumber!.Value,
                        musicianCue.MidiProgramBankMsb, musicianCue.MidiProgramBankLsb);
                    break;
                case MidiCommandType.NoteOn:
                    await _oscOutput.SendNoteOnAsync(
                        musician.OscTargetHost, port, channel,
                        musicianCue.MidiNoteNumber!.Value, musicianCue.MidiVelocity ?? 127);
                    break;
                case MidiCommandType.NoteOff:
                    await _oscOutput.SendNoteOffAsync(
                        musician.OscTargetHost, port, channel,
                        musicianCue.MidiNoteNumber!.Value, musicianCue.MidiVelocity ?? 0);
                    break;
            }
        }
    }

    /// <summary>
    /// Produces a compact string fingerprint used for OSC de-duplication.
    /// </summary>
    private static bool TryBuildMidiDedupKey(Guid? partId, MusicianCue cue, out string key)
    {
        switch (cue.MidiCommand)
        {
            case MidiCommandType.ControlChange:
                if (cue.MidiControlNumber is { } cc && cue.MidiControlValue is { } ccVal)
                {
                    // PartId is part of every key, so the same MIDI message in a different part
                    // counts as a new cue and is sent again. Example: part A then part B, both CC
                    // 7=100 on channel 1, sends twice.
                    key = $"{partId}:CC:{cue.MidiChannel}:{cc}:{ccVal}";
                    return true;
                }
                break;
            case MidiCommandType.ProgramChange:
                if (cue.MidiProgramNumber is { } pg)
                {
                    key = $"{partId}:PGM:{cue.MidiChannel}:{pg}:{cue.MidiProgramBankMsb}:{cue.MidiProgramBankLsb}";
                    return true;
                }
                break;
            case MidiCommandType.NoteOn:
                if (cue.MidiNoteNumber is { } nOn)
                {
                    key = $"{partId}:NoteOn:{cue.MidiChannel}:{nOn}:{cue.MidiVelocity}";
                    return true;
                }
                break;
            case MidiCommandType.NoteOff:
                if (cue.MidiNoteNumber is { } nOff)
                {
                    key = $"{partId}:NoteOff:{cue.MidiChannel}:{nOff}:{cue.MidiVelocity}";
                    return true;
                }
                break;
        }

        // An unknown or unset MidiCommand also lands here, so such cues are never sent.
        key = "";
        return false;
    }

    /// <summary>
    /// Sends MIDI cues for musicians set to SendMidiViaServerOutput out one of this machine's own
    /// MIDI output ports, using the musician's MidiOutputDeviceName - lets the app drive plugins
    /// directly on the same machine with no OSC round-trip through Companion. Walks the cue's
    /// own Cues collection so musicians with no action produce nothing.
    /// </summary>
    private void SendMidiViaServerOutputCues(CurrentCue cue)
    {
        var musicians = _store.Current.Musicians;

        foreach (var musicianCue in cue.Cues)
        {
            // Only cues marked SendMidiViaServerOutput take this path; SendMidiViaOsc cues go
            // through OSC, so each cue is sent by at most one route.
            if (musicianCue.ActionType != ActionType.SendMidiViaServerOutput)
                continue;

            // Same skip-on-incomplete guard as SendMidiViaOscCuesAsync above.
            if (!TryBuildMidiDedupKey(cue.PartId, musicianCue, out var dedupKey))
                continue;

            // Already sent this exact cue; a broadcast triggered by an unrelated change
            // must not send it a second time.
            if (_lastSentServerOutputKeyByMusician.TryGetValue(musicianCue.MusicianId, out var previousKey) && previousKey == dedupKey)
                continue;

            // Tracked separately from the OSC keys so the two routes never suppress each other.
            _lastSentServerOutputKeyByMusician[musicianCue.MusicianId] = dedupKey;

            // A musician missing from the current data gives a null device name, which is passed
            // through as is.
            var deviceName = musicians.FirstOrDefault(m => m.Id == musicianCue.MusicianId)?.MidiOutputDeviceName;
            var channel = musicianCue.MidiChannel ?? 0;

            switch (musicianCue.MidiCommand)
            {
                case MidiCommandType.ControlChange:
                    _midiOutput.SendControlChange(channel, musicianCue.MidiControlNumber!.Value, musicianCue.MidiControlValue!.Value, deviceName);
                    break;
                case MidiCommandType.ProgramChange:
                    _midiOutput.SendProgramChange(channel, musicianCue.MidiProgramNumber!.Value, musicianCue.MidiProgramBankMsb, musicianCue.MidiProgramBankLsb, deviceName);
                    break;
                case MidiCommandType.NoteOn:
                    _midiOutput.SendNoteOn(channel, musicianCue.MidiNoteNumber!.Value, musicianCue.MidiVelocity ?? 127, deviceName);
                    break;
                case MidiCommandType.NoteOff:
                    _midiOutput.SendNoteOff(channel, musicianCue.MidiNoteNumber!.Value, musicianCue.MidiVelocity ?? 0, deviceName);
                    break;
            }
        }
    }
}
