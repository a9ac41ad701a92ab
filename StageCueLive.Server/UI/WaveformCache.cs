using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>
/// Waveform peaks per stem file, scaled so that a whole song spans <see cref="Points"/> points.
/// </summary>
public sealed class WaveformCache
{
    private readonly StemLibrary _stems;

    public const int Points = 800;

    private readonly Dictionary<Guid, (double SongLength, float[] Peaks)> _peaks = new();

    public WaveformCache(StemLibrary stems) { _stems = stems; }

    /// <summary>The track's peaks for a song of <paramref name="songLength"/> seconds, cached per file.</summary>
    public float[] For(PlaybackTrack track, double songLength)
    {
        // A song length change scales every track differently, so the stored peaks are reused only
        // for the same length; an empty array is fetched again.
        if (_peaks.TryGetValue(track.FileId, out var cached) && cached.SongLength == songLength && cached.Peaks.Length != 0)
        {
            return cached.Peaks;
        }

        // For example a 90 s track in a 180 s song gets 800 × 90 / 180 = 400 points; at least 1
        // point even for a zero-length track.
        var count = Math.Max(1, (int)(Points * track.LengthSeconds / songLength));
        var peaks = _stems.PeaksFor(track.FileId, count);
        _peaks[track.FileId] = (songLength, peaks);
        return peaks;
    }

    public void Clear() => _peaks.Clear();
}
