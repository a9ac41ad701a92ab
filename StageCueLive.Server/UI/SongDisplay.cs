using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>How songs, parts and tracks are named and coloured on the pages.</summary>
public static class SongDisplay
{
    public static string Name(Song song) =>
        !string.IsNullOrWhiteSpace(song.Title) ? song.Title : song.IsBreak ? "Break" : "(untitled)";

    public static string PartName(SongPart part) =>
        string.IsNullOrWhiteSpace(part.Name) ? "(unnamed part)" : part.Name;

    /// <summary>Why the song's segue won't go on; null when it will, or segue is off.</summary>
    public static string? SegueProblem(Song song, Song? next)
    {
        if (song.Playback is not { Segue: true } playback) return null;
        if (playback.Loop) return "Repeat is on, so this song never ends and never goes on.";
        if (next is null) return "There's no next song in the setlist to go on with.";
        return next.IsBuiltIn ? null : $"\"{Name(next)}\" has no audio to go on with.";
    }

    public static string SegueTitle(Song song, Song? next) =>
        song.Playback is not { Segue: true }
            ? "Segue: go on into the next song at this song's end"
            : SegueProblem(song, next) ?? $"Segue is on: at its end, this song goes on with \"{Name(next!)}\"";

    /// <summary>The track's colour by its place in the song.</summary>
    public static string TrackColor(SongPlayback playback, PlaybackTrack track, TracksTheme theme) =>
        theme.TrackColor(playback.Tracks.IndexOf(track));
}
