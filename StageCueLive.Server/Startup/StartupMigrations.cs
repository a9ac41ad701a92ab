using Microsoft.Extensions.Options;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Startup;

// Startup migrations and data repairs.
public static class StartupMigrations
{
    /// <summary>
    /// Runs after the app is built and before it serves requests, because it reads resolved
    /// services and changes the shared data.
    /// </summary>
    public static void RunStartupMigrations(this WebApplication app, LogLevelSwitch logLevelSwitch)
    {
        var store = app.Services.GetRequiredService<IAppDataStore>();

        // Seed the integration settings from the launch configuration when none are saved yet,
        // then apply the saved log level.
        var integration = store.Current.IntegrationSettings;
        // Only when nothing is saved, so saved settings always take precedence over the
        // configuration on later launches.
        if (integration is null)
        {
            var midiOptions = app.Services.GetRequiredService<IOptions<MidiListenerOptions>>().Value;
            var midiOutputOptions = app.Services.GetRequiredService<IOptions<MidiTransportOutputOptions>>().Value;
            // Falls back to Information when the configuration has no default level or an
            // unparsable one.
            var logLevelNow = app.Configuration.GetValue<LogLevel?>("Logging:LogLevel:Default") ?? LogLevel.Information;
            store.Current.IntegrationSettings = new IntegrationSettings
            {
                MidiInputEnabled = midiOptions.Enabled,
                MidiOutputEnabled = midiOutputOptions.Enabled,
                MidiInputDeviceName = midiOptions.InputDeviceName,
                MidiInputChannel = midiOptions.Channel,
                MidiOutputDeviceName = midiOutputOptions.OutputDeviceName,
                LogLevel = logLevelNow.ToString(),
            };
            store.NotifyChanged();
        }
        // Parsing ignores case; a saved level that does not parse leaves the switch as it is.
        if (store.Current.IntegrationSettings?.LogLevel is { } savedLevel && Enum.TryParse<LogLevel>(savedLevel, true, out var levelParsed))
            logLevelSwitch.Current = levelParsed;

        // Data without a saved browsing position starts browsing at the current song and part.
        // Only fills a missing browsing song; a browsing position that is already saved is never
        // overwritten.
        if (store.Current.BrowsingSongId is null && store.Current.CurrentSongId is not null)
        {
            store.Current.BrowsingSongId = store.Current.CurrentSongId;
            store.Current.BrowsingPartId = store.Current.CurrentPartId;
            store.NotifyChanged();
        }

        // Songs with built-in audio: set their duration from their tracks and put their parts in order.
        int synced = store.Current.SyncBuiltInDurations();
        if (synced > 0)
            app.Logger.LogInformation("Set the time of {Count} song(s) with audio to their longest track", synced);
        int arranged = store.Current.OrderBuiltInParts();
        if (arranged > 0)
            app.Logger.LogInformation("Put the parts of {Count} song(s) with audio in the order of their starts", arranged);
        // One save covers both repairs, and none happens when neither changed anything.
        if (synced > 0 || arranged > 0)
            store.NotifyChanged();

        // PDFs used to live in wwwroot/songs; create the storage's songs folder and copy over
        // the legacy files.
        var pdfStorage = app.Services.GetRequiredService<ISongPdfStorage>();
        // Created before the migration so that legacy files have a destination even on first run.
        Directory.CreateDirectory(pdfStorage.SongsDirectory);
        // With no web root this becomes the relative path "songs".
        string legacyWebRoot = Path.Combine(app.Environment.WebRootPath ?? "", "songs");
        int copied = SongPdfStorage.MigrateLegacySongs(legacyWebRoot, pdfStorage.SongsDirectory);
        if (copied > 0)
            app.Logger.LogInformation("Copied {Count} PDF file(s) from {Legacy} to {New}", copied, legacyWebRoot, pdfStorage.SongsDirectory);
    }
}
