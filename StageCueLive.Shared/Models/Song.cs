namespace StageCueLive.Shared.Models;

public class Song
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public List<SongPart> Parts { get; set; } = new();

    // Per-entry key (metadata).
    public string? Key { get; set; }

    // Per-entry metronome tempo in beats per minute. Null when not set.
    public int? Bpm { get; set; }

    // Optional display-position order within the setlist.
    public int Order { get; set; }

    /// <summary>Planned duration in seconds. Null when unknown.</summary>
    public int? DurationSeconds { get; set; }

    /// <summary>True when this setlist entry is a break rather than a song.</summary>
    public bool IsBreak { get; set; }

    // "Do not print" — entries left out of printed output.
    public bool NotPrinted { get; set; }

    // --- built-in playback ---

    /// <summary>Playback config, or null when the song has none.</summary>
    public SongPlayback? Playback { get; set; }

    /// <summary>True when built-in playback with at least one track is configured.</summary>
    [System.Text.Json.Serialization.JsonIgnore] // computed convenience, not setlist data
    public bool IsBuiltIn => Playback?.Tracks is { Count: > 0 };

    /// <summary>Recompute the playback length from its tracks and store the
    /// effective end, rounded up to whole seconds, as the song's
    /// DurationSeconds. Returns true when something changed. No-op for songs
    /// without built-in playback.</summary>
    public bool SyncDurationFromAudio()
    {
        // Songs without built-in playback keep whatever DurationSeconds was entered by hand; only
        // songs with at least one track are synced.
        if (!IsBuiltIn) return false;
        // Captured so a change in the stored length alone still counts as a change, even when the
        // rounded seconds come out the same.
        var before = Playback!.LengthSeconds;
        Playback.UpdateLength();
        // End-aware: a trimmed song syncs to its effective end. The ~0.5 ms
        // tolerance keeps a tiny overshoot from rounding up to the next second.
        var seconds = (int)Math.Ceiling(Playback.EndOrLength - 0.0005);
        // Both the rounded duration and the stored length must be unchanged to report no change.
        if (seconds == DurationSeconds && Math.Abs(before - Playback.LengthSeconds) < 1e-9) return false;
        DurationSeconds = seconds;
        return true;
    }

    /// <summary>Renumber the parts' Order by time: parts with a start time
    /// first, ascending, then untimed parts; ties keep their previous Order.
    /// Returns whether any Order changed. No-op for songs without built-in
    /// playback.</summary>
    public bool OrderPartsByStart()
    {
        if (!IsBuiltIn) return false;
        // false sorts before true, so timed parts come first; among untimed parts the ThenBy on a
        // null start is a tie and the old Order decides.
        var desired = Parts
            .OrderBy(p => p.StartSeconds == null)
            .ThenBy(p => p.StartSeconds)
            .ThenBy(p => p.Order)
            .ToList();
        var moved = false;
        // Orders are rewritten densely as 0..n-1, so gaps or duplicates in the old numbering count
        // as changes.
        for (var i = 0; i < desired.Count; i++)
        {
            if (desired[i].Order == i) continue;
            desired[i].Order = i;
            moved = true;
        }
        return moved;
    }

    /// <summary>Copies <paramref name="musicianId"/>'s cue from
    /// <paramref name="source"/> onto every OTHER part, replacing that
    /// musician's existing cue there. The source's own cue is left untouched.
    /// Returns how many other parts were modified — 0 when the source has no
    /// cue for this musician at all.</summary>
    public int CopyCueToAllParts(SongPart source, Guid musicianId)
    {
        // Only the first cue for this musician on the source is copied, even if the source holds
        // several.
        var cue = source.MusicianActions.FirstOrDefault(a => a.MusicianId == musicianId);
        if (cue is null) return 0;
        var changed = 0;
        // Compared by reference, so a different part object that shares the source's Id is still
        // overwritten.
        foreach (var part in Parts.Where(p => !ReferenceEquals(p, source)))
        {
            // All of this musician's cues on the part are removed first, so the part ends up with
            // exactly one copy.
            part.MusicianActions.RemoveAll(a => a.MusicianId == musicianId);
            // Each part gets its own clone, so later edits to one part's cue don't leak into the
            // others.
            part.MusicianActions.Add(SetlistCloner.CloneAction(cue));
            changed++;
        }
        return changed;
    }
}
