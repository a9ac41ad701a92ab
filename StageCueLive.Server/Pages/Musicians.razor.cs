using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Shared.Models;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.UI;

namespace StageCueLive.Server.Pages;

[Route("/musicians")]
public partial class Musicians : ComponentBase
{
    private string _saveStatus = "";
    private int _saveVersion;
    /// <summary>
    /// Null means no panel is open; at most one musician's OSC panel shows at a time, and clicking
    /// the same musician again closes it.
    /// </summary>
    private Guid? _oscPanelOpenFor;
    private Guid? _midiDevicePanelOpenFor;
    private List<StageCueLive.Server.Services.Audio.PartLinkSuggestion>? _suggestions;
    /// <summary>
    /// Ids of musicians whose suggestion group is unticked. It holds what is left out rather than
    /// what is picked, so every group starts selected.
    /// </summary>
    private readonly HashSet<Guid> _skipped = new();
    private string? _linkedMessage;

    [Inject]
    private MidiTransportOutputService MidiOutput { get; set; } = default!;

    [Inject]
    private ConfirmDialogService Confirm { get; set; } = default!;

    [Inject]
    private IAppDataStore Store { get; set; } = default!;

    /// <summary>A musician's OSC target is configured (Host is the only thing the "Has a target" badge keys on).</summary>
    private static bool HasOscTarget(Musician musician) => !string.IsNullOrWhiteSpace(musician.OscTargetHost);

    /// <summary>A musician's button has a dedicated USB MIDI output device configured.</summary>
    private static bool HasMidiOutputDevice(Musician musician) =>
        !string.IsNullOrWhiteSpace(musician.MidiOutputDeviceName);

    /// <summary>
    /// Roles this musician can be assigned here. The legacy FOH value is only offered to a musician
    /// who already has it; it never appears as a choice otherwise.
    /// </summary>
    private static IEnumerable<MusicianRole> SelectableRoles(MusicianRole current)
    {
        foreach (var role in Enum.GetValues<MusicianRole>())
        {
            if (role == MusicianRole.FOH && current != MusicianRole.FOH)
                continue;
            yield return role;
        }
    }

    private static string RoleLabel(MusicianRole role) =>
        role == MusicianRole.FOH ? "FOH (legacy)" : role.ToString();

    private void ToggleOscPanel(Guid musicianId) =>
        _oscPanelOpenFor = _oscPanelOpenFor == musicianId ? null : musicianId;

    private void ToggleMidiDevicePanel(Guid musicianId)
    {
        _midiDevicePanelOpenFor = _midiDevicePanelOpenFor == musicianId ? null : musicianId;

        // Opening the panel refreshes the device list first (a USB MIDI box plugged in just now, or
        // one disconnected since the last refresh, isn't known otherwise until someone presses Test,
        // which is fine for that button but not for simply showing the current list) - lazily, with
        // no per-render cost for anyone who never opens this panel.
        if (_midiDevicePanelOpenFor == musicianId)
        {
            // Fire-and-forget: the click handler returns at once, and the rerender after the
            // refresh goes through InvokeAsync because the continuation may run off the renderer's
            // thread.
            _ = MidiOutput.RefreshAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
        }
    }

    private void SetMidiOutputDeviceName(Musician musician, ChangeEventArgs e)
    {
        string? value = e.Value?.ToString();
        // A blank choice is the "(use the Settings page device)" option and is stored as null, so
        // HasMidiOutputDevice and the status badge treat it as unset.
        musician.MidiOutputDeviceName = string.IsNullOrWhiteSpace(value) ? null : value;
        PersistChange();

        // Re-discovers whether that specific device is actually plugged in, so the status badge
        // right below reflects it immediately instead of just reporting the fact a device name
        // was set.
        _ = MidiOutput.RefreshAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private void AddMusician()
    {
        Store.Current.Musicians.Add(new Musician { Name = "New Musician", Role = MusicianRole.Keys });
        PersistChange();
    }

    private void ChangeRole(Musician musician, ChangeEventArgs e)
    {
        // An unparseable value leaves the role as it was and saves nothing.
        if (Enum.TryParse<MusicianRole>(e.Value?.ToString(), out var role))
        {
            musician.Role = role;
            PersistChange();
        }
    }

    private async Task DeleteMusicianAsync(Musician musician)
    {
        if (!await Confirm.ConfirmAsync("Delete musician", $"Remove {musician.Name} ({musician.Role})? This can't be undone."))
        {
            return;
        }

        // The musician's own parts go first, then every part in every setlist is cleared of
        // actions that name this id.
        Store.Current.Musicians.Remove(musician);

        // Clear that musician's cue attribution everywhere, so no part keeps
        // referring to a musician who no longer exists.
        foreach (var setlist in Store.Current.Setlists)
        {
            foreach (var song in setlist.Songs)
            {
                foreach (var part in song.Parts)
                {
                    part.MusicianActions.RemoveAll(a => a.MusicianId == musician.Id);
                }
            }
        }

        PersistChange();
    }

    private void PersistChange()
    {
        Store.NotifyChanged();
        // Rerendering the status span on each save is driven by bumping _saveVersion, which
        // changes its @key so the element is rebuilt even when the text repeats within a second.
        _saveStatus = $"Saved {DateTime.Now:HH:mm:ss}";
        _saveVersion++;
    }

    // ----- By name (persistent parts across every setlist) -----

    private List<PartLinkSuggestion> SelectedSuggestions =>
        _suggestions?.Where(s => !_skipped.Contains(s.Musician.Id)).ToList() ?? [];

    /// <summary>
    /// How many tracks this musician carries, and on how many songs. Counted
    /// over every song because linking is library-wide: a rehearsal without
    /// the musician mutes these parts in every song that has them.
    /// </summary>
    private (int Tracks, int Songs) CoveredBy(Musician musician)
    {
        var songs = Store.Current.Setlists
            .SelectMany(s => s.Songs)
            .Where(s => s.Playback?.Tracks.Any(t => t.PlayedBy == musician.Id) == true)
            .ToList();
        // Playback is non-null here because the filter above kept only songs whose Playback has a
        // matching track. Example: 2 tracks in one song and 1 in another give (3, 2).
        return (songs.Sum(s => s.Playback!.Tracks.Count(t => t.PlayedBy == musician.Id)), songs.Count);
    }

    /// <summary>
    /// Away lets this musician's linked parts play from the tracks.
    /// </summary>
    private void SetAway(Musician musician, ChangeEventArgs e)
    {
        // Only a boolean true counts as away; any other value, including null, sets the musician
        // here.
        musician.Away = e.Value is true;
        PersistChange();
    }

    private void ShowSuggestions()
    {
        _linkedMessage = null;
        // Each new list starts with every group ticked, and the previous success message is
        // cleared.
        _skipped.Clear();
        _suggestions = PartLinking.Suggest(Store.Current);
    }

    private void ToggleGroup(Guid musicianId, ChangeEventArgs e)
    {
        if (e.Value is true)
            _skipped.Remove(musicianId);
        else
            _skipped.Add(musicianId);
    }

    private void ApplySuggestions()
    {
        // The selection is taken before _suggestions is cleared, because SelectedSuggestions reads
        // from it.
        var count = PartLinking.Apply(SelectedSuggestions);
        _suggestions = null;
        _linkedMessage = $"Linked {count} track(s). Single tracks can be changed on a song page.";
        PersistChange();
    }
}
