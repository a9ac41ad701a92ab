/*
 * Event records that share EngineMessage as their base with the commands.
 */
namespace StageCueLive.AudioEngine.Protocol;

public sealed record HelloEvent(string Version, int ProcessId) : EngineMessage;

public sealed record DeviceListEvent(IReadOnlyList<AudioDeviceInfo> Devices) : EngineMessage;
