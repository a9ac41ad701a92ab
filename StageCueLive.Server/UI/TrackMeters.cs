using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>
/// The per-track VU state, kept in the page rather than on the records: it is
/// transient and never persisted.
/// </summary>
public sealed class TrackMeters
{
    /// <summary>
    /// A track with no entry yet or no level source starts from here, well below the -48 dB floor,
    /// so it reads as an empty meter.
    /// </summary>
    private const float SilentDb = -120f;

    // What is actually drawn, per track.
    private readonly Dictionary<Guid, float> _shown = new();

    /// <summary>Advances every track one frame. Returns whether any meter is still showing.</summary>
    public bool Update(IEnumerable<PlaybackTrack> tracks, Func<Guid, float> levelDb)
    {
        var any = false;
        foreach (var track in tracks)
        {
            // A null level source counts every track as silent, so its meters fall away frame by
            // frame.
            var target = levelDb?.Invoke(track.Id) ?? SilentDb;
            var shown = VuBallistics.Next(
                _shown.TryGetValue(track.Id, out var previous) ? previous : SilentDb,
                target);

            // Entries of tracks no longer passed in stay here until Clear.
            _shown[track.Id] = shown;
            // A false result means every meter has fallen to the floor, so frame updates can stop.
            any |= VuBallistics.IsShowing(shown);
        }

        return any;
    }

    /// <summary>The background layer's share of the meter, as the markup's own percentage.</summary>
    public string CoverPercent(Guid trackId) =>
        VuBallistics.CoverPercent(_shown.TryGetValue(trackId, out var db) ? db : SilentDb);

    /// <summary>Forgets every track's shown level.</summary>
    public void Clear() => _shown.Clear();
}
