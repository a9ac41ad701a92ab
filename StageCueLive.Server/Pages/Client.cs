/*
 * Blazor page at /client where a tablet picks a musician and then shows that musician's live cue.
 * The choice is stored in browser localStorage and restored on first render. Once a musician is
 * set, the page opens a SignalR hub connection, registers itself with a label and role, and
 * replaces its cue on each "CurrentCueChanged" message, while reconnect events drive the
 * connection banner and icon. A JavaScript visibility module calls ResyncAsync, which restarts a
 * dropped connection and reads the cue straight from the in-process broadcaster. After every
 * render with a musician, the MIDI output is loaded, its selection restored, and this musician's
 * cue entry handed to it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using StageCueLive.Server.Shared.Tablet;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;
using StageCueLive.Shared.Realtime;

namespace StageCueLive.Server.Pages;

[Layout(typeof(Shared.ClientLayout))]
[Route("/client")]
public class Client : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// localStorage key for the selected musician id. It is read on first render, written on
    /// selection and removed on switching.
    /// </summary>
    private const string StorageKey = "stagecuelive.musicianId";

    [Inject] private CueBroadcaster Broadcaster { get; set; } = default!;
    [Inject] private LanConnectionInfo LanInfo { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IAppDataStore Store { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private Musician? _musician;
    private HubConnection? _connection;
    private CurrentCue? _lastCue;
    private bool _connected;
    private bool _restoredFromStorage;
    /// <summary>
    /// Passed to TabletCueView as PdfRedraw. ResyncAsync increments it when the resynced cue
    /// differs from the previous one, so the child receives a new parameter value.
    /// </summary>
    private int _pdfRedraw;
    /// <summary>
    /// Assigned in OnInitialized, which runs before the first BuildRenderTree, so the render tree
    /// can pass it as non-null.
    /// </summary>
    private TabletMidiOutput _midi = default!;
    private TabletMidiMenu? _midiMenu;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no musician only the picker renders, and its choice flows into SelectMusicianAsync.
        if (_musician is null)
        {
            builder.OpenComponent<MusicianPicker>(0);
            builder.AddComponentParameter(1, "OnSelect", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Guid>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Guid>(this, SelectMusicianAsync)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "client-shell");

            if (!_connected)
            {
                builder.AddMarkupContent(4, @"<div class=""connection-banner"" role=""alert""><p class=""connection-banner-title""><i class=""bi bi-wifi-off""></i> Connection lost</p>
                <p class=""connection-banner-detail"">Cues may be out of date. Reconnecting...</p></div>");
            }

            builder.OpenElement(5, "header");
            builder.AddAttribute(6, "class", "client-header");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "client-switch-btn");
            builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SwitchMusicianAsync));
            builder.AddAttribute(10, "title", "Switch musician");
            builder.OpenElement(11, "i");
            builder.AddAttribute(12, "class", "bi " + (RoleDisplay.Icon(_musician.Role)));
            builder.AddAttribute(13, "style", "color: " + (RoleDisplay.Color(_musician.Role)));
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n                ");
            builder.OpenElement(15, "span");
            builder.AddContent(16, _musician.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n            ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "client-header-right");
            builder.OpenComponent<TabletMidiMenu>(20);
            builder.AddComponentParameter(21, "Midi", _midi);
            builder.AddComponentParameter(22, "OnSelected", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => StateHasChanged()));
            // The captured menu lets SwitchMusicianAsync close it.
            builder.AddComponentReferenceCapture(23, menu => { _midiMenu = (TabletMidiMenu)menu; });
            builder.CloseComponent();
            builder.AddMarkupContent(24, "\n\n                ");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "client-connection " + (_connected ? "connected" : "disconnected"));
            builder.AddAttribute(27, "title", _connected ? "Connected" : "Reconnecting…");
            builder.OpenElement(28, "i");
            builder.AddAttribute(29, "class", "bi " + (_connected ? "bi-wifi" : "bi-wifi-off"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n\n        ");
            builder.OpenComponent<TabletCueView>(31);
            builder.AddComponentParameter(32, "Cue", _lastCue);
            builder.AddComponentParameter(33, "Musician", _musician);
            builder.AddComponentParameter(34, "Midi", _midi);
            builder.AddComponentParameter(35, "PdfRedraw", _pdfRedraw);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        _midi = new TabletMidiOutput(JS);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag limits the localStorage restore to one attempt. It runs after render because it
        // needs JS interop.
        if (firstRender && !_restoredFromStorage)
        {
            _restoredFromStorage = true;
            var stored = await JS.InvokeAsync<string?>("localStorage.getItem", StorageKey);
            // An id that fails to parse, or that is no longer in the store, is ignored and the
            // picker stays.
            if (Guid.TryParse(stored, out var id) &&
                Store.Current.Musicians.FirstOrDefault(m => m.Id == id) is { } musician)
            {
                _musician = musician;
                await ConnectAsync();
                // Changes made in OnAfterRenderAsync do not trigger a render by themselves.
                StateHasChanged();
            }
        }

        // This runs after every render while a musician is set. SendIfNeededAsync receives this
        // musician's entry and the part id, or null for both before any cue has arrived.
        if (_musician is not null)
        {
            await EnsureVisibilitySyncAsync();
            await _midi.EnsureLoadedAsync();
            await _midi.RestoreSelectionOnceAsync();
            await _midi.SendIfNeededAsync(
                _lastCue?.Cues.FirstOrDefault(c => c.MusicianId == _musician.Id),
                _lastCue?.PartId);
        }
    }

    private IJSObjectReference? _visibilityModule;
    private IJSObjectReference? _visibilityRegistration;
    private DotNetObjectReference<Client>? _selfReference;

    /// <summary>
    /// Returns early once registered. The self reference and module are reused through ??= if an
    /// earlier attempt failed after creating them.
    /// </summary>
    private async Task EnsureVisibilitySyncAsync()
    {
        if (_visibilityRegistration is not null)
            return;

        _selfReference ??= DotNetObjectReference.Create(this);

        _visibilityModule ??= await JS.InvokeAsync<IJSObjectReference>("import", AssetUrl.Versioned("./js/visibilitySync.js"));
        _visibilityRegistration = await _visibilityModule.InvokeAsync<IJSObjectReference>("register", _selfReference);
    }

    /// <summary>
    /// Called from JavaScript, outside the renderer's context, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    [JSInvokable]
    public async Task ResyncAsync()
    {
        // Exchange sets the flag to 1 and returns the old value. If that value was already 1,
        // another resync is running and this call returns at once. The finally block resets the
        // flag on every path, including the early return when there is no musician.
        if (Interlocked.Exchange(ref _resyncRunning, 1) == 1)
            return;

        try
        {
            if (_musician is null)
                return;

            // Only a Disconnected connection is restarted; automatic reconnection handles other
            // states. With no connection, the null-conditional comparison is false and this is
            // skipped.
            if (_connection?.State == HubConnectionState.Disconnected)
            {
                // A failed start is swallowed, and the cue below is still refreshed from the
                // broadcaster.
                try
                {
                    await _connection.StartAsync();
                    _connected = true;
                    await RegisterAsync();
                }
                catch
                {
                }
            }

            var cue = Broadcaster.BuildCurrentCue();

            // CuesEqual treats null on either side as unequal, so a resync with no cue before or
            // after still bumps the counter.
            if (!CuesEqual(_lastCue, cue))
                _pdfRedraw++;

            _lastCue = cue;
            await InvokeAsync(StateHasChanged);
        }
        finally
        {
            Interlocked.Exchange(ref _resyncRunning, 0);
        }
    }

    private static bool CuesEqual(CurrentCue? a, CurrentCue? b)
    {
        if (a is null || b is null) return false;
        // Structural comparison done by serializing both cues to JSON and comparing the strings.
        return System.Text.Json.JsonSerializer.Serialize(a) == System.Text.Json.JsonSerializer.Serialize(b);
    }

    /// <summary>
    /// 0 means idle and 1 means a resync is running; it is changed only through Interlocked.
    /// </summary>
    private int _resyncRunning;

    private async Task SelectMusicianAsync(Guid id)
    {
        _musician = Store.Current.Musicians.FirstOrDefault(m => m.Id == id);
        // Persisting the id lets the next first render restore this musician.
        await JS.InvokeVoidAsync("localStorage.setItem", StorageKey, id.ToString());
        await ConnectAsync();
    }

    private async Task SwitchMusicianAsync()
    {
        // Storage is cleared first so a reload shows the picker. Then the connection is stopped
        // and disposed, and the page state is reset so the picker renders again.
        await JS.InvokeVoidAsync("localStorage.removeItem", StorageKey);
        if (_connection is not null)
        {
            await _connection.StopAsync();
            await _connection.DisposeAsync();
            _connection = null;
        }
        _musician = null;
        _connected = false;
        _lastCue = null;
        _midi.ForgetLastSent();
        _midiMenu?.Close();
    }

    private async Task ConnectAsync()
    {
        // A new connection is created for each selection, with the hub path resolved against the
        // app's base URI.
        _connection = StageCueHubClient.Create(Nav.ToAbsoluteUri("/hubs/stagecue"), LanInfo);

        // Hub handlers run outside the renderer, so re-rendering is queued with InvokeAsync and
        // the returned task is discarded.
        _connection.On<CurrentCue?>("CurrentCueChanged", cue =>
        {
            _lastCue = cue;
            _ = InvokeAsync(StateHasChanged);
        });

        _connection.Reconnecting += error =>
        {
            _connected = false;
            _ = InvokeAsync(StateHasChanged);
            return Task.CompletedTask;
        };

        // After a reconnect the server sees a new connection, so the client registers again.
        _connection.Reconnected += async _ =>
        {
            _connected = true;
            await RegisterAsync();
            await InvokeAsync(StateHasChanged);
        };

        await _connection.StartAsync();
        _connected = true;
        await RegisterAsync();
    }

    /// <summary>
    /// The label takes the form "Name (Role)", or "Client" with a null role when no musician is
    /// set. Without a connection, nothing is sent.
    /// </summary>
    private Task RegisterAsync()
    {
        var label = _musician is null ? "Client" : $"{_musician.Name} ({_musician.Role})";
        var role = _musician?.Role.ToString();
        return _connection is null
            ? Task.CompletedTask
            : _connection.SendAsync("RegisterClient", label, role);
    }

    /// <summary>
    /// The hub connection is disposed first. JSDisconnectedException is ignored when the browser
    /// side is already gone, and the MIDI output is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
            await _connection.DisposeAsync();
        if (_visibilityRegistration is not null)
        {
            try
            {
                await _visibilityRegistration.InvokeVoidAsync("dispose");
                await _visibilityRegistration.DisposeAsync();
                if (_visibilityModule is not null)
                    await _visibilityModule.DisposeAsync();
            }
            catch (Microsoft.JSInterop.JSDisconnectedException)
            {
            }
        }
        _selfReference?.Dispose();

        await _midi.DisposeAsync();
    }
}
