namespace StageCueLive.AudioEngine.Core;

/// <summary>
/// One bounded aggregation round of the real-time diagnostics for one output device.
/// </summary>
public readonly record struct StatsWindow(
    long Callbacks,
    float[] PeakDb,
    double BufferMs,
    long Dropouts,
    long LateCallbacks,
    double WorstCallbackMs);
