namespace StageCueLive.Shared.Models;

public enum ActionType
{
    ShowLyrics,
    ShowChords,
    OpenPdf,
    /// <summary>
    /// Kept in place so that stored numeric values for the later members don't shift.
    /// </summary>
    SendMidi,  // Deprecated: use SendMidiViaOsc or SendMidiViaServerOutput
    SendMidiViaOsc,
    SendMidiViaServerOutput
}
