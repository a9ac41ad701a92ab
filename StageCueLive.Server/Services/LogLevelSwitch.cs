namespace StageCueLive.Server.Services;

/// <summary>Singleton holding the live minimum log level.</summary>
public class LogLevelSwitch
{
    /// <summary>
    /// Mutable at runtime; readers see the new level on their next check.
    /// </summary>
    public LogLevel Current { get; set; } = LogLevel.Information;
}
