using System.Globalization;

namespace StageCueLive.Server.UI;

/// <summary>Positions and lengths on a song's timeline, shown and typed as m:ss.</summary>
public static class SongTime
{
    /// <summary>m:ss.s, e.g. 83.25 s reads 1:23.3.</summary>
    public static string Clock(double seconds)
    {
        seconds = Math.Max(0, seconds);
        var minutes = (int)(seconds / 60);
        return $"{minutes}:{(seconds - minutes * 60).ToString("00.0", CultureInfo.InvariantCulture)}";
    }

    /// <summary>A position as a share of the length (0 to 1), written for CSS.</summary>
    public static string Fraction(double position, double length) =>
        (length <= 0 ? 0 : Math.Clamp(position / length, 0, 1)).ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>A position as a percentage of the length, written for CSS.</summary>
    public static string Percent(double position, double length) =>
        (length <= 0 ? 0 : position / length * 100).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Seconds with at most one decimal, e.g. "2" or "1.5".</summary>
    public static string Seconds(double seconds) => seconds.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The step between the timeline's ticks: about ten ticks a song, at a round value.</summary>
    public static double TickSeconds(double length) =>
        new double[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 }.FirstOrDefault(step => length / step <= 12, 1200);

    /// <summary>"m:ss", "m:ss.s" or plain seconds; null when the text is no time.</summary>
    public static double? ParseClock(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length > 2 || parts.Any(p => p.Length == 0)) return null;
        if (!double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds))
            return null;
        if (parts.Length == 1) return seconds;
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) || seconds >= 60)
            return null;
        return minutes * 60 + seconds;
    }

    /// <summary>A duration typed as "m:ss" (or whole seconds); null when the text is empty or no time.</summary>
    public static int? ParseMinutesSeconds(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : ParseClock(text) is { } seconds ? (int)Math.Round(seconds) : null;
}
