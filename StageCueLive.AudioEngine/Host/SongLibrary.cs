using Microsoft.Extensions.Logging;
using StageCueLive.AudioEngine.Core;
using StageCueLive.AudioEngine.Decoding;
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.AudioEngine.Host;

/// <summary>
/// The songs held in memory, and the commands that load, play and unload them.
/// </summary>
internal sealed class SongLibrary : IDisposable
{
    private readonly ILogger _logger;
    private readonly Action<EngineMessage> _send;
    private readonly Func<EngineMixer?> _mixer;
    private readonly object _lock = new();
    private readonly Dictionary<Guid, LoadedSong> _songs = new();
    private readonly Dictionary<Guid, Loading> _loading = new();
    private readonly List<(LoadedSong Song, long AfterCallback)> _retired = new();

    /// <summary>
    /// The signature lets a repeated identical load be recognised, and the token source identifies
    /// which load is current.
    /// </summary>
    private sealed record Loading(string Signature, CancellationTokenSource Cancel);

    /// <summary>
    /// The song to play as soon as it has finished loading.
    /// </summary>
    private PlayCommand? _playWhenLoaded;

    /// <summary>
    /// The song to switch to when the current one ends, if its load has not finished.
    /// </summary>
    private SetNextCommand? _nextWhenLoaded;

    public SongLibrary(ILogger logger, Action<EngineMessage> send, Func<EngineMixer?> mixer)
    {
        _logger = logger;
        _send = send;
        _mixer = mixer;
    }

    /// <summary>
    /// Decode the song on a background thread, then publish it so callbacks pick it up.
    /// </summary>
    public void Load(LoadSongCommand command)
    {
        var signature = LoadedSong.SignatureOf(command);
        CancellationTokenSource cancel;
        lock (_lock)
        {
            if (_songs.TryGetValue(command.SongId, out var existing))
            {
                // Same tracks at the same rate, with no other version decoding that would replace
                // it later: only mix and end can differ, so the decoded audio is reused and no
                // decode happens.
                if (existing.Signature == signature && existing.SampleRate == command.SampleRate
                    && !_loading.ContainsKey(command.SongId))
                {
                    ApplyMix(existing, command.Tracks.ToDictionary(t => t.TrackId, t => t.Mix));
                    existing.SetEnd(command.EndSeconds);
                    _send(new SongLoadStateEvent(existing.Id, SongLoadState.Loaded, existing.LengthSeconds));
                    return;
                }
            }

            if (_loading.TryGetValue(command.SongId, out var inFlight))
            {
                if (inFlight.Signature == signature)
                    return; // already decoding this exact load
                // A different load for the same song supersedes the one in flight; its decode
                // stops at its next cancellation check.
                inFlight.Cancel.Cancel();
            }

            cancel = new CancellationTokenSource();
            _loading[command.SongId] = new Loading(signature, cancel);
        }

        // Sent outside the lock so the send callback cannot run while the library lock is held.
        _send(new SongLoadStateEvent(command.SongId, SongLoadState.Loading, 0));

        // The audio thread must never wait for decoding.
        _ = Task.Run(() => LoadInBackground(command, cancel));
    }

    private void LoadInBackground(LoadSongCommand command, CancellationTokenSource cancel)
    {
        var tracks = new List<LoadedTrack>();
        var published = false;
        try
        {
            foreach (var spec in command.Tracks)
            {
                var samples = SampleBuffer.LoadRawFloat(spec.Path, cancel.Token);
                tracks.Add(new LoadedTrack(spec.TrackId, spec.Path, spec.Channels, samples, spec.Mix));
            }

            var song = new LoadedSong(command.SongId, command.SampleRate, tracks.ToArray(), command.EndSeconds);
            PlayCommand? playing = null;
            lock (_lock)
            {
                // Comparing token sources, not just ids, means a load that was superseded,
                // unloaded or disposed meanwhile never publishes its song.
                if (!_loading.TryGetValue(command.SongId, out var stillWanted) || stillWanted.Cancel != cancel)
                {
                    song.Dispose(); // superseded, unloaded or the engine is going down
                    return;
                }

                _loading.Remove(command.SongId);
                // The old song is retired rather than disposed, because a callback may still be
                // reading its buffers.
                if (_songs.Remove(command.SongId, out var replaced))
                    RetireLocked(replaced);
                _songs[command.SongId] = song;
                published = true;

                if (_playWhenLoaded?.SongId == command.SongId)
                {
                    playing = _playWhenLoaded;
                    _playWhenLoaded = null;
                }

                // A pending segue is armed only if a mixer exists at the song's rate; otherwise it
                // stays pending.
                if (_nextWhenLoaded is { SongId: { } next } && next == command.SongId && _mixer() is { } mixer
                    && mixer.SampleRate == song.SampleRate)
                {
                    // Gap converts to frames, e.g. 1.5 s at 48000 Hz gives 72000.
                    mixer.SetNext(song, (long)(_nextWhenLoaded.GapSeconds * song.SampleRate),
                        _nextWhenLoaded.Loop);
                }
            }

            _logger.LogInformation("Loaded song {Song}: {Tracks} tracks, {Seconds:0.0} s, {Megabytes:0} MB",
                command.SongId, tracks.Count, song.LengthSeconds,
                tracks.Sum(t => t.Samples.Length) * sizeof(float) / 1048576.0);
            _send(new SongLoadStateEvent(command.SongId, SongLoadState.Loaded, song.LengthSeconds));

            // Called outside the lock because Play takes the lock itself and talks to the mixer.
            if (playing is not null)
                Play(playing);
        }
        catch (Exception ex)
        {
            // A published song is the library's, with its buffers, and it did load; only what
            // followed failed.
            if (published)
            {
                _logger.LogWarning("Song {Song} loaded, but reporting it failed: {Message}", command.SongId, ex.Message);
                return;
            }

            // On any failure before that the partly decoded tracks are freed here, since no song
            // owns them yet.
            foreach (var track in tracks)
                track.Samples.Dispose();

            if (ex is OperationCanceledException)
                return; // superseded by a newer load, or the engine is going down

            lock (_lock)
            {
                // Removed only if this load is still current, so a newer load's entry is not wiped
                // out.
                if (_loading.TryGetValue(command.SongId, out var still) && still.Cancel == cancel)
                    _loading.Remove(command.SongId);
            }

            _logger.LogWarning("Could not load song {Song}: {Message}", command.SongId, ex.Message);
            _send(new SongLoadStateEvent(command.SongId, SongLoadState.Failed, 0, ex.Message));
        }
    }

    /// <summary>
    /// Drop a song from memory, cancelling its load if it is still decoding.
    /// </summary>
    public void Unload(Guid songId)
    {
        lock (_lock)
        {
            if (_loading.Remove(songId, out var inFlight))
                inFlight.Cancel.Cancel();
            if (_songs.Remove(songId, out var song))
                RetireLocked(song);
            if (_playWhenLoaded?.SongId == songId)
                _playWhenLoaded = null;
        }

        _send(new SongLoadStateEvent(songId, SongLoadState.Unloaded, 0));
    }

    /// <summary>
    /// Drop every loaded song at another rate. Used before switching the device rate, since a
    /// song at the old rate must not keep playing at that speed.
    /// </summary>
    public void UnloadOtherRates(int sampleRate)
    {
        List<Guid> toUnload;
        lock (_lock)
        {
            // Ids are collected under the lock and unloaded afterwards, because Unload takes the
            // lock and sends events.
            toUnload = _songs.Values.Where(s => s.SampleRate != sampleRate).Select(s => s.Id).ToList();
        }

        foreach (var id in toUnload)
        {
            _logger.LogInformation("Unloading song {Song}: converted for another sample rate", id);
            Unload(id);
        }
    }

    /// <summary>
    /// Change a song's track levels while it is loaded. Takes effect at the next callback.
    /// </summary>
    public void UpdateMix(UpdateMixCommand command)
    {
        lock (_lock)
        {
            if (_songs.TryGetValue(command.SongId, out var song))
                ApplyMix(song, command.Tracks);
        }
    }

    private static void ApplyMix(LoadedSong song, IReadOnlyDictionary<Guid, TrackMix> mixes)
    {
        foreach (var track in song.Tracks)
        {
            if (mixes.TryGetValue(track.Id, out var mix))
                track.Mix = mix;
        }
    }

    /// <summary>
    /// Start a song playing.
    /// </summary>
    public void Play(PlayCommand command)
    {
        var mixer = _mixer();
        LoadedSong? song;
        lock (_lock)
        {
            _songs.TryGetValue(command.SongId, out song);
            // Playing while the song decodes defers the command; a later Play, Stop or Unload
            // replaces or clears it.
            if (_loading.ContainsKey(command.SongId))
            {
                // Still decoding on the background thread. Start it the moment it is ready, rather
                // than playing an older song.
                _playWhenLoaded = command;
                return;
            }
            // Any explicit Play cancels an earlier deferred one.
            _playWhenLoaded = null;
        }

        if (song is null)
        {
            _logger.LogWarning("Play: song {Song} is not loaded", command.SongId);
            // A false transport event tells the app playback did not start.
            _send(new TransportEvent(command.SongId, false, command.StartSeconds));
            return;
        }

        // Songs are decoded at a fixed rate, so playing at a different device rate would change
        // speed and pitch.
        if (mixer is null || mixer.SampleRate != song.SampleRate)
        {
            _logger.LogWarning("Play: no audio device running at {Rate} Hz", song.SampleRate);
            _send(new TransportEvent(command.SongId, false, command.StartSeconds));
            return;
        }

        mixer.Play(song, (long)(command.StartSeconds * song.SampleRate), command.Loop);
    }

    /// <summary>
    /// Change whether the current song loops, while it is playing.
    /// </summary>
    public void SetLoop(SetLoopCommand command)
    {
        lock (_lock)
        {
            if (_playWhenLoaded?.SongId == command.SongId)
                _playWhenLoaded = _playWhenLoaded with { Loop = command.Loop };
        }

        _mixer()?.SetLoop(command.SongId, command.Loop);
    }

    /// <summary>
    /// Queue what should play once the current song finishes. The audio callback makes the
    /// switch on exact sample boundaries.
    /// </summary>
    public void SetNext(SetNextCommand command)
    {
        var mixer = _mixer();
        LoadedSong? next = null;
        lock (_lock)
        {
            // A null song id clears both the pending segue and, further down, the mixer's queued
            // next song.
            _nextWhenLoaded = command.SongId is null ? null : command;
            if (command.SongId is { } id)
                _songs.TryGetValue(id, out next);
        }

        if (mixer is null)
            return;

        if (next is null || next.SampleRate != mixer.SampleRate)
        {
            // The mixer's next song is cleared so it will not segue into a stale choice;
            // LoadInBackground arms it once ready.
            mixer.SetNext(null, 0, false); // not loaded yet, or the wrong rate until it is converted
            if (command.SongId is not null)
                _logger.LogInformation("Segue to song {Song} waits until it is loaded", command.SongId);
            return;
        }

        mixer.SetNext(next, (long)(command.GapSeconds * next.SampleRate), command.Loop);
    }

    /// <summary>
    /// Stop playback.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
            _playWhenLoaded = null;

        _mixer()?.Stop();
    }

    /// <summary>
    /// Seek the playing song.
    /// </summary>
    public void Seek(double seconds)
    {
        var mixer = _mixer();
        if (mixer is not null)
            mixer.Seek((long)(seconds * mixer.SampleRate));
    }

    /// <summary>
    /// Report every song in memory, and every song still loading.
    /// </summary>
    public void ReportAll()
    {
        List<SongLoadStateEvent> events;
        lock (_lock)
        {
            events = _songs.Values
                .Select(s => new SongLoadStateEvent(s.Id, SongLoadState.Loaded, s.LengthSeconds))
                .Concat(_loading.Keys.Select(id => new SongLoadStateEvent(id, SongLoadState.Loading, 0)))
                .ToList();
        }
        events.ForEach(_send);
    }

    /// <summary>
    /// A displaced song may still be read by a callback that took its own copy just beforehand.
    /// Keep it alive until no mixer can be using it.
    /// </summary>
    private void RetireLocked(LoadedSong song)
    {
        var mixer = _mixer();
        // The song may be freed two callbacks after the current count, by which time any callback
        // that copied it has finished; with no mixer it can be freed at once.
        _retired.Add((song, mixer is null ? 0 : mixer.CallbackCount + 2));
    }

    /// <summary>
    /// Free displaced songs once no callback can be using them.
    /// </summary>
    public void CollectRetired()
    {
        var mixer = _mixer();
        lock (_lock)
        {
            // Iterating backwards keeps indices valid while RemoveAt deletes entries.
            for (var i = _retired.Count - 1; i >= 0; i--)
            {
                var (song, afterCallback) = _retired[i];
                // Both conditions are needed: the mixer must not hold the song now, and the count
                // must have passed the mark.
                if (mixer is null || (!mixer.IsUsing(song) && mixer.CallbackCount >= afterCallback))
                {
                    song.Dispose();
                    _retired.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Cancel pending loads and free the songs.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var loading in _loading.Values)
                loading.Cancel.Cancel();
            // Cleared too, so a decode past its last cancellation check never publishes its song.
            _loading.Clear();
            // Retired songs are freed too, since no mixer remains to read them.
            foreach (var song in _songs.Values.Concat(_retired.Select(r => r.Song)))
                song.Dispose();
            _songs.Clear();
            _retired.Clear();
        }
    }
}
