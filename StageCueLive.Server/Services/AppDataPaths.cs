namespace StageCueLive.Server.Services;

// Where the application's data lives.
public static class AppDataPaths
{
    /// <summary>
    /// Every call creates the folder if it is missing, so callers can use the path right away;
    /// creating an existing folder does nothing.
    /// </summary>
    public static string GetDataDirectory()
    {
        // %LocalAppData%\StageCueLive, created if missing.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "StageCueLive");
        Directory.CreateDirectory(root);
        return root;
    }
}
