/*
 * Builds a throwaway web app over a temporary content root, seeded with an old appdata.json that
 * lacks derived fields and a PDF under wwwroot, then runs the startup migrations once and checks
 * the repaired file on disk. MIDI and logging values reach the migration through in-memory
 * configuration bound to options. The store and the PDF storage both point at the temporary data
 * folder. A LogLevelSwitch is passed in so the test can see which level was applied.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.Startup;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

public sealed class StartupRepairTests
{
    [Fact]
    public void Startup_seeds_settings_from_configuration_fills_browsing_syncs_audio_songs_and_copies_legacy_pdfs()
    {
        var root = Directory.CreateTempSubdirectory("scl-startup-").FullName;
        var webRoot = Directory.CreateDirectory(Path.Combine(root, "wwwroot")).FullName;
        // The PDF sits under wwwroot; the last assertion expects a copy at the same relative path
        // under the data folder.
        Directory.CreateDirectory(Path.Combine(webRoot, "songs", "Jo", "pdf", "Song"));
        File.WriteAllText(Path.Combine(webRoot, "songs", "Jo", "pdf", "Song", "old.pdf"), "%PDF");
        // Chorus gets Order 0 although it starts at 60 seconds, so the migration must reorder the
        // parts so Verse comes first.
        var chorus = new SongPart { Name = "Chorus", StartSeconds = 60, Order = 0 };
        var verse = new SongPart { Name = "Verse", StartSeconds = 0, Order = 1 };
        // The song has no duration set, and its only track lasts 99.5 seconds; the check expects
        // DurationSeconds to be 100.
        var song = new Song { Parts = [chorus, verse], Playback = new SongPlayback { Tracks = [new PlaybackTrack { LengthSeconds = 99.5 }] } };
        // Only the current song and part are saved, so the browsing ids are expected to be filled
        // from them.
        var saved = new AppData { Setlists = [new Setlist { Songs = [song] }], CurrentSongId = song.Id, CurrentPartId = verse.Id };
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        File.WriteAllText(Path.Combine(data, "appdata.json"), System.Text.Json.JsonSerializer.Serialize(saved));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { WebRootPath = webRoot, ContentRootPath = root });
        // In-memory values are added after the builder's default sources, so they win over any
        // appsettings keys of the same name.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Midi:Enabled"] = "true", ["Midi:InputDeviceName"] = "Pedal", ["MidiOutput:OutputDeviceName"] = "Synth",
            ["Logging:LogLevel:Default"] = "Warning",
        });
        builder.Services.Configure<MidiListenerOptions>(builder.Configuration.GetSection("Midi"));
        builder.Services.Configure<MidiTransportOutputOptions>(builder.Configuration.GetSection("MidiOutput"));
        builder.Services.AddSingleton<IAppDataStore>(sp => new JsonFileAppDataStore(data, sp.GetRequiredService<ILogger<JsonFileAppDataStore>>()));
        builder.Services.AddSingleton<ISongPdfStorage>(new SongPdfStorage(data));
        using var app = builder.Build();
        var logLevel = new LogLevelSwitch();

        app.RunStartupMigrations(logLevel);

        // The file is read back from disk rather than from a store, so the test proves the repairs
        // were written.
        var repaired = JsonFileAppDataStore.TryDeserialize(File.ReadAllText(Path.Combine(data, "appdata.json")))!;
        var settings = repaired.IntegrationSettings;
        Assert.Equal((true, "Pedal", "Synth", "Warning"), (settings.MidiInputEnabled, settings.MidiInputDeviceName, settings.MidiOutputDeviceName, settings.LogLevel));
        Assert.Equal(LogLevel.Warning, logLevel.Current);
        Assert.Equal((song.Id, verse.Id), (repaired.BrowsingSongId, repaired.BrowsingPartId));
        var repairedSong = repaired.Setlists[0].Songs[0];
        Assert.Equal(100, repairedSong.DurationSeconds);
        Assert.Equal(["Verse", "Chorus"], repairedSong.Parts.OrderBy(p => p.Order).Select(p => p.Name));
        Assert.True(File.Exists(Path.Combine(data, "songs", "Jo", "pdf", "Song", "old.pdf")));
    }
}
