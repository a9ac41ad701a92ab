using System.Diagnostics;
using NAudio.Wave;

namespace StageCueLive.AudioEngine.Core;

/// <summary>
/// Multichannel source mixer, read by the device callbacks straight from the real-time
/// thread: plays one song from RAM at a time, pans each track's channel to its assigned
/// output, and renders distinguishable Play pings (3 short beeps, then silence).
///
/// Hot path (per track, per callback): one multiply-accumulate per routed channel
/// straight from the interleaved Float32 samples, with the gain ramped linearly across
/// the block - no per-sample object access, no allocation.
/// Control fields cross safely: the song view is an immutable reference assigned
/// atomically (per-track mix is swapped the same way); ping injection is an SPSC array
/// buffer flushed at the top of each callback; playback flags and the position are
/// volatile.
/// </summary>
public sealed class EngineMixer : ISampleProvider
{
    private readonly int _channels;         // output channels
    private readonly int _sampleRate;
    private readonly int _cycleFrames;        // one cycle: one beep, rest of 0.3s
    private readonly int _beepFrames;
    private readonly int _fadeFrames;     // beep ramp
    private readonly int _endFadeFrames;  // fade-out before an abrupt end

    private readonly int[] _pingPosition;  // per output; -1 = idle
    private int[] _pendingPing;            // control -> mixer thread

    /// <summary>
    /// Short ping tone levels: 3 beeps (120 ms @ 880 Hz with 5 ms fades at each end)
    /// every 0.3 s. The player checks audibility and channel assignment, not timbre.
    /// </summary>
    public const float PingAmplitude = 0.125f;          // -18 dBFS
    public const double PingFrequency = 880.0;

    private const double BeepSeconds = 0.120;
    private const double CycleSeconds = 0.3;
    private const int Beeps = 3;
    private const double FadeSeconds = 0.005;
    private const double EndFadeSeconds = 0.02;        // before ending without an outro

    public EngineMixer(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        // Frame counts truncate toward zero; at 44.1 kHz a beep is 5292 frames and a cycle 13230.
        _beepFrames = (int)(BeepSeconds * sampleRate);
        _cycleFrames = (int)(CycleSeconds * sampleRate);
        // At least one frame, so the fade divisions never divide by zero at very low sample rates.
        _fadeFrames = Math.Max(1, (int)(FadeSeconds * sampleRate));
        _endFadeFrames = Math.Max(1, (int)(EndFadeSeconds * sampleRate));
        _pingPosition = Enumerable.Repeat(-1, channels).ToArray();
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        Stats = new CallbackStats(sampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// Callback diagnostics read by the device layer (single audio-thread writer,
    /// UI/test thread reader).
    /// </summary>
    public CallbackStats Stats { get; }

    public int Channels => _channels;
    public int SampleRate => _sampleRate;

    // Song changes arrive as an immutable play request; the mixer applies it once at
    // the top of each callback, so a started song is audible from the following buffer.
    //
    // Seek and SetNext use slots written with interlocked or volatile operations. The
    // audio thread keeps only the requested frame or next-song object, never a queue.
    // That avoids allocation and locking on the render thread.
    //
    // PositionFrames is the running frame index. CallbackCount is the output-block counter.
    private LoadedSong _song;
    private long _position;
    private volatile bool _playing;
    private PlayRequest _pendingPlay;   // mixer thread applies it at the next callback

    /// <summary>Immutable play request.</summary>
    private sealed record PlayRequest(LoadedSong Song, long StartFrame, bool Loop);

    private volatile bool _stopRequested;   // control thread -> mixer thread flag

    // Seek is fire-and-forget (latest request wins); -1 = no request pending.
    private long _seekRequest = -1;
    private volatile bool _ended;
    private volatile bool _loop;
    private float _appliedOutputGain;   // output gain factor actually used by the callback

    private NextRequest _next;   // control thread target armed on the audio thread
    private NextRequest _segueTarget;     // current armed next song: valid while in gap
    private SegueReport _segued;    // mixer thread -> control thread segue report
    private long _gapLeft = -1;     // frames left of inter-play gap; -1 = not in a gap
    public LoadedSong Song => Volatile.Read(ref _pendingPlay)?.Song ?? Volatile.Read(ref _song);

    public bool IsPlaying => _playing || Volatile.Read(ref _pendingPlay) != null;

    /// <summary>Running playback position in frames (within the current song).</summary>
    public long PositionFrames => Interlocked.Read(ref _position);
    public long PingFrames => Beeps * _cycleFrames;

    /// <summary>Output callbacks completed since the mixer was created (liveness proof).</summary>
    public long CallbackCount => Interlocked.Read(ref _callbackCount);
    private long _callbackCount;
    public void Play(LoadedSong song, long startFrame, bool loop = false) =>
        Volatile.Write(ref _pendingPlay,
            new PlayRequest(song, Math.Clamp(startFrame, 0, song.LengthFrames), loop));

    /// <summary>Loop toggle of a song (applies from the next song end).</summary>
    public void SetLoop(Guid songId, bool loop)
    {
        if (Song?.Id == songId) _loop = loop;
    }

    public bool IsLooping => _loop;

    /// <summary>Next double-buffer target with the inter-play gap in frames.</summary>
    public void SetNext(LoadedSong? song, long gapFrames, bool loop) =>
        Volatile.Write(ref _next, song == null
            ? null : new NextRequest(song, Math.Max(0L, gapFrames), loop));

    /// <summary>
    /// Takes the id of the song this engine left when it started the armed next song
    /// by itself. Null when none since the last call.
    /// </summary>
    public Guid? TakeSegued() =>
        Interlocked.Exchange(ref _segued, null)?.From;

    /// <summary>Immediate end: stops at this position instead of the song end.</summary>
    public void Stop() => _stopRequested = true;
    public void Seek(long frame) => Interlocked.Exchange(ref _seekRequest, Math.Max(0L, frame));

    /// <summary>True once, after the current song reached its end by itself.</summary>
    public bool TakeEnded()
    {
        if (!_ended) return false;
        _ended = false;
        return true;
    }

    /// <summary>Whether the engine still uses this song (playing or armed next),
    /// so the registry must not drop it yet.</summary>
    public bool IsUsing(LoadedSong song) =>
        Volatile.Read(ref _pendingPlay)?.Song == song ||
        (Volatile.Read(ref _song) == song && _playing) ||
        Volatile.Read(ref _next)?.Song == song ||
        Volatile.Read(ref _segueTarget)?.Song == song;

    /// <param name="outputs">Output indices (0-based) that receive this ping.</param>
    public void Ping(IEnumerable<int> outputs) =>
        Interlocked.Exchange(ref _pendingPing,
            [.. outputs.Where(o => o >= 0 && o < _channels).Distinct()]);

    public int Read(float[] buffer, int offset, int count)
    {
        var callbackStart = Stopwatch.GetTimestamp();
        var frames = count / _channels;
        // Pings and tracks add into the buffer, so it must start at zero every callback. Cleared
        // through a span: NAudio passes a byte buffer viewed as float[], which Array.Clear would
        // clear only a quarter of.
        buffer.AsSpan(offset, count).Clear();   // ISampleProvider: discard stale content

        ApplyTransportRequests();
        if (_playing && _song is { } song)
            MixSong(song, buffer, offset, frames);

        ApplyPingRequests();
        RenderPings(buffer, offset, frames);

        Stats.Record(callbackStart, frames, buffer, offset);
        Interlocked.Increment(ref _callbackCount);   // diagnostics: proves the callback runs
        return count;
    }

    /// <summary>
    /// Applies control-thread requests at the callback boundary. Play resets its gap and
    /// transition state; seek cancels the gap before publishing its pending change. Neither
    /// request clears ping state or the next-song target.
    /// </summary>
    private void ApplyTransportRequests()
    {
        var request = Interlocked.Exchange(ref _pendingPlay, null);
        if (request != null)
        {
            // Replaying the same song keeps its applied gains so a restart ramps smoothly; a
            // different song starts its ramps from 0.
            if (_song != request.Song)
                foreach (var track in request.Song.Tracks)
                    Array.Clear(track.AppliedGains);   // new song: unknown gain state

            Volatile.Write(ref _song, request.Song);
            // A start at or past the end of a looping song wraps to 0; a non-looping one keeps the
            // end frame and ends on the first callback.
            Interlocked.Exchange(ref _position,
                request.StartFrame >= request.Song.LengthFrames && request.Loop
                    ? 0 : request.StartFrame);
            _loop = request.Loop;
            _stopRequested = false;
            _ended = false;
            _appliedOutputGain = 0f;
            CancelGap();
            _playing = true;
        }

        var seek = Interlocked.Exchange(ref _seekRequest, -1);
        // A seek with no song loaded is consumed and ignored. The target is clamped to the song
        // length, and any running gap is abandoned.
        if (seek >= 0 && Volatile.Read(ref _song) is { } armedSong)
        {
            CancelGap();
            Interlocked.Exchange(ref _position, Math.Min(seek, armedSong.LengthFrames));
        }

        // A Stop that arrives while nothing plays is dropped, so it cannot silence the next Play's
        // first block.
        if (!_playing) _stopRequested = false;
    }

    /// <summary>
    /// Mixes one callback and advances frame time through track ends and inter-song gaps.
    /// Any remainder waits for the next callback, preserving transition timing at buffer
    /// sizes smaller than the configured gap.
    /// </summary>
    private void MixSong(LoadedSong song, float[] buffer, int offset, int frames)
    {
        var position = _position;
        var done = 0;

        while (done < frames)
        {
            if (_gapLeft >= 0)
            {
                var silence = (int)Math.Min(frames - done, _gapLeft);
                done += silence;
                _gapLeft -= silence;
                // A gap longer than the block ends the callback here; the rest of the gap is
                // consumed by later callbacks, so the pause length does not depend on buffer size.
                if (_gapLeft > 0) break;

                // The gap is used up: switch to the armed song and keep filling the same block
                // from its first frame.
                song = StartSegue();
                position = 0;
                continue;
            }

            var songLength = song.LengthFrames;
            // A zero-length song is never treated as looping, so position cannot reset to 0
            // forever inside this loop.
            var songLoops = _loop && songLength > 0;
            if (songLoops && position >= songLength) position = 0;
            if (position >= songLength)
            {
                // BeginSegue returning true means a gap has started (or is running), so the loop
                // continues and renders silence; false means there is no next song and the block's
                // tail stays silent.
                if (BeginSegue(song)) continue;
                break;
            }

            var take = (int)Math.Min(frames - done, songLength - position);
            foreach (var track in song.Tracks)
                MixTrack(track, buffer, offset + done * _channels, take, position);
            if (!songLoops && song.EndsBeforeAudio)
                FadeOutBeforeEnd(buffer, offset + done * _channels, take, position, songLength);
            position += take;
            done += take;
        }

        // Stop is applied as an output ramp rather than a cut: the gain moves from its last value
        // to 0 across this block, so the stopped block ends in silence without a click.
        // The flag is read once, so a Stop arriving during this block waits for the next one.
        var stopping = _stopRequested;
        var appliedOutputGain = stopping ? 0f : 1f;   // stop: ramp to silence over this block
        var oldOutputGain = _appliedOutputGain;
        _appliedOutputGain = appliedOutputGain;
        // The ramp loop is skipped only when the gain stays at 1; after Play resets
        // _appliedOutputGain to 0, the first block fades in from silence.
        if (oldOutputGain != 1f || appliedOutputGain != 1f)
        {
            var outputGainStep = (appliedOutputGain - oldOutputGain) / frames;
            var outputGain = oldOutputGain;
            var index = offset;
            for (var frame = 0; frame < frames; frame++)
            {
                outputGain += outputGainStep;
                for (var output = 0; output < _channels; output++)
                    buffer[index++] *= outputGain;
            }
        }

        if (stopping)
        {
            _playing = false;
            _stopRequested = false;
            CancelGap();
        }
        else if (_gapLeft < 0 && (!_loop || song.LengthFrames <= 0)
                 && position >= song.LengthFrames)
        {
            if (!BeginSegue(song))
            {
                position = song.LengthFrames;
                _playing = false;
                // A song that reached its end with no armed next song stops here; the position is
                // pinned to the song length so a later Play or Seek starts from a known frame, and
                // TakeEnded reports it once.
                _ended = true;
            }
        }

        Interlocked.Exchange(ref _position, position);
    }

    /// <summary>Fades a declared non-zero hard boundary within the last 20ms.</summary>
    private void FadeOutBeforeEnd(float[] buffer, int offset, int frames,
        long position, long end)
    {
        var audioEnd = end - _endFadeFrames;
        // Blocks that end before the last _endFadeFrames frames are left untouched. Example at 48
        // kHz: the fade covers the final 960 frames.
        if (position + frames <= audioEnd) return;
        var first = (int)Math.Max(0, audioEnd - position);
        for (var frame = first; frame < frames; frame++)
        {
            // The factor falls linearly to 1/_endFadeFrames on the last frame, never reaching 0
            // inside the song.
            var factor = (float)(end - position - frame) / _endFadeFrames;
            var index = offset + frame * _channels;
            for (var output = 0; output < _channels; output++)
                buffer[index + output] *= factor;
        }
    }

    /// <summary>
    /// Starts the configured wait before the next song. A wait already in progress is not
    /// restarted by repeated callbacks.
    /// </summary>
    private bool BeginSegue(LoadedSong song)
    {
        if (_gapLeft >= 0) return true;

        var request = Volatile.Read(ref _next);
        if (request == null) return false;

        Volatile.Write(ref _segueTarget, request);
        _gapLeft = request.GapFrames;
        return true;
    }

    /// <summary>
    /// Switches to the armed next song once the gap is consumed: presets its applied gains
    /// to the target mix, clears the armed target and reports the song that was left.
    /// </summary>
    private LoadedSong StartSegue()
    {
        var request = _segueTarget;
        var previousSong = _song;

        // The incoming song's applied gains are preset to its target mix, so its first block plays
        // at full level instead of ramping up from 0.
        foreach (var track in request.Song.Tracks)
        {
            var sends = track.Mix.Sends;
            // Slots beyond the configured sends are set to 0, so a send added later ramps up from
            // silence.
            for (var index = 0; index < track.AppliedGains.Length; index++)
                track.AppliedGains[index] = index < sends.Count
                    ? track.Mix.Gain * sends[index].Gain : 0f;
        }

        Volatile.Write(ref _song, request.Song);
        _loop = request.Loop;
        _gapLeft = -1;
        Volatile.Write(ref _segueTarget, null);
        // The armed request is cleared only if it is still the one that started; a newer SetNext
        // made meanwhile survives.
        Interlocked.CompareExchange(ref _next, null, request);
        Volatile.Write(ref _segued, new SegueReport(previousSong?.Id ?? Guid.Empty));
        return request.Song;
    }

    /// <summary>Clears local gap state. Does not change the published armed next request.</summary>
    private void CancelGap()
    {
        _gapLeft = -1;
        Volatile.Write(ref _segueTarget, null);
    }

    private sealed record NextRequest(LoadedSong Song, long GapFrames, bool Loop);
    /// <summary>
    /// Segue report: id of the song left at an automatic transition. Written only by the
    /// mixer thread, consumed by TakeSegued.
    /// </summary>
    private sealed record SegueReport(Guid From);

    /// <summary>
    /// Mixes one routed track channel into the output buffer, ramping its gain linearly
    /// across the block. Reads straight from the interleaved Float32 samples.
    /// </summary>
    private unsafe void MixTrack(LoadedTrack track, float[] buffer, int offset,
        int frames, long position)
    {
        var remaining = track.Frames - position;

        var mix = track.Mix;            // immutable, replaced atomically as a whole
        var sends = mix.Sends;
        // At most four sends per track are mixed; further sends are ignored.
        var sendCount = Math.Min(sends.Count, track.AppliedGains.Length);
        // A track shorter than the song contributes only its own frames; the remaining frames of
        // the block get nothing from it.
        var validFrames = (int)Math.Clamp(remaining, 0, frames);
        var sourceChannels = track.Channels;
        var source = (float*)((nint)track.Samples.Pointer
            + position * sourceChannels * sizeof(float));

        // Meter the applied gain rather than querying the UI-facing VU service from the
        // render thread.
        if (validFrames > 0 && mix.Gain > 0f)
        {
            var blockPeak = 0f;
            var validSamples = validFrames * sourceChannels;
            for (var sample = 0; sample < validSamples; sample++)
            {
                var magnitude = Math.Abs(source[sample]);
                if (magnitude > blockPeak) blockPeak = magnitude;
            }

            blockPeak *= mix.Gain;
            if (blockPeak > track.Peak) track.Peak = blockPeak;
        }

        for (var sendIndex = 0; sendIndex < sendCount; sendIndex++)
        {
            var send = sends[sendIndex];
            var targetGain = mix.Gain * send.Gain;
            var oldGain = track.AppliedGains[sendIndex];
            track.AppliedGains[sendIndex] = targetGain;
            // The applied gain is updated before these checks, so a send that is skipped still
            // tracks its target and ramps from there once it becomes valid.
            if (oldGain == 0 && targetGain == 0) continue;
            if (validFrames == 0) continue;
            if (send.Output < 0 || send.Output >= _channels) continue;   // not present: nothing
            if (send.SourceChannel >= sourceChannels) continue;        // no such source channel

            var destination = offset + send.Output;
            var sourceSample = source + send.SourceChannel;
            if (oldGain == targetGain)
            {
                for (var frame = 0; frame < validFrames; frame++)
                {
                    buffer[destination] += *sourceSample * targetGain;
                    destination += _channels;
                    sourceSample += sourceChannels;
                }
                continue;
            }

            // The step divides by the full block, not validFrames, so a track that ends inside the
            // block stops short of its target gain; AppliedGains already holds the target, so the
            // next block starts from there. Example: 0 to 1 over 512 frames adds about 0.00195 per
            // frame.
            var step = (targetGain - oldGain) / frames;   // ramp over the whole block
            var gain = oldGain;
            for (var frame = 0; frame < validFrames; frame++)
            {
                gain += step;
                buffer[destination] += *sourceSample * gain;
                destination += _channels;
                sourceSample += sourceChannels;
            }
        }
    }

    /// <summary>
    /// Merges pending Ping(outputs) into per-output sample positions.
    /// </summary>
    private void ApplyPingRequests()
    {
        var outputs = Interlocked.Exchange(ref _pendingPing, null);
        if (outputs is null) return;

        foreach (var output in outputs)
            _pingPosition[output] = 0;   // restart even if a ping already runs
    }

    /// <summary>
    /// Ping = 3 short beeps, one per 0.3 s cycle (120 ms @ 880 Hz, 5 ms fades at each end).
    /// </summary>
    private void RenderPings(float[] buffer, int offset, int frames)
    {
        var pingFrames = PingFrames;
        for (var output = 0; output < _channels; output++)
        {
            var position = _pingPosition[output];
            if (position < 0) continue;

            var index = offset + output;
            for (var frame = 0; frame < frames && position < pingFrames; frame++, position++, index += _channels)
            {
                var beepFrame = position % _cycleFrames;   // offset within the 0.3 s cycle and its 120 ms beep
                if (beepFrame >= _beepFrames) continue;    // rest of the cycle

                // Envelope rises and falls over _fadeFrames at each beep edge and is 1 in between;
                // at 48 kHz that is 240 frames of a 5760-frame beep.
                var envelope = Math.Min(1.0, Math.Min(beepFrame, _beepFrames - beepFrame) / (double)_fadeFrames);
                // Phase restarts at each beep, so every beep begins at zero amplitude with the
                // same waveform.
                var phase = 2.0 * Math.PI * PingFrequency * beepFrame / _sampleRate;
                buffer[index] += (float)(PingAmplitude * envelope * Math.Sin(phase));
            }

            // A ping finishes after three full cycles, including the last cycle's silent rest,
            // then the output goes idle (-1).
            _pingPosition[output] = position >= pingFrames ? -1 : position;
        }
    }
}
