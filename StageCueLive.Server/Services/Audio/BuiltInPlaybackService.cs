using System.Threading.Channels;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Audio;

/// <summary>
/// Decides what the built-in engine should play and talks to it. Two modes, never
/// both at once: <b>Audition</b> plays a song from its own page; <b>Live</b> is the
/// live cursor advancing through the set, with each part's track starting where that
/// part starts.
/// Audio comes from <see cref="StemLibrary"/> only, so a song that has not been
/// prepared yet is simply not ready.
/// </summary>
public sealed class BuiltInPlaybackService : IDisposable
{
    readonly IAppDataStore _store;
    readonly AudioEngineClient _engine;
    readonly StemLibrary _stems;
    readonly SongPlaybackTracker _tracker;
    readonly ILogger<BuiltInPlaybackService> _logger;
    readonly object _lock = new();
    readonly Dictionary<Guid, string> _sentLoads = [];
    readonly Dictionary<Guid, SongLoadStateEvent> _loadStates = [];
    readonly Channel<EngineMessage> _outbox =
        Channel.CreateUnbounded<EngineMessage>(new UnboundedChannelOptions { SingleReader = true });
    readonly CancellationTokenSource _stopping = new();
    Guid? _auditionSongId;
    // Whether the show's cursor follows the parts of the playing song.
    bool _follows;
    SetNextCommand _queuedNext;
    bool _queuedNextKnown;
    // The last level per-track meters the engine sent (dBFS). They arrive on the engine
    // read loop and are read from the UI, hence volatile rather than the service lock.
    volatile TrackMetersEvent? _trackMeters;
    // When the last meters event landed, so a stopped song or a lost engine link stops reading.
    long _trackMetersAt;

    public BuiltInPlaybackService(IAppDataStore store, AudioEngineClient engine, StemLibrary stems,
        SongPlaybackTracker tracker, ILogger<BuiltInPlaybackService> logger)
    {
        _store = store;
        _engine = engine;
        _stems = stems;
        _tracker = tracker;
        _logger = logger;
        _store.Changed += Reconcile;
        _engine.Changed += Reconcile;
        _stems.Changed += Reconcile;
        _engine.Connected += OnEngineConnected;
        _engine.TransportChanged += OnTransport;
        _engine.SongLoadStateChanged += OnLoadState;
        _engine.TrackMetersChanged += OnTrackMeters;
        _ = Task.Run(SendLoopAsync);
    }

    public event Action? Changed;
    public BuiltInPlayMode Mode { get; private set; }
    public Guid? SongId { get; private set; }
    public bool IsPlaying { get; private set; }
    public double PositionSeconds { get; private set; }
    /// <summary>Why the last attempt to play could not start, or null when it started.</summary>
    public string? LastProblem { get; private set; }
    /// <summary>Whether a song's audio is being decoded, ready, failed, or not requested at all.</summary>
    public SongLoadState? LoadStateOf(Guid songId)
    {
        lock (_lock)
            return _loadStates.TryGetValue(songId, out var e) ? e.State : null;
    }
    /// <summary>The failure for a song whose load failed — which file, and why.</summary>
    public string? LoadErrorOf(Guid songId)
    {
        lock (_lock)
            return _loadStates.TryGetValue(songId, out var e) ? e.Error : null;
    }

    /// <summary>The song whose page is currently open, so it can be pre-loaded.</summary>
    public void SetAuditionSong(Guid? songId)
    {
        _auditionSongId = songId;
        Reconcile();
    }

    /// <summary>Why a song cannot be played now, as something the operator can act on; null when it can.</summary>
    public string? WhyNotReady(Song song)
    {
        if (!song.IsBuiltIn)
            return "This song has no audio tracks.";
        if (!_store.Current.AudioSettings.Enabled)
            return "Built-in playback is switched off (Settings > Audio).";
        if (_engine.State != EngineConnectionState.Connected)
            return "The audio engine is starting.";
        if (_engine.DeviceStatus.State != DeviceState.Running)
            return "The audio interface is not running (Settings > Audio).";
        int rate = _engine.DeviceStatus.SampleRate;
        // Readiness is counted per track at the device's current rate, so a rate change makes
        // prepared stems not ready again.
        int missing = song.Playback.Tracks.Count(t => !_stems.IsReady(t.FileId, rate));
        return missing > 0 ? $"{missing} track(s) are still being prepared." : null;
    }

    /// <summary>Starts the show part. Starting live playback wins over an audition,
    /// since two songs must never play at once.</summary>
    public bool PlayLive(Song song, double startSeconds)
    {
        LastProblem = WhyNotReady(song);
        if (LastProblem is not null)
        {
            _logger.LogWarning("Built-in playback of '{Song}' not started: {Problem}", song.Title, LastProblem);
            Changed?.Invoke();
            return false;
        }
        StartPlaying(song, startSeconds, BuiltInPlayMode.Live);
        return true;
    }

    /// <summary>Plays the song for the audition. Silent while the live song is on air.</summary>
    public bool Audition(Song song, double startSeconds)
    {
        // An audition is refused outright while live audio is on air; two songs are never played
        // at once.
        if (Mode == BuiltInPlayMode.Live && IsPlaying)
            return false;
        if (WhyNotReady(song) is not null)
            return false;
        bool follows = MusiciansFollow(song);
        StartPlaying(song, startSeconds, BuiltInPlayMode.Audition, follows);
        // Made live right after playback starts, so the show's cursor lands on the playing part.
        if (follows)
            MakeLiveFrom(song, startSeconds);
        return true;
    }

    // While a song plays from its own page, the show's cursor can follow its parts.
    public void SetMusiciansFollow(bool on)
    {
        _store.Current.MusiciansFollowSongPage = on;
        // Whether THIS song is following changes with the switch too: turning it on lands it on the
        // playing part.
        Song? auditioning = null;
        double position;
        lock (_lock)
        {
            position = PositionSeconds;
            if (Mode == BuiltInPlayMode.Audition && IsPlaying && SongId is Guid id)
            {
                auditioning = _store.Current.Setlists.SelectMany(s => s.Songs).FirstOrDefault(s => s.Id == id);
                _follows = auditioning is not null && MusiciansFollow(auditioning);
            }
        }
        // The cursor moves only when the switch is being turned on. Turning it off just clears
        // _follows and reports the change.
        if (auditioning is not null && on && MusiciansFollow(auditioning))
            MakeLiveFrom(auditioning, position);
        else
            _store.NotifyChanged();
    }

    public bool MusiciansFollow(Song song)
        => _store.Current.MusiciansFollowSongPage && IsInLiveSetlist(song.Id);

    public bool IsInLiveSetlist(Guid songId)
    {
        var active = _store.Current.Setlists
            .FirstOrDefault(s => s.Id == _store.Current.ActiveSetlistId);
        return active?.Songs.Any(s => s.Id == songId) == true;
    }

    /// <summary>
    /// Makes the show's own cursor take a song playing from its own page — the part it is up to,
    /// or its first part, and the playback clock — as triggering the song would.
    /// </summary>
    void MakeLiveFrom(Song song, double startSeconds)
    {
        var data = _store.Current;
        var part = PartAt(song, startSeconds)
            ?? song.Parts.OrderBy(p => p.Order).FirstOrDefault();
        data.TriggerSong(song.Id, part?.Id);
        // Unknown duration is passed as 0.
        _tracker.StartExternal(data.BrowsingTriggerSequence, song.DurationSeconds ?? 0);
        _tracker.SetExternalPosition(startSeconds);
        _logger.LogInformation("Song page: '{Song}' live from '{Part}', musicians follow", song.Title, part?.Name);
        _store.NotifyChanged();
    }

    /// <summary>Which part a song is up to at a given position — the last one that has begun.</summary>
    public static SongPart? PartAt(Song song, double position)
        => song.Parts.Where(p => p.StartSeconds is double t && t <= position + 0.02)
            .OrderBy(p => p.StartSeconds).LastOrDefault();

    void StartPlaying(Song song, double startSeconds, BuiltInPlayMode mode, bool follows = false)
    {
        lock (_lock)
        {
            Mode = mode;
            SongId = song.Id;
            PositionSeconds = startSeconds;
            IsPlaying = true;
            // Live playback always follows; an audition follows only when the switch is on and the
            // song is in the active setlist.
            _follows = mode == BuiltInPlayMode.Live || follows;
            _queuedNextKnown = false;
        }
        // Reconcile runs before the play command so the load reaches the outbox first. The engine
        // then has the song before it is told to play it.
        Reconcile();
        // A negative start is clamped to 0 for the engine, while PositionSeconds keeps the value
        // as given until the first transport event.
        _outbox.Writer.TryWrite(new PlayCommand(song.Id, Math.Max(0, startSeconds), song.Playback?.Loop == true));
        QueueSegue();
        Changed?.Invoke();
    }

    /// <summary>The show song after a song that segues into the next one.</summary>
    public static Song? SegueTarget(AppData data, Guid songId)
    {
        var ordered = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId)?.Songs
            .OrderBy(s => s.Order).ToList();
        int playing = ordered?.FindIndex(s => s.Id == songId) ?? -1;
        if (playing < 0 || playing + 1 >= ordered!.Count)
            return null;
        var playback = ordered[playing].Playback;
        // A looping song never reaches its end, so it cannot segue even when the flag is set.
        if (playback is null || !playback.Segue || playback.Loop)
            return null;
        var next = ordered[playing + 1];
        // When the next song has no built-in audio, no segue is queued and playback stops at the
        // end.
        return next.IsBuiltIn ? next : null;
    }

    /// <summary>
    /// Tells the engine what to move to when the playing song ends — the segue of
    /// <see cref="SegueTarget"/> while the song is on air, nothing otherwise. Only the
    /// engine knows when the tail has run, so the handover is gapless there rather than
    /// a stop and a start seconds later.
    /// </summary>
    void QueueSegue()
    {
        // An empty target tells the engine to stop at the end rather than segue into something
        // left from an earlier song.
        SetNextCommand next = new SetNextCommand(null, 0, false);
        if (Mode == BuiltInPlayMode.Live && IsPlaying && SongId is Guid playing)
        {
            var target = SegueTarget(_store.Current, playing);
            if (target is not null && WhyNotReady(target) is null)
            {
                var current = _store.Current.Setlists.SelectMany(s => s.Songs).First(s => s.Id == playing);
                next = new SetNextCommand(target.Id,
                    Math.Max(0, current.Playback.SegueGapSeconds), target.Playback.Loop);
            }
        }
        lock (_lock)
        {
            // The same next-target is not sent twice in a row. _queuedNextKnown is cleared
            // whenever a new song starts or a segue is taken, so that case always re-sends.
            if (_queuedNextKnown && _queuedNext == next)
                return;
            _queuedNext = next;
            _queuedNextKnown = true;
        }
        _outbox.Writer.TryWrite(next);
    }

    public void Stop() => _outbox.Writer.TryWrite(new StopCommand());

    public void Seek(double seconds) => _outbox.Writer.TryWrite(new SeekCommand(Math.Max(0, seconds)));

    /// <summary>
    /// Switches a song's loop while it plays. The engine reads the flag when the song
    /// reaches its loop end, so the change is heard on the next pass.
    /// </summary>
    public void SetLoop(Song song, bool loop)
    {
        var playback = song.Playback;
        if (playback is null || playback.Loop == loop)
            return;
        playback.Loop = loop;
        _store.NotifyChanged();
        _outbox.Writer.TryWrite(new SetLoopCommand(song.Id, loop));
        Changed?.Invoke();
    }

    /// <summary>
    /// While the live song is on air, brings it in line with where the show now is. A song
    /// playing from its page for the audition is never touched.
    /// </summary>
    public void SeekToPartIfLive(Guid songId, SongPart part)
    {
        if (Mode == BuiltInPlayMode.Live && IsPlaying && SongId == songId && part.StartSeconds is { } t)
            Seek(t);
    }

    // Commands reach the engine in the order they were produced — a seek chased by a
    // play, say — no matter how many threads produced them.
    async Task SendLoopAsync()
    {
        try
        {
            // One reader drains the outbox, matching SingleReader. Cancellation ends the loop
            // quietly, and commands still queued are not sent.
            await foreach (var command in _outbox.Reader.ReadAllAsync(_stopping.Token))
                await _engine.SendPlaybackCommandAsync(command);
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // The send loop is cancelled before handlers are detached. An event still arriving can
        // queue commands that are never sent.
        _stopping.Cancel();
        _store.Changed -= Reconcile;
        _engine.Changed -= Reconcile;
        _stems.Changed -= Reconcile;
        _engine.Connected -= OnEngineConnected;
        _engine.TransportChanged -= OnTransport;
        _engine.SongLoadStateChanged -= OnLoadState;
        _engine.TrackMetersChanged -= OnTrackMeters;
    }

    // A restarted engine knows nothing — forget what was sent so it is sent again.
    void OnEngineConnected()
    {
        lock (_lock)
        {
            // Load states are dropped with the sent loads, so a stale Ready from the old engine
            // cannot make a song look loaded.
            _sentLoads.Clear();
            _loadStates.Clear();
        }
    }

    void OnLoadState(SongLoadStateEvent state)
    {
        bool forget = false;
        lock (_lock)
        {
            if (state.State == SongLoadState.Unloaded)
            {
                _loadStates.Remove(state.SongId);
                // The engine forgot a song it was asked about, so the stems need re-sending.
                forget = _sentLoads.Remove(state.SongId);
            }
            else
                _loadStates[state.SongId] = state;
        }
        Changed?.Invoke();
        // A song the engine has unloaded may still be needed — have it loaded again.
        if (forget)
            Reconcile();
    }

    void OnTransport(TransportEvent transport)
    {
        BuiltInPlayMode mode;
        bool followed;
        Guid? segueTo = null;
        lock (_lock)
        {
            // The engine handed the output over to the next song itself — adopt that,
            // or Stop would quietly stop the wrong one.
            if (transport.SeguedFrom is { } previousSong && previousSong == SongId)
            {
                if (transport.SongId is Guid nextSong)
                {
                    SongId = nextSong;
                    segueTo = nextSong;
                    _queuedNextKnown = false;
                }
            }
            // One that belongs to another song must not overwrite the transport reading
            // of the song that is on air.
            if (transport.SongId != SongId && (transport.SongId is not null || SongId is null))
                return;

            IsPlaying = transport.Playing;
            PositionSeconds = transport.PositionSeconds;
            mode = Mode;
            followed = _follows;
            // On stop the cursor stops following and live mode ends, but an audition keeps its
            // mode so Audition can start again from the page.
            if (!transport.Playing)
            {
                _follows = false;
                if (mode == BuiltInPlayMode.Live)
                    Mode = BuiltInPlayMode.None;
            }
        }
        // Only a live segue moves the show's cursor; mode is read before a stop could clear it.
        if (segueTo is Guid started && mode == BuiltInPlayMode.Live)
            OnSegued(started);
        if (followed && transport.SongId is Guid playing)
        {
            if (transport.Playing)
            {
                _tracker.SetExternalPosition(transport.PositionSeconds);
                AdvancePart(playing, transport.PositionSeconds);
            }
            else
            {
                _tracker.Stop();
                BackToFirstPart(playing);
            }
        }
        Changed?.Invoke();
    }

    // The engine went on to the next song by itself: the show's cursor takes that song, as if
    // it had been triggered, and the browser moves on to the one after it when so set.
    void OnSegued(Guid songId)
    {
        var data = _store.Current;
        var ordered = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId)?.Songs
            .OrderBy(s => s.Order).ToList() ?? [];
        var song = ordered.FirstOrDefault(s => s.Id == songId);
        if (song is null)
            return;

        data.TriggerSong(song.Id, song.Parts.OrderBy(p => p.Order).FirstOrDefault()?.Id);
        _tracker.StartExternal(data.BrowsingTriggerSequence, song.DurationSeconds ?? 0);

        int at = ordered.IndexOf(song);
        // The browser moves to the song after the new one only when set to, and only when one
        // exists.
        if (data.SelectNextSongOnPlay && at + 1 < ordered.Count)
        {
            var next = ordered[at + 1];
            data.PreviewBrowsing(next.Id, next.Parts.OrderBy(p => p.Order).FirstOrDefault()?.Id);
        }
        _logger.LogInformation("Segue: went on with '{Song}'", song.Title);
        _store.NotifyChanged();
        QueueSegue();
    }

    // A part starts where the transport reads it has.
    void AdvancePart(Guid songId, double position)
    {
        var data = _store.Current;
        // Only songs in the active setlist advance the cursor; a following song outside it is
        // ignored here.
        var song = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId)?.Songs.FirstOrDefault(s => s.Id == songId);
        var part = song is null ? null : PartAt(song, position);
        if (part is not null && data.AdvanceLivePart(songId, part.Id))
        {
            _logger.LogInformation("Built-in playback: '{Song}' reached '{Part}' at {Seconds:0.0} s",
                song!.Title, part.Name, position);
            _store.NotifyChanged();
        }
    }

    // Each event is a complete snapshot, so the latest alone is kept. Stamped on receipt
    // so TrackPeakDb can tell a live meter from one a stopped song left behind.
    void OnTrackMeters(TrackMetersEvent meters)
    {
        _trackMeters = meters;
        // Interlocked because a long is read from another thread and the stamp may not be written
        // atomically.
        Interlocked.Exchange(ref _trackMetersAt, Environment.TickCount64);
    }

    /// <summary>
    /// A track's most recent peak level (dBFS) while its song is playing; -120 otherwise
    /// (stopped, or the meter data has gone stale, which happens when the
    /// engine link was lost mid-song).
    /// </summary>
    public float TrackPeakDb(Guid trackId)
    {
        var meters = _trackMeters;
        // Meters older than 400 ms count as stale and read as silence (-120 dBFS).
        bool fresh = Environment.TickCount64 - Interlocked.Read(ref _trackMetersAt) < 400;
        return fresh && IsPlaying && meters?.PeakDb.TryGetValue(trackId, out var db) == true
            ? db : -120f;
    }

    // The song has stopped: the show's cursor goes back to its first part.
    void BackToFirstPart(Guid songId)
    {
        var data = _store.Current;
        var song = data.Setlists.SelectMany(s => s.Songs).FirstOrDefault(s => s.Id == songId);
        var part = song?.Parts.OrderBy(p => p.Order).FirstOrDefault();
        // The store is notified only when the live part actually changed.
        if (part is not null && data.AdvanceLivePart(songId, part.Id))
            _store.NotifyChanged();
    }

    void Reconcile()
    {
        // Nothing is loaded until the device runs, because stems and loads are keyed to its sample
        // rate.
        if (_engine.State != EngineConnectionState.Connected || _engine.DeviceStatus.State != DeviceState.Running)
            return;
        int rate = _engine.DeviceStatus.SampleRate;
        int outputs = _engine.DeviceStatus.OutputNames.Count;
        var buses = _store.Current.AudioSettings.Buses;
        // Only what can actually be played.
        var wanted = WantedSongs()
            .Where(s => s.Playback.Tracks.All(t => _stems.IsReady(t.FileId, rate))).ToList();

        lock (_lock)
        {
            foreach (var song in wanted)
            {
                var load = BuildLoad(song, rate, outputs, buses);
                string json = EngineMessageSerializer.Serialize(load);
                // The load is compared by its serialized form, so a change in mix, gain, bus or
                // end point re-sends it, while an unchanged song is not sent twice on every store
                // change.
                if (!_sentLoads.TryGetValue(song.Id, out var sent) || sent != json)
                {
                    _sentLoads[song.Id] = json;
                    _outbox.Writer.TryWrite(load);
                }
            }
            // Everything not playing and not wanted is no longer needed.
            var keep = wanted.Select(s => s.Id).ToHashSet();
            // The playing song is kept even when nothing else wants it any more, so leaving its
            // page or moving the browser never unloads audio that is on air.
            if (IsPlaying && SongId is Guid playing) keep.Add(playing);
            // ToList copies the keys first because the loop removes from the dictionary it walks.
            foreach (var id in _sentLoads.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                _sentLoads.Remove(id);
                _outbox.Writer.TryWrite(new UnloadSongCommand(id));
            }
        }
        // Runs after the lock is released, since QueueSegue takes the same lock.
        QueueSegue();
    }

    // Everything that might be played soon: what is live, what the browser points at and its
    // successor, the segue of the playing song, and the song whose page is open.
    IEnumerable<Song> WantedSongs()
    {
        var data = _store.Current;
        var ordered = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId)?.Songs
            .OrderBy(s => s.Order).ToList() ?? [];

        var candidates = new List<Guid?> { data.CurrentSongId, data.BrowsingSongId, SongId };
        int pos = ordered.FindIndex(s => s.Id == data.BrowsingSongId);
        if (pos >= 0 && pos + 1 < ordered.Count)
            candidates.Add(ordered[pos + 1].Id);
        if (SongId is Guid live && SegueTarget(data, live) is { } queued)
            candidates.Add(queued.Id);
        if (_auditionSongId is Guid audition)
            candidates.Add(audition);

        var all = data.Setlists.SelectMany(s => s.Songs).ToList();
        return candidates.OfType<Guid>().Distinct()
            .Select(id => ordered.FirstOrDefault(s => s.Id == id) ?? all.FirstOrDefault(s => s.Id == id))
            .Where(s => s is not null && s.IsBuiltIn).Select(s => s!);
    }

    LoadSongCommand BuildLoad(Song song, int rate, int outputs, List<OutputBus> buses)
    {
        var tracks = song.Playback.Tracks.Select(t =>
            new TrackSpec(t.Id, _stems.CachePath(t.FileId, rate), t.Channels,
                BuildMix(song.Playback, t, buses, outputs,
                    _store.Current.IsMusicianAway))).ToList();
        // An end is passed only when one is set; otherwise the engine plays to the end of the
        // file.
        double? end = song.Playback.EndSeconds is not null ? song.Playback.EndOrLength : null;
        return new LoadSongCommand(song.Id, rate, tracks, end);
    }

    /// <summary>Routes one track through its bus with its own gain; a track without a bus has no outputs.</summary>
    public static TrackMix BuildMix(SongPlayback playback, PlaybackTrack track,
        IReadOnlyList<OutputBus> buses, int outputs, Func<Guid, bool>? isAway = null)
    {
        float gain = playback.EffectiveGain(track, isAway);
        var bus = buses.FirstOrDefault(b => b.Id == track.BusId);
        if (bus is null)
            return new TrackMix(gain, []);

        // FirstOutput counts outputs from 1; the engine indexes them from 0. A bus starting at
        // output 3 sends to indices 2 and 3 when stereo.
        int first = bus.FirstOutput - 1;
        // Mono into a stereo bus goes to both sides at 0.7071 (about -3 dB each), so the summed
        // power matches one full-level output. Stereo into a mono bus halves each side so the sum
        // of two equal channels stays at unity.
        TrackSend[] dests = track.Channels == 1
            ? bus.Stereo
                ? [new(0, first, 0.7071f), new(0, first + 1, 0.7071f)]
                : [new(0, first, 1f)]
            : bus.Stereo
                ? [new(0, first, 1f), new(1, first + 1, 1f)]
                : [new(0, first, 0.5f), new(1, first, 0.5f)];
        // Sends past the device's output count are dropped rather than sent, so a bus set beyond a
        // smaller interface plays nowhere instead of failing the load. With 2 outputs and a stereo
        // bus at FirstOutput 2, only index 1 survives.
        return new TrackMix(gain, dests.Where(s => s.Output >= 0 && s.Output < outputs).ToList());
    }
}
