using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Hubs;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;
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
        Environment.SetEnvironmentVariable("STAGECUELIVE_AUDIO_OUT", AudioOut);
        Directory.CreateDirectory(Path.Combine(MidiPorts, "in"));
        Directory.CreateDirectory(Path.Combine(MidiPorts, "out"));
    }

    public static string MidiPorts => Path.Combine(Root, "midi");

    /// <summary>What the stand-in audio output played, as a WAV file.</summary>
    public static string AudioOut => Path.Combine(Root, "out.wav");

    public static string DataDirectory => AppDataPaths.GetDataDirectory();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public IAppDataStore Store => Get<IAppDataStore>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Mdns:MulticastAddress", "127.0.0.1");
    }

    /// <summary>Built-in playback on, through the stand-in output at 48 kHz with a Main bus on outputs 1-2.</summary>
    public async Task<OutputBus> UseStandInAudioAsync()
    {
        var audio = Store.Current.AudioSettings;
        audio.Enabled = true;
        audio.Backend = "Wasapi";
        audio.DeviceName = "Stand-in output";
        audio.SampleRate = 48000;
        if (audio.Buses.Count == 0) audio.Buses.Add(new OutputBus { Name = "Main", FirstOutput = 1, Stereo = true });
        Store.NotifyChanged();
        var engine = Get<AudioEngineClient>();
        Assert.True(await Eventually(() => engine.DeviceStatus.State == DeviceState.Running, 30), engine.LastError ?? engine.DeviceStatus.Error);
        return audio.Buses[0];
    }

    /// <summary>A mono 16-bit WAV file of a sine tone.</summary>
    public static string ToneWav(double frequency, double seconds, int rate = 44100)
    {
        var path = Path.Combine(Root, $"tone-{frequency}-{seconds}-{rate}.wav");
        var tone = new SignalGenerator(rate, 1) { Frequency = frequency, Gain = 0.3 }.Take(TimeSpan.FromSeconds(seconds));
        WaveFileWriter.CreateWaveFile16(path, tone);
        return path;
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
