/*
 * Lists a song's playback states; Stopped, valued 0, is the default.
 */
namespace StageCueLive.Server.Services;

public enum SongPlaybackState
{
    Stopped,
    Playing,
    Paused
}
