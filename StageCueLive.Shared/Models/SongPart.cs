namespace StageCueLive.Shared.Models;

/// <summary>
/// One section of a song, holding per-musician cues and an optional timeline start.
/// </summary>
public class SongPart
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<MusicianAction> MusicianActions { get; set; } = new();

    // Explicit display-position order within the song (0 = first).
    public int Order { get; set; }

    /// <summary>Where this part starts on the built-in playback timeline, in
    /// seconds. Null for parts without a start time.</summary>
    public double? StartSeconds { get; set; }
}
