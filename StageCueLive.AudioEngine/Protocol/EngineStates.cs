namespace StageCueLive.AudioEngine.Protocol;

/// <summary>Audio device status.</summary>
public enum DeviceState
{
    /// <summary>
    /// Default value, so an unset state reads as closed.
    /// </summary>
    Closed,
    Running,
    NotResponding,
    Error
}

/// <summary>Song load lifecycle.</summary>
public enum SongLoadState
{
    /// <summary>
    /// Default value, so an unset load state reads as loading.
    /// </summary>
    Loading,
    Loaded,
    Failed,
    Unloaded
}
