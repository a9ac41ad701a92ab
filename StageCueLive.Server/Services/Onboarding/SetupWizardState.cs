using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Onboarding;

/// <summary>
/// Remembers whether the first-run setup wizard has been completed for this installation, by writing
/// a small marker file into the data folder. <see cref="MarkDone"/> writes the marker.
/// </summary>
public sealed class SetupWizardState
{
    private readonly string _markerPath;

    /// <summary>
    /// The marker is a file, so its lifetime is independent of the saved app data. Clearing the
    /// data does not re-arm the wizard.
    /// </summary>
    public SetupWizardState(string dataDirectory) =>
        _markerPath = Path.Combine(dataDirectory, "setup-wizard-done.flag");

    public bool IsDone => File.Exists(_markerPath);

    public void MarkDone()
    {
        try
        {
            // The data folder may not exist on first run. Write failures are swallowed, so the
            // wizard may simply be offered again next start.
            Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
            File.WriteAllText(_markerPath, "done");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Whether the app should automatically open the setup wizard. True only while the
    /// <c>setup-wizard-done</c> marker is absent and only when the user data is a blank slate
    /// (no musicians and no setlists yet) – so an existing/demo installation is never interrupted.
    /// </summary>
    public bool ShouldAutoStart(AppData data) => !IsDone && data.Musicians.Count == 0 && data.Setlists.Count == 0;
}
