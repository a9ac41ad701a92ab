/*
 * Names the five playback transport commands, with Play as default 0.
 */
namespace StageCueLive.Shared.Models;

public enum TransportCommand
{
    Play,
    Pause,
    Stop,
    Next,
    Previous
}
