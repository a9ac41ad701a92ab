using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using Microsoft.Extensions.Options;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Midi;

/// <summary>
/// These are the appsettings values bound from the "Midi" section. Each one is only a fallback for
/// the matching stored IntegrationSettings value.
/// </summary>
public class MidiListenerOptions
{
    public const string SectionName = "Midi";

    public bool Enabled { get; set; }

    /// <summary>
    /// Name of the MIDI input device to listen on, as shown under "MIDI Status". Also used by the
    /// auto-reconnect logic, which watches the available list for this device coming back if it
    /// gets unplugged-and-replugged.
    /// </summary>
    public string? InputDeviceName { get; set; }

    /// <summary>
    /// Optional MIDI channel filter (0-15, as on the Settings page). When null, messages on every
    /// channel are honored.
    /// </summary>
    public int? Channel { get; set; }
}

/// <summary>
/// Opens a MIDI input device via DryWetMIDI and feeds incoming Note On messages into
/// <see cref="MidiTriggerResolver"/>, which routes cues to whichever setlist parts have them bound.
///
/// Listening is controlled by two settings, both editable without restarting the app (from the
/// MIDI Status page):
/// • <c>Enabled</c> – master switch. When off the watchdog leaves the device alone.
/// • <c>InputDeviceName</c> – which device to listen on.
///
/// While enabled and a device name is set, a once-per-second supervisor refreshes
/// <see cref="AvailableDeviceNames"/> and opens the configured device when it appears, or reopens
/// it after it was unplugged and replugged.
///
/// Stays silent if no input port is present, if the configured name doesn't match any port, or if
/// the OS refuses to open the port. None of those conditions throw back to
/// <see cref="IHostedService"/>; they only log, so re-plugging a device or fixing the setting
/// fixes things without an app restart.
/// </summary>
public class MidiListenerService : IHostedService, IDisposable
{
    /// <summary>How often the supervisor re-scans the available devices.</summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(1);

    private readonly MidiListenerOptions _options;
    private readonly MidiTriggerResolver _resolver;
    private readonly IAppDataStore _store;
    private readonly ILogger<MidiListenerService> _logger;
    private readonly object _lock = new();

    private InputDevice? _inputDevice;
    private string? _openDeviceName;
    // The always-up supervisor. While MIDI is enabled and a device name is set, it re-scans the
    // available list every WatchdogInterval and opens the configured port when it appears, so a
    // MIDI controller can simply be replugged without an app restart.
    private Timer? _watchdog;
    /// <summary>
    /// This is 1 while a tick runs. Timer callbacks can overlap when a scan takes longer than the
    /// one-second interval.
    /// </summary>
    private int _watchdogBusy;
    private HashSet<string>? _lastSeenNames;
    /// <summary>
    /// This counts scans in a row where the open port is missing. One miss is tolerated before the
    /// device is dropped.
    /// </summary>
    private int _missingTicks;
    /// <summary>
    /// This holds the last reconnect error message, so repeated failures with the same message log
    /// once, not every second.
    /// </summary>
    private string? _lastReportedProblem;

    public MidiListenerService(
        IOptions<MidiListenerOptions> options,
        MidiTriggerResolver resolver,
        IAppDataStore store,
        ILogger<MidiListenerService> logger)
    {
        _options = options.Value;
        _resolver = resolver;
        _store = store;
        _logger = logger;
    }

    /// <summary>Whether the MIDI listener should be on (settings value, falling back to appsettings).</summary>
    public bool Enabled => _store.Current.IntegrationSettings?.MidiInputEnabled ?? _options.Enabled;

    /// <summary>The configured MIDI device name (settings value, falling back to appsettings).</summary>
    public string? ConfiguredDeviceName => _store.Current.IntegrationSettings?.MidiInputDeviceName ?? _options.InputDeviceName;

    /// <summary>The configured MIDI channel filter (settings value, falling back to appsettings).</summary>
    public int? ConfiguredChannel => _store.Current.IntegrationSettings?.MidiInputChannel ?? _options.Channel;

    /// <summary>Whether the configured input device is currently open for listening.</summary>
    public bool IsDeviceOpen => _inputDevice is not null;

    /// <summary>The error from the most recent device scan, or null if the last scan worked.</summary>
    public string? LastScanError { get; private set; }

    /// <summary>
    /// The MIDI input device names seen in the most recent scan.
    /// </summary>
    public IReadOnlyList<string> AvailableDeviceNames { get; private set; } = [];

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The timer starts even while disabled, so turning MIDI on later is picked up by ticks
        // without a restart.
        _watchdog = new Timer(OnWatchdogTick, null, WatchdogInterval, WatchdogInterval);
        if (!Enabled)
        {
            _logger.LogInformation("MIDI listener is off (turn it on from the Settings page once a MIDI input device is set up)");
            return Task.CompletedTask;
        }
        TryOpenDevice();
        return Task.CompletedTask;
    }

    /// <summary>Turns the listener on or off, persists it, and (re)engages/parks the device.</summary>
    public Task SetEnabledAsync(bool enabled)
    {
        // Settings are created on first write. From then on their values take precedence over
        // appsettings.
        var settings = _store.Current.IntegrationSettings ??= new IntegrationSettings();
        settings.MidiInputEnabled = enabled;
        _store.NotifyChanged();

        // Enabling opens off the caller's thread. Disabling closes inline so no more events fire
        // after this returns.
        if (enabled) return Task.Run(TryOpenDevice);
        CloseDevice();
        return Task.CompletedTask;
    }

    /// <summary>Sets the MIDI device name, persists it, and reopens on the new device if the listener is on.</summary>
    public Task SetDeviceNameAsync(string? deviceName)
    {
        var settings = _store.Current.IntegrationSettings ??= new IntegrationSettings();
        settings.MidiInputDeviceName = deviceName;
        _store.NotifyChanged();

        if (!Enabled) return Task.CompletedTask;
        // The old device is closed first, because TryOpenDevice returns early while any device is
        // still held.
        CloseDevice();
        return Task.Run(TryOpenDevice);
    }

    /// <summary>Sets the MIDI channel filter (null = any channel), persists it, and applies it immediately.</summary>
    public Task SetChannelAsync(int? channel)
    {
        var settings = _store.Current.IntegrationSettings ??= new IntegrationSettings();
        settings.MidiInputChannel = channel;
        _store.NotifyChanged();
        // Nothing is reopened here. IsChannelAllowed reads the setting on every event, so the
        // filter applies to the next message.
        return Task.CompletedTask;
    }

    private void CloseDevice(bool announce = true)
    {
        InputDevice? device;
        // The fields are cleared under the lock, but the dispose happens outside it, so a slow
        // driver close never blocks other paths.
        lock (_lock)
        {
            device = _inputDevice;
            _inputDevice = null;
            _openDeviceName = null;
        }
        if (device is null) return;

        DisposeDeviceQuietly(device);
        if (announce) _logger.LogInformation("MIDI listener turned off");
    }

    private void DisposeDeviceQuietly(InputDevice device)
    {
        try
        {
            // Unsubscribing first stops late events reaching the resolver during shutdown. Each
            // step is guarded on its own so one failure doesn't skip the others.
            device.EventReceived -= OnEventReceived;
        }
        catch { /* device may already be in a bad state */ }

        try
        {
            device.StopEventsListening();
        }
        catch { /* the device may already be closed; that's fine */ }

        try
        {
            device.Dispose();
        }
        catch { /* the device may already be closed; that's fine */ }
    }

    /// <summary>
    /// Tries to open the configured device if none is open; does nothing if a device is already open.
    /// Runs off the request thread so a slow driver open can't delay the response. Kept public for
    /// anything that wants a forced, immediate re-check without waiting for the next watchdog tick.
    /// </summary>
    public Task RefreshAsync() { lock (_lock) if (_inputDevice is not null) return Task.CompletedTask; return Task.Run(TryOpenDevice); }

    private void TryOpenDevice()
    {
        lock (_lock)
        {
            // This is only a quick early exit. Two callers can both get past it, and
            // OpenNamedDevice settles which one wins.
            if (_inputDevice is not null) return;
        }

        var available = GetAvailableDeviceNames();
        AvailableDeviceNames = available;
        _logger.LogInformation("MIDI input devices visible to this app right now: {Devices}",
            available.Count > 0 ? string.Join(", ", available.Select(n => $"'{n}'")) : "(none found)");

        var configured = ConfiguredDeviceName;
        if (string.IsNullOrWhiteSpace(configured))
        {
            _logger.LogError("No MIDI input device is set - pick one on the Settings page under MIDI Status once a MIDI input device is set up.");
            return;
        }

        // The resolved name can differ from the configured one, for example when the OS renamed
        // the port.
        var openName = MidiPortNames.Resolve(configured, available);
        if (openName is null)
        {
            // Nothing matched the configured name - try to open it as given anyway. The
            // auto-reconnect watchdog keeps retrying, and once the port appears it picks it up.
            _logger.LogWarning(
                "The configured MIDI input device is '{Configured}', which doesn't exactly match any device in the list above. Double-check for typos or extra whitespace, or pick the exact name from the Settings page's dropdown. (The auto-reconnect will keep looking for it every second.)",
                configured);
            // The configured name is tried as given. If it fails, the error is logged and the
            // watchdog keeps retrying.
            openName = configured;
        }
        else if (openName != configured)
        {
            _logger.LogInformation("Using MIDI input port '{Actual}' for the configured device '{Configured}' - Windows renamed the port, usually after the device was unplugged and replugged.",
                openName, configured);
        }

        OpenNamedDevice(openName, isReconnect: false);
    }

    private bool OpenNamedDevice(string openName, bool isReconnect)
    {
        InputDevice? device = null;
        try
        {
            device = InputDevice.GetByName(openName);
            device.EventReceived += OnEventReceived;
            device.StartEventsListening();

            bool raceLost;
            lock (_lock)
            {
                // Only the first opener stores its device. The loser disposes its own connection
                // and still reports success.
                raceLost = _inputDevice is not null;
                if (!raceLost)
                {
                    _inputDevice = device;
                    _openDeviceName = openName;
                }
            }

            // Another path may already have opened a device and won this race. Keep that device
            // and discard the extra connection we just built.
            if (raceLost)
            {
                DisposeDeviceQuietly(device);
                return true;
            }

            // This resets the dedupe, so a later failure is logged again.
            _lastReportedProblem = null;
            _logger.LogInformation(
                "MIDI listener {Status} on input device '{Device}', watching for Program Change, Control Change and Note On messages{ChannelNote}",
                isReconnect ? "RECONNECTED" : "ready",
                device.Name,
                ConfiguredChannel is { } channel ? $" on channel {channel}" : " on any channel");
            return true;
        }
        catch (Exception ex)
        {
            if (device is not null) DisposeDeviceQuietly(device);

            // User-triggered opens log every failure in full. Watchdog retries log only when the
            // message changes.
            if (!isReconnect)
                _logger.LogError(ex, "Could not open MIDI input device '{Device}' - locator cues won't be received over MIDI until this is resolved; the rest of the app is unaffected. (The auto-reconnect will keep trying every second.)", openName);
            else if (_lastReportedProblem != ex.Message)
            {
                _lastReportedProblem = ex.Message;
                _logger.LogWarning("Auto-reconnect: couldn't open MIDI input device '{Device}' yet ({Reason}) - will keep trying every second. If another program (a DAW, MIDI-OX, ...) has it open, close it there.", openName, ex.Message);
            }
            return false;
        }
    }

    /// <summary>Forces an immediate close/reopen of the configured device. When the listener is off it only refreshes the device list.</summary>
    public Task ReconnectAsync() =>
        Task.Run(() =>
        {
            // If MIDI isn't wanted, just refresh the list so the UI shows what's currently plugged in.
            if (!Enabled)
            {
                var found = ScanNames();
                // A failed scan keeps the previous list instead of blanking it.
                AvailableDeviceNames = found ?? AvailableDeviceNames;
                return;
            }
            CloseDevice(false);
            // This resets the miss count so the new connection starts with a clean count.
            _missingTicks = 0;
            TryOpenDevice();
        });

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _watchdog?.Dispose();
        _watchdog = null;
        CloseDevice();
        return Task.CompletedTask;
    }

    private List<string> GetAvailableDeviceNames()
    {
        try
        {
            // Each scanned device is disposed once its name is read.
            var names = InputDevice.GetAll().Select(d => { using (d) return d.Name; }).ToList();
            LastScanError = null;
            return names;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate available MIDI input devices.");
            LastScanError = ex.Message;
            return [];
        }
    }

    private void OnEventReceived(object? sender, MidiEventReceivedEventArgs e)
    {
        // Only Note On with a velocity above zero triggers a cue; Note Off and Note On at
        // velocity 0 are ignored.
        int note;
        FourBitNumber channel;
        switch (e.Event)
        {
            // A Note On with velocity 0 is treated as Note Off and falls through to the empty case
            // below.
            case NoteOnEvent noteOn when noteOn.Velocity > 0:
                channel = noteOn.Channel;
                var allowed = IsChannelAllowed(channel);
                note = (byte)noteOn.NoteNumber;
                _logger.LogDebug("Received Note On {Note} (velocity {Velocity}) on channel {Channel} (channel allowed: {Allowed})", note, (int)(byte)noteOn.Velocity, (int)(byte)channel, allowed);
                if (!allowed) return;
                _resolver.ApplyNoteOn(note, (byte)channel);
                break;
            case NoteOnEvent:
            case NoteOffEvent:
                break;
            default:
                _logger.LogDebug("Received a MIDI event that isn't Note On/Off: {EventType}", e.Event.GetType().Name);
                break;
        }
    }

    private bool IsChannelAllowed(FourBitNumber channel) =>
        ConfiguredChannel is not { } wanted || (byte)channel == wanted;

    public void Dispose()
    {
        _watchdog?.Dispose();
        _inputDevice?.Dispose();
    }

    // ---------------------------------------------------------------------
    // Supervisor tick: keep the device-name list fresh, and reopen
    // when the device is there again.
    // ---------------------------------------------------------------------
    private void OnWatchdogTick(object? state)
    {
        // Exchange sets the flag and returns the old value in one step, so only one tick runs
        // CheckConnection at a time.
        if (Interlocked.Exchange(ref _watchdogBusy, 1) == 1) return;     // a previous tick is still running
        try { CheckConnection(); }
        catch (Exception ex) { _logger.LogDebug(ex, "MIDI input watchdog tick failed"); }
        finally { Volatile.Write(ref _watchdogBusy, 0); }
    }

    private void CheckConnection()
    {
        if (!Enabled) return;                          // turned off: don't touch the device
        var configured = ConfiguredDeviceName;
        if (string.IsNullOrWhiteSpace(configured)) return;   // nothing to (re)connect to yet - wait for the admin

        // A failed scan returns null here, which is distinct from an empty list, so a failed
        // enumeration never counts as the device being missing.
        var available = ScanNames();
        if (available is null) return;                 // scan failed - try next tick
        AvailableDeviceNames = available;              // always show up-to-date names, connected or not

        var previouslySeen = _lastSeenNames;
        // The snapshot is taken before any reconnect, so next tick's "newly appeared" test
        // compares against this scan.
        _lastSeenNames = new HashSet<string>(available, StringComparer.Ordinal);

        string? openName;
        lock (_lock) openName = _inputDevice is null ? null : _openDeviceName;

        // If the port we hold has been missing from the list for two scans in a row, or a matching
        // device newly appeared while ours still looks open (an unplug-and-replug that was never
        // reported), drop the stale connection and fall through to reconnect.
        if (openName is not null)
        {
            if (!available.Contains(openName))
            {
                ++_missingTicks;
                // The first miss only counts. On the second consecutive missing scan the device is
                // dropped, so each unplug takes about two seconds to detect.
                if (_missingTicks < 2) return;
            }
            else
            {
                _missingTicks = 0;
                // The test needs an earlier snapshot, so the first tick after start can never flag
                // a replug.
                var looksGone = previouslySeen is not null && available.Any(n =>
                    n != openName
                    && !previouslySeen.Contains(n)
                    && MidiPortNames.IsSameDevice(n, openName));
                if (!looksGone) return;      // still listening normally
            }
            _logger.LogWarning("MIDI input device '{Device}' was disconnected or replugged - dropping the stale connection and reconnecting.", openName);
            CloseDevice(announce: false);
            _missingTicks = 0;
            // The list is rescanned after the close, since closing can change which ports are
            // listed. If the rescan fails, the earlier list is used.
            available = ScanNames() ?? available;
            AvailableDeviceNames = available;
        }

        var candidate = MidiPortNames.Resolve(configured, available);
        // When nothing matches, the watchdog waits instead of opening the raw name like
        // TryOpenDevice does, which keeps reconnect failures out of the log.
        if (candidate is null) return;                 // configured device not plugged in yet - wait
        OpenNamedDevice(candidate, isReconnect: true);
    }

    private List<string>? ScanNames()
    {
        try
        {
            // Each scanned device is disposed once its name is read.
            var names = InputDevice.GetAll().Select(d => { using (d) return d.Name; }).ToList();
            LastScanError = null;
            return names;
        }
        catch (Exception ex)
        {
            LastScanError = ex.Message;
            _logger.LogDebug(ex, "Quiet MIDI input device scan failed");
            return null;
        }
    }
}
