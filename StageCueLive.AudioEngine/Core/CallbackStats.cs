using System.Diagnostics;

namespace StageCueLive.AudioEngine.Core;

/// <summary>
/// Per-backend timing and level measurement for the audio callback.
/// </summary>
public sealed class CallbackStats(int sampleRate, int channels)
{
    private readonly int _sampleRate = sampleRate;
    private readonly int _channels = channels;

    private readonly float[] _peaks = new float[channels];
    private long _lastStart;
    private long _lastBudget;
    private int _frames;

    private long _callbacks;
    private long _dropouts;
    private long _late;
    private long _worstMix;

    /// <summary>
    /// Milliseconds per <see cref="Stopwatch"/> tick.
    /// </summary>
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Fold one callback into the window. Callback-safe.
    /// </summary>
    public void Record(long start, int frames, float[] buffer, int offset)
    {
        var index = offset;
        for (var i = 0; i < frames; i++)
        {
            for (var ch = 0; ch < _channels; ch++)
            {
                // Buffer is interleaved, so channel advances fastest; it needs frames times
                // channels values from offset.
                var abs = Math.Abs(buffer[index]);
                if (abs > _peaks[ch])
                    _peaks[ch] = abs;
                index++;
            }
        }

        var end = Stopwatch.GetTimestamp();
        // Real time the frames represent in ticks, e.g. 480 frames at 48000 Hz is 10 ms.
        var budget = Stopwatch.Frequency * frames / _sampleRate;
        var spent = end - start;

        // A start arriving well after the previous budget ran out means a mix slot was lost.
        if (_lastStart != 0 && (start - _lastStart) * 2 > _lastBudget * 3)
            Interlocked.Increment(ref _late);
        // Mixing that took longer than the audio it produced counts as a dropout.
        if (spent > budget)
            Interlocked.Increment(ref _dropouts);
        if (spent > _worstMix)
            _worstMix = spent;

        _lastStart = start;
        _lastBudget = budget;
        _frames = frames;
        Interlocked.Increment(ref _callbacks);
    }

    /// <summary>
    /// Emit the window and reset it. The totals are left for a host to manage.
    /// </summary>
    public StatsWindow TakeWindow()
    {
        var peak = new float[_channels];
        for (var i = 0; i < _channels; i++)
            peak[i] = ToDb(Interlocked.Exchange(ref _peaks[i], 0));

        var frames = _frames;
        return new StatsWindow(Interlocked.Exchange(ref _callbacks, 0), peak,
            frames * 1000.0 / _sampleRate, Interlocked.Read(in _dropouts), Interlocked.Read(in _late),
            Interlocked.Read(in _worstMix) * TicksToMs);
    }

    /// <summary>
    /// Resets the running totals, without touching the per-window peak.
    /// </summary>
    public void ResetTotals()
    {
        Interlocked.Exchange(ref _dropouts, 0);
        Interlocked.Exchange(ref _late, 0);
        Interlocked.Exchange(ref _worstMix, 0);
    }

    public static float ToDb(float peak)
    {
        // Anything below one millionth, including silence, reports -120 dB instead of negative
        // infinity; full scale 1.0 gives 0 dB.
        return peak < 0.000001f ? -120f : (float)(20 * Math.Log10(peak));
    }
}
