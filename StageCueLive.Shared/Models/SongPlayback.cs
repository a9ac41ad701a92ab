namespace StageCueLive.Shared.Models;

/// <summary>
/// Built-in playback config for one song: its tracks, their routing and gain,
/// plus trim, loop and segue settings.
/// </summary>
public class SongPlayback
{
    public List<PlaybackTrack> Tracks { get; set; } = new();

    /// <summary>Playback length in seconds — the longest track.</summary>
    public double LengthSeconds { get; set; }

    /// <summary>Trim end in seconds. Null = whole track. Only a value above 0
    /// and below LengthSeconds counts as a trim.</summary>
    public double? EndSeconds { get; set; }

    /// <summary>The scheduling length: the trim end when a real trim is set,
    /// else the full track.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double EndOrLength => EndSeconds is { } e && e > 0 && e < LengthSeconds
        ? e : LengthSeconds;

    /// <summary>Loop playback while the song is shown.</summary>
    public bool Loop { get; set; }

    /// <summary>Continue into the next song in the setlist at the song's end.</summary>
    public bool Segue { get; set; }

    /// <summary>Gap in seconds between this song and the next one when
    /// segue-chained. 0 = seamless back-to-back.</summary>
    public double SegueGapSeconds { get; set; }

    /// <summary>
    /// An empty track list gives 0, since Max would throw on an empty sequence.
    /// </summary>
    public void UpdateLength() =>
        LengthSeconds = Tracks.Count == 0 ? 0 : Tracks.Max(t => t.LengthSeconds);

    /// <summary>Effective linear gain for a track, from its dB gain; 0 when
    /// it's covered live (see IsCoveredLive), muted, or when another track is
    /// soloed and this one isn't.</summary>
    /// <param name="isAway">"Is this musician away?" predicate — optional;
    /// when not supplied, no assigned musician counts as away.</param>
    public float EffectiveGain(PlaybackTrack track, Func<Guid, bool>? isAway = null)
    {
        // Being covered live wins over solo, so a soloed track is still silent when its musician
        // is playing it.
        if (IsCoveredLive(track, isAway)) return 0f;
        // Any solo on any track silences every track that isn't soloed.
        var anySolo = Tracks.Any(t => t.Solo);
        if (track.Muted || (anySolo && !track.Solo)) return 0f;
        // dB to linear amplitude: 0 dB gives 1.0, -6 dB gives about 0.5, and +6 dB gives about
        // 2.0.
        return (float)Math.Pow(10, track.GainDb / 20.0);
    }

    /// <summary>True when this track is assigned to a musician and that
    /// musician is not away — i.e. someone is playing this part live.
    /// Unassigned tracks (PlayedBy == null) and tracks whose musician is away
    /// stay audible.</summary>
    public static bool IsCoveredLive(PlaybackTrack track, Func<Guid, bool>? isAway)
        => track.PlayedBy is { } playerId && !(isAway?.Invoke(playerId) ?? false);
}

public class PlaybackTrack
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Audio file id of this track.</summary>
    public Guid FileId { get; set; } = Guid.NewGuid();

    /// <summary>Track label (e.g. "lead vox", "electric guitar").</summary>
    public string Name { get; set; } = "";

    /// <summary>Original file name of the track's source.</summary>
    public string SourceFileName { get; set; } = "";

    /// <summary>Track length in seconds.</summary>
    public double LengthSeconds { get; set; }

    /// <summary>FX bus id; null = direct.</summary>
    public Guid? BusId { get; set; }

    /// <summary>Player gain in dB (0 = unity).</summary>
    public double GainDb { get; set; }

    public bool Muted { get; set; }

    public bool Solo { get; set; }

    /// <summary>"Played by" pairing: which musician plays this track's part
    /// live. Null = no musician behind it — the track always plays.</summary>
    public Guid? PlayedBy { get; set; }

    /// <summary>
    /// Defaults to mono.
    /// </summary>
    public int Channels { get; set; } = 1;

    /// <summary>Source sample rate as stored.</summary>
    public int SourceSampleRate { get; set; }
}
