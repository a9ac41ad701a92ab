namespace StageCueLive.Server.Services.TabletSetup;

/// <summary>Registered with the data folder; nothing reads from it yet.</summary>
public sealed class TabletSetupHint(string dataDirectory);
