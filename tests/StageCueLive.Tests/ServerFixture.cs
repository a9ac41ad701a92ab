using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using StageCueLive.Server.Hubs;
using StageCueLive.Server.Services;

namespace StageCueLive.Tests;

/// <summary>
/// The whole program (its Program.cs) hosted in the test process, with its data folder, MIDI port
/// folder and stand-in audio output file in a fresh temporary folder. Tests that share it, or the
/// engine's pipe, run one at a time in the "Program" collection.
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<StageCueHub>
{
    public static readonly string Root = Directory.CreateTempSubdirectory("scl-test-").FullName;

    static ServerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("STAGECUELIVE_MIDI_PORTS", MidiPorts);
        Directory.CreateDirectory(Path.Combine(MidiPorts, "in"));
        Directory.CreateDirectory(Path.Combine(MidiPorts, "out"));
    }

    public static string MidiPorts => Path.Combine(Root, "midi");

    public static string DataDirectory => AppDataPaths.GetDataDirectory();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public IAppDataStore Store => Get<IAppDataStore>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Mdns:MulticastAddress", "127.0.0.1");
    }

    /// <summary>Waits up to <paramref name="seconds"/> for a condition the program reaches by itself.</summary>
    public static async Task<bool> Eventually(Func<bool> condition, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }
}

[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection : ICollectionFixture<ServerFixture>;
