/*
 * Holds the event records the audio engine sends and the JSON converter that turns each message
 * into text and back. The shared options write and read enums as names and accept NaN and infinity
 * as named literals in number fields. Deserialize returns null for a blank or whitespace line
 * rather than passing it to the JSON reader.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StageCueLive.AudioEngine.Protocol;

public sealed record AudioDeviceInfo(string Backend, string Name, int Outputs, string Error);

public sealed record DeviceStatusEvent(
    DeviceState State, string Backend, string? DeviceName, int SampleRate,
    int FramesPerBuffer, IReadOnlyList<string> OutputNames, string? Error) : EngineMessage
{
    /// <summary>
    /// A shared closed status with zero sample rate and buffer size, no outputs, and no backend,
    /// device name or error.
    /// </summary>
    public static DeviceStatusEvent Closed { get; } = new(
        DeviceState.Closed, null, null, 0, 0, Array.Empty<string>(), null);
}

public sealed record SongLoadStateEvent(
    Guid SongId, SongLoadState State, double LengthSeconds, string? Error = null) : EngineMessage;

public sealed record TransportEvent(
    Guid? SongId, bool Playing, double PositionSeconds, bool Ended = false, Guid? SeguedFrom = null) : EngineMessage;

public sealed record TrackMetersEvent(
    Guid SongId, IReadOnlyDictionary<Guid, float> PeakDb) : EngineMessage;

public sealed record MetersEvent(
    float[] PeakDb, double BufferMs, long Dropouts, long LateCallbacks,
    double WorstCallbackMs) : EngineMessage;

public static class EngineMessageSerializer
{
    /// <summary>
    /// The name includes the current user name, so each user gets a separate pipe name.
    /// </summary>
    public static string PipeName => "StageCueLive.AudioEngine." + Environment.UserName;

    static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        AllowOutOfOrderMetadataProperties = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static string Serialize(EngineMessage message) =>
        JsonSerializer.Serialize(message, Options);

    public static EngineMessage? Deserialize(string line) =>
        string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<EngineMessage>(line, Options);
}
