namespace StageCueLive.Shared;

/// <summary>
/// Shared version string.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The only version constant here; other code reads it as AppInfo.Version.
    /// </summary>
    public const string Version = "v1.9.67";
}
