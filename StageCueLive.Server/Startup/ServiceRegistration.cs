/*
 * Registers the server's Razor Pages, Blazor Server, SignalR and application services with the
 * dependency container in one extension method. Several services are built by factory lambdas that
 * receive the same data directory from AppDataPaths, so their files sit under one root. Each MIDI
 * service, the audio engine client and the stem library is registered as a singleton first and
 * then as a hosted service that resolves that singleton. This makes the instance other services
 * receive the same one the host starts and stops.
 */
using System.Text.Json.Serialization;
using StageCueLive.Server.Hubs;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Services.Diagnostics;
using StageCueLive.Server.Services.Discovery;
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.Services.Onboarding;
using StageCueLive.Server.Services.Osc;
using StageCueLive.Server.Services.TabletSetup;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Startup;

// Registers the application's services.
public static class ServiceRegistration
{
    public static IServiceCollection AddStageCueLiveServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddRazorPages();
        services.AddServerSideBlazor()
            .AddHubOptions(options => options.MaximumReceiveMessageSize = 30L * 1024 * 1024);
        services.AddSignalR();
        services.AddSingleton(sp =>
        {
            var log = sp.GetRequiredService<ILogger<JsonFileAppDataStore>>();
            return new JsonFileAppDataStore(AppDataPaths.GetDataDirectory(), log);
        });
        // The interface resolves the concrete singleton, so IAppDataStore and JsonFileAppDataStore
        // are one shared instance; BackupService below takes the concrete type and sees the same
        // data.
        services.AddSingleton<IAppDataStore>(sp => sp.GetRequiredService<JsonFileAppDataStore>());
        services.AddSingleton<ISongPdfStorage>(_ => new SongPdfStorage(AppDataPaths.GetDataDirectory()));
        // Factory lambdas run on first resolution, not here, so dependencies registered further
        // down, such as ConnectedClientsTracker and LicenseService, are available by then.
        services.AddSingleton(sp => new DiagnosticsService(
            sp.GetRequiredService<IAppDataStore>(),
            sp.GetRequiredService<LanConnectionInfo>(),
            sp.GetRequiredService<MidiListenerService>(),
            sp.GetRequiredService<MidiTransportOutputService>(),
            sp.GetRequiredService<LicenseService>(),
            sp.GetRequiredService<ConnectedClientsTracker>(),
            sp.GetRequiredService<AudioEngineClient>(),
            sp.GetRequiredService<StemLibrary>(),
            AppDataPaths.GetDataDirectory()));
        services.AddSingleton(_ => new TabletSetupHint(AppDataPaths.GetDataDirectory()));
        services.AddSingleton(_ => new SetupWizardState(AppDataPaths.GetDataDirectory()));
        services.AddSingleton<DemoSetlistService>();
        services.AddSingleton(sp => new BackupService(
            sp.GetRequiredService<JsonFileAppDataStore>(),
            sp.GetRequiredService<ISongPdfStorage>(),
            AppDataPaths.GetDataDirectory(),
            sp.GetRequiredService<ILogger<BackupService>>()));
        services.AddSingleton<ConnectedClientsTracker>();
        services.AddSingleton<MusicianOscOutputService>();
        services.AddSingleton<CueBroadcaster>();
        // Scoped rather than singleton: in Blazor Server each circuit gets its own instance, so
        // one user's dialog state is not shared with another's.
        services.AddScoped<ConfirmDialogService>();
        services.AddSingleton<DashboardStartupState>();
        services.AddSingleton<SongPlaybackTracker>();
        services.AddSingleton<TransportController>();
        services.AddHostedService<MdnsResponderService>();
        services.Configure<MidiListenerOptions>(configuration.GetSection(MidiListenerOptions.SectionName));
        services.AddSingleton<MidiTriggerResolver>();
        services.AddSingleton<MidiListenerService>();
        // Resolving the singleton avoids the second, separate instance that
        // AddHostedService<MidiListenerService>() would construct.
        services.AddHostedService(sp => sp.GetRequiredService<MidiListenerService>());
        services.Configure<MidiTransportOutputOptions>(configuration.GetSection(MidiTransportOutputOptions.SectionName));
        services.AddSingleton<MidiTransportOutputService>();
        services.AddHostedService(sp => sp.GetRequiredService<MidiTransportOutputService>());
        // The bridge to the built-in audio engine, also run as a hosted service.
        services.AddSingleton<AudioEngineClient>();
        services.AddHostedService(sp => sp.GetRequiredService<AudioEngineClient>());
        // The stem library, rooted in the data directory and also run as a hosted service.
        services.AddSingleton(sp => new StemLibrary(
            sp.GetRequiredService<IAppDataStore>(),
            sp.GetRequiredService<AudioEngineClient>(),
            sp.GetRequiredService<ILogger<StemLibrary>>(),
            AppDataPaths.GetDataDirectory()));
        services.AddHostedService(sp => sp.GetRequiredService<StemLibrary>());
        services.AddSingleton<BuiltInPlaybackService>();
        services.AddHostedService<StallWatchdog>();
        services.AddSingleton<PreShowCheckService>();
        // Binds the "License" section to LicenseOptions; the MIDI sections above use their
        // SectionName constants instead.
        services.Configure<LicenseOptions>(configuration.GetSection("License"));
        services.AddSingleton<LicenseService>();
        return services;
    }
}
