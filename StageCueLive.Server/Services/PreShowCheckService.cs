/*
 * Checks the audio engine and device once, then builds a PreShowEnvironment in which plain values
 * are fixed at call time while PdfExists, the tablet test and the MIDI checks are passed as
 * delegates for PreShowCheck.Run to call per musician or song. Nothing is cached between calls, so
 * each Run reflects the state at that moment.
 */
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// Gathers live state from the audio engine, built-in playback, PDF storage, connected clients and
/// MIDI output, then hands it to PreShowCheck for the actual rules.
/// </summary>
public sealed class PreShowCheckService
{
    private readonly IAppDataStore _store;
    private readonly AudioEngineClient _engine;
    private readonly BuiltInPlaybackService _builtIn;
    private readonly ISongPdfStorage _pdfs;
    private readonly ConnectedClientsTracker _clients;
    private readonly MidiTransportOutputService _midiOutput;

    public PreShowCheckService(
        IAppDataStore store,
        AudioEngineClient engine,
        BuiltInPlaybackService builtIn,
        ISongPdfStorage pdfs,
        ConnectedClientsTracker clients,
        MidiTransportOutputService midiOutput)
    {
        _store = store;
        _engine = engine;
        _builtIn = builtIn;
        _pdfs = pdfs;
        _clients = clients;
        _midiOutput = midiOutput;
    }

    public PreShowReport Run()
    {
        // Read once so the problem text and the description below describe the same status.
        var device = _engine.DeviceStatus;

        string? audioProblem = null;
        // Engine state is checked before the device, because device status means nothing while the
        // engine itself is down.
        if (_engine.State != EngineConnectionState.Connected)
        {
            // A recorded error means the engine stopped; with no error it is reported as still
            // starting.
            audioProblem = _engine.LastError is { } error
                ? "The audio engine isn't running: " + error
                : "The audio engine is starting.";
        }
        else if (device.State != DeviceState.Running)
        {
            audioProblem = device.Error is { } deviceError
                ? "The audio interface isn't running: " + deviceError
                : "The audio interface isn't running (no device chosen, or it is reconnecting).";
        }

        // The description is built even when audioProblem is set. A tablet counts as connected
        // only when a client's display name is exactly the musician's name and role, for example
        // "Alex (Vocals)".
        var environment = new PreShowEnvironment(
            AudioEnabled: _store.Current.AudioSettings.Enabled,
            AudioDeviceProblem: audioProblem,
            AudioDeviceDescription: $"{device.DeviceName}, {device.SampleRate} Hz, {device.OutputNames.Count} outputs",
            DeviceOutputs: device.OutputNames.Count,
            SongAudioProblem: _builtIn.WhyNotReady,
            PdfExists: PdfExists,
            TabletConnected: musician => _clients.ConnectedClients.Any(c => c.DisplayName == $"{musician.Name} ({musician.Role})"),
            MidiDeviceOpen: _midiOutput.IsNamedDeviceOpen,
            MidiDeviceProblem: _midiOutput.DescribeNamedDeviceProblem);

        return PreShowCheck.Run(_store.Current, environment);
    }

    /// <summary>
    /// Looks under SongsDirectory/&lt;musician&gt;/pdf/&lt;song title&gt;/ with the raw names; an
    /// ArgumentException while building the path counts as a missing file, so one bad name cannot
    /// abort the whole report.
    /// </summary>
    private bool PdfExists(Musician musician, Song song, string fileName)
    {
        try
        {
            var dir = Path.Combine(_pdfs.SongsDirectory, musician.Name, "pdf", song.Title);
            return File.Exists(Path.Combine(dir, fileName));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
