using System.Text.Json.Serialization;

namespace StageCueLive.AudioEngine.Protocol;

/// <summary>
/// Base of every message on the engine pipe, commands and events alike. Serialised with a
/// "$type" discriminator so that <see cref="EngineMessageSerializer"/> can read any of them back.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(LoadSongCommand), nameof(LoadSongCommand))]
[JsonDerivedType(typeof(UnloadSongCommand), nameof(UnloadSongCommand))]
[JsonDerivedType(typeof(UpdateMixCommand), nameof(UpdateMixCommand))]
[JsonDerivedType(typeof(PlayCommand), nameof(PlayCommand))]
[JsonDerivedType(typeof(SetLoopCommand), nameof(SetLoopCommand))]
[JsonDerivedType(typeof(SetNextCommand), nameof(SetNextCommand))]
[JsonDerivedType(typeof(StopCommand), nameof(StopCommand))]
[JsonDerivedType(typeof(SeekCommand), nameof(SeekCommand))]
[JsonDerivedType(typeof(OpenDeviceCommand), nameof(OpenDeviceCommand))]
[JsonDerivedType(typeof(CloseDeviceCommand), nameof(CloseDeviceCommand))]
[JsonDerivedType(typeof(ListDevicesCommand), nameof(ListDevicesCommand))]
[JsonDerivedType(typeof(PingOutputsCommand), nameof(PingOutputsCommand))]
[JsonDerivedType(typeof(ShowAsioPanelCommand), nameof(ShowAsioPanelCommand))]
[JsonDerivedType(typeof(ResetCountersCommand), nameof(ResetCountersCommand))]
[JsonDerivedType(typeof(ShutdownCommand), nameof(ShutdownCommand))]
[JsonDerivedType(typeof(HelloEvent), nameof(HelloEvent))]
[JsonDerivedType(typeof(DeviceListEvent), nameof(DeviceListEvent))]
[JsonDerivedType(typeof(DeviceStatusEvent), nameof(DeviceStatusEvent))]
[JsonDerivedType(typeof(SongLoadStateEvent), nameof(SongLoadStateEvent))]
[JsonDerivedType(typeof(TransportEvent), nameof(TransportEvent))]
[JsonDerivedType(typeof(TrackMetersEvent), nameof(TrackMetersEvent))]
[JsonDerivedType(typeof(MetersEvent), nameof(MetersEvent))]
public abstract record EngineMessage;

/// <summary>A track's level and where each of its source channels goes.</summary>
public sealed record TrackMix(float Gain, IReadOnlyList<TrackSend> Sends);

/// <summary>One track of a song to load: its stem cache file (raw interleaved Float32) and mix.</summary>
public sealed record TrackSpec(Guid TrackId, string Path, int Channels, TrackMix Mix);

/// <summary>Load a song's tracks at the device rate; EndSeconds trims the song, null plays to the end.</summary>
public sealed record LoadSongCommand(
    Guid SongId, int SampleRate, IReadOnlyList<TrackSpec> Tracks, double? EndSeconds) : EngineMessage;

public sealed record OpenDeviceCommand(
    string Backend, string? DeviceName, int SampleRate, int WasapiLatencyMs) : EngineMessage;

public sealed record CloseDeviceCommand : EngineMessage;

public sealed record ListDevicesCommand : EngineMessage;

/// <summary>Outputs are 0-based device output indices.</summary>
public sealed record PingOutputsCommand(IReadOnlyList<int> Outputs) : EngineMessage;

public sealed record ShowAsioPanelCommand : EngineMessage;

public sealed record ResetCountersCommand : EngineMessage;

public sealed record ShutdownCommand : EngineMessage;
