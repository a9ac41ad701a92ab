namespace StageCueLive.Server.UI;

/// <summary>
/// One MIDI OUTPUT port the browser reported. Id is the browser's own stable key for the port
/// (MIDIOutput.id) - it is what localStorage remembers and what every send addresses. Name is what
/// the musician picks by.
/// </summary>
public sealed record MidiOutputOption(string Id, string Name);
