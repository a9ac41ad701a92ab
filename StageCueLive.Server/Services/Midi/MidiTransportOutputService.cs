using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using Microsoft.Extensions.Options;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Midi;

/// <summary>
/// Hosted service that owns the server's MIDI output connections: the shared
/// primary device chosen on the Settings page, plus each musician's own output
/// device. A one-second watchdog reopens connections whose port vanished or
/// was replugged.
///
/// The service is a <see cref="IHostedService"/> that survives start/stop and
/// gracefully no-ops when disabled. <see cref="SendControlChange"/>,
/// <see cref="SendProgramChange"/>, <see cref="SendNoteOn"/> and
/// <see cref="SendNoteOff"/> are the public send entry points.
/// </summary>
public class MidiTransportOutputService : IHostedService, IDisposable
{
    // DryWetMidi documents its device wrappers (OutputDevice / InputDevice) as
    // NOT thread-safe, and SendEvent writes to a real OS MIDI port — two threads
    // sending on the same handle at once can interleave mid-message. Callers
    // here can be concurrent (the Settings page, a musician's own
    // SendMidiViaServerOutput cue, and the auto-reconnect watchdog timer) — so
    // the device pointers are protected by _lock, and each send captures its
    // device reference under the lock and then sends on that local snapshot,
    // holding the lock again for the send itself.
    private readonly MidiTransportOutputOptions _options;
    private readonly IAppDataStore _store;
    private readonly ILogger<MidiTransportOutputService> _logger;
    private OutputDevice? _outputDevice;
    // The resolved port name the open primary connection was made with —
    // tracked so the watchdog can tell whether the open connection is stale.
    private string? _primaryOpenName;
    // Connections for musicians' own output devices (their SendMidiViaServerOutput
    // actions), keyed by the device name the musician chose. A null value remembers
    // a name that failed to open. All of them are disposed with the service.
    private readonly Dictionary<string, OutputDevice?> _additionalDevices = new(StringComparer.Ordinal);
    // The OPEN failure reason per additional device (e.g. "sharing violation" when another program
    // holds the port) — the Settings test-button dialog shows it so the musician knows *why*, not just
    // that nothing opened. Cleared again when the device opens.
    private readonly Dictionary<string, string> _additionalDeviceErrors = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    // The exact (port) name each ADDITIONAL connection was opened with, so the
    // auto-reconnect watchdog can tell whether that open connection is still
    // plugged in and re-open it if not.
    private readonly Dictionary<string, string> _additionalOpenNames = new(StringComparer.Ordinal);
    // Watchdog: accepts "looks gone" only after this many consecutive
    // ticks, so a transient blip in the OS port list (USB hub hiccup, the
    // app/DAW probing devices) doesn't cycle a healthy connection.
    private readonly Dictionary<string, int> _missingTicks = new(StringComparer.Ordinal);
    // Throttle for the watchdog's quiet reconnect attempts: logs a given
    // device's open failure only when the reason changes, so a DAW hogging
    // the port doesn't flood the log every second. Cleared when the device
    // opens OK.
    private readonly Dictionary<string, string> _lastReportedProblems = new(StringComparer.Ordinal);
    /// <summary>
    /// The leading NUL character keeps this key apart from the musicians' device names, which share
    /// _missingTicks and _lastReportedProblems with it as keys.
    /// </summary>
    private const string PrimaryKey = "\0primary";
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(1);
    private Timer? _watchdog;
    private int _watchdogBusy;
    private HashSet<string>? _lastSeenNames;

    public MidiTransportOutputService(IOptions<MidiTransportOutputOptions> options, IAppDataStore store, ILogger<MidiTransportOutputService> logger)
    {
        _options = options.Value;
        _store = store;
        _logger = logger;
    }

    /// <summary>Diagnostic: the port names returned by the most recent
    /// <c>OutputDevice.GetAll()</c> scan (refreshed on start/reconnect/refresh/watchdog tick).
    /// Lets a musician with an "X device didn't open" complaint see *exactly* what Windows
    /// offers right now.</summary>
    public IReadOnlyList<string> AvailableDeviceNames { get; private set; } = new List<string>();

    // Set by every device scan so a failed OutputDevice.GetAll() keeps its
    // actual exception message for the diagnostics dialog instead of being
    // lost in a log line. Null again after any successful scan.
    // Diagnostics-only; nothing acts on it.
    public string? LastScanError { get; private set; }
    private void RefreshAdditionalDevices()
    {
        var wanted = _store.Current.Musicians.Select(m => m.MidiOutputDeviceName)
            .Where(name => !string.IsNullOrWhiteSpace(name) && name != ConfiguredDeviceName).Distinct().ToList();

        List<OutputDevice> released;
        lock (_lock)
        {
            var stale = _additionalDevices.Keys.Except(wanted).ToList();
            // Null placeholders have nothing to dispose and are simply dropped with their keys.
            released = stale.Select(n => _additionalDevices[n]).Where(d => d is not null).Select(d => d!).ToList();
            foreach (var name in stale)
            {
                _additionalDevices.Remove(name);
                _additionalDeviceErrors.Remove(name);
                _additionalOpenNames.Remove(name);
            }
        }

        // Dispose outside the lock, like CloseAllAdditionalDevices.
        foreach (var device in released)
            DisposeQuietly(device);

        // Stale connections above are released even when output is off. Only the opening step is
        // skipped.
        if (!Enabled)
            return;

        foreach (var name in wanted)
        {
            lock (_lock)
            {
                // Drop a placeholder left behind by a failed open (a null value
                // remembers which name failed) so EnsureAdditionalDeviceOpen actually
                // retries it — otherwise it'd see a key already present and return without trying.
                if (_additionalDevices.TryGetValue(name!, out var existing) && existing is null)
                    _additionalDevices.Remove(name!);
            }
            EnsureAdditionalDeviceOpen(name!);
        }
    }
    private void EnsureAdditionalDeviceOpen(string deviceName)
    {
        lock (_lock)
        {
            // A null placeholder also counts as present, so a name that failed to open is not
            // retried from the send path on every message. RefreshAdditionalDevices and the
            // watchdog do the retrying.
            if (_additionalDevices.ContainsKey(deviceName))
                return;
        }

        var availableNames = ScanNames();
        // A failed scan (null) falls back to the last known list. If Resolve finds no match, the
        // saved name is tried as it stands.
        var resolved = MidiPortNames.Resolve(deviceName, availableNames ?? AvailableDeviceNames) ?? deviceName;
        string? failureReason = null;
        OutputDevice? opened;
        try
        {
            opened = OutputDevice.GetByName(resolved);
            _logger.LogInformation("MIDI output ready on additional device '{Device}' (for a musician's SendMidiViaServerOutput actions)", resolved);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open MIDI output device '{Device}' for a musician's SendMidiViaServerOutput action - that musician's cues won't be sent until this is resolved; the rest of the app is unaffected.", deviceName);
            opened = null;
            failureReason = ex.Message;
        }

        // The open above ran outside the lock, so another thread may have filled the slot in the
        // meantime. The earlier entry wins and our new handle is disposed.
        lock (_lock)
        {
            if (_additionalDevices.ContainsKey(deviceName))
            {
                DisposeQuietly(opened);
                return;
            }
            _additionalDevices[deviceName] = opened;
            // The open name is kept only for a live handle, because the watchdog checks only
            // handles that have a name.
            if (opened is not null) _additionalOpenNames[deviceName] = resolved;
            else _additionalOpenNames.Remove(deviceName);
            if (failureReason is null) _additionalDeviceErrors.Remove(deviceName);
            else _additionalDeviceErrors[deviceName] = failureReason;
        }
    }

    /// <summary>Why we can't talk to <paramref name="deviceName"/> right now, in words a
    /// musician can act on — or <c>null</c> if their connection is already open and healthy.</summary>
    public string? DescribeNamedDeviceProblem(string? deviceName)
    {
        if (IsNamedDeviceOpen(deviceName)) return null;
        if (!Enabled)
            return "MIDI output is switched off - turn on the MIDI \"Output\" switch on the Settings page; nothing opens while it's off.";
        // A blank name or the configured name both mean the primary connection, the same rule
        // ResolveDevice uses.
        var isPrimary = string.IsNullOrWhiteSpace(deviceName) || deviceName == ConfiguredDeviceName;
        if (isPrimary)
        {
            return string.IsNullOrWhiteSpace(ConfiguredDeviceName)
                ? "No MIDI output device is selected on the Settings page."
                : $"'{ConfiguredDeviceName}' isn't open - see the Settings page's MIDI Output status for details.";
        }
        string? reason;
        // A stored open error is reported first because it carries the OS reason.
        lock (_lock) _additionalDeviceErrors.TryGetValue(deviceName!, out reason);
        if (reason is not null)
            return $"Windows couldn't open '{deviceName}' ({reason}). If another program (your DAW, MIDI-OX, ...) has this device open, close it there first - only one program can use a MIDI device at a time. Then press Refresh on the Settings page.";
        // This checks the list from the most recent scan, which can be up to a watchdog tick old.
        if (!AvailableDeviceNames.Contains(deviceName!))
            return $"'{deviceName}' isn't visible right now - check it's plugged in and powered on. Windows can rename a port when it moves to a different USB socket, so re-pick it from the list if so.";
        return $"'{deviceName}' hasn't been opened yet - press Refresh on the Settings page.";
    }

    public bool IsNamedDeviceOpen(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName == ConfiguredDeviceName)
            return IsDeviceOpen;
        lock (_lock) { return _additionalDevices.TryGetValue(deviceName!, out var d) && d is not null; }
    }

    private List<string> WantedAdditionalDeviceNames()
    {
        return _store.Current.Musicians.Select(m => m.MidiOutputDeviceName)
            .Where(n => !string.IsNullOrWhiteSpace(n) && n != ConfiguredDeviceName).Distinct().ToList();
    }

    // Clear the obsolete slot (so a thread-safe lookup won't see it) then
    // dispose it — used when its port has vanished or been replugged.
    private void ReleaseAdditionalDevice(string name, OutputDevice device)
    {
        lock (_lock)
        {
            // Only the exact handle that failed is released. A newer connection that a Refresh or
            // the watchdog already put in this slot is left alone.
            if (_additionalDevices.TryGetValue(name, out var current) && ReferenceEquals(current, device))
            {
                // The slot is set to null instead of being removed. This way
                // EnsureAdditionalDeviceOpen does not reopen it on the send path, and the
                // watchdog's next pass reopens it with a fresh port resolve.
                _additionalDevices[name] = null;
                _additionalOpenNames.Remove(name);
            }
        }
        DisposeQuietly(device);
    }

    /// <summary>
    /// When IntegrationSettings is null, the value from the options is used, until the first
    /// Settings change creates the settings object.
    /// </summary>
    public bool Enabled => _store.Current.IntegrationSettings?.MidiOutputEnabled ?? _options.Enabled;
    public string ConfiguredDeviceName => _store.Current.IntegrationSettings?.MidiOutputDeviceName ?? _options.OutputDeviceName;
    public bool IsDeviceOpen => _outputDevice is not null;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The watchdog loop runs for the service's whole lifetime — it notices a
        // device that comes back, or a re-plugged/re-numbered port, and reconnects
        // on its own, without anyone clicking anything.
        // (Built unconditionally so turning the switch on from the Settings page
        // later needs no service restart.)
        _watchdog = new Timer(OnWatchdogTick, null, WatchdogInterval, WatchdogInterval);

        if (!Enabled)
        {
            _logger.LogInformation("MIDI transport output is off (turn it on from the Settings page once a MIDI output device is set up)");
            return Task.CompletedTask;
        }

        TryOpenDevice();
        RefreshAdditionalDevices();
        return Task.CompletedTask;
    }

    /// <summary>Changes the MIDI-output switch at runtime, from the Settings
    /// page — persisted, then off → the device is closed and the watchdog
    /// idles, or on → a fresh open. No server restart either way.</summary>
    public Task SetEnabledAsync(bool enabled)
    {
        // The settings object is created on the first change so the switch can be saved even when
        // none existed.
        var settings = _store.Current.IntegrationSettings ??= new();
        settings.MidiOutputEnabled = enabled;
        _store.NotifyChanged();

        if (enabled)
            return Task.Run(() => { TryOpenDevice(); RefreshAdditionalDevices(); });

        // The primary is closed first, then the additional devices. Both dispose outside the lock.
        CloseDevice();
        CloseAllAdditionalDevices();
        return Task.CompletedTask;
    }

    /// <summary>Changes WHICH device is the shared default sink, from the
    /// Settings page — persisted, then while enabled cycles the connection
    /// onto the chosen port immediately (close + open — no server restart, and
    /// no waiting for the watchdog).</summary>
    public Task SetDeviceNameAsync(string? deviceName)
    {
        var settings = _store.Current.IntegrationSettings ??= new();
        settings.MidiOutputDeviceName = deviceName;
        _store.NotifyChanged();

        if (!Enabled)
            return Task.CompletedTask;

        // The primary is closed before the open so TryOpenDevice finds an empty slot. If the slot
        // were filled, it would treat it as a race and dispose the new connection.
        CloseDevice();
        return Task.Run(() => { TryOpenDevice(); RefreshAdditionalDevices(); });
    }

    private void CloseDevice(bool announce = true)
    {
        OutputDevice? old;
        lock (_lock)
        {
            old = _outputDevice;
            _outputDevice = null;
            _primaryOpenName = null;
        }
        // Nothing to close, so no "turned off" line is logged.
        if (old is null)
            return;

        DisposeQuietly(old);
        if (announce)
            _logger.LogInformation("MIDI transport output turned off");
    }

    private static void DisposeQuietly(OutputDevice? device)
    {
        if (device is null)
            return;
        // Dispose exceptions are swallowed so that closing one device never blocks closing the
        // rest.
        try { device.Dispose(); } catch { }
    }

    private void CloseAllAdditionalDevices()
    {
        // Snapshot under the lock, dispose outside it (the native close
        // shouldn't run while holding a lock the send path also takes).
        List<OutputDevice>? opened;
        lock (_lock)
        {
            opened = _additionalDevices.Values.Where(d => d is not null).Select(d => d!).ToList();
            _additionalDevices.Clear();
            _additionalDeviceErrors.Clear();
            _additionalOpenNames.Clear();
        }
        foreach (var device in opened)
            DisposeQuietly(device);
    }

    /// <summary>The Settings page's Refresh button: re-reads the port list, opens the
    /// primary device if it isn't open yet (an open primary connection is left alone),
    /// and brings the musicians' own device connections in line with the roster.</summary>
    public Task RefreshAsync() => Task.Run(() =>
    {
        bool wasOpen;
        // Only the open state is read under the lock. The scan and open run outside it.
        lock (_lock) { wasOpen = _outputDevice is not null; }
        if (wasOpen)
            AvailableDeviceNames = GetAvailableDeviceNames();   // scan doesn't disturb the open handle, so skip reopen
        else
            TryOpenDevice();                                     // closed: open (or try to)
        RefreshAdditionalDevices();                                  // the primary keeps its open connection — the refresh button promises NO blip
    });

    private void TryOpenDevice()
    {
        var availableNames = GetAvailableDeviceNames();
        AvailableDeviceNames = availableNames;
        _logger.LogInformation("MIDI output devices visible to this app right now: {Devices}",
            availableNames.Count > 0 ? string.Join(", ", availableNames.Select(n => $"'{n}'")) : "(none found)");
        var deviceName = ConfiguredDeviceName;
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            _logger.LogError("No MIDI output device is set - pick one on the Settings page under MIDI Status once a MIDI output device is set up.");
            return;
        }

        // Windows re-numerates the port suffix whenever a USB device moves to
        // another socket, so the saved name can go stale — resolve it against
        // the current port list.
        var resolvedName = MidiPortNames.Resolve(deviceName, availableNames) ?? deviceName;

        try
        {
            var device = OutputDevice.GetByName(resolvedName);
            bool race;
            // The watchdog may have opened the primary while GetByName was running. The problem
            // throttle is cleared either way, because the port did open.
            lock (_lock) { race = _outputDevice is not null; if (!race) { _outputDevice = device; _primaryOpenName = resolvedName; } _lastReportedProblems.Remove(PrimaryKey); }
            if (race) { DisposeQuietly(device); return; }   // the watchdog won the race — don't reopen, don't log a second connect
            _logger.LogInformation("MIDI transport output ready on device '{Device}'", resolvedName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Could not open MIDI output device '{Device}' - transport commands won't be sent until this is resolved; the rest of the app is unaffected. (The auto-reconnect will keep trying every second.)",
                resolvedName);
        }
    }

    // Full close + reopen of every connection (the primary and the musicians' own
    // devices), forgetting the watchdog's missing-port counts.
    public Task ReconnectAsync() => Task.Run(() =>
    {
        if (!Enabled)
        {
            // Scan-only refresh: "Refresh" promises to re-read the port
            // list either way — without this the Settings diagnostics still
            // show whatever was there at startup.
            var scanned = ScanNames();
            // A failed scan keeps the previous list instead of blanking it.
            AvailableDeviceNames = scanned ?? AvailableDeviceNames;
            return;
        }
        CloseDevice(announce: false);
        CloseAllAdditionalDevices();
        // The counts are cleared so the new connections start from zero missing ticks and are not
        // dropped on their first absence.
        lock (_lock) { _missingTicks.Clear(); }
        // The primary is reopened before the additional devices. RefreshAdditionalDevices excludes
        // the configured name, so they never compete for the same port.
        TryOpenDevice();
        RefreshAdditionalDevices();
    });

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The watchdog is stopped first so a tick cannot reopen a device while it is being closed.
        _watchdog?.Dispose();
        _watchdog = null;
        CloseDevice();
        CloseAllAdditionalDevices();
        return Task.CompletedTask;
    }

    private List<string> GetAvailableDeviceNames()
    {
        try
        {
            // Just the port NAMES, copied out — the scanned device objects are
            // not kept, and each is disposed once its name is read.
            var names = OutputDevice.GetAll().Select(d => { using (d) return d.Name; }).ToList();
            LastScanError = null;
            return names;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate available MIDI output devices.");
            LastScanError = ex.Message;
            // An empty list is returned so TryOpenDevice still logs "(none found)" and tries the
            // saved name. The reason stays in LastScanError.
            return new List<string>();
        }
    }

    public void Dispose()
    {
        // Release the ports with a clean close so the next launch's open
        // isn't rejected with "in use".
        _watchdog?.Dispose();
        _outputDevice?.Dispose();
        foreach (var d in _additionalDevices.Values)
            d?.Dispose();
    }

    /// <summary>Picks the right connection per the <c>deviceName</c> the caller already
    /// resolved via <c>CommandContext.MidiOutputDeviceName</c> (null/blank/the primary's own name →
    /// the shared <c>_outputDevice</c>; otherwise the per-musician connection, opened on
    /// demand if it wasn't already).</summary>
    private OutputDevice? ResolveDevice(string? deviceName)
    {
        // While output is off every send is a silent no-op, and no connection is opened on demand.
        if (!Enabled)
            return null;

        OutputDevice? device;
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName == ConfiguredDeviceName)
        {
            lock (_lock) device = _outputDevice;
        }
        else
        {
            // The first send to a musician's device opens it synchronously on the caller's thread.
            EnsureAdditionalDeviceOpen(deviceName!);
            lock (_lock) device = _additionalDevices.TryGetValue(deviceName!, out var d) ? d : null;
        }
        return device;
    }

    // Drops a connection that just threw on send — ownership-checked, so a send
    // that loses a race against the watchdog (or a Settings rebind) can't
    // dispose a connection the rest of the app is still using; the watchdog
    // reopens a genuinely dead port within about a second anyway.
    private void HandleSendFailure(string? deviceName, OutputDevice failedDevice)
    {
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName == ConfiguredDeviceName)
        {
            lock (_lock)
            {
                // A different handle now fills the primary slot, so the failure belongs to a
                // connection that was already replaced. Nothing is released.
                if (!ReferenceEquals(_outputDevice, failedDevice)) return;
                _outputDevice = null;
                _primaryOpenName = null;
            }
            DisposeQuietly(failedDevice);
        }
        else
        {
            ReleaseAdditionalDevice(deviceName!, failedDevice);
        }
        // With a blank deviceName the primary was used, so the configured name is logged instead.
        _logger.LogWarning("MIDI output send failed on '{Device}' - releasing the connection; auto-reconnect will reopen it within about a second.",
            string.IsNullOrWhiteSpace(deviceName) ? ConfiguredDeviceName : deviceName);
    }

    // Virtual so unit tests can subclass with assertion-capable fakes.
    public virtual void SendControlChange(int channel, int ccNumber, int ccValue, string? deviceName = null)
    {
        var outputDevice = ResolveDevice(deviceName);
        if (outputDevice is null)
            return;

        try
        {
            var controlChange = new ControlChangeEvent((SevenBitNumber)ccNumber, (SevenBitNumber)ccValue)
            {
                Channel = (FourBitNumber)channel
            };
            lock (_lock) outputDevice.SendEvent(controlChange);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MIDI CC {CcNumber}/{CcValue} on channel {Channel}",
                ccNumber, ccValue, channel);
            HandleSendFailure(deviceName, outputDevice);
        }
    }

    /// <summary>Sends an optional Bank-MSB CC 0 + Bank-LSB CC 32 prefix (in that
    /// order), then the Program-Change message itself. <paramref name="bankMsb"/>
    /// and <paramref name="bankLsb"/> are nullable so a caller that wants
    /// just the Program-Change bit (no bank change) can omit them.</summary>
    public virtual void SendProgramChange(int channel, int programNumber, int? bankMsb, int? bankLsb, string? deviceName = null)
    {
        // Bank select goes out as CC 0 (MSB), then CC 32 (LSB), then the program change. Each bank
        // CC resolves the device itself and handles its own failure, and the device for the
        // program change is resolved after them, so a connection a bank CC released is not used.
        if (bankMsb.HasValue)
            SendControlChange(channel, 0, bankMsb.Value, deviceName);
        if (bankLsb.HasValue)
            SendControlChange(channel, 32, bankLsb.Value, deviceName);

        var outputDevice = ResolveDevice(deviceName);
        if (outputDevice is null)
            return;

        try
        {
            var programChange = new ProgramChangeEvent((SevenBitNumber)programNumber)
            {
                Channel = (FourBitNumber)channel
            };
            lock (_lock) outputDevice.SendEvent(programChange);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MIDI Program Change {ProgramNumber} on channel {Channel}",
                programNumber, channel);
            HandleSendFailure(deviceName, outputDevice);
        }
    }

    /// <summary>Sends a Note-On message.</summary>
    public virtual void SendNoteOn(int channel, int noteNumber, int velocity, string? deviceName = null)
    {
        var outputDevice = ResolveDevice(deviceName);
        if (outputDevice is null)
            return;

        try
        {
            var noteOn = new NoteOnEvent((SevenBitNumber)noteNumber, (SevenBitNumber)velocity)
            {
                Channel = (FourBitNumber)channel
            };
            lock (_lock) outputDevice.SendEvent(noteOn);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MIDI Note On {NoteNumber}/{Velocity} on channel {Channel}",
                noteNumber, velocity, channel);
            HandleSendFailure(deviceName, outputDevice);
        }
    }

    /// <summary>Sends a Note-Off message. Velocity 0 is normal and
    /// the canonical way to release a note in MIDI.</summary>
    public virtual void SendNoteOff(int channel, int noteNumber, int velocity, string? deviceName = null)
    {
        var outputDevice = ResolveDevice(deviceName);
        if (outputDevice is null)
            return;

        try
        {
            var noteOff = new NoteOffEvent((SevenBitNumber)noteNumber, (SevenBitNumber)velocity)
            {
                Channel = (FourBitNumber)channel
            };
            lock (_lock) outputDevice.SendEvent(noteOff);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MIDI Note Off {NoteNumber}/{Velocity} on channel {Channel}",
                noteNumber, velocity, channel);
            HandleSendFailure(deviceName, outputDevice);
        }
    }

    private void OnWatchdogTick(object? state)
    {
        // Timer callbacks run on the thread pool and can overlap when a scan or open takes longer
        // than a second. The exchange lets only one tick run CheckConnections at a time, and the
        // finally block re-arms it.
        if (Interlocked.Exchange(ref _watchdogBusy, 1) == 1)
            return; // previous tick still running — skip this one
        try { CheckConnections(); }
        catch (Exception ex) { _logger.LogDebug(ex, "MIDI output watchdog tick failed"); }
        finally { Volatile.Write(ref _watchdogBusy, 0); }
    }

    // The connection watchdog: one cheap scan, then per connection (the
    // primary sink, plus every musician's own output connection) check
    // whether its open port is still in the OS list — QUIETLY reopening if
    // not. A re-plugged USB device can come back under a fresh port while the
    // existing handle still reports success with nobody listening.
    private void CheckConnections()
    {
        // While output is off the watchdog does not scan, so AvailableDeviceNames is refreshed
        // only by the Settings actions.
        if (!Enabled)
            return;

        var names = ScanNames();
        // A failed scan skips the whole tick, so a scan error never counts as a missing port.
        if (names is null)
            return;
        AvailableDeviceNames = names;
        var previouslySeen = _lastSeenNames;
        // The snapshot is replaced before the checks run, so the next tick compares against this
        // scan.
        _lastSeenNames = new HashSet<string>(names, StringComparer.Ordinal);

        CheckPrimaryConnection(names, previouslySeen);
        CheckAdditionalConnections(names, previouslySeen);
    }

    // A connection counts as dead when its port has been missing for TWO
    // consecutive scans — one vanished tick is just the OS list blipping (hub
    // hiccup, the DAW probing devices) — or when a new port of the same device
    // appeared beside it since the last scan (the device was re-announced
    // under a new name).
    private bool ConnectionLooksDead(string key, string openName, List<string> names,
        HashSet<string>? previouslySeen)
    {
        lock (_lock)
        {
            if (!names.Contains(openName))
            {
                // Worked count: the port is missing on tick 1, giving 1, so the connection is
                // kept; it is missing again on tick 2, giving 2, so the connection is treated as
                // dead. If the port reappears in between, line 615 resets the count.
                var ticks = (_missingTicks.GetValueOrDefault(key)) + 1;
                _missingTicks[key] = ticks;
                return ticks >= 2;
            }
            // The port is visible again: a blip (or a hang that cleared) — forget it.
            _missingTicks.Remove(key);
        }

        // A same-device port NEW since the last scan while ours is still listed.
        if (previouslySeen is not null)
        {
            // Our port is still listed, but a different port of the same device showed up since
            // the last scan. The device was re-announced, so the old handle may have no listener
            // behind it.
            return names.Any(n => n != openName && !previouslySeen.Contains(n)
                && MidiPortNames.IsSameDevice(n, openName));
        }
        return false;
    }

    private void CheckPrimaryConnection(List<string> names, HashSet<string>? previouslySeen)
    {
        var deviceName = ConfiguredDeviceName;
        if (string.IsNullOrWhiteSpace(deviceName))
            return;

        string? openName;
        // The open name only matters while a handle exists. A null name skips the dead check and
        // goes straight to the reopen attempt.
        lock (_lock) openName = _outputDevice is null ? null : _primaryOpenName;
        if (openName is not null)
        {
            if (!ConnectionLooksDead(PrimaryKey, openName, names, previouslySeen))
                return;
            _logger.LogWarning("MIDI output device '{Device}' was disconnected or replugged - dropping the stale connection and reconnecting.", openName);
            CloseDevice(announce: false);
            lock (_lock) _missingTicks.Remove(PrimaryKey);
            // The scan runs again after the close because the port list can change once the stale
            // handle is released. The old list is kept if this scan fails.
            names = ScanNames() ?? names;
            AvailableDeviceNames = names;
        }

        var resolvedName = MidiPortNames.Resolve(deviceName, names);
        // Resolve returns null when no current port matches the configured name.
        if (resolvedName is null)
            return; // gone (or never seen) — nothing to reopen; try again next tick
        // The failure is discarded because the primary has no per-device error entry.
        // DescribeNamedDeviceProblem points to the Settings status instead.
        var device = OpenQuietly(resolvedName, PrimaryKey, out _);
        if (device is null)
            return;

        bool race;
        lock (_lock)
        {
            // The manual open path may have set the primary while this tick was opening.
            race = _outputDevice is not null;
            if (!race) { _outputDevice = device; _primaryOpenName = resolvedName; }
        }
        if (race)
        {
            DisposeQuietly(device); // the manual path won the race — don't clobber its connection
            return;
        }
        _logger.LogInformation("MIDI transport output RECONNECTED on device '{Device}'", resolvedName);
    }

    private void CheckAdditionalConnections(List<string> names, HashSet<string>? previouslySeen)
    {
        // Only names still on the roster are checked. Connections that are no longer wanted stay
        // open until RefreshAdditionalDevices runs.
        foreach (var name in WantedAdditionalDeviceNames())
        {
            OutputDevice? openDevice;
            string? openName;
            lock (_lock)
            {
                _additionalDevices.TryGetValue(name, out openDevice);
                _additionalOpenNames.TryGetValue(name, out openName);
            }

            var availableNames = names;
            // A handle without its recorded open name cannot be checked and goes straight to the
            // reopen attempt below.
            if (openDevice is not null && openName is not null)
            {
                if (!ConnectionLooksDead(name, openName, names, previouslySeen))
                    continue;
                _logger.LogWarning("MIDI output device '{Device}' (a musician's own device) was disconnected or replugged - dropping the stale connection and reconnecting.", openName);
                // Force-dispose the stale connection before reopening.
                ReleaseAdditionalDevice(name, openDevice);
                lock (_lock) _missingTicks.Remove(name);
                // A fresh scan runs after the release; the tick's list is used if this scan fails.
                availableNames = ScanNames() ?? names;
            }

            var resolvedName = MidiPortNames.Resolve(name, availableNames);
            if (resolvedName is null) continue;
            var device = OpenQuietly(resolvedName, name, out var failure);
            lock (_lock)
            {
                // double-check under the lock: a Settings rebind or a manual Refresh
                // can have claimed the slot while we were scanning — never clobber it
                if (device is null)
                {
                    if (failure is not null)
                        _additionalDeviceErrors[name] = failure.Message;
                    // The null placeholder records the failed name. The error text above is what
                    // DescribeNamedDeviceProblem reports.
                    _additionalDevices[name] = null;
                    continue;
                }
                // A Refresh or a send already opened this slot, so our handle is the extra one.
                if (_additionalDevices.TryGetValue(name, out var current) && current is not null)
                {
                    DisposeQuietly(device);
                    continue;
                }
                _additionalDevices[name] = device;
                _additionalOpenNames[name] = resolvedName;
                _additionalDeviceErrors.Remove(name);
            }
            _logger.LogInformation("MIDI output RECONNECTED on additional device '{Device}' (for a musician's SendMidiViaServerOutput actions)", resolvedName);
        }
        // (connections for names no longer wanted are closed by RefreshAdditionalDevices on the
        // next settings/roster change — no need to second-guess that lifecycle here)
    }

    // Open WITHOUT the one-shot log spam TryOpenDevice/EnsureAdditionalDeviceOpen
    // do: the watchdog retries every second while a device is gone, so the
    // open failure is logged only when its reason changes (a DAW camping on
    // the port logs once, not once per second), and the success after a
    // streak of failures is logged by the caller.
    private OutputDevice? OpenQuietly(string portName, string key, out Exception? failure)
    {
        failure = null;
        try
        {
            var device = OutputDevice.GetByName(portName);
            // A successful open clears the throttle, so the next failure streak is reported again.
            lock (_lock) _lastReportedProblems.Remove(key);
            return device;
        }
        catch (Exception ex)
        {
            failure = ex;
            bool first;
            lock (_lock)
            {
                // The warning is logged when no reason is stored yet or the reason text changed.
                // For example, "in use" logs once, repeats of "in use" stay silent, and a
                // different message logs again.
                first = !_lastReportedProblems.TryGetValue(key, out var last) || last != ex.Message;
                if (first) _lastReportedProblems[key] = ex.Message;
            }
            if (first)
                _logger.LogWarning("Auto-reconnect: couldn't open MIDI output device '{Device}' yet ({Reason}) - will keep trying every second. If another program (a DAW, MIDI-OX, ...) has it open, close it there.",
                    portName, ex.Message);
            return null;
        }
    }

    // A quiet scan for the watchdog and the reconnect paths: failures are only
    // debug-logged, and null tells the caller the scan didn't complete.
    private List<string>? ScanNames()
    {
        try
        {
            var names = OutputDevice.GetAll().Select(d => { using (d) return d.Name; }).ToList();
            LastScanError = null;
            return names;
        }
        catch (Exception ex)
        {
            LastScanError = ex.Message;
            _logger.LogDebug(ex, "Quiet MIDI output device scan failed");
            // Null, rather than an empty list, keeps a failed scan from looking as if every port
            // had vanished.
            return null;   // the watchdog tick skips; diagnostics show LastScanError
        }
    }
}
