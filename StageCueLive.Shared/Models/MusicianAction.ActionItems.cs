namespace StageCueLive.Shared.Models;

public partial class MusicianAction
{
    public Guid SongPartId { get; set; }
    /// <summary>
    /// Cue content for one musician in one part.
    /// </summary>
    public List<ActionItem> Actions { get; set; } = new();
}

public class ActionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ActionType Type { get; set; }
    /// <summary>
    /// Several file names are joined with "||" in a single string.
    /// </summary>
    public string? Candidates { get; set; }  // For PDFs: "filename1.pdf||filename2.pdf||..."
    public byte[] ContentData { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Sets the order of items within a cue.
    /// </summary>
    public int SortOrder { get; set; }

    // "Large" flag: prints the row(s) in a larger font.
    public bool LargeFont { get; set; }

    // Designates a slide thats a graphical break, such as between verse / chorus when lyrics and chords are shown on the same slide
    public bool IsSlideBreakAfterCue { get; set; }

    // Cue label this action belongs to; actions sharing one label are grouped together.
    public string CueLabel { get; set; } = "";

    // Midi-specific properties
    public MidiCommandType? MidiCommandType { get; set; }
    public int? MidiChannel { get; set; }
    public int? MidiData1 { get; set; }
    public int? MidiData2 { get; set; }
    /// <summary>
    /// OSC routing, used when the MIDI is sent via OSC.
    /// </summary>
    public string? OscAddress { get; set; }
    public string? OscArguments { get; set; }
    public string? OscHost { get; set; }
    public int? OscPort { get; set; }
}
