namespace StageCueLive.Server.Services;

// Progress of a backup: items done out of the total.
public record BackupProgress(int Done, int Total);
