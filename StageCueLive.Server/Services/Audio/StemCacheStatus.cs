namespace StageCueLive.Server.Services.Audio;

/// <summary>What the UI shows for a song's on-demand stem mix.</summary>
public sealed record StemCacheStatus(StemCacheState State, double Progress = 0, string? Error = null);

public enum StemCacheState { Missing, Queued, Converting, Ready, Failed }
