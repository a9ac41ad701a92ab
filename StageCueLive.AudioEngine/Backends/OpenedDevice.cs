using NAudio.Wave;

namespace StageCueLive.AudioEngine.Backends;

/// <summary>
/// A device opened for playback — the open <see cref="IWavePlayer"/> plus what it resolved to.
/// <see cref="Outputs"/> is the output channel count the mixer should use.
/// </summary>
public sealed record OpenedDevice(
    IWavePlayer   Player,
    string        Backend,
    string        DeviceName,
    int           SampleRate,
    int           Outputs,
    IReadOnlyList<string> OutputNames)
    : IDisposable
{
    /// <summary>
    /// Releases the player; a stop that throws must not prevent the underlying device from being
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        // Stop first so playback halts before release; failures here are swallowed.
        try { Player.Stop(); } catch { }
        Player.Dispose();
    }
}
