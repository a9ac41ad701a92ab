using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// The app's single AppData instance and where it is kept; JsonFileAppDataStore keeps it in
/// appdata.json.
/// </summary>
public interface IAppDataStore
{
    AppData Current { get; }

    /// <summary>Raised after every save or replacement of Current.</summary>
    event Action? Changed;

    /// <summary>Saves Current and tells the listeners.</summary>
    void NotifyChanged();
}
