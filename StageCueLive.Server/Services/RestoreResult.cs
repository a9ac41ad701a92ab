namespace StageCueLive.Server.Services;

// What an import brought, for the confirmation message: counts of musicians, setlists and
// files, and where the safety backup was kept.
public record RestoreResult(int Musicians, int Setlists, int PdfFiles, int AudioFiles, int AudioKept, string SafetyBackupPath);
