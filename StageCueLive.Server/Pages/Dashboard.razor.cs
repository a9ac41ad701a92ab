/*
 * Dashboard page logic that derives its view from the data store. It takes the active setlist's
 * songs sorted by Order and tracks a browse pointer (CurrentSong), plus a displayed song that
 * stays on the live song while playback is Playing. If the setup wizard should auto-start, it
 * redirects to /welcome before subscribing to anything. Otherwise it subscribes to store, playback
 * tracker and built-in player change events, and unsubscribes in Dispose. Each handler queues a
 * re-render through InvokeAsync, and store changes also re-sync the countdown for the browsed
 * song.
 */
using Microsoft.AspNetCore.Components;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Onboarding;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Pages;

public partial class Dashboard : IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private SetupWizardState Wizard { get; set; } = null!;
    [Inject] private LanConnectionInfo LanInfo { get; set; } = null!;
    [Inject] private ILogger<Dashboard> Logger { get; set; } = null!;
    [Inject] private StageCueLive.Server.Services.Audio.BuiltInPlaybackService BuiltIn { get; set; } = null!;
    [Inject] private TransportController Transport { get; set; } = null!;
    [Inject] private SongPlaybackTracker Playback { get; set; } = null!;
    [Inject] private DashboardStartupState StartupState { get; set; } = null!;
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>
    /// Last built-in player state that caused a render, compared in OnBuiltInChanged to skip
    /// redundant renders.
    /// </summary>
    private (bool playing, Services.Audio.BuiltInPlayMode mode, string lastProblem) _builtInShown;

    private Setlist? ActiveSetlist =>
        Store.Current.Setlists.FirstOrDefault(s => s.Id == Store.Current.ActiveSetlistId);

    private List<Song> OrderedSongs =>
        ActiveSetlist?.Songs.OrderBy(s => s.Order).ToList() ?? new List<Song>();

    /// <summary>
    /// Falls back to the first song when BrowsingSongId matches nothing, so this is null only for a
    /// missing or empty setlist.
    /// </summary>
    private Song? CurrentSong =>
        OrderedSongs.FirstOrDefault(s => s.Id == Store.Current.BrowsingSongId)
        ?? OrderedSongs.FirstOrDefault();

    private int CurrentSongIndex => CurrentSong is null ? -1 : OrderedSongs.IndexOf(CurrentSong);
    private bool HasPreviousSong => CurrentSongIndex > 0;
    /// <summary>
    /// With 3 songs and index 2, 2 &lt; 2 fails, so there is no next song; index -1 also gives
    /// false.
    /// </summary>
    private bool HasNextSong => CurrentSongIndex >= 0 && CurrentSongIndex < OrderedSongs.Count - 1;

    private Song? UpcomingSong =>
        !HasNextSong ? null : OrderedSongs[CurrentSongIndex + 1];

    /// <summary>
    /// With SelectNextSongOnPlay set, the preview is the browsed song itself rather than the one
    /// after it.
    /// </summary>
    private Song? NextSongPreview =>
        Store.Current.SelectNextSongOnPlay ? CurrentSong : UpcomingSong;

    private bool IsBrowsingLiveSong => Store.Current.CurrentSongId == CurrentSong?.Id;

    // What the now-playing panel actually shows - normally the same song as CurrentSong, but while something
    // is playing it sticks on the song that's genuinely live (Store.CurrentSongId) rather than following
    // wherever the operator clicks ahead to next. CurrentSong itself (the panel's own browse pointer) is still
    // what the transport buttons operate on.
    private Song? DisplayedSong =>
        Playback.State != SongPlaybackState.Playing
            ? CurrentSong
            : OrderedSongs.FirstOrDefault(s => s.Id == Store.Current.CurrentSongId) ?? CurrentSong;

    private int DisplayedSongIndex => DisplayedSong is null ? -1 : OrderedSongs.IndexOf(DisplayedSong);

    /// <summary>
    /// SongCount 10 and displayed index 3 gives 10 - 4 = 6; with no displayed song, index -1 yields
    /// the full count, and Math.Max keeps it from going negative.
    /// </summary>
    private int SongsRemainingCount =>
        ActiveSetlist is null ? 0 : Math.Max(0, ActiveSetlist.SongCount - (DisplayedSongIndex + 1));

    /// <summary>
    /// Songs without a duration count as zero; index -1 sums the whole setlist.
    /// </summary>
    private int RemainingAfterCurrentSeconds =>
        OrderedSongs.Skip(DisplayedSongIndex + 1).Sum(s => s.DurationSeconds ?? 0);

    private void EnsureCountdownForCurrentSong()
    {
        Logger.LogDebug(
            "EnsureCountdownForCurrentSong: browsing sequence {Sequence} for '{Song}'",
            Store.Current.BrowsingTriggerSequence,
            CurrentSong?.Title);

        // suppressAutoStart lets the countdown be prepared for the browsed song without starting
        // playback.
        Playback.EnsureForSong(
            Store.Current.BrowsingTriggerSequence,
            CurrentSong is not null,
            CurrentSong?.DurationSeconds,
            CurrentSong?.Parts.Any() == true,
            suppressAutoStart: true);
    }

    protected override void OnInitialized()
    {
        if (Wizard.ShouldAutoStart(Store.Current))
        {
            Navigation.NavigateTo("/welcome", forceLoad: false);
            return;
        }

        Store.Changed += OnStoreChanged;
        Playback.Changed += OnPlaybackChanged;
        BuiltIn.Changed += OnBuiltInChanged;

        // Handlers are attached even for non-interactive rendering, but song selection and
        // countdown setup run only when interactive.
        if (!RendererInfo.IsInteractive)
            return;

        // The shared startup flag makes the reset to the first song happen once per run; later
        // visits only re-sync the countdown.
        if (!StartupState.HasInitializedThisRun)
        {
            StartupState.HasInitializedThisRun = true;
            ResetToFirstSongWithoutAutoStart();
        }
        else
        {
            EnsureCountdownForCurrentSong();
        }
    }

    private void ResetToFirstSongWithoutAutoStart()
    {
        var firstSong = OrderedSongs.FirstOrDefault();
        // With no songs there is nothing to select, so only the countdown is synced, reporting
        // that no song exists.
        if (firstSong is null)
        {
            EnsureCountdownForCurrentSong();
            return;
        }

        Transport.SelectSong(firstSong, true);
    }

    private void OnPlaybackChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    private void OnStoreChanged()
    {
        // The countdown is re-synced before rendering so the page shows the tracker's updated
        // state.
        InvokeAsync(() =>
        {
            EnsureCountdownForCurrentSong();
            StateHasChanged();
        });
    }

    private void OnBuiltInChanged()
    {
        // Tuples compare by value, so only a change in playing, mode or problem text gets past the
        // next check.
        var state = (BuiltIn.IsPlaying, BuiltIn.Mode, BuiltIn.LastProblem);
        if (state == _builtInShown) return;   // per-callback position writes land here constantly - only a real change re-renders
        _builtInShown = state;
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;
        Playback.Changed -= OnPlaybackChanged;
        BuiltIn.Changed -= OnBuiltInChanged;
    }
}
