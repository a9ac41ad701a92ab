/*
 * Describes one musician with a role, optional OSC and MIDI output targets, and an Away flag read
 * by AppData.IsMusicianAway.
 */
namespace StageCueLive.Shared.Models;

public class Musician
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New Musician";
    public MusicianRole Role { get; set; }
    public string? OscTargetHost { get; set; }
    public int? OscTargetPort { get; set; }
    public string? MidiOutputDeviceName { get; set; }
    public bool Away { get; set; }
}
