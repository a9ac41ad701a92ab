namespace StageCueLive.Server.UI;

public static class TimeFormat
{
    /// <summary>
    /// m:ss under an hour, h:mm:ss at an hour or more.
    /// </summary>
    public static string MinutesSeconds(int totalSeconds)
    {
        // Negative input is shown as 0:00.
        var t = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        // For example 3725 s gives 1:02:05 and 125 s gives 2:05; at an hour or more the hour count
        // is not wrapped at 24.
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes}:{t.Seconds:D2}";
    }
}
