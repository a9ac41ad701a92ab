/*
 * Renders the settings page for the built-in audio engine and writes the user's edits straight
 * into the stored audio settings. Rendering reads live state from the injected engine client:
 * connection state, device list, device status and meters. Change handlers mutate the settings
 * object in place and then call Save, which only raises OnChange, so storing the settings is left
 * to the parent. Two triggers cause re-rendering: the engine's Changed event, and a 100 ms timer
 * that only does anything while the device is running so the meters move. Dispose must undo both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The built-in audio engine: which interface, which buses, the cabling and the meters.
/// Any change of the settings is reported back through <see cref="OnChange"/>.
/// </summary>
public class AudioSettingsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// The engine client supplies every live value shown here and carries out the actions behind
    /// the buttons (refresh, ping, reset counters, driver panel, reopen).
    /// </summary>
    [Inject] private AudioEngineClient Engine { get; set; } = default!;
    /// <summary>
    /// Only used through Settings, which reads Store.Current each time, so edits always land on
    /// whatever settings object is current at that moment.
    /// </summary>
    [Inject] private IAppDataStore Store { get; set; } = default!;

    /// <summary>
    /// Raised after every edit through Save; the component persists nothing itself.
    /// </summary>
    [Parameter] public EventCallback OnChange { get; set; }

    /// <summary>Sample rates offered for ASIO devices.</summary>
    private static readonly int[] SampleRates = [44_100, 48_000, 88_200, 96_000];

    /// <summary>
    /// These strings are compared with Settings.Backend, AudioDeviceInfo.Backend and
    /// DeviceStatus.Backend, and they are also the option values of the backend select, so all of
    /// these must use the same spelling.
    /// </summary>
    private const string AsioBackend = "Asio";
    private const string WasapiBackend = "Wasapi";

    /// <summary>
    /// Created in OnInitialized and disposed in Dispose; it stays null until the component
    /// initializes.
    /// </summary>
    private System.Threading.Timer? _meterTimer;

    /// <summary>
    /// No copy is made: handlers below assign to this object directly, so the new values are
    /// visible before OnChange has even run.
    /// </summary>
    private AudioSettings Settings => Store.Current.AudioSettings;

    /// <summary>
    /// Every other state (Off, NotAvailable, Starting) counts as not connected, which hides the
    /// device row and disables Refresh devices.
    /// </summary>
    private bool IsConnected => Engine.State == EngineConnectionState.Connected;

    /// <summary>The engine has opened the interface and is playing silence on it.</summary>
    private bool IsRunning => IsConnected && Engine.DeviceStatus.State == DeviceState.Running;

    /// <summary>The devices of the chosen backend.</summary>
    private List<AudioDeviceInfo> DevicesForBackend =>
        Engine.Devices.Where(d => d.Backend == Settings.Backend).ToList();

    /// <summary>
    /// How many outputs the chosen device has. Bus outputs can be chosen in advance, so
    /// the choosers offer a fixed number until the interface is open.
    /// </summary>
    private int OutputChoices => IsRunning ? Math.Max(1, Engine.DeviceStatus.OutputNames.Count) : 16;

    /// <summary>
    /// The sequence numbers must stay fixed literals tied to each call site, because the diff
    /// matches elements by them. Loops reuse the same numbers for every iteration, which is
    /// expected. A new element needs its own new number and must not shift the existing ones at run
    /// time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-section-header");
        builder.AddMarkupContent(4, "<h3>Audio interface</h3> ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn-secondary");
        // Passing the engine method directly means the click runs the refresh without any extra
        // handling here.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Engine.RefreshDevicesAsync));
        builder.AddAttribute(8, "disabled", !IsConnected);
        builder.AddAttribute(9, "title", "Look for audio interfaces again, e.g. after plugging one in");
        builder.OpenElement(10, "i");
        // The spin class is only added while the engine reports that it is still listing devices.
        builder.AddAttribute(11, "class", "bi bi-arrow-repeat " + (Engine.IsListingDevices ? "spin" : ""));
        builder.CloseElement();
        builder.AddMarkupContent(12, " Refresh devices ");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13,
            "<p class=\"hint-text\">Built-in playback plays your songs' audio from this computer through the audio interface, " +
            "with no DAW running on stage. It runs in its own background process, so the music keeps " +
            "playing even if this page or the server has a hiccup.</p> ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "midi-settings-toggle");
        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "toggle-switch");
        builder.AddAttribute(18, "title", "Switch the built-in playback engine on or off");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "checkbox");
        builder.AddAttribute(21, "checked", Settings.Enabled);
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEnabledChanged));
        builder.CloseElement();
        builder.AddMarkupContent(23, " <span class=\"toggle-slider\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(24, " <span class=\"midi-status-title\">Built-in playback engine</span>");
        builder.CloseElement();

        // Only the four shown states produce a status line; any other value renders nothing here.
        switch (Engine.State)
        {
            case EngineConnectionState.Off:
                builder.AddMarkupContent(25, "<span class=\"hint-text\">Off.</span>");
                break;
            case EngineConnectionState.NotAvailable:
                builder.AddMarkupContent(26, "<span class=\"midi-status-line status-warn\"><i class=\"bi bi-exclamation-triangle-fill\"></i> Built-in playback needs Windows. </span>");
                break;
            case EngineConnectionState.Starting:
                builder.AddMarkupContent(27, "<span class=\"midi-status-line\"><i class=\"bi bi-spinner spin\"></i> Starting the audio engine…</span>");
                break;
            case EngineConnectionState.Connected:
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "midi-status-line status-ok");
                builder.AddMarkupContent(30, "<i class=\"bi bi-check-circle-fill\"></i> Audio engine running");
                // The process id is shown only when the engine reports one; otherwise an empty
                // string is added.
                builder.AddContent(31, Engine.EngineProcessId is int processId ? $" (process {processId})" : "");
                builder.AddMarkupContent(32, " ");
                // The restart count appears only after at least one restart; with zero restarts
                // nothing is shown.
                builder.AddContent(33, Engine.Restarts > 0 ? $" - restarted {Engine.Restarts}x since the server started" : "");
                builder.CloseElement();
                break;
        }

        // The last error is hidden once the engine is connected, so a stale message from an
        // earlier failed start does not sit next to a healthy status.
        if (!string.IsNullOrWhiteSpace(Engine.LastError) && Engine.State != EngineConnectionState.Connected)
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "midi-status-line status-error");
            builder.AddMarkupContent(36, "<i class=\"bi bi-exclamation-triangle-fill\"></i> ");
            builder.AddContent(37, Engine.LastError);
            builder.CloseElement();
        }

        // The device controls need both the setting switched on and a live connection, because the
        // device list and status come from the running engine.
        if (Settings.Enabled && IsConnected)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "audio-device-row");

            builder.OpenElement(40, "select");
            builder.AddAttribute(41, "class", "midi-device-select audio-backend-select");
            builder.AddAttribute(42, "value", Settings.Backend);
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBackendChanged));
            builder.AddAttribute(44, "title", "ASIO uses the interface's own driver and all its outputs. Windows audio works with any device, usually with 2 outputs.");
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", AsioBackend);
            builder.AddContent(47, "ASIO (recommended)");
            builder.CloseElement();
            builder.AddMarkupContent(48, " ");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", WasapiBackend);
            builder.AddContent(51, "Windows audio");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, " ");

            builder.OpenElement(53, "select");
            builder.AddAttribute(54, "class", "midi-device-select");
            builder.AddAttribute(55, "value", Settings.DeviceName ?? "");
            builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceChanged));
            builder.AddAttribute(57, "title", "Audio interface");
            // An empty DeviceName gets a blank-valued placeholder option. Picking that option
            // sends an empty value, which OnDeviceChanged turns back into null.
            if (string.IsNullOrWhiteSpace(Settings.DeviceName))
            {
                builder.OpenElement(58, "option");
                builder.AddAttribute(59, "value");
                builder.AddContent(60, "(choose a device)");
                builder.CloseElement();
            }
            else if (!DevicesForBackend.Any(d => d.Name == Settings.DeviceName))
            {
                builder.OpenElement(61, "option");
                builder.AddAttribute(62, "value", Settings.DeviceName);
                builder.AddContent(63, Settings.DeviceName);
                builder.AddContent(64, " (not found)");
                builder.CloseElement();
            }
            foreach (var device in DevicesForBackend)
            {
                builder.OpenElement(65, "option");
                builder.AddAttribute(66, "value", device.Name);
                builder.AddContent(67, DeviceLabel(device));
                builder.CloseElement();
            }
            builder.CloseElement();

            // ASIO devices get a fixed sample rate choice. Windows audio gets a buffer length in
            // milliseconds instead, and its sample rate is never offered.
            if (Settings.Backend == AsioBackend)
            {
                builder.OpenElement(68, "select");
                builder.AddAttribute(69, "class", "audio-rate-select");
                builder.AddAttribute(70, "value", Settings.SampleRate);
                builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSampleRateChanged));
                builder.AddAttribute(72, "title", "Sample rate");
                foreach (var rate in SampleRates)
                {
                    builder.OpenElement(73, "option");
                    builder.AddAttribute(74, "value", rate);
                    // The rate is shown in kHz; for example, 44100 / 1000 gives 44.1 and 48000
                    // gives 48.
                    builder.AddContent(75, rate / 1000d);
                    builder.AddContent(76, " kHz");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(77, "input");
                builder.AddAttribute(78, "type", "number");
                // The min and max here match the clamp in OnLatencyChanged, which is what actually
                // enforces the range on the stored value.
                builder.AddAttribute(79, "min", "3");
                builder.AddAttribute(80, "max", "500");
                builder.AddAttribute(81, "class", "midi-channel-input");
                builder.AddAttribute(82, "value", Settings.WasapiLatencyMs);
                builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLatencyChanged));
                builder.AddAttribute(84, "title", "Buffer in milliseconds");
                builder.CloseElement();
                builder.AddMarkupContent(85, " <span class=\"midi-channel-label\">ms buffer</span>");
            }
            builder.CloseElement();

            // The "nothing found" hint is held back while a listing is still in progress, so an
            // empty list during a refresh is not reported as missing drivers.
            if (DevicesForBackend.Count == 0 && !Engine.IsListingDevices)
            {
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "hint-text");
                builder.AddContent(88, Settings.Backend == AsioBackend
                    ? "No ASIO drivers found. Install your interface's driver from the manufacturer, or use Windows audio."
                    : "No Windows audio devices found.");
                builder.CloseElement();
            }

            builder.OpenComponent<DeviceStatusLine>(89);
            builder.AddComponentParameter(90, "Status", Engine.DeviceStatus);
            // HasDevice tells the status line whether a device has been chosen at all, separately
            // from the status the engine reports.
            builder.AddComponentParameter(91, "HasDevice", !string.IsNullOrWhiteSpace(Settings.DeviceName));
            builder.CloseComponent();

            if (IsRunning)
            {
                // Meters can be null before the engine has sent any readings, so every read below
                // falls back to 0 or "-".
                var meters = Engine.Meters;

                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "audio-counters");

                builder.OpenElement(94, "span");
                builder.AddAttribute(95, "title", "The audio driver's buffer. Bigger is safer; for playing back songs the extra delay doesn't matter.");
                builder.AddMarkupContent(96, " Buffer ");
                builder.AddContent(97, Engine.DeviceStatus.FramesPerBuffer);
                builder.AddContent(98, " frames (");
                builder.AddContent(99, BufferMs(meters));
                builder.AddMarkupContent(100, ") ");
                builder.CloseElement();
                builder.AddMarkupContent(101, " ");

                builder.OpenElement(102, "span");
                // The counter is highlighted as soon as it rises above zero; ResetCountersAsync is
                // the way to clear it again.
                builder.AddAttribute(103, "class", meters?.Dropouts > 0L ? "audio-counter-bad" : "");
                builder.AddAttribute(104, "title", "Times the engine was too late to fill a buffer: an audible glitch");
                builder.AddMarkupContent(105, " Dropouts ");
                builder.AddContent(106, meters?.Dropouts ?? 0L);
                builder.CloseElement();
                builder.AddMarkupContent(107, " ");

                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", meters?.LateCallbacks > 0L ? "audio-counter-bad" : "");
                builder.AddAttribute(110, "title", "Times the driver called much later than expected: usually an audible glitch");
                builder.AddMarkupContent(111, " Late ");
                builder.AddContent(112, meters?.LateCallbacks ?? 0L);
                builder.CloseElement();
                builder.AddMarkupContent(113, " ");

                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "title", "Slowest time the engine needed to fill one buffer");
                builder.AddMarkupContent(116, " Slowest ");
                // The slowest callback time is formatted to two decimals; 0.00 is shown when no
                // meters have arrived.
                builder.AddContent(117, (meters?.WorstCallbackMs ?? 0d).ToString("0.00"));
                builder.AddMarkupContent(118, " ms ");
                builder.CloseElement();
                builder.AddMarkupContent(119, " ");

                builder.OpenElement(120, "button");
                builder.AddAttribute(121, "class", "btn-icon");
                builder.AddAttribute(122, "title", "Reset the counters");
                builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Engine.ResetCountersAsync));
                builder.AddMarkupContent(124, "<i class=\"bi bi-arrow-repeat\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "audio-device-actions");
                // This follows the backend of the device that is actually open (DeviceStatus), not
                // the one selected in the settings, because the two can differ until the device is
                // reopened.
                if (Engine.DeviceStatus.Backend == AsioBackend)
                {
                    builder.OpenElement(127, "button");
                    builder.AddAttribute(128, "class", "btn-secondary");
                    builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Engine.ShowAsioPanelAsync));
                    builder.AddAttribute(130, "title", "Opens the interface's own driver panel, where you set the buffer size. The engine picks up the new size by itself.");
                    builder.AddMarkupContent(131, "<i class=\"bi bi-sliders\"></i> Driver panel (buffer size) ");
                    builder.CloseElement();
                }
                builder.OpenElement(132, "button");
                builder.AddAttribute(133, "class", "btn-secondary");
                // Reconnect closes and reopens the interface, for example after a cable or driver
                // change.
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Engine.ReopenDevice));
                builder.AddAttribute(135, "title", "Close and open the interface again");
                builder.AddMarkupContent(136, "<i class=\"bi bi-arrow-repeat\"></i> Reconnect ");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(137,
                    " <span class=\"hint-text\">A buffer of 256 to 512 frames is a safe choice. Nothing live goes through the engine, " +
                    "so a larger buffer costs nothing audible.</span>");
            }
        }
        // This closes the first section. The Outputs section and the bus section below are
        // siblings of it.
        builder.CloseElement();

        // The output list needs a running device, because the output names and peak readings exist
        // only while the interface is open.
        if (Settings.Enabled && IsRunning)
        {
            var outputNames = Engine.DeviceStatus.OutputNames;
            var peaks = Engine.Meters?.PeakDb;

            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "settings-section");
            builder.AddMarkupContent(140, "<div class=\"settings-section-header\"><h3>Outputs</h3></div> ");
            builder.AddMarkupContent(141, "<p class=\"hint-text\">Press <i class=\"bi bi-play-circle-fill\"></i> to hear three short beeps on that output, to check your cabling.</p> ");

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "audio-output-list");
            // The loop runs over the device's output names. Peaks are matched to them by index, so
            // the peak array can be missing or shorter than the list.
            for (var i = 0; i < outputNames.Count; i++)
            {
                // A for loop shares one variable i across all iterations, so the ping lambda needs
                // this per-iteration copy. Without it, every button would ping the value i holds
                // after the loop ends, which is outputNames.Count.
                var output = i;
                // Outputs with no reading get -120 dB, which the label below shows as "-inf" and
                // the meter shows as empty.
                var db = peaks != null && output < peaks.Length ? peaks[output] : -120f;

                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "audio-output-row");

                builder.OpenElement(146, "button");
                builder.AddAttribute(147, "class", "btn-icon");
                builder.AddAttribute(148, "title", "Ping this output");
                // The ping takes zero-based output indexes, so output 0 is the device's first
                // output.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Engine.PingAsync([output])));
                builder.AddMarkupContent(150, "<i class=\"bi bi-play-circle-fill\"></i>");
                builder.CloseElement();
                builder.AddMarkupContent(151, " ");

                builder.OpenElement(152, "span");
                builder.AddAttribute(153, "class", "audio-output-name");
                // The visible number is one-based, while output stays the zero-based index used
                // for pings and peaks.
                builder.AddContent(154, output + 1);
                builder.AddContent(155, ". ");
                builder.AddContent(156, outputNames[output]);
                builder.CloseElement();
                builder.AddMarkupContent(157, " ");

                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "audio-meter");
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "audio-meter-fill " + MeterClass(db));
                builder.AddAttribute(162, "style", "width: " + MeterPercent(db) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(163, " ");

                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "audio-meter-db");
                // Anything at or below -119 dB counts as silence and is shown as -inf; other
                // values are rounded to whole dB.
                builder.AddContent(166, db <= -119f ? "-inf" : db.ToString("0"));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The bus editor appears whenever the engine is enabled, even if it is not connected, so
        // buses can be set up before the interface is open.
        if (Settings.Enabled)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "settings-section");
            builder.AddMarkupContent(169, "<div class=\"settings-section-header\"><h3>Output buses</h3></div> ");
            builder.AddMarkupContent(170,
                "<p class=\"hint-text\">Songs' tracks are routed to these buses, for example \"Main\" to the PA and \"Click\" to the " +
                "drummer's in-ears. On a different interface you only remap the buses here, not every song.</p>");

            if (Settings.Buses.Count > 0)
            {
                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "transport-mapping-table audio-bus-table");
                builder.AddMarkupContent(173,
                    "<div class=\"transport-mapping-header\"><span>Name</span> <span>Output</span> <span>Stereo</span> <span></span> <span></span></div>");

                foreach (var bus in Settings.Buses)
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "class", "transport-mapping-row");
                    // The key ties each row to its bus, so removing a bus from the middle does not
                    // move another bus's typed text or selection into the wrong row.
                    builder.SetKey(bus.Id);

                    builder.OpenElement(176, "input");
                    builder.AddAttribute(177, "type", "text");
                    builder.AddAttribute(178, "placeholder", "e.g. Main");
                    builder.AddAttribute(179, "value", BindConverter.FormatValue(bus.Name));
                    // The binder converts the input's text to a string, stores it on the bus, and
                    // saves on every change event.
                    builder.AddAttribute(180, "onchange", EventCallback.Factory.CreateBinder(this, value =>
                    {
                        bus.Name = value;
                        return Save();
                    }, bus.Name));
                    // This tells the renderer that the binder updates value, so the field keeps
                    // the user's edit between renders.
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(181, " ");

                    builder.OpenElement(182, "select");
                    builder.AddAttribute(183, "value", bus.FirstOutput);
                    // The foreach variable is fresh in each iteration, so this lambda safely
                    // captures its own bus without the copy the output loop above needed.
                    builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnBusOutputChanged(bus, e)));
                    // The option values are one-based output numbers, matching FirstOutput. There
                    // are up to OutputChoices of them: 16 until a device runs, then the device's
                    // real output count.
                    for (var output = 1; output <= OutputChoices; output++)
                    {
                        builder.OpenElement(185, "option");
                        builder.AddAttribute(186, "value", output);
                        builder.AddContent(187, OutputLabel(output, bus.Stereo));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(188, " ");

                    builder.OpenElement(189, "input");
                    builder.AddAttribute(190, "type", "checkbox");
                    builder.AddAttribute(191, "checked", bus.Stereo);
                    builder.AddAttribute(192, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnBusStereoChanged(bus, e)));
                    builder.AddAttribute(193, "title", "Stereo: also uses the next output");
                    builder.CloseElement();
                    builder.AddMarkupContent(194, " ");

                    builder.OpenElement(195, "button");
                    builder.AddAttribute(196, "class", "btn-icon");
                    builder.AddAttribute(197, "title", "Ping this bus");
                    // Pinging needs an open device, so the button is disabled while the engine is
                    // not running, but the bus itself can still be edited.
                    builder.AddAttribute(198, "disabled", !IsRunning);
                    builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Engine.PingAsync(bus.Outputs)));
                    builder.AddMarkupContent(200, "<i class=\"bi bi-play-circle-fill\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(201, " ");

                    builder.OpenElement(202, "button");
                    builder.AddAttribute(203, "class", "btn-icon");
                    builder.AddAttribute(204, "title", "Remove this bus");
                    builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveBus(bus)));
                    builder.AddMarkupContent(206, "<i class=\"bi bi-trash\"></i>");
                    builder.CloseElement();

                    builder.CloseElement();

                    // Outputs is compared against the device's output count, the same way the ping
                    // treats these values as zero-based indexes. For example, a 2-output device
                    // with Click on output 3 has index 2, and 2 >= 2 triggers the warning.
                    if (IsRunning && bus.Outputs.Max() >= Engine.DeviceStatus.OutputNames.Count)
                    {
                        builder.OpenElement(207, "span");
                        builder.AddAttribute(208, "class", "midi-status-line status-warn");
                        builder.AddMarkupContent(209, "<i class=\"bi bi-exclamation-triangle-fill\"></i> \"");
                        builder.AddContent(210, bus.Name);
                        builder.AddMarkupContent(211, "\" uses an output this interface doesn't have. ");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "audio-device-actions");
            builder.OpenElement(214, "button");
            builder.AddAttribute(215, "class", "btn-secondary");
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddBus));
            builder.AddMarkupContent(217, "<i class=\"bi bi-plus-lg\"></i> Add bus");
            builder.CloseElement();
            // The suggested set is offered only while there are no buses, so it cannot add a
            // second Main, Click or Guide alongside existing ones.
            if (Settings.Buses.Count == 0)
            {
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "class", "btn-secondary");
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSuggestedBuses));
                builder.AddAttribute(221, "title", "Main on outputs 1-2, Click on 3, Guide on 4. You can change them afterwards.");
                builder.AddMarkupContent(222, "<i class=\"bi bi-plus-lg\"></i> Add Main, Click and Guide ");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Subscribing and starting the timer here is balanced by Dispose. Without that, the engine's
    /// event would keep calling a component that has been removed from the page.
    /// </summary>
    protected override void OnInitialized()
    {
        Engine.Changed += OnEngineChanged;
        // Re-read the meters while the device is open.
        _meterTimer = new System.Threading.Timer(
            _ => { if (IsRunning) InvokeAsync(StateHasChanged); },
            null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));

        // The device list is refreshed only when the engine is already connected at startup.
        if (IsConnected)
            Engine.RefreshDevicesAsync();
    }

    /// <summary>
    /// The engine can raise Changed from any thread, so the re-render is handed to InvokeAsync
    /// instead of calling StateHasChanged directly.
    /// </summary>
    private void OnEngineChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Engine.Changed -= OnEngineChanged;
        // Disposing the timer stops the 100 ms ticks, so no render is requested after the
        // component is gone.
        _meterTimer?.Dispose();
    }

    private Task Save() => OnChange.InvokeAsync();

    private Task OnEnabledChanged(ChangeEventArgs e)
    {
        // For a checkbox the change event carries a bool. A missing value is treated as unchecked.
        Settings.Enabled = (bool)(e.Value ?? false);
        return Save();
    }

    private Task OnBackendChanged(ChangeEventArgs e)
    {
        // A missing value falls back to ASIO. Picking the backend that is already set returns
        // early, so the chosen device is not cleared and nothing is saved.
        var backend = e.Value?.ToString() ?? AsioBackend;
        if (backend == Settings.Backend) return Task.CompletedTask;

        Settings.Backend = backend;
        // The devices of the other backend mean nothing.
        Settings.DeviceName = null;
        return Save();
    }

    private Task OnDeviceChanged(ChangeEventArgs e)
    {
        var device = e.Value?.ToString();
        // Blank or whitespace values, which come from the placeholder option, are stored as null
        // rather than as an empty name.
        Settings.DeviceName = string.IsNullOrWhiteSpace(device) ? null : device;
        return Save();
    }

    private Task OnSampleRateChanged(ChangeEventArgs e)
    {
        // Input that does not parse as a whole number is ignored, so the stored rate and OnChange
        // are left untouched.
        if (!int.TryParse(e.Value?.ToString(), out var rate)) return Task.CompletedTask;
        Settings.SampleRate = rate;
        return Save();
    }

    private Task OnLatencyChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var latency)) return Task.CompletedTask;
        // Typed values can go past the input's min and max, so the clamp is what keeps the stored
        // buffer between 3 and 500 ms; for example, 1000 becomes 500 and 1 becomes 3.
        Settings.WasapiLatencyMs = Math.Clamp(latency, 3, 500);
        return Save();
    }

    private Task OnBusOutputChanged(OutputBus bus, ChangeEventArgs e)
    {
        // The select's values are one-based output numbers, and an unparsable value leaves the bus
        // unchanged.
        if (!int.TryParse(e.Value?.ToString(), out var output)) return Task.CompletedTask;
        bus.FirstOutput = output;
        return Save();
    }

    private Task OnBusStereoChanged(OutputBus bus, ChangeEventArgs e)
    {
        // Switching stereo on keeps FirstOutput as it is; the bus then also takes the next output,
        // as the tooltip and OutputLabel show.
        bus.Stereo = (bool)(e.Value ?? false);
        return Save();
    }

    private Task AddBus()
    {
        // This places the new bus just after the highest output any bus uses. Outputs holds
        // zero-based indexes, so adding 2 gives the next one-based number. For example, Main
        // stereo on 1-2 has a highest index of 1, so the new bus starts at 3. The first bus starts
        // at 1.
        var firstOutput = Settings.Buses.Count == 0 ? 1 : Settings.Buses.Max(b => b.Outputs.Max()) + 2;
        Settings.Buses.Add(new OutputBus
        {
            Name = "",
            FirstOutput = Math.Min(firstOutput, OutputChoices),
            Stereo = false
        });
        return Save();
    }

    /// <summary>Offers Main, Click and Guide on the usual outputs to get started.</summary>
    private Task AddSuggestedBuses()
    {
        // Main takes outputs 1-2 as a stereo pair, Click takes 3 and Guide takes 4, matching the
        // tooltip on the button that calls this.
        Settings.Buses.Add(new OutputBus { Name = "Main", FirstOutput = 1, Stereo = true });
        Settings.Buses.Add(new OutputBus { Name = "Click", FirstOutput = 3, Stereo = false });
        Settings.Buses.Add(new OutputBus { Name = "Guide", FirstOutput = 4, Stereo = false });
        return Save();
    }

    private Task RemoveBus(OutputBus bus)
    {
        // Buses are removed by reference, so the exact object captured by that row's button is the
        // one taken out.
        Settings.Buses.Remove(bus);
        return Save();
    }

    /// <summary>The label of an output choice, e.g. "3. Line 3 + 4".</summary>
    private string OutputLabel(int firstOutput, bool stereo)
    {
        // With no device running there are no names, so every label is just its number.
        var names = IsRunning ? Engine.DeviceStatus.OutputNames : [];

        string Name(int output) =>
            output <= names.Count ? $"{output}. {names[output - 1]}" : $"{output}";

        return stereo ? $"{Name(firstOutput)} + {firstOutput + 1}" : Name(firstOutput);
    }

    /// <summary>
    /// A device that reports an error shows it in place of the output count. A device with 0
    /// outputs shows only its name.
    /// </summary>
    private static string DeviceLabel(AudioDeviceInfo device) =>
        device.Error is null
            ? device.Outputs > 0 ? $"{device.Name} ({device.Outputs} outputs)" : device.Name
            : $"{device.Name} (unavailable: {device.Error})";

    /// <summary>The driver's buffer in milliseconds, e.g. "5.3 ms".</summary>
    private static string BufferMs(MetersEvent? meters)
    {
        // A missing or non-positive reading shows "-"; otherwise the value is rounded to one
        // decimal, so 5.333 becomes "5.3 ms".
        if (meters is null || meters.BufferMs <= 0) return "-";
        return $"{meters.BufferMs:0.0} ms";
    }

    /// <summary>Where a peak reading of -60 dBFS to 0 dBFS sits on the meter.</summary>
    private static string MeterPercent(float db) =>
        Math.Clamp((db + 60f) / 60f * 100f, 0f, 100f)
            .ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Peaks at -1 dB or above are marked clip, and peaks from -9 up to -1 dB are marked hot; for
    /// example, -0.5 gives clip, -5 gives hot and -12 gives no class.
    /// </summary>
    private static string MeterClass(float db) =>
        db >= -1f ? "clip" : db >= -9f ? "hot" : "";
}
