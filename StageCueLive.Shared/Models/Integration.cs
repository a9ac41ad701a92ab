/*
 * Holds persisted settings for track colours, audio output, MIDI integration and MIDI transport
 * input. TracksThemes turns a stored theme id into one of a fixed list of palettes, and
 * TracksTheme turns a track position into a colour from that palette. OutputBus derives zero-based
 * device channel indexes from its one-based first output. MidiTransportInputSettings matches an
 * incoming note and channel against its four transport mappings in a fixed order.
 */
namespace StageCueLive.Shared.Models;

public class AppearanceSettings
{
    /// <summary>Id of the colour theme the conductor app colours its tracks with
    /// (<see cref="TracksThemes.All"/>).</summary>
    public string TracksTheme { get; set; } = TracksThemes.Default;
}

/// <summary>
/// Colour themes for the conductor's Tracks page. Only track colours change.
/// </summary>
public static class TracksThemes
{
    public const string Default = "stage";
    public const int PaletteSize = 16;

    /// <summary>
    /// A null or unknown id falls back to All[0], the "stage" theme. The match is exact and
    /// case-sensitive, so "Stage" also falls back.
    /// </summary>
    public static TracksTheme Get(string? id)
        => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    public static readonly IReadOnlyList<TracksTheme> All =
    [
        new TracksTheme("stage",
            "Stage",
            "Dark, with a colour per track (the standard look)",
            [ "#ff7a59", "#4dd0e1", "#7dff8f", "#ffd54f", "#b388ff", "#ff5c8a", "#64b5f6", "#ffb74d",
              "#4db6ac", "#e6ee9c", "#9575cd", "#ff8a80", "#81d4fa", "#c5e1a5", "#f48fb1", "#bcaaa4" ]),
        new TracksTheme("graphite",
            "Graphite",
            "Calm grays; colour only as a thin stripe",
            [ "#8e98a6", "#b6bcc5", "#7b8594", "#a3a9b3", "#959ca8", "#c2c7ce", "#868f9c", "#aab0ba",
              "#9ba3ae", "#bfc4cb", "#808a98", "#b0b6bf", "#909aa7", "#c8ccd2", "#8a93a0", "#a6adb7" ]),
        new TracksTheme("colorful",
            "Colorful",
            "Bright colours, every lane tinted in its track's colour",
            [ "#ff3b30", "#ff9500", "#ffcc00", "#34c759", "#00c7be", "#007aff", "#af52de", "#ff2d55",
              "#30b0c7", "#5856d6", "#a2845e", "#64d2ff", "#ff6961", "#30d158", "#bf5af2", "#ffd60a" ]),
        new TracksTheme("studio",
            "Studio",
            "Mid-gray with coloured clips, like the classic studio DAWs",
            [ "#c77d8a", "#d9a35f", "#c9c46b", "#7fb069", "#5fa8a8", "#6a8fd0", "#9a7fc7", "#c78fb1",
              "#d08770", "#8fbcbb", "#b48ead", "#a3be8c", "#ebcb8b", "#81a1c1", "#bf616a", "#88c0d0" ]),
        new TracksTheme("session",
            "Session",
            "Dark gray with pastel clips, like the popular live DAWs",
            [ "#ff94a6", "#ffa529", "#cc9927", "#f7f47c", "#bffb00", "#1aff2f", "#25ffa8", "#5cffe8",
              "#8bc5ff", "#5480e4", "#92a7ff", "#d86ce4", "#e553a0", "#d6b88a", "#a6e3c8", "#b9b9ff" ])
    ];
}

/// <summary>
/// TrackColor clamps negative positions to 0, then wraps with a modulo. With a 16-colour palette,
/// position 18 gives 18 % 16 = 2, the third colour, and position -5 gives the first.
/// </summary>
public sealed record TracksTheme(string Id, string Name, string Description, IReadOnlyList<string> Palette)
{
    /// <summary>A track's colour at its position in the show (wraps around past the palette).</summary>
    public string TrackColor(int position)
        => Palette[Math.Max(0, position) % Palette.Count];
}

public class AudioSettings
{
    public bool Enabled { get; set; }
    public string Backend { get; set; } = "Asio";
    public string? DeviceName { get; set; }
    public int SampleRate { get; set; } = 48000;
    /// <summary>Output latency target for the WASAPI backend (milliseconds).</summary>
    public int WasapiLatencyMs { get; set; } = 20;
    public List<OutputBus> Buses { get; set; } = new();
}

public class OutputBus
{
    /// <summary>
    /// Each new bus gets a fresh id, and a deserialized value replaces it when one is stored.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>First device output channel of this bus (1-based).</summary>
    public int FirstOutput { get; set; } = 1;
    public bool Stereo { get; set; } = true;

    /// <summary>
    /// Outputs is derived from FirstOutput and Stereo, so it is left out of JSON. FirstOutput 3
    /// gives [2, 3] in stereo and [2] in mono.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int[] Outputs => Stereo ? new[] { FirstOutput - 1, FirstOutput } : new[] { FirstOutput - 1 };
}

public class IntegrationSettings
{
    public bool MidiInputEnabled { get; set; }
    public bool MidiOutputEnabled { get; set; }
    public string? MidiInputDeviceName { get; set; }
    public int? MidiInputChannel { get; set; }
    public string? MidiOutputDeviceName { get; set; }
    public string LogLevel { get; set; } = "Information";
}

public class MidiTransportInputSettings
{
    /// <summary>
    /// FindCommand walks this array, so when two mappings share a note and channel, the earlier
    /// command wins.
    /// </summary>
    private static readonly TransportCommand[] AllCommands =
    {
        TransportCommand.Play,
        TransportCommand.Stop,
        TransportCommand.Next,
        TransportCommand.Previous
    };

    public TransportNoteMapping Play { get; set; } = new();
    public TransportNoteMapping Stop { get; set; } = new();
    public TransportNoteMapping Next { get; set; } = new();
    public TransportNoteMapping Previous { get; set; } = new();

    /// <summary>
    /// Values outside the four commands throw ArgumentOutOfRangeException rather than returning
    /// null.
    /// </summary>
    public TransportNoteMapping GetMapping(TransportCommand command) => command switch
    {
        TransportCommand.Play => Play,
        TransportCommand.Stop => Stop,
        TransportCommand.Next => Next,
        TransportCommand.Previous => Previous,
        _ => throw new ArgumentOutOfRangeException(nameof(command))
    };

    /// <summary>
    /// If Play is on note 60 with no channel and Stop is on note 60, channel 2, then input (60, 2)
    /// returns Play because it is checked first. Returns null when nothing matches.
    /// </summary>
    public TransportCommand? FindCommand(int noteNumber, int channel)
    {
        foreach (var command in AllCommands)
        {
            var mapping = GetMapping(command);
            // A mapping with no NoteNumber never equals an int note, so an unset mapping never
            // matches.
            if (mapping.NoteNumber != noteNumber) continue;
            // A null Channel accepts the note on any channel.
            if (mapping.Channel.HasValue && mapping.Channel.Value != channel) continue;
            return command;
        }
        return null;
    }
}

public class TransportNoteMapping
{
    public int? NoteNumber { get; set; }
    public int? Channel { get; set; }
}
