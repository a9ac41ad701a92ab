namespace StageCueLive.Server.Services.Audio;

/// <summary>What the built-in playback is doing: nothing, a song from its own page, or the show.</summary>
public enum BuiltInPlayMode
{
    None,
    Audition,
    Live
}
