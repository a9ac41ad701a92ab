/*
 * Immutable records for messages sent to the audio engine; every record here except TrackSend
 * derives from EngineMessage, and most name their target song by Guid.
 */
namespace StageCueLive.AudioEngine.Protocol;

public sealed record TrackSend(int SourceChannel, int Output, float Gain);

public sealed record UnloadSongCommand(Guid SongId) : EngineMessage;

public sealed record UpdateMixCommand(
    Guid SongId,
    IReadOnlyDictionary<Guid, TrackMix> Tracks) : EngineMessage;

public sealed record PlayCommand(
    Guid SongId,
    double StartSeconds,
    bool Loop = false) : EngineMessage;

public sealed record SetLoopCommand(
    Guid SongId,
    bool Loop) : EngineMessage;

/// <summary>
/// SongId is nullable here, unlike other commands; omitted GapSeconds and Loop default to zero and
/// false.
/// </summary>
public sealed record SetNextCommand(Guid? SongId, double GapSeconds = 0, bool Loop = false) : EngineMessage;

public sealed record StopCommand : EngineMessage;

public sealed record SeekCommand(double Seconds) : EngineMessage;
