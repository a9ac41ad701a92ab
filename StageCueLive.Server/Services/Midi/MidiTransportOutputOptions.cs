namespace StageCueLive.Server.Services.Midi;

/// <summary>
/// MIDI transport output configuration.
/// </summary>
public class MidiTransportOutputOptions
{
    public const string SectionName = "MidiOutput";

    /// <summary>
    /// Off by default; also needs a device name to send transport messages.
    /// </summary>
    public bool Enabled { get; set; }
    public string? OutputDeviceName { get; set; }
}
