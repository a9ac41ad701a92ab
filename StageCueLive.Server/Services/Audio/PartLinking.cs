using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Audio;

/// <summary>A "click that belongs to this song/player" suggestion.</summary>
public sealed record PartLinkSuggestion(Setlist Setlist, Song Song, PlaybackTrack Track, Musician Musician);

/// <summary>
/// "Name your tracks to link players".
/// When a user names a muted click/voice stem after a musician, suggest linking
/// it to that musician's personal-monitor channel. Suggestion is the trigger;
/// the host still confirms.
/// </summary>
public static class PartLinking
{
    /// <summary>Scan the library for unassigned, muted stems a musician name matches.</summary>
    public static List<PartLinkSuggestion> Suggest(AppData data)
    {
        var suggestions = new List<PartLinkSuggestion>();
        // Setlists keep library order; songs are sorted by Order so suggestions read in
        // performance order.
        foreach (var setlist in data.Setlists)
            foreach (var song in setlist.Songs.OrderBy(s => s.Order))
                foreach (var track in song.Playback?.Tracks ?? [])
                {
                    // Only unassigned + muted stems: an already-named or audible
                    // track has been dealt with, and suggesting would nag.
                    if (track.PlayedBy is not null || !track.Muted) continue;

                    // The first player the name matches wins; a track whose name matches no player
                    // yields no suggestion and is left as it is.
                    var match = TrackNaming.GuessPlayer(track.Name, data.Musicians);
                    if (match is not null)
                        suggestions.Add(new PartLinkSuggestion(setlist, song, track, match));
                }
        return suggestions;
    }

    /// <summary>Apply confirmed suggestions: assign the stem and unmute it. Returns the count.</summary>
    public static int Apply(IEnumerable<PartLinkSuggestion> suggestions)
    {
        var applied = 0;
        foreach (var s in suggestions)
        {
            // Apply does not re-check the track, so a suggestion kept from an earlier scan
            // overwrites whatever player was assigned since.
            s.Track.PlayedBy = s.Musician.Id;
            s.Track.Muted = false;
            // Counts every suggestion passed in, including duplicates naming the same track, so
            // the count can exceed the number of tracks changed.
            applied++;
        }
        return applied;
    }
}
