/*
 * Turns a musician cue into what the song page shows for it (label, hint, CSS kind, icon, one-line
 * summary and any problem) and tidies typed PDF names. Each helper switches on the cue's action
 * type: PDF cues read PdfPath, and MIDI cues read the MIDI fields and the musician's OSC or output
 * settings. Problem asks the MIDI output service only for cues sent from this computer, and gives
 * null when that service is absent.
 */
using StageCueLive.Server.Services.Midi;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>How a musician's cue is labelled, summarised and checked on the song page.</summary>
public static class CueDisplay
{
    /// <summary>
    /// An action type not listed here shows its enum name, so a new type still gets a label.
    /// </summary>
    public static string TypeLabel(ActionType type) => type switch
    {
        ActionType.OpenPdf => "PDF",
        ActionType.SendMidi => "MIDI from the tablet",
        ActionType.SendMidiViaOsc => "MIDI via OSC",
        ActionType.SendMidiViaServerOutput => "MIDI from this computer",
        _ => type.ToString()
    };

    /// <summary>
    /// Unlisted types get an empty hint rather than their name, unlike TypeLabel.
    /// </summary>
    public static string TypeHint(ActionType type) => type switch
    {
        ActionType.OpenPdf => "The tablet shows this PDF while the part is live.",
        ActionType.SendMidi => "The tablet sends this message from its own USB MIDI port when the part goes live.",
        ActionType.SendMidiViaOsc => "Sent as an OSC message to the musician's OSC target when the part goes live.",
        ActionType.SendMidiViaServerOutput => "Sent from the musician's MIDI output on this computer when the part goes live.",
        _ => ""
    };

    /// <summary>The CSS name of the cue's kind.</summary>
    public static string Kind(MusicianAction cue) => cue.ActionType == ActionType.OpenPdf ? "pdf" : "midi";

    /// <summary>
    /// SendMidi from the tablet has no arm of its own, so it shares the plain note icon with any
    /// unlisted type.
    /// </summary>
    public static string Icon(MusicianAction cue) => cue.ActionType switch
    {
        ActionType.OpenPdf => "bi-file-earmark-pdf",
        ActionType.SendMidiViaOsc => "bi-broadcast",
        ActionType.SendMidiViaServerOutput => "bi-pc-display",
        _ => "bi-music-note"
    };

    /// <summary>
    /// For a MIDI cue the channel is added only when set, e.g. controller 7 to value 100 on channel
    /// 1 reads "CC 7=100 ch 1", and with no channel "CC 7=100".
    /// </summary>
    public static string Summary(MusicianAction cue)
    {
        // A PDF cue is summarised by its file name alone; its MIDI fields are not read.
        if (cue.ActionType == ActionType.OpenPdf)
            return string.IsNullOrWhiteSpace(cue.PdfPath) ? "(no PDF)" : cue.PdfPath;
        var channel = cue.MidiChannel is { } c ? $" ch {c}" : "";
        // The last arm catches every command other than the three named, so any such command reads
        // as a note off with the note number.
        return cue.MidiCommand switch
        {
            MidiCommandType.ControlChange => $"CC {cue.MidiControlNumber}={cue.MidiControlValue}{channel}",
            MidiCommandType.ProgramChange => $"PC {cue.MidiProgramNumber}{channel}",
            MidiCommandType.NoteOn => $"Note on {cue.MidiNoteNumber} vel {cue.MidiVelocity}{channel}",
            _ => $"Note off {cue.MidiNoteNumber}{channel}"
        };
    }

    /// <summary>What keeps the cue from working, or null.</summary>
    public static string? Problem(MusicianAction cue, Musician musician, MidiTransportOutputService? midiOutput) => cue.ActionType switch
    {
        ActionType.OpenPdf when string.IsNullOrWhiteSpace(cue.PdfPath) => "no PDF chosen",
        ActionType.SendMidiViaOsc when string.IsNullOrWhiteSpace(musician.OscTargetHost) || musician.OscTargetPort is null =>
            $"{musician.Name} has no OSC target (Musicians page)",
        ActionType.SendMidiViaServerOutput => midiOutput?.DescribeNamedDeviceProblem(musician.MidiOutputDeviceName),
        _ => null
    };

    /// <summary>A typed PDF name tidied: just the file name, with ".pdf" added when left off; blank is null.</summary>
    public static string? NormalizePdfPath(string? path)
    {
        // Backslashes become slashes before GetFileName, so a pasted Windows path loses its
        // folders on any OS: "\"C:\\Charts\\Intro\"" gives "Intro".
        var name = Path.GetFileName((path ?? "").Trim().Trim('"').Replace('\\', '/'));
        // A path that ends in a folder, such as "charts/", leaves no file name and so gives null.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The check ignores case, so "Set.PDF" is kept as typed rather than becoming
        // "Set.PDF.pdf".
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
    }
}
