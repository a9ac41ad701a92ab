/*
 * Builds a support zip from the live state of the server's services. CreateReport opens a
 * ZipArchive over the caller's stream and writes entries in a fixed order: system info, MIDI,
 * audio, integration settings as JSON, then recent log files. Each text section is assembled in a
 * StringBuilder by its own builder method, and WriteText stores it as a UTF-8 entry. Show data
 * appears only as counts, musician roles with device names, and stem file ids with their cache
 * states.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Diagnostics;

/// <summary>
/// Builds the "Send diagnostics report" file: a zip containing everything a support
/// person needs to work out what went wrong - versions, network, MIDI, the license
/// state, and the recent log files.
///
/// Show data is only reported as counts.
/// </summary>
public class DiagnosticsService
{
    /// <summary>
    /// A log file is included only if its last write time falls within this many days before the
    /// moment the report is built.
    /// </summary>
    private const int LogDays = 7;

    private readonly IAppDataStore _store;
    private readonly LanConnectionInfo _lan;
    private readonly MidiListenerService _midiInput;
    private readonly MidiTransportOutputService _midiOutput;
    private readonly LicenseService _license;
    private readonly ConnectedClientsTracker _clients;
    private readonly AudioEngineClient _engine;
    private readonly StemLibrary _stems;
    private readonly string _dataDirectory;

    public DiagnosticsService(IAppDataStore store, LanConnectionInfo lan,
        MidiListenerService midiInput, MidiTransportOutputService midiOutput,
        LicenseService license, ConnectedClientsTracker clients, AudioEngineClient engine,
        StemLibrary stems, string dataDirectory)
    {
        _store = store;
        _lan = lan;
        _midiInput = midiInput;
        _midiOutput = midiOutput;
        _license = license;
        _clients = clients;
        _engine = engine;
        _stems = stems;
        _dataDirectory = dataDirectory;
    }

    /// <summary>
    /// The stamp is year-month-day, then 24-hour hour and minute with no seconds, so two reports
    /// made in the same minute get the same suggested name.
    /// </summary>
    public static string SuggestedFileName(DateTime now)
        => $"StageCueLive-diagnostics-{now:yyyy-MM-dd-HHmm}.zip";

    /// <summary>Writes the diagnostics zip into <paramref name="output"/>.</summary>
    public void CreateReport(Stream output)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed; the zip's
        // central directory is only written on that disposal at the end of this method, so the
        // output is a complete zip only once CreateReport returns.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        WriteText(zip, "system-info.txt", BuildSystemInfo());
        WriteText(zip, "midi.txt", BuildMidiInfo());
        WriteText(zip, "audio.txt", BuildAudioInfo(_store.Current, _engine, _stems));
        // JsonStringEnumConverter writes enum values by name instead of number, and WriteIndented
        // keeps the file readable.
        WriteText(zip, "settings.json", JsonSerializer.Serialize(_store.Current.IntegrationSettings, new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        }));
        AddRecentLogs(zip);
    }

    private string BuildSystemInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Stage Cue Live " + AppInfo.Version);
        sb.AppendLine($"Created:       {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Windows/OS:    {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        sb.AppendLine($".NET:          {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})");
        sb.AppendLine($"Processors:    {Environment.ProcessorCount}");
        sb.AppendLine($"Language:      {System.Globalization.CultureInfo.CurrentUICulture.Name}");
        sb.AppendLine($"Program:       {Environment.ProcessPath}");
        sb.AppendLine($"Data folder:   {_dataDirectory}");
        // Subtracts the process start time from the current local time; the format prints days,
        // then hours:minutes:seconds, so 1 day 2 h 3 min 4 s reads "1.02:03:04".
        var uptime = DateTime.Now - Process.GetCurrentProcess().StartTime;
        sb.AppendLine("Uptime:        " + uptime.ToString(@"d\.hh\:mm\:ss"));
        sb.AppendLine();
        sb.AppendLine("Network");
        sb.AppendLine($"  HTTP port:   {_lan.HttpPort}");
        // With no certificate, the stored CertificateError is shown, or "not configured" when that
        // is null too.
        sb.AppendLine($"  HTTPS port:  {_lan.HttpsPort} ({(_lan.Certificate != null ? "certificate OK" : "no certificate: " + (_lan.CertificateError ?? "not configured"))})");
        sb.AppendLine($"  LAN address: {(_lan.LanAddresses.Count > 0 ? string.Join(", ", _lan.LanAddresses) : "(none detected)")}");
        // Only the number of connected display names is reported, not the names themselves.
        sb.AppendLine($"  Tablets connected right now: {_clients.ConnectedDisplayNames.Count}");
        sb.AppendLine();
        sb.AppendLine("License");
        sb.AppendLine($"  Valid key entered: {(_license.HasValidKey ? "yes" : "no")}");
        sb.AppendLine($"  Editing allowed:   {(_license.CanEdit ? "yes" : "no (locked)")}");
        sb.AppendLine();
        // Only collection sizes are taken from the current data, in line with the counts-only rule
        // for show data.
        var data = _store.Current;
        sb.AppendLine("Data (counts only)");
        sb.AppendLine($"  Musicians: {data.Musicians.Count}");
        sb.AppendLine($"  Setlists:  {data.Setlists.Count}");
        return sb.ToString();
    }

    private string BuildMidiInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("MIDI input");
        sb.AppendLine($"  Enabled:    {_midiInput.Enabled}");
        sb.AppendLine($"  Device:     {_midiInput.ConfiguredDeviceName ?? "(none chosen)"}");
        // A null ConfiguredChannel is reported as "any".
        sb.AppendLine($"  Channel:    {_midiInput.ConfiguredChannel?.ToString() ?? "any"}");
        sb.AppendLine($"  Connected:  {_midiInput.IsDeviceOpen}");
        sb.AppendLine($"  Last error: {_midiInput.LastScanError ?? "(none)"}");
        sb.AppendLine("  Devices Windows reports:");
        AppendList(sb, _midiInput.AvailableDeviceNames);

        sb.AppendLine();
        sb.AppendLine("MIDI output");
        sb.AppendLine($"  Enabled:    {_midiOutput.Enabled}");
        sb.AppendLine($"  Device:     {_midiOutput.ConfiguredDeviceName ?? "(none chosen)"}");
        sb.AppendLine($"  Connected:  {_midiOutput.IsDeviceOpen}");
        sb.AppendLine($"  Last error: {_midiOutput.LastScanError ?? "(none)"}");
        sb.AppendLine("  Devices Windows reports:");
        AppendList(sb, _midiOutput.AvailableDeviceNames);

        sb.AppendLine();
        sb.AppendLine("Musicians with their own MIDI output device");
        var any = false;
        // Only musicians with a non-blank MidiOutputDeviceName are listed, and each is checked
        // against the output service for whether that named device is open.
        foreach (var musician in _store.Current.Musicians
            .Where(m => !string.IsNullOrWhiteSpace(m.MidiOutputDeviceName)))
        {
            any = true;
            var open = _midiOutput.IsNamedDeviceOpen(musician.MidiOutputDeviceName);
            // When the device is not open, DescribeNamedDeviceProblem supplies the reason text
            // appended after "NOT connected:".
            sb.AppendLine($"  {musician.Role}: {musician.MidiOutputDeviceName} - {(open ? "connected" : "NOT connected: " + _midiOutput.DescribeNamedDeviceProblem(musician.MidiOutputDeviceName))}");
        }
        // The any flag tracks whether the loop wrote a line, so the section never ends up as an
        // empty heading.
        if (!any) sb.AppendLine("  (none)");
        return sb.ToString();
    }

    /// <summary>
    /// The Audio panel of the report, plainly worded.
    /// </summary>
    public static string BuildAudioInfo(AppData data, AudioEngineClient engine, StemLibrary stems)
    {
        var audio = data.AudioSettings;
        var device = engine.DeviceStatus;

        var sb = new StringBuilder();
        sb.AppendLine("Settings > Audio");
        sb.AppendLine($"  Enabled:        {audio.Enabled}");
        sb.AppendLine($"  Backend:        {audio.Backend}");
        sb.AppendLine($"  Device:         {audio.DeviceName ?? "(none chosen)"}");
        sb.AppendLine($"  Sample rate:    {audio.SampleRate} Hz (asked of an ASIO driver)");
        sb.AppendLine($"  WASAPI latency: {audio.WasapiLatencyMs} ms");
        sb.AppendLine("  Output buses:");
        if (audio.Buses.Count == 0) sb.AppendLine("    (none)");
        foreach (var bus in audio.Buses)
        {
            // A stereo bus shows its first output and the next, so FirstOutput 3 prints "3+4"; a
            // mono bus shows FirstOutput alone.
            var outputs = bus.Stereo ? $"{bus.FirstOutput}+{bus.FirstOutput + 1}" : $"{bus.FirstOutput}";
            // Say it in one look if an output doesn't exist on the chosen device.
            var problem = device.State == AudioEngine.Protocol.DeviceState.Running
                && bus.Outputs.Max() >= device.OutputNames.Count
                ? $" - NOT on this device (it has {device.OutputNames.Count} outputs)" : "";
            sb.AppendLine($"    {bus.Name}: output {outputs} ({(bus.Stereo ? "stereo" : "mono")}){problem}");
        }

        sb.AppendLine();
        sb.AppendLine("Engine process");
        sb.AppendLine($"  State:          {engine.State}");
        sb.AppendLine($"  Process id:     {engine.EngineProcessId?.ToString() ?? "-"}");
        sb.AppendLine($"  Restarts:       {engine.Restarts}");
        sb.AppendLine($"  Last error:     {engine.LastError ?? "(none)"}");

        sb.AppendLine();
        sb.AppendLine("Audio device (as the engine opened it)");
        sb.AppendLine($"  State:          {device.State}");
        sb.AppendLine($"  Backend:        {device.Backend ?? "-"}");
        sb.AppendLine($"  Driver/device:  {device.DeviceName ?? "-"}");
        // A sample rate of zero or less is shown as "-".
        sb.AppendLine($"  Sample rate:    {(device.SampleRate > 0 ? $"{device.SampleRate} Hz" : "-")}");
        // Buffer length in ms is 1000 × frames ÷ sample rate, so 256 frames at 48000 Hz prints
        // "256 frames (5.3 ms)"; without a positive rate only the frame count is printed.
        sb.AppendLine($"  Buffer:         {(device.FramesPerBuffer > 0
            ? $"{device.FramesPerBuffer} frames" + (device.SampleRate > 0
                ? $" ({1000.0 * device.FramesPerBuffer / device.SampleRate:0.0} ms)" : "")
            : "-")}");
        sb.AppendLine($"  Outputs:        {device.OutputNames.Count}");
        // Output names are listed with 1-based numbers, i + 1, against zero-based list positions.
        for (var i = 0; i < device.OutputNames.Count; i++)
            sb.AppendLine($"    {i + 1}: {device.OutputNames[i]}");
        sb.AppendLine($"  Error:          {device.Error ?? "(none)"}");

        var meters = engine.Meters;
        // The meter lines appear only once the engine has provided Meters; until then the section
        // ends at the device error line.
        if (meters != null)
        {
            sb.AppendLine($"  Buffer (meter): {meters.BufferMs:0.0} ms");
            sb.AppendLine($"  Dropouts:       {meters.Dropouts}");
            sb.AppendLine($"  Late callbacks: {meters.LateCallbacks}");
            sb.AppendLine($"  Worst callback: {meters.WorstCallbackMs:0.00} ms");
        }

        sb.AppendLine();
        sb.AppendLine("Devices the engine can see");
        if (engine.Devices.Count == 0)
            sb.AppendLine("  (none listed yet - open Settings > Audio, or the engine isn't running)");
        foreach (var d in engine.Devices)
            sb.AppendLine($"  {d.Backend}: {d.Name} - {d.Outputs} outputs{(d.Error == null ? "" : " - error: " + d.Error)}");

        // What is prepared for playback, and its status.
        sb.AppendLine();
        // Gathers every playback track of every song in every setlist; a song with null Playback
        // contributes no tracks.
        var tracks = data.Setlists.SelectMany(s => s.Songs).SelectMany(s => s.Playback?.Tracks ?? []).ToList();
        // Distinct file ids are counted apart from tracks, so a file used in two songs adds two
        // tracks but one file.
        var ids = tracks.Select(t => t.FileId).Distinct().ToList();
        var statuses = ids.Select(id => (id, status: stems.StatusOf(id))).ToList();
        sb.AppendLine($"Stems ({tracks.Count} tracks, {ids.Count} files, prepared for {stems.TargetSampleRate} Hz)");
        // One line per cache state with its number of files, ordered by the StemCacheState value.
        foreach (var group in statuses.GroupBy(s => s.status.State).OrderBy(g => g.Key))
            sb.AppendLine($"  {group.Key}: {group.Count()}");
        // Each failed file is listed with its id in "N" format (32 hex digits, no hyphens) and its
        // error text.
        foreach (var s in statuses.Where(s => s.status.State == StemCacheState.Failed))
            sb.AppendLine($"  Failed {s.id:N}: {s.status.Error}");

        return sb.ToString();
    }

    private static void AppendList(StringBuilder sb, IReadOnlyList<string> names)
    {
        // An empty device list prints "(none)" so the heading above it is never left bare.
        if (names.Count == 0)
        {
            sb.AppendLine("    (none)");
            return;
        }
        foreach (var name in names) sb.AppendLine($"    {name}");
    }

    private void AddRecentLogs(ZipArchive zip)
    {
        // Logs are read from the "logs" subfolder of the data directory.
        var logsFolder = Path.Combine(_dataDirectory, "logs");
        if (!Directory.Exists(logsFolder))
        {
            // A placeholder entry is written only when the folder is missing; a folder with no
            // recent logs adds no logs entries at all.
            WriteText(zip, "logs/README.txt", "No log files found yet.");
            return;
        }

        var cutoff = DateTime.Now.AddDays(-LogDays);
        // Only *.log files directly in the folder are considered, not subfolders.
        var files = Directory.EnumerateFiles(logsFolder, "*.log")
            .Where(f => File.GetLastWriteTime(f) >= cutoff);

        foreach (var path in files)
        {
            // Entries are named by file name alone under "logs/", flattening the source path.
            var entry = zip.CreateEntry("logs/" + Path.GetFileName(path), CompressionLevel.Optimal);
            using var dest = entry.Open();
            // FileShare.ReadWrite lets a log be read while the logger still has it open for
            // writing.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            source.CopyTo(dest);
        }
    }

    private static void WriteText(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // UTF8Encoding(false) writes no byte-order mark; disposing the writer flushes and closes
        // the entry stream, which has to happen before the next entry is created because an
        // archive in Create mode allows one open entry at a time.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
