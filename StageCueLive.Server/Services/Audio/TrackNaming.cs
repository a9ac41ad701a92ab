using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Audio;

/// <summary>Guesses from track names: their shared beginning, their bus and who plays them.</summary>
public static class TrackNaming
{
    private static readonly char[] Separators = [' ', '-', '_', '.'];

    /// <summary>The beginning all names share, up to a separator; empty for fewer than two names.</summary>
    public static string CommonPrefix(List<string> names)
    {
        if (names.Count < 2) return "";
        var prefix = names.Aggregate((a, b) => a[..a.Zip(b).TakeWhile(p => p.First == p.Second).Count()]);
        // Cut back to the last separator, so no name loses part of a word or all of itself.
        return prefix[..(prefix.LastIndexOfAny(Separators) + 1)];
    }

    /// <summary>The bus whose name the track name holds ("Click", "Guide"), else Main; null with none.</summary>
    public static OutputBus? GuessBus(string trackName, List<OutputBus> buses) =>
        buses.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Name) && trackName.Contains(b.Name, StringComparison.OrdinalIgnoreCase))
        ?? buses.FirstOrDefault(b => b.Name.Equals("Main", StringComparison.OrdinalIgnoreCase));

    /// <summary>The first musician whose name stands as a word in the track name.</summary>
    public static Musician? GuessPlayer(string trackName, List<Musician> musicians)
    {
        var words = trackName.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        return musicians.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Name)
            && words.Contains(m.Name.Trim(), StringComparer.OrdinalIgnoreCase));
    }
}
