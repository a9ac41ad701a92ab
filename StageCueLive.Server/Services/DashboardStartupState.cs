namespace StageCueLive.Server.Services;

/// <summary>One-shot "already started up once" flag for the dashboard.</summary>
public class DashboardStartupState
{
    /// <summary>
    /// Held per DI registration lifetime; resets only when a new instance is created.
    /// </summary>
    public bool HasInitializedThisRun { get; set; }
}
