/*
 * Keeps an audio engine child process running and linked to the server over a named pipe. A
 * background loop starts the process when none is alive, connects with a timeout, serves the link
 * until it closes, then waits a fixed delay and tries again. While linked, each incoming line is
 * deserialised and either stored in the public properties or passed on through an event. Every
 * outgoing command goes through one writer, which exists only while linked and is guarded by a
 * lock. Store changes rebuild the wanted device command and send it only when it differs from the
 * last one that actually went out.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using StageCueLive.AudioEngine.Host;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Audio;

/// <summary>
/// Each loop pass sets Starting, a served link sets Connected, and a failure or disconnect sets
/// NotAvailable; Off is only the starting value.
/// </summary>
public enum EngineConnectionState { Off, Starting, Connected, NotAvailable }

/// <summary>
/// The server's link to the audio engine: starts this same executable with
/// <see cref="AudioEngineHost.CommandLineSwitch"/>, talks to it over its named pipe, opens the
/// device that Settings > Audio names, and starts the engine again when it dies.
/// </summary>
public sealed class AudioEngineClient : BackgroundService
{
    /// <summary>
    /// Limits only the pipe connect, so a process that starts but doesn't open its pipe in time
    /// counts as a failed pass.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The pause before the next pass, whether the last one failed or the link simply closed.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly IAppDataStore _store;
    private readonly ILogger<AudioEngineClient> _logger;
    /// <summary>
    /// Writes come from settings changes, UI calls and StopAsync without coordination; this lock
    /// keeps each message a whole line on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Null while no link is up, which makes SendAsync report that nothing was sent.
    /// </summary>
    private StreamWriter? _writer;
    private Process? _process;
    /// <summary>
    /// The device command last attempted; null means a close was sent instead.
    /// </summary>
    private OpenDeviceCommand? _sentDevice;
    /// <summary>
    /// False when that attempt never reached the pipe, so the next settings change sends again even
    /// if the wanted device is the same.
    /// </summary>
    private bool _deviceSent;

    public AudioEngineClient(IAppDataStore store, ILogger<AudioEngineClient> logger)
    {
        _store = store;
        _logger = logger;
        // Each store change re-checks the audio settings without being awaited; the returned task
        // is discarded.
        _store.Changed += () => _ = ApplySettingsAsync(force: false);
    }

    public event Action? Changed;
    public event Action? Connected;
    public event Action<TransportEvent>? TransportChanged;
    public event Action<SongLoadStateEvent>? SongLoadStateChanged;
    public event Action<TrackMetersEvent>? TrackMetersChanged;

    public EngineConnectionState State { get; private set; } = EngineConnectionState.Off;
    public DeviceStatusEvent DeviceStatus { get; private set; } = DeviceStatusEvent.Closed;
    public IReadOnlyList<AudioDeviceInfo> Devices { get; private set; } = [];
    public bool IsListingDevices { get; private set; }
    public MetersEvent? Meters { get; private set; }
    public int? EngineProcessId { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>How often the engine had to be started again since the server started.</summary>
    public int Restarts { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Tells the first launch apart from later ones, so Restarts counts only relaunches.
        bool started = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            SetState(EngineConnectionState.Starting);
            try
            {
                // An engine still alive from the previous pass is reused; only a missing or exited
                // process is started again.
                if (_process is null || _process.HasExited)
                {
                    if (started) Restarts++;
                    StartEngineProcess();
                    started = true;
                }
                using var pipe = new NamedPipeClientStream(".", EngineMessageSerializer.PipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // The linked source is cancelled by shutdown or by ConnectTimeout, and the catch
                // below tells the two apart by checking stoppingToken.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                {
                    timeout.CancelAfter(ConnectTimeout);
                    await pipe.ConnectAsync(timeout.Token);
                }
                await ServeAsync(pipe, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // A connect timeout arrives as OperationCanceledException while stoppingToken is
                // not cancelled, so it is reported as the engine not answering.
                LastError = e is OperationCanceledException ? "The audio engine did not answer." : e.Message;
                _logger.LogWarning("Audio engine link: {Error}", LastError);
                SetState(EngineConnectionState.NotAvailable);
            }
            // A delay cancelled by shutdown ends the loop instead of throwing.
            try { await Task.Delay(RetryDelay, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void StartEngineProcess()
    {
        var path = Environment.ProcessPath ?? throw new InvalidOperationException("No executable path");
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        // Run through the dotnet host, the engine is the same assembly started again.
        if (Path.GetFileNameWithoutExtension(path) == "dotnet")
            start.ArgumentList.Add(typeof(AudioEngineClient).Assembly.Location);
        start.ArgumentList.Add(AudioEngineHost.CommandLineSwitch);
        _process = Process.Start(start);
        _logger.LogInformation("Audio engine process started (pid {Pid})", _process?.Id);
    }

    private async Task ServeAsync(NamedPipeClientStream pipe, CancellationToken stoppingToken)
    {
        // UTF-8 without a byte-order mark keeps stray bytes off the front of the first line,
        // AutoFlush puts each line on the pipe at once, and "\n" fixes the line ending on every
        // platform.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true)
        { AutoFlush = true, NewLine = "\n" };
        // Reset before the forced push below, so a new link always gets the device command.
        _deviceSent = false;
        LastError = null;
        _logger.LogInformation("Audio engine connected on pipe {Pipe}", EngineMessageSerializer.PipeName);
        SetState(EngineConnectionState.Connected);
        Connected?.Invoke();
        // Every new connection is sent the wanted device unconditionally, then asked for its
        // device list.
        await ApplySettingsAsync(force: true);
        await RefreshDevicesAsync();

        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, bufferSize: -1, leaveOpen: true);
            // The loop ends when ReadLineAsync returns null at end of stream; an IOException from
            // a broken pipe is caught below, so both end the same way.
            while (await reader.ReadLineAsync(stoppingToken) is { } line)
            {
                EngineMessage? message;
                // A line that can't be read is logged and skipped; the link stays up.
                try { message = EngineMessageSerializer.Deserialize(line); }
                catch (Exception e)
                {
                    _logger.LogWarning("Ignored an unreadable message from the audio engine: {Message}", e.Message);
                    continue;
                }
                if (message is not null) Handle(message);
            }
        }
        catch (IOException) { }
        finally
        {
            // With no writer, sends return false until the next connection, and the device, meter
            // and listing state that described the old engine is cleared.
            _writer = null;
            DeviceStatus = DeviceStatusEvent.Closed;
            Meters = null;
            IsListingDevices = false;
        }
        // During shutdown the link ends silently; otherwise the outer loop retries after
        // RetryDelay.
        if (!stoppingToken.IsCancellationRequested)
        {
            LastError = "The audio engine closed the connection.";
            _logger.LogWarning("Audio engine disconnected");
            SetState(EngineConnectionState.NotAvailable);
        }
    }

    /// <summary>
    /// Status, device list and hello events fall through to one Changed call; meters, transport,
    /// load and track meter events return early, so they never raise Changed.
    /// </summary>
    private void Handle(EngineMessage message)
    {
        switch (message)
        {
            case HelloEvent hello:
                EngineProcessId = hello.ProcessId;
                break;
            case DeviceStatusEvent status:
                DeviceStatus = status;
                break;
            case DeviceListEvent list:
                Devices = list.Devices;
                IsListingDevices = false;
                break;
            case MetersEvent meters:
                Meters = meters;
                return;
            case TransportEvent transport:
                TransportChanged?.Invoke(transport);
                return;
            case SongLoadStateEvent load:
                SongLoadStateChanged?.Invoke(load);
                return;
            case TrackMetersEvent trackMeters:
                TrackMetersChanged?.Invoke(trackMeters);
                return;
        }
        Changed?.Invoke();
    }

    private void SetState(EngineConnectionState state)
    {
        // Changed is raised only on a real transition.
        if (State == state) return;
        State = state;
        Changed?.Invoke();
    }

    /// <summary>Opens the device Settings > Audio names, or closes it when playback is off.</summary>
    private async Task ApplySettingsAsync(bool force)
    {
        var settings = _store.Current.AudioSettings;
        OpenDeviceCommand? wanted = settings.Enabled && !string.IsNullOrWhiteSpace(settings.DeviceName)
            ? new OpenDeviceCommand(settings.Backend, settings.DeviceName, settings.SampleRate, settings.WasapiLatencyMs)
            : null;
        // Records compare by value, so saving the same settings again leaves nothing to send;
        // changing only the latency makes a new command and reopens the device.
        if (!force && _deviceSent && wanted == _sentDevice) return;
        _sentDevice = wanted;
        // _sentDevice is stored before the send, so a failed send leaves _deviceSent false and the
        // next change sends again.
        _deviceSent = await SendAsync(wanted is null ? new CloseDeviceCommand() : wanted);
    }

    private async Task<bool> SendAsync(EngineMessage message)
    {
        await _writeLock.WaitAsync();
        try
        {
            // Messages sent while no link is up are dropped, and the caller sees false.
            if (_writer is not { } writer) return false;
            await writer.WriteLineAsync(EngineMessageSerializer.Serialize(message));
            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return false;
        }
        finally { _writeLock.Release(); }
    }

    public Task SendPlaybackCommandAsync(EngineMessage command) => SendAsync(command);

    public async Task RefreshDevicesAsync()
    {
        // Cleared when DeviceListEvent arrives in Handle, or right away when the request couldn't
        // be sent.
        IsListingDevices = true;
        Changed?.Invoke();
        if (!await SendAsync(new ListDevicesCommand()))
        {
            IsListingDevices = false;
            Changed?.Invoke();
        }
    }

    public Task ReopenDevice() => ApplySettingsAsync(force: true);

    public Task PingAsync(IReadOnlyList<int> outputs) => SendAsync(new PingOutputsCommand(outputs));

    public Task ResetCountersAsync() => SendAsync(new ResetCountersCommand());

    public Task ShowAsioPanelAsync() => SendAsync(new ShowAsioPanelCommand());

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The engine would go on its own once idle; a stopping server tells it at once.
        await SendAsync(new ShutdownCommand());
        await base.StopAsync(cancellationToken);
    }
}
