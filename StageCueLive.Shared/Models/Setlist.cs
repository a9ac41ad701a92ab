namespace StageCueLive.Shared.Models;

public class Setlist
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New Setlist";
    public List<Song> Songs { get; set; } = new();

    public int SongCount => Songs.Count;
    /// <summary>
    /// Songs with no duration add nothing to the total.
    /// </summary>
    public int TotalDurationSeconds => Songs.Sum(s => s.DurationSeconds ?? 0);
}

public static class SetlistCloner
{
    /// <summary>
    /// Returns a fully independent copy of a setlist: same songs, same parts, same
    /// musician actions, but fresh ids everywhere and the name gets a "-copy" suffix.
    /// Editing the copy never touches the original, and vice versa.
    /// </summary>
    public static Setlist CloneSetlist(Setlist source) => new()
    {
        Name = source.Name + "-copy",
        Songs = source.Songs.Select(CloneSong).ToList()
    };

    /// <summary>
    /// Order is kept, so the copy sorts like the original when it is placed in another setlist.
    /// </summary>
    public static Song CloneSong(Song source) => new()
    {
        Title = source.Title,
        Key = source.Key,
        Bpm = source.Bpm,
        Order = source.Order,
        DurationSeconds = source.DurationSeconds,
        IsBreak = source.IsBreak,
        NotPrinted = source.NotPrinted,
        Parts = source.Parts.Select(ClonePart).ToList(),
        Playback = source.Playback == null ? null : ClonePlayback(source.Playback)
    };

    /// <summary>
    /// Tracks are rebuilt field by field, so the copy's track list is separate. FileId and BusId
    /// still point to the same audio file and bus.
    /// </summary>
    static SongPlayback ClonePlayback(SongPlayback source) => new()
    {
        LengthSeconds = source.LengthSeconds,
        EndSeconds = source.EndSeconds,
        Loop = source.Loop,
        Segue = source.Segue,
        SegueGapSeconds = source.SegueGapSeconds,
        Tracks = source.Tracks.Select(t => new PlaybackTrack
        {
            FileId = t.FileId,
            Name = t.Name,
            SourceFileName = t.SourceFileName,
            Channels = t.Channels,
            SourceSampleRate = t.SourceSampleRate,
            LengthSeconds = t.LengthSeconds,
            BusId = t.BusId,
            GainDb = t.GainDb,
            Muted = t.Muted,
            Solo = t.Solo,
            PlayedBy = t.PlayedBy
        }).ToList()
    };

    /// <summary>
    /// The part's own Id is not copied; the new part gets a fresh one.
    /// </summary>
    public static SongPart ClonePart(SongPart source) => new()
    {
        Name = source.Name,
        Order = source.Order,
        StartSeconds = source.StartSeconds,
        MusicianActions = source.MusicianActions.Select(CloneAction).ToList()
    };

    /// <summary>
    /// Copies a part's name, timing and actions into a new part whose name gets
    /// a "-copy" suffix. The caller puts it at its own ordering.
    /// </summary>
    public static SongPart DuplicatePart(SongPart source)
    {
        var copy = ClonePart(source);
        copy.Name = source.Name + "-copy";
        return copy;
    }

    /// <summary>
    /// MusicianId is kept, so the copied action still belongs to the same musician, while the
    /// action's own Id is new.
    /// </summary>
    public static MusicianAction CloneAction(MusicianAction source) => new()
    {
        MusicianId = source.MusicianId,
        ActionType = source.ActionType,
        PdfPath = source.PdfPath,
        MidiCommand = source.MidiCommand,
        MidiChannel = source.MidiChannel,
        MidiControlNumber = source.MidiControlNumber,
        MidiControlValue = source.MidiControlValue,
        MidiProgramNumber = source.MidiProgramNumber,
        MidiProgramBankMsb = source.MidiProgramBankMsb,
        MidiProgramBankLsb = source.MidiProgramBankLsb,
        MidiNoteNumber = source.MidiNoteNumber,
        MidiVelocity = source.MidiVelocity
    };
}
