using NAudio.CoreAudioApi;
using NAudio.Wave;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Stubs.AudioOutput;

namespace StageCueLive.AudioEngine.Backends;

/// <summary>
/// Lists and opens the output devices of each backend. A backend that fails to list reports the
/// failure in its entry's Error instead of throwing, so the other backends still show.
/// </summary>
public static class AudioDevices
{
    public const string Asio = "Asio";
    public const string Wasapi = "Wasapi";

    /// <param name="openAsioName">The ASIO driver open now, which can't be opened again to count its outputs.</param>
    public static IReadOnlyList<AudioDeviceInfo> List(string? openAsioName, int openAsioOutputs)
    {
        var devices = new List<AudioDeviceInfo>();
        try
        {
            foreach (var name in AsioOut.GetDriverNames())
            {
                if (name == openAsioName)
                {
                    devices.Add(new AudioDeviceInfo(Asio, name, openAsioOutputs, null!));
                    continue;
                }
                try
                {
                    using var asio = new AsioOut(name);
                    devices.Add(new AudioDeviceInfo(Asio, name, asio.DriverOutputChannelCount, null!));
                }
                catch (Exception e) { devices.Add(new AudioDeviceInfo(Asio, name, 0, e.Message)); }
            }
        }
        catch (Exception e) { devices.Add(new AudioDeviceInfo(Asio, "", 0, e.Message)); }

        if (!OperatingSystem.IsWindows())
        {
            // No Windows audio here: the stand-in output takes its place.
            devices.Add(new AudioDeviceInfo(Wasapi, StandInOutput.DeviceName, StandInOutput.OutputCount, null!));
            return devices;
        }
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active))
                devices.Add(new AudioDeviceInfo(Wasapi, device.FriendlyName,
                    device.AudioClient.MixFormat.Channels, null!));
        }
        catch (Exception e) { devices.Add(new AudioDeviceInfo(Wasapi, "", 0, e.Message)); }
        return devices;
    }

    public static OpenedDevice Open(OpenDeviceCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.DeviceName))
            throw new InvalidOperationException("No audio device chosen");

        if (command.Backend == Asio)
        {
            var asio = new AsioOut(command.DeviceName);
            int outputs = asio.DriverOutputChannelCount;
            var names = Enumerable.Range(0, outputs).Select(asio.AsioOutputChannelName).ToList();
            return new OpenedDevice(asio, Asio, command.DeviceName, command.SampleRate, outputs, names);
        }

        if (command.DeviceName == StandInOutput.DeviceName && !OperatingSystem.IsWindows())
        {
            var standIn = new StandInOutput();
            return new OpenedDevice(standIn, Wasapi, command.DeviceName, command.SampleRate,
                StandInOutput.OutputCount, StandInOutput.OutputNames);
        }

        using var enumerator = new MMDeviceEnumerator();
        var endpoint = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)
            .FirstOrDefault(d => d.FriendlyName == command.DeviceName)
            ?? throw new InvalidOperationException($"Audio device '{command.DeviceName}' not found");
        var format = endpoint.AudioClient.MixFormat;
        var wasapi = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, command.WasapiLatencyMs);
        var outputNames = Enumerable.Range(1, format.Channels).Select(n => $"Output {n}").ToList();
        // Shared mode plays at the mixer's rate, so the songs are converted for it.
        return new OpenedDevice(wasapi, Wasapi, command.DeviceName, format.SampleRate, format.Channels, outputNames);
    }
}
