using System.Text.RegularExpressions;

namespace StageCueLive.Server.Services.Midi;

/// <summary>
/// Helpers for matching MIDI port names across Windows (WinMM/RtMidi) and
/// OS X (Core MIDI). WinMM prefixes duplicate-declared ports with an index,
/// e.g. <c>0 - Frontrunner 1 Port 1</c>; Core MIDI exposes the clean name.
/// Without normalisation a configured clean name will not match the Windows
/// listing.
/// </summary>
public static class MidiPortNames
{
    /// <summary>
    /// Strips a leading "digits - " index, e.g. "0 - Frontrunner 1 Port 1" becomes "Frontrunner 1
    /// Port 1".
    /// </summary>
    private static readonly Regex NumericPrefix = new(@"^\s*\d+\s*-\s*", RegexOptions.Compiled);

    public static string BaseName(string name) => NumericPrefix.Replace(name, "").Trim();

    public static bool IsSameDevice(string a, string b)
        => string.Equals(BaseName(a), BaseName(b), StringComparison.Ordinal);

    public static string? Resolve(string configured, IEnumerable<string> available)
    {
        var list = available as IList<string> ?? available.ToList();
        // An exact match is preferred so a configured name that already carries the index prefix
        // keeps its exact port.
        if (list.Contains(configured, StringComparer.Ordinal)) return configured;
        // Falls back to the first listed name whose base name matches, so with several indexed
        // duplicates the earliest one wins; returns null when none match.
        return list.FirstOrDefault(n => IsSameDevice(n, configured));
    }
}
