using StageCueLive.Shared.Models;

namespace StageCueLive.Shared.Realtime;

/// <summary>
/// Snapshot of the live cue, with display names and next-part hints copied in alongside the ids.
/// </summary>
public class CurrentCue
{
    // Nulls mean there's no active setlist or song.
    public Guid? SetlistId { get; set; }
    public string? SetlistName { get; set; }

    public Guid? SongId { get; set; }
    public string? SongTitle { get; set; }
    public string? SongKey { get; set; }
    public int? SongBpm { get; set; }

    public Guid? PartId { get; set; }
    public string? PartName { get; set; }

    public string? NextPartName { get; set; }
    public string? NextSongTitle { get; set; }

    /// <summary>
    /// True when the next queued part belongs to a different song rather than
    /// being the next part of the same song.
    /// </summary>
    public bool NextIsNewSong { get; set; }

    /// <summary>
    /// One entry per musician action in the current part; an empty list means no musician has
    /// anything to do.
    /// </summary>
    public List<MusicianCue> Cues { get; set; } = new();
}

/// <summary>
/// Flattened copy of a MusicianAction, with the musician's name and role added.
/// </summary>
public class MusicianCue
{
    public Guid MusicianId { get; set; }
    public string MusicianName { get; set; } = "";
    public MusicianRole Role { get; set; }
    public ActionType ActionType { get; set; }

    public string? PdfPath { get; set; }

    public MidiCommandType MidiCommand { get; set; }
    /// <summary>
    /// The MIDI fields are nullable; which of them are filled depends on MidiCommand.
    /// </summary>
    public int? MidiChannel { get; set; }
    public int? MidiControlNumber { get; set; }
    public int? MidiControlValue { get; set; }
    public int? MidiProgramNumber { get; set; }
    public int? MidiProgramBankMsb { get; set; }
    public int? MidiProgramBankLsb { get; set; }
    public int? MidiNoteNumber { get; set; }
    public int? MidiVelocity { get; set; }
}
