using StageCueLive.AudioEngine.Decoding;
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.AudioEngine.Core;

/// <summary>
/// A song held in memory at one sample rate: its tracks and where it ends.
/// </summary>
public sealed class LoadedSong : IDisposable
{
    private readonly long _audioFrames;
    private long _lengthFrames;

    public LoadedSong(Guid id, int sampleRate, LoadedTrack[] tracks, double? endSeconds)
    {
        Id = id;
        SampleRate = sampleRate;
        Tracks = tracks;
        _audioFrames = tracks.Length == 0 ? 0 : tracks.Max(t => t.Frames);
        Signature = string.Join("|", tracks.Select(t => $"{t.Id}:{t.Path}:{t.Channels}"));
        SetEnd(endSeconds);
    }

    public Guid Id { get; }
    public int SampleRate { get; }
    public LoadedTrack[] Tracks { get; }

    /// <summary>Identifies the decoded audio; loads with the same signature reuse it.</summary>
    public string Signature { get; }

    /// <summary>Where playback ends: the trim end when one is inside the audio, else the longest track.</summary>
    public long LengthFrames => Interlocked.Read(ref _lengthFrames);
    public double LengthSeconds => (double)LengthFrames / SampleRate;
    public double? EndSeconds { get; private set; }

    /// <summary>True when a trim cuts the song before its audio runs out, so the end needs a fade.</summary>
    public bool EndsBeforeAudio => LengthFrames < _audioFrames;

    public void SetEnd(double? endSeconds)
    {
        EndSeconds = endSeconds;
        long end = endSeconds is { } e && e > 0 ? (long)(e * SampleRate) : _audioFrames;
        Interlocked.Exchange(ref _lengthFrames, Math.Min(end, _audioFrames));
    }

    public static string SignatureOf(LoadSongCommand command) =>
        string.Join("|", command.Tracks.Select(t => $"{t.TrackId}:{t.Path}:{t.Channels}"));

    public void Dispose()
    {
        foreach (var track in Tracks)
            track.Samples.Dispose();
    }
}

/// <summary>One track of a loaded song: its samples and current mix.</summary>
public sealed class LoadedTrack
{
    private TrackMix _mix;

    public LoadedTrack(Guid id, string path, int channels, SampleBuffer samples, TrackMix mix)
    {
        Id = id;
        Path = path;
        Channels = channels;
        Samples = samples;
        _mix = mix;
    }

    public Guid Id { get; }
    public string Path { get; }
    public int Channels { get; }
    public SampleBuffer Samples { get; }

    /// <summary>Replaced whole, so the callback always sees one consistent mix.</summary>
    public TrackMix Mix
    {
        get => Volatile.Read(ref _mix);
        set => Volatile.Write(ref _mix, value);
    }

    public long Frames => Samples.Length / Math.Max(1, Channels);

    /// <summary>Highest sample level since the last TakePeak, after the track gain.</summary>
    public float Peak;

    /// <summary>The gain last applied to each send (the mixer mixes at most four), for ramping.</summary>
    public float[] AppliedGains { get; } = new float[4];

    public float TakePeak() => Interlocked.Exchange(ref Peak, 0f);
}
