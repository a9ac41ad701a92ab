/*
 * Settings page whose tab switcher, MIDI controls, log level and theme choice act on the shared
 * store and the MIDI input and output services. Handlers that change stored settings end in
 * PersistChange, which notifies the store and updates the save status text. A one-second timer
 * re-renders the page for its whole lifetime, so live status shown in the markup stays current.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.Shared;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Pages;

[Route("/settings")]
public partial class Settings : ComponentBase, IDisposable
{
    private int _saveVersion;
    [SupplyParameterFromQuery(Name = "tab")] public string? TabFromQuery { get; set; }

    private bool _isRefreshingMidi;
    private System.Threading.Timer? _statusTimer;
    private string _tab = "tablets";
    private string _saveStatus = "";

    private static readonly (string id, string label, string icon, string blurb)[] Tabs =
    [
        ("tablets", "Tablets", "bi-tablet", "Connect the band's devices"),
        ("audio", "Audio", "bi-soundwave", "Interface, outputs, buses"),
        ("midi", "MIDI", "bi-music-note-beamed", "Input, output, pad mapping"),
        ("dashboard", "Dashboard", "bi-sliders", "Client sync, next song on Play"),
        ("appearance", "Appearance", "bi-palette", "Theme of the app"),
        ("advanced", "Advanced", "bi-gear", "Log level"),
        ("data", "Backup & support", "bi-download", "Backups and diagnostics"),
        ("license", "License", "bi-key", "Your key, trial status"),
    ];

    private static readonly TransportCommand[] TransportInputCommands =
    [
        TransportCommand.Play,
        TransportCommand.Stop,
        TransportCommand.Previous,
        TransportCommand.Next,
    ];

    private static readonly LogLevel[] LogLevels =
    [
        LogLevel.Trace,
        LogLevel.Debug,
        LogLevel.Information,
        LogLevel.Warning,
        LogLevel.Error,
        LogLevel.Critical,
        LogLevel.None,
    ];

    // Change the tab while the page is still on screen - the Setup Wizard's "Open the full tablet
    // trust guide" link lands here already on Settings, so OnInitialized never fires again.
    protected override void OnParametersSet()
    {
        // Only an id listed in Tabs switches the tab; an unknown or missing query value keeps the
        // current tab, "tablets" at first.
        if (TabFromQuery is not null && Tabs.Any(x => x.id == TabFromQuery)) _tab = TabFromQuery;
    }

    /// <summary>
    /// Creates IntegrationSettings on the stored object when it is null, so later writes such as
    /// LogLevel land on Store.Current rather than on a throwaway copy.
    /// </summary>
    private IntegrationSettings AdvancedSettings =>
        Store.Current.IntegrationSettings ?? (Store.Current.IntegrationSettings = new IntegrationSettings());

    // Timer callbacks don't run on the renderer's own synchronisation context, so the InvokeAsync
    // wrapper matters here.
    protected override void OnInitialized()
    {
        // The first tick comes after one second, then every second after that.
        _statusTimer = new System.Threading.Timer(
            _ => InvokeAsync(StateHasChanged),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Stops the timer so it no longer schedules renders for a component that is gone.
    /// </summary>
    public void Dispose() => _statusTimer?.Dispose();

    private async Task RefreshMidiStatusAsync()
    {
        _isRefreshingMidi = true;
        // Renders before awaiting so the refreshing state shows while the reconnects run.
        StateHasChanged();
        try
        {
            var inputReconnect = MidiInput.ReconnectAsync();
            var outputReconnect = MidiOutput.ReconnectAsync();
            // Both reconnects start before this await, so they run at the same time; if either
            // throws, the finally still clears the flag.
            await Task.WhenAll(inputReconnect, outputReconnect);
        }
        finally
        {
            _isRefreshingMidi = false;
        }
    }

    private Task ToggleMidiInputAsync(ChangeEventArgs e) =>
        MidiInput.SetEnabledAsync(e.Value is bool enabled && enabled);

    private Task ToggleMidiOutputAsync(ChangeEventArgs e) =>
        MidiOutput.SetEnabledAsync(e.Value is bool enabled && enabled);

    private Task OnMidiInputDeviceChanged(ChangeEventArgs e) =>
        MidiInput.SetDeviceNameAsync(e.Value?.ToString());

    /// <summary>
    /// A value that is not a number, such as an empty selection, passes null as the channel.
    /// </summary>
    private Task OnMidiInputChannelChanged(ChangeEventArgs e) =>
        MidiInput.SetChannelAsync(int.TryParse(e.Value?.ToString(), out var ch) ? ch : null);

    private Task OnMidiOutputDeviceChanged(ChangeEventArgs e) =>
        MidiOutput.SetDeviceNameAsync(e.Value?.ToString());

    private void OnLogLevelChanged(ChangeEventArgs e)
    {
        // An unparseable value returns early and leaves both the live level and the stored setting
        // unchanged.
        if (!Enum.TryParse<LogLevel>(e.Value?.ToString(), out var level)) return;
        LogLevelSwitch.Current = level;
        // Stores the enum name, so Warning is saved as "Warning".
        AdvancedSettings.LogLevel = level.ToString();
        PersistChange();
    }

    private void ChooseTheme(TracksTheme theme)
    {
        Store.Current.Appearance.TracksTheme = theme.Id;
        PersistChange();
    }

    private void PersistChange()
    {
        Store.NotifyChanged();
        _saveStatus = $"Saved {DateTime.Now:HH:mm:ss}";
        // Increments on every save, so the count differs even when two saves show the same status
        // text.
        _saveVersion++;
    }
}
