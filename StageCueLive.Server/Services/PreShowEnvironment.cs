using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// The host machine's audio, MIDI, network and file state, captured once so the pre-show checklist can be
/// computed from a pure function and tested without hardware.
/// </summary>
public sealed record PreShowEnvironment(
    bool AudioEnabled,
    string? AudioDeviceProblem,
    string? AudioDeviceDescription,
    int DeviceOutputs,
    Func<Song, string?> SongAudioProblem,
    Func<Musician, Song, string, bool> PdfExists,
    Func<Musician, bool> TabletConnected,
    Func<string, bool> MidiDeviceOpen,
    Func<string, string?> MidiDeviceProblem);
