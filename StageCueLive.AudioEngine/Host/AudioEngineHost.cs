using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using StageCueLive.AudioEngine.Backends;
using StageCueLive.AudioEngine.Core;
using StageCueLive.AudioEngine.Decoding;
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.AudioEngine.Host;

/// <summary>
/// The audio engine process, started with the <c>--audio-engine</c> switch. Owns the audio device
/// and the loaded songs, and talks to its client over a named pipe, one message per line.
/// </summary>
public sealed class AudioEngineHost : IDisposable
{
    public const string CommandLineSwitch = "--audio-engine";
    private const string MutexName = @"Local\StageCueLive.AudioEngine.SingleInstance";

    /// <summary>How long an empty pipe server waits for a client before giving up.</summary>
    private static readonly TimeSpan IdleExitAfter = TimeSpan.FromSeconds(20);

    /// <summary>How often the level meters are pushed - about 10 updates per second.</summary>
    private static readonly TimeSpan MeterInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>How often a failed device is retried while it is wanted.</summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(3);

    /// <summary>Driver resets are ignored for this long after opening.</summary>
    private static readonly TimeSpan ResetGracePeriod = TimeSpan.FromSeconds(2);

    /// <summary>A guard against a driver that keeps asking for resets.</summary>
    private const int MaxResetReopensPerWindow = 3;
    private static readonly TimeSpan ResetWindow = TimeSpan.FromSeconds(30);

    /// <summary>Ticks with no callback while running before the state flips to "not responding".</summary>
    private const int SilentTicksBeforeNotResponding = 10;

    private readonly ILogger _logger;
    private readonly DeviceThread _deviceThread = new();
    private readonly CancellationTokenSource _shutdown = new();

    // Set on the device thread; the status is read from the pipe and meter loops.
    private OpenedDevice? _device;
    private EngineMixer? _mixer;
    private volatile DeviceStatusEvent _status = DeviceStatusEvent.Closed;
    private volatile OpenDeviceCommand? _desired;          // the device the server asked for
    private DateTime _lastOpenAttemptUtc;
    private int _silentTicks;

    /// <summary>Set when the ASIO driver asks for a reset; handled by the meter loop.</summary>
    private volatile bool _resetRequested;
    private DateTime _resetWindowStartUtc;
    private int _resetReopensInWindow;

    private volatile Channel<EngineMessage>? _outbox;      // null while no server is connected

    private readonly SongLibrary _songs;
    private Guid? _reportedSongId;
    private bool _reportedPlaying;

    private AudioEngineHost(ILogger logger)
    {
        _logger = logger;
        _songs = new SongLibrary(logger, Send, () => _mixer);
    }

    /// <summary>
    /// Runs the engine until it is asked to shut down or has nothing to do for a while. Returns the
    /// process exit code. The single-instance mutex is taken here, so a running engine is never
    /// joined by a second one.
    /// </summary>
    public static int Run(ILogger logger)
    {
        // The mutex is held for the whole run, so a second engine started in the same session
        // finds it already created and exits with success rather than competing for the device.
        using var singleInstance = new Mutex(initiallyOwned: true, MutexName, out bool created);
        if (!created)
        {
            logger.LogInformation("Another audio engine is already running - exiting");
            return 0;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            logger.LogCritical(e.ExceptionObject as Exception, "Audio engine crashed (unhandled exception)");

        // Low-latency GC for the lifetime of the process.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High; }
        catch (Exception e) { logger.LogWarning("Could not raise the audio engine's priority: {Message}", e.Message); }
        if (!PowerThrottling.OptOut())
            logger.LogWarning("Could not opt the audio engine out of Windows power throttling");

        logger.LogInformation("Audio engine started (pid {Pid})", Environment.ProcessId);

        using var host = new AudioEngineHost(logger);
        host.RunAsync().GetAwaiter().GetResult();

        logger.LogInformation("Audio engine stopped");
        return 0;
    }

    public void Dispose()
    {
        _deviceThread.Dispose();
        _shutdown.Dispose();
    }

    // -------------------------------------------------------------------------
    // Pipe server

    private async Task RunAsync()
    {
        var meterLoop = MeterLoopAsync(_shutdown.Token);

        while (!_shutdown.IsCancellationRequested)
        {
            // A pipe only the current user can connect to.
            var pipe = new NamedPipeServerStream(
                EngineMessageSerializer.PipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                idle.CancelAfter(IdleExitAfter);
                try { await pipe.WaitForConnectionAsync(idle.Token); }
                catch (OperationCanceledException)
                {
                    // Reaching the idle timeout while playing goes back to waiting, so the engine
                    // never exits under a running song.
                    if (_shutdown.IsCancellationRequested) break;
                    // A song may still be playing with no client attached: never walk out under it.
                    if (_mixer?.IsPlaying == true) continue;
                    _logger.LogInformation("No server connected for {Seconds} s - exiting", IdleExitAfter.TotalSeconds);
                    break;
                }
                await ServeAsync(pipe);
            }
            finally { await pipe.DisposeAsync(); }
        }

        // Stops the meter loop, which also ends when the idle timeout causes the exit.
        _shutdown.Cancel();
        try { await meterLoop; } catch (OperationCanceledException) { }

        // _desired is cleared before closing so CloseDevice sets Closed and the meter loop does
        // not retry.
        _desired = null;
        await _deviceThread.Invoke(() => CloseDevice());
        _songs.Dispose();
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        _logger.LogInformation("Server connected");

        // A new outbox for each connection: messages queued for a client that has gone are dropped
        // with it, never sent to the next one.
        var outbox = Channel.CreateUnbounded<EngineMessage>(new UnboundedChannelOptions { SingleReader = true });
        _outbox = outbox;
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);

        var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true)
        { AutoFlush = true, NewLine = "\n" };
        var writeLoop = Task.Run(async () =>
        {
            await foreach (var message in outbox.Reader.ReadAllAsync(connection.Token))
                await writer.WriteLineAsync(EngineMessageSerializer.Serialize(message));
        });

        // First thing the new client hears: who we are, where things stand, what we have.
        Send(new HelloEvent(typeof(AudioEngineHost).Assembly.GetName().Version?.ToString() ?? "", Environment.ProcessId));
        // The current status, songs and transport are sent again on every connect, because a new
        // client knows nothing of earlier state.
        Send(_status);
        _songs.ReportAll();
        ReportTransport(force: true);

        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            while (await reader.ReadLineAsync(connection.Token) is { } line)
            {
                EngineMessage? message;
                try { message = EngineMessageSerializer.Deserialize(line); }
                catch (Exception e)
                {
                    _logger.LogWarning("Ignored an unreadable message from the server: {Message}", e.Message);
                    continue;
                }
                if (message is not null) await HandleAsync(message);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The client went away.
        }
        finally
        {
            // _outbox is cleared first so Send drops messages from then on, and then the channel
            // is completed so the write loop can finish.
            _outbox = null;
            outbox.Writer.TryComplete();
            connection.Cancel();
            // Write errors are ignored here; the connection is already over.
            try { await writeLoop; } catch { }
            try { await writer.DisposeAsync(); } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            _logger.LogInformation("Server disconnected");
        }
    }

    private void Send(EngineMessage message) => _outbox?.Writer.TryWrite(message);

    // -------------------------------------------------------------------------
    // Commands from the server

    private async Task HandleAsync(EngineMessage message)
    {
        switch (message)
        {
            case OpenDeviceCommand open:
                _desired = open;
                await _deviceThread.Invoke(() => OpenDevice(open));
                break;

            case CloseDeviceCommand:
                _desired = null;
                await _deviceThread.Invoke(() => CloseDevice());
                break;

            case ListDevicesCommand:
                var list = await _deviceThread.Invoke(() => AudioDevices.List(
                    _device is { Backend: AudioDevices.Asio } ? _device.DeviceName : null, _device?.Outputs ?? 0));
                Send(new DeviceListEvent(list));
                break;

            case LoadSongCommand load:
                _songs.Load(load);
                break;

            case UnloadSongCommand unload:
                _songs.Unload(unload.SongId);
                break;

            case UpdateMixCommand mix:
                _songs.UpdateMix(mix);
                break;

            case PlayCommand play:
                _songs.Play(play);
                break;

            case StopCommand:
                _songs.Stop();
                break;

            case SeekCommand seek:
                _songs.Seek(seek.Seconds);
                break;

            case SetLoopCommand loop:
                _songs.SetLoop(loop);
                break;

            case SetNextCommand next:
                _songs.SetNext(next);
                break;

            case PingOutputsCommand ping:
                _mixer?.Ping(ping.Outputs);
                break;

            case ShowAsioPanelCommand:
                await _deviceThread.Invoke(() => { if (_device?.Player is AsioOut asio) asio.ShowControlPanel(); });
                break;

            case ResetCountersCommand:
                _mixer?.Stats.ResetTotals();
                break;

            case ShutdownCommand:
                _logger.LogInformation("Shutdown requested by the server");
                _shutdown.Cancel();
                break;
        }
    }

    // -------------------------------------------------------------------------
    // Device (always on the device thread)

    private void OpenDevice(OpenDeviceCommand command, bool resume = false)
    {
        // A re-open after a driver reset keeps the playing song going if it fits the new device.
        var liveSong = resume && _mixer is { IsPlaying: true } playing ? playing.Song : null;
        // Position and loop state are read before CloseDevice clears _mixer; read afterwards they
        // would always be zero and false.
        long position = _mixer?.PositionFrames ?? 0;
        bool looping = _mixer?.IsLooping ?? false;

        // Passing resuming keeps CloseDevice from telling the client that playback stopped, since
        // the same song carries on after the reopen.
        CloseDevice(resuming: liveSong is not null);
        _lastOpenAttemptUtc = DateTime.UtcNow;
        _silentTicks = 0;
        // Clears any reset that arrived before this open, so the meter loop does not reopen the
        // fresh device straight away.
        _resetRequested = false;

        OpenedDevice? opened = null;
        try
        {
            var device = AudioDevices.Open(command);
            // Held outside the try so a failure after Open, in Init or Play, still disposes the
            // half-opened device in the catch.
            opened = device;
            var mixer = new EngineMixer(device.SampleRate, device.Outputs);

            // The handler captures this device so a late stop event from a replaced device can be
            // recognised as stale and ignored.
            device.Player.PlaybackStopped += (_, e) => OnPlaybackStopped(opened, e.Exception);
            if (device.Player is AsioOut asio)
                asio.DriverResetRequest += (_, _) =>
                {
                    // Only reopen if this device is still the one in use and has settled.
                    if (_device == opened && DateTime.UtcNow - _lastOpenAttemptUtc >= ResetGracePeriod)
                        _resetRequested = true;
                };

            device.Player.Init(mixer.ToWaveProvider());
            device.Player.Play();

            // _device and _mixer are published only after Play succeeds; on failure they stay null
            // from the earlier CloseDevice.
            _device = device;
            _mixer = mixer;
            // Zero means unknown; the meter loop later measures it from the callback cadence.
            int framesPerBuffer = device.Player is AsioOut asioPlayer ? asioPlayer.FramesPerBuffer : 0;
            SetStatus(new DeviceStatusEvent(DeviceState.Running, device.Backend, device.DeviceName,
                device.SampleRate, framesPerBuffer, device.OutputNames, null));

            // Songs at another rate are useless on this device.
            _songs.UnloadOtherRates(device.SampleRate);

            // Resume the song that was playing, if the device now runs at its rate.
            if (liveSong is not null && liveSong.SampleRate == device.SampleRate)
                mixer.Play(liveSong, position, looping);
        }
        catch (Exception e)
        {
            opened?.Dispose();
            SetStatus(new DeviceStatusEvent(DeviceState.Error, command.Backend, command.DeviceName,
                0, 0, [], e.Message));
            // After a failed open there is no mixer, so a forced report tells the client that
            // nothing is playing.
            ReportTransport(force: true);
        }
    }

    private void CloseDevice(bool resuming = false)
    {
        // Fields are cleared before the device is disposed, so the meter loop and stale callbacks
        // already see no device while disposal runs.
        var device = _device;
        var mixer = _mixer;
        _device = null;
        _mixer = null;

        // Closing under the song tells the server, so it does not sit on "playing" forever
        // (a resuming re-open keeps it).
        if (mixer is { IsPlaying: true } && !resuming)
        {
            _reportedPlaying = false;
            _reportedSongId = mixer.Song?.Id;
            Send(new TransportEvent(mixer.Song?.Id, false,
                (double)mixer.PositionFrames / mixer.SampleRate, false, null));
        }

        if (device is not null)
            try { device.Dispose(); }
            catch (Exception e) { _logger.LogWarning("Closing the audio device failed: {Message}", e.Message); }

        // While a device is still wanted the status is left alone, so the caller can set Error or
        // NotResponding and the retry logic sees it.
        if (_desired is null) SetStatus(DeviceStatusEvent.Closed);
    }

    private void OnPlaybackStopped(OpenedDevice device, Exception? error)
    {
        // Not awaited: the playback-stopped event may fire on a driver thread, and the work is
        // queued onto the device thread.
        _deviceThread.Invoke(() =>
        {
            // Stale: something reopened the device since this one stopped.
            if (_device != device) return;

            CloseDevice();
            SetStatus(_status with
            {
                State = DeviceState.Error,
                Error = "The device stopped: " + (error?.Message ?? "no reason given"),
            });
        });
    }

    private void SetStatus(DeviceStatusEvent status)
    {
        var previous = _status;
        _status = status;
        // Only real changes are logged, but the status is still sent every time so the client
        // always gets the latest value.
        if (previous.State != status.State || previous.Error != status.Error || previous.DeviceName != status.DeviceName)
        {
            if (status.State == DeviceState.Running)
                _logger.LogInformation("Audio device running: {Backend} '{Device}', {Rate} Hz, {Outputs} outputs, buffer {Frames} frames",
                    status.Backend, status.DeviceName, status.SampleRate, status.OutputNames.Count, status.FramesPerBuffer);
            else if (status.State is DeviceState.Error or DeviceState.NotResponding)
                _logger.LogWarning("Audio device {State}: {Error}", status.State, status.Error);
            else
                _logger.LogInformation("Audio device closed");
        }
        Send(status);
    }

    // -------------------------------------------------------------------------
    // Meters and transport - pushed on a timer

    private async Task MeterLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(MeterInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            // Driver resets are handled here and not in the driver's own callback; that tick then
            // skips the meters because the device is being replaced.
            if (_resetRequested && _desired is { } desired)
            {
                _resetRequested = false;
                await ReopenAfterResetAsync(desired);
                continue;
            }

            ReportTransport();
            _songs.CollectRetired();

            var mixer = _mixer;
            var status = _status;
            if (mixer is { } && status.State == DeviceState.Running)
            {
                var window = mixer.Stats.TakeWindow();
                // Counts ticks in a row with no audio callback; at 100 ms a tick, 10 silent ticks
                // is about one second.
                _silentTicks = window.Callbacks == 0 ? _silentTicks + 1 : 0;
                Send(new MetersEvent(window.PeakDb, window.BufferMs, window.Dropouts,
                    window.LateCallbacks, window.WorstCallbackMs));

                // A backend that does not report its buffer size gets it measured from the
                // callback cadence.
                if (status.FramesPerBuffer == 0 && window.Callbacks > 0)
                {
                    // Worked example: a 5.333 ms callback interval at 48000 Hz gives round(5.333 ×
                    // 48000 / 1000) = 256 frames.
                    int measured = (int)Math.Round(window.BufferMs * status.SampleRate / 1000.0);
                    // Set directly instead of through SetStatus, so measuring the buffer does not
                    // write a log line; the client still gets the new status. It is set only if
                    // the device thread has not changed the status since it was read.
                    var measuredStatus = status with { FramesPerBuffer = measured };
                    if (Interlocked.CompareExchange(ref _status, measuredStatus, status) == status)
                        Send(measuredStatus);
                }

                // The counter is reset first so the next device starts counting from zero.
                if (_silentTicks >= SilentTicksBeforeNotResponding)
                {
                    _silentTicks = 0;
                    await _deviceThread.Invoke(() =>
                    {
                        CloseDevice();
                        SetStatus(_status with
                        {
                            State = DeviceState.NotResponding,
                            Error = "The device stopped responding (unplugged?)",
                        });
                    });
                }
            }
            else if (_desired is { } wanted && status.State is DeviceState.Error or DeviceState.NotResponding)
            {
                // The device failed or stopped responding. Retry softly.
                if (DateTime.UtcNow - _lastOpenAttemptUtc >= RetryInterval)
                    await _deviceThread.Invoke(() =>
                    {
                        // Checked again on the device thread: a close or a new open command may
                        // have come in since the tick decided to retry.
                        if (_desired == wanted && _device is null) OpenDevice(wanted);
                    });
            }
        }
    }

    /// <summary>
    /// The driver asked us to reopen (buffer size or sample rate changed under us). Runs from the
    /// meter loop, not from the driver's callback.
    /// </summary>
    private async Task ReopenAfterResetAsync(OpenDeviceCommand desired)
    {
        var now = DateTime.UtcNow;
        // A fixed window starting at the first reset; after 30 s quiet, the count starts again.
        if (now - _resetWindowStartUtc > ResetWindow)
        {
            _resetWindowStartUtc = now;
            _resetReopensInWindow = 0;
        }
        if (++_resetReopensInWindow > MaxResetReopensPerWindow)
        {
            // The warning is logged once per window, on the first reset over the limit, and not
            // for each later one.
            if (_resetReopensInWindow == MaxResetReopensPerWindow + 1)
                _logger.LogWarning("The ASIO driver keeps asking for resets - ignoring them for now");
            return;
        }

        _logger.LogInformation("ASIO driver asked for a reset (buffer size or rate changed) - reopening");
        await _deviceThread.Invoke(() =>
        {
            // Skipped if the client asked for a different device or a close while this was queued.
            if (_desired == desired) OpenDevice(desired, resume: true);
        });
    }

    /// <summary>
    /// Pushes transport changes to the server: playback starts/stops, applied segues, song changes,
    /// and a natural end-of-song. <paramref name="force"/> re-states the current transport - used on
    /// connect so a newly connected server learns what is playing and where.
    /// </summary>
    private void ReportTransport(bool force = false)
    {
        var mixer = _mixer;
        if (mixer is null)
        {
            if (force) Send(new TransportEvent(null, false, 0, false, null));
            return;
        }

        var segued = mixer.TakeSegued();
        var song = mixer.Song;
        bool playing = mixer.IsPlaying;
        // TakeSegued and TakeEnded are always called, even when nothing is reported, so each flag
        // is consumed once and never repeats.
        bool ended = mixer.TakeEnded();
        // While playing, a report goes out every tick so the position keeps moving; when stopped,
        // only changes are sent.
        if (!force && !playing && !ended && !segued.HasValue && playing == _reportedPlaying && song?.Id == _reportedSongId)
            return;

        _reportedPlaying = playing;
        _reportedSongId = song?.Id;
        Send(new TransportEvent(song?.Id, playing, (double)mixer.PositionFrames / mixer.SampleRate, ended, segued));

        if (segued is not null)
            _logger.LogInformation("Segue: song {From} ended, went on with {To}", segued, song?.Id);

        if (playing && song is not null)
        {
            // Track peaks are pushed alongside the transport.
            Send(new TrackMetersEvent(song.Id, song.Tracks.ToDictionary(t => t.Id,
                t => CallbackStats.ToDb(t.TakePeak()))));
        }
    }
}
