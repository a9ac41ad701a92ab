/*
 * Enumerates seven musician roles; values number from Vocals as 0.
 */
namespace StageCueLive.Shared.Models;

public enum MusicianRole
{
    Vocals,
    Guitar,
    Bass,
    Drums,
    Keys,
    FOH,
    Midi
}
